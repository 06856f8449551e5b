// Stand-in for the Unity engine's rendering side: Renderer, Material (a colour store), Light, Camera,
// Texture2D (encodes a real PNG), ScreenCapture (nothing is rendered: a blank picture); and AI NavMeshObstacle.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] shared = new Material[0];

        public bool enabled { get; set; } = true;

        public Material sharedMaterial
        {
            get { return shared.Length > 0 ? shared[0] : null; }
            set
            {
                if (shared.Length == 0) shared = new Material[1];
                shared[0] = value;
            }
        }

        // Reading gives this renderer its own copies, once.
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < shared.Length; i++)
                    if (shared[i] != null && !ReferenceEquals(shared[i].owner, this))
                        shared[i] = new Material(shared[i]) { owner = this, name = shared[i].name + " (Instance)" };
                return (Material[])shared.Clone();
            }
            set { shared = (Material[])value.Clone(); }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        internal Renderer owner;

        public Material()
        {
        }

        public Material(Material source)
        {
            name = source.name;
            colors = new Dictionary<string, Color>(source.colors);
        }

        // A property exists once it has been set.
        public bool HasProperty(string name) => colors.ContainsKey(name);

        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : default(Color);

        public void SetColor(string name, Color value)
        {
            colors[name] = value;
        }

        // Nothing is rendered here, so a shader keyword changes nothing.
        public void EnableKeyword(string keyword)
        {
        }
    }

    /// <summary>
    /// Empty in this stub, whereas Unity's Light has members such as color, intensity and range.
    /// </summary>
    public class Light : Behaviour
    {
    }

    /// <summary>
    /// Empty in this stub, whereas Unity's Camera has members such as fieldOfView and the static
    /// Camera.main.
    /// </summary>
    public class Camera : Behaviour
    {
    }

    public class Texture2D : Object
    {
        // RGBA bytes, row 0 at the bottom as in Unity.
        readonly byte[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new byte[width * height * 4];
            for (int i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
        }

        public int width { get; }
        public int height { get; }

        // An 8-bit RGBA PNG.
        public byte[] EncodeToPNG()
        {
            int stride = width * 4 + 1;
            var raw = new byte[stride * height];
            for (int y = 0; y < height; y++)
                Buffer.BlockCopy(pixels, y * width * 4, raw, (height - 1 - y) * stride + 1, width * 4);
            var header = new byte[13];
            BigEndian(header, 0, (uint)width);
            BigEndian(header, 4, (uint)height);
            header[8] = 8;
            header[9] = 6;
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", Zlib(raw));
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static byte[] Zlib(byte[] data)
        {
            var z = new MemoryStream();
            z.WriteByte(0x78);
            z.WriteByte(0x9C);
            using (var d = new DeflateStream(z, CompressionLevel.Optimal, true)) d.Write(data, 0, data.Length);
            uint a = 1, b = 0;
            foreach (byte x in data)
            {
                a = (a + x) % 65521;
                b = (b + a) % 65521;
            }
            var sum = new byte[4];
            BigEndian(sum, 0, (b << 16) | a);
            z.Write(sum, 0, 4);
            return z.ToArray();
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var body = new byte[data.Length + 4];
            Encoding.ASCII.GetBytes(type, 0, 4, body, 0);
            Buffer.BlockCopy(data, 0, body, 4, data.Length);
            uint crc = 0xFFFFFFFF;
            foreach (byte x in body)
            {
                crc ^= x;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            var num = new byte[4];
            BigEndian(num, 0, (uint)data.Length);
            s.Write(num, 0, 4);
            s.Write(body, 0, body.Length);
            BigEndian(num, 0, ~crc);
            s.Write(num, 0, 4);
        }

        static void BigEndian(byte[] buf, int at, uint v)
        {
            buf[at] = (byte)(v >> 24);
            buf[at + 1] = (byte)(v >> 16);
            buf[at + 2] = (byte)(v >> 8);
            buf[at + 3] = (byte)v;
        }
    }

    /// <summary>
    /// superSize is ignored here, whereas Unity multiplies the captured resolution by it; the
    /// picture is the constructor's opaque black, with every alpha byte 255.
    /// </summary>
    public static class ScreenCapture
    {
        // Nothing is rendered here, so the screen is a blank 320 x 180 picture.
        public static Texture2D CaptureScreenshotAsTexture(int superSize = 1) => new Texture2D(320, 180);
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshObstacleShape
    {
        Capsule,
        Box
    }

    public class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; } = NavMeshObstacleShape.Capsule;
        public Vector3 size { get; set; } = Vector3.one;
        public bool carving { get; set; }
        public bool carveOnlyStationary { get; set; } = true;
    }
}
