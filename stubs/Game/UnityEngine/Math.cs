// Stand-in for the Unity engine: Color, Bounds, Mathf, Time, Random, LayerMask and AnimationCurve.
using System;

namespace UnityEngine
{
    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color operator *(Color x, Color y) => new Color(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
        public static Color operator *(Color x, float d) => new Color(x.r * d, x.g * d, x.b * d, x.a * d);
    }

    // An axis-aligned box.
    public struct Bounds
    {
        Vector3 c;
        Vector3 e;

        public Bounds(Vector3 center, Vector3 size)
        {
            c = center;
            e = size * 0.5f;
        }

        public Vector3 center { get { return c; } set { c = value; } }
        public Vector3 size { get { return e * 2f; } set { e = value * 0.5f; } }

        public bool Contains(Vector3 p)
        {
            return p.x >= c.x - e.x && p.x <= c.x + e.x && p.y >= c.y - e.y && p.y <= c.y + e.y
                && p.z >= c.z - e.z && p.z <= c.z + e.z;
        }

        public void Expand(float amount)
        {
            e += new Vector3(amount, amount, amount) * 0.5f;
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Infinity = float.PositiveInfinity;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int i) => Math.Abs(i);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    }

    // Game time, advanced by EngineLoop.RunFrame.
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Random
    {
        static System.Random rng = new System.Random();

        public static void InitState(int seed)
        {
            rng = new System.Random(seed);
        }

        // 0..1.
        public static float value => (float)rng.NextDouble();

        // min inclusive, max exclusive.
        public static int Range(int minInclusive, int maxExclusive) => minInclusive >= maxExclusive ? minInclusive : rng.Next(minInclusive, maxExclusive);
    }

    public struct LayerMask
    {
        // The layers this stand-in knows: Default 0, Player 3, Room 8, Colliders 11.
        public static int NameToLayer(string layerName)
        {
            switch (layerName)
            {
                case "Default": return 0;
                case "Player": return 3;
                case "Room": return 8;
                case "Colliders": return 11;
                default: return -1;
            }
        }
    }

    /// <summary>
    /// Empty here, with no keys and no Evaluate, unlike Unity's AnimationCurve.
    /// </summary>
    public class AnimationCurve
    {
    }
}
