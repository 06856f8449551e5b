// Stand-in for Unity's Input System: Keyboard.current[Key] with per-frame flags; Press/Release are this
// stand-in's own way for the host to press keys (EngineLoop clears the frame flags at frame end).
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None,
        Space,
        Enter,
        Tab,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class Keyboard
    {
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key]
        {
            get
            {
                if (!keys.TryGetValue(key, out var k)) keys[key] = k = new KeyControl(key);
                return k;
            }
        }

        // Held from now on, and pressed this frame.
        public void Press(Key key)
        {
            var k = this[key];
            k.isPressed = true;
            k.wasPressedThisFrame = true;
        }

        public void Release(Key key)
        {
            this[key].isPressed = false;
        }

        internal void EndFrame()
        {
            foreach (var k in keys.Values) k.wasPressedThisFrame = false;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        internal KeyControl(Key key)
        {
            keyCode = key;
        }

        public Key keyCode { get; }
        public bool isPressed { get; internal set; }
        public bool wasPressedThisFrame { get; internal set; }
    }
}
