/*
 * Loads the plug-in once per process through the chainloader, in a temporary working folder that
 * is deleted at process exit, and gives tests reflective access to private fields and methods.
 * Settings puts every static config entry of Plugin back to its default before applying a test's
 * own values. Round plays one single-player level session with Console.Out captured into a buffer.
 * Tests can run it frame by frame to a time or until some text appears, press keys for one frame,
 * and read the manager's dungeon state and pending seals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameStandIn;
using Shifter;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// The engine stand-in is one per process: tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Shifter.Tests
{
    /// <summary>The plug-in loaded once per process, as the chainloader does, in a working folder of its own.</summary>
    internal static class Harness
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "shifter-tests-" + Guid.NewGuid().ToString("N"));

        public static void Load()
        {
            // A non-null ManagerObject means the chainloader already ran, so the folder, working
            // directory and exit hook are set up only once.
            if (Chainloader.ManagerObject != null) return;
            Directory.CreateDirectory(Folder);
            Directory.SetCurrentDirectory(Folder);
            // An IOException while deleting at exit is swallowed, which leaves the folder behind
            // rather than failing the process.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(Folder, true); } catch (IOException) { } };
            Chainloader.Start();
        }

        /// <summary>Every setting back to its default, then the test's own.</summary>
        public static void Settings(Action apply)
        {
            Load();
            foreach (FieldInfo f in typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
                if (f.GetValue(null) is ConfigEntryBase e)
                    e.GetType().GetProperty("Value").SetValue(e, e.DefaultValue);
            apply?.Invoke();
        }

        /// <summary>
        /// Takes the first ShifterManager found and throws IndexOutOfRangeException if none exists
        /// yet.
        /// </summary>
        public static ShifterManager Manager => UnityEngine.Object.FindObjectsByType<ShifterManager>(FindObjectsSortMode.None)[0];

        public static T Get<T>(object target, string field)
        {
            return (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        public static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }

        public static object Call(object target, string method, params object[] args)
        {
            // Passing a Type selects a static method and invokes it with a null instance; any
            // other object is used as the instance.
            Type t = target as Type ?? target.GetType();
            MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
            return m.Invoke(target is Type ? null : target, args);
        }
    }

    /// <summary>One round of a level in this process, as GameHost plays it, with the console captured.</summary>
    internal sealed class Round : IDisposable
    {
        public readonly Session Session;
        private readonly StringWriter output = new StringWriter();
        private readonly TextWriter saved = Console.Out;

        public Round(string level, Action settings)
        {
            Harness.Settings(settings);
            // Redirected before the warm-up frames so their output also lands in Text. The catch
            // restores the console because Dispose never runs if construction throws.
            Console.SetOut(output);
            try
            {
                // Time passes between two rounds (short per-player swap pauses run out).
                for (int i = 0; i < 10; i++) EngineLoop.RunFrame(1f);
                Session = new Session(LevelFile.Parse(level));
                Session.Begin(Role.Single);
            }
            catch
            {
                Console.SetOut(saved);
                throw;
            }
        }

        public string Text => output.ToString();
        /// <summary>
        /// Elapsed session time: for example, 40 frames at a FrameTime of 0.05 give 2 seconds.
        /// </summary>
        public float Time => Session.Frame * Session.FrameTime;
        public DungeonState State => Harness.Get<DungeonState>(Harness.Manager, "state");
        public List<int> Queued => Harness.Get<List<int>>(Harness.Manager, "pendingSeal");
        public Vector3 Position => Session.LocalPlayer.transform.position;

        public DunGen.Tile Tile(int row, int col)
        {
            // Looks up the tile at the cell's centre raised by half a unit.
            return State.FindTile(DunGen.DungeonBuilder.CellCentre(row, col, Vector3.zero) + Vector3.up * 0.5f, null);
        }

        /// <summary>The connection between two neighbouring cells.</summary>
        public int Conn(int r1, int c1, int r2, int c2)
        {
            Assert.True(State.TryGetConnection(Tile(r1, c1), Tile(r2, c2), out int i));
            return i;
        }

        public int Count(string text)
        {
            int n = 0;
            // Each search restarts one character past the last match, so overlapping matches
            // count: "aa" occurs twice in "aaa".
            for (int i = Text.IndexOf(text, StringComparison.Ordinal); i >= 0; i = Text.IndexOf(text, i + 1, StringComparison.Ordinal)) n++;
            return n;
        }

        /// <summary>Plays the timeline up to the given time (seconds since the start).</summary>
        public void RunTo(float seconds)
        {
            while (Time < seconds - 0.001f) Session.RunFrame();
        }

        /// <summary>Plays until the text shows up or the time is reached; true when it showed up.</summary>
        public bool RunUntil(string text, float seconds)
        {
            return RunUntil(() => Text.Contains(text), seconds);
        }

        public bool RunUntil(Func<bool> done, float seconds)
        {
            while (!done())
            {
                // The time limit is checked only after done fails, so a condition met on the last
                // frame still returns true.
                if (Time >= seconds) return false;
                Session.RunFrame();
            }
            return true;
        }

        public void Press(params Key[] keys)
        {
            foreach (Key k in keys) Keyboard.current.Press(k);
            // The keys are held for exactly this one frame: wasPressedThisFrame is cleared at
            // frame end, and releasing them keeps isPressed false afterwards.
            Session.RunFrame();
            foreach (Key k in keys) Keyboard.current.Release(k);
        }

        public void Dispose()
        {
            // The finally restores the console even when End throws.
            try { Session.End(); }
            finally { Console.SetOut(saved); }
        }
    }
}
