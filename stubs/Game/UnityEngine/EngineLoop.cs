// Stand-in for the Unity engine's player loop (EngineLoop is this stand-in's own driver, run by the host):
// Start/Update/LateUpdate by reflection, coroutines and their yield instructions, end-of-frame destroys.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal float resumeAt;
        internal bool endOfFrame;
        internal bool done;
        internal int steppedFrame;
    }

    public static class EngineLoop
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> Doomed = new List<Object>();
        static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();

        /// <summary>
        /// Each frame sends only Start, Update and LateUpdate. Unity's loop also sends messages
        /// such as FixedUpdate, OnEnable and OnDisable, which this loop never calls.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            var list = new List<MonoBehaviour>();
            foreach (var b in Behaviours)
                if (Runs(b)) list.Add(b);
            // Unity guarantees no order between behaviours of equal execution order. Here ties go
            // by objectId, which is creation order, so a behaviour made earlier always runs first.
            list.Sort((a, b) => a == b ? 0 : Order(a) != Order(b) ? Order(a).CompareTo(Order(b)) : a.objectId.CompareTo(b.objectId));
            foreach (var b in list)
                if (!b.started && Runs(b))
                {
                    b.started = true;
                    Call(b, "Start");
                }
            foreach (var b in list)
                if (Runs(b)) Call(b, "Update");
            Resume(false);
            foreach (var b in list)
                if (Runs(b)) Call(b, "LateUpdate");
            Resume(true);
            Keyboard.current.EndFrame();
            DestroyDoomed();
        }

        static bool Runs(MonoBehaviour b) => !b.objectDestroyed && b.enabled && b.attachedTo is object && b.attachedTo.activeInHierarchy;

        static int Order(MonoBehaviour b)
        {
            var type = b.GetType();
            if (!orders.TryGetValue(type, out int order))
            {
                var attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
                orders[type] = order = attr != null ? attr.order : 0;
            }
            return order;
        }

        // Calls a parameterless method found by name (any visibility, base classes too); Unity logs
        // an exception thrown by a message and goes on, and so does this.
        internal static void Call(object target, string name)
        {
            var type = target.GetType();
            if (!methods.TryGetValue((type, name), out var m))
            {
                for (var t = type; m == null && t != typeof(Object); t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                methods[(type, name)] = m;
            }
            if (m == null) return;
            try
            {
                m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine(e.InnerException);
            }
        }

        // Runs the coroutine at once up to its first yield, as Unity does.
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            routines.Add(c);
            Step(c);
            return c;
        }

        static void Step(Coroutine c)
        {
            c.steppedFrame = Time.frameCount;
            c.endOfFrame = false;
            c.resumeAt = 0f;
            while (true)
            {
                var top = c.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                    c.done = true;
                    return;
                }
                if (!more)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0)
                    {
                        c.done = true;
                        return;
                    }
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator inner)
                {
                    c.stack.Push(inner);
                    continue;
                }
                // Yielding a Coroutine is not treated as a wait here. It falls through like null
                // and resumes next frame. Unity instead waits until that coroutine finishes.
                if (y is WaitForSeconds w) c.resumeAt = Time.time + w.seconds;
                else if (y is WaitForEndOfFrame) c.endOfFrame = true;
                return;
            }
        }

        // A coroutine stops when its behaviour is destroyed or its object deactivated.
        static void Resume(bool endOfFramePhase)
        {
            foreach (var c in routines.ToArray())
            {
                if (c.done) continue;
                var o = c.owner;
                if (o.objectDestroyed || o.attachedTo is null || !o.attachedTo.activeInHierarchy)
                {
                    c.done = true;
                    continue;
                }
                if (endOfFramePhase)
                {
                    if (c.endOfFrame) Step(c);
                    continue;
                }
                if (c.endOfFrame || c.steppedFrame == Time.frameCount) continue;
                if (Time.time < c.resumeAt) continue;
                Step(c);
            }
            routines.RemoveAll(c => c.done);
        }

        static void DestroyDoomed()
        {
            if (Doomed.Count == 0) return;
            while (Doomed.Count > 0)
            {
                var batch = Doomed.ToArray();
                Doomed.Clear();
                foreach (var o in batch) o.DestroyNow();
            }
            Object.Live.RemoveAll(o => o.objectDestroyed);
            Behaviours.RemoveAll(b => b.objectDestroyed);
            Physics.Boxes.RemoveAll(b => b.objectDestroyed);
        }
    }
}
