// Stand-in for the Unity Input System's keyboard and mouse. The host says which keys are down in a
// frame (Keyboard.current.Hold) and the frame's wheel (Mouse.current.Scroll); Host.Frame reads them.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket,
        RightBracket, Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X,
        Y, Z, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0, LeftShift,
        RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape = 60, LeftArrow, RightArrow, UpArrow,
        DownArrow, Backspace, F1 = 94, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class KeyControl
    {
        private readonly Key key;
        private readonly Keyboard keyboard;

        internal KeyControl(Keyboard keyboard, Key key)
        {
            this.keyboard = keyboard;
            this.key = key;
        }

        public bool isPressed => keyboard.down.Contains(key);
        public bool wasPressedThisFrame => isPressed && !keyboard.before.Contains(key);
    }

    public class Keyboard
    {
        internal HashSet<Key> down = new HashSet<Key>();
        internal HashSet<Key> before = new HashSet<Key>();
        private readonly HashSet<Key> next = new HashSet<Key>();
        private readonly Dictionary<Key, KeyControl> controls = new Dictionary<Key, KeyControl>();

        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key] => controls.TryGetValue(key, out KeyControl c) ? c : controls[key] = new KeyControl(this, key);
        public KeyControl wKey => this[Key.W];
        public KeyControl aKey => this[Key.A];
        public KeyControl sKey => this[Key.S];
        public KeyControl dKey => this[Key.D];

        /// <summary>The host holds a key down for the next frame.</summary>
        public void Hold(Key key) => next.Add(key);

        internal void BeginFrame()
        {
            before = down;
            down = new HashSet<Key>(next);
            next.Clear();
        }
    }

    public class Vector2Control
    {
        internal Vector2 value;

        public Vector2 ReadValue() => value;
    }

    public class Mouse
    {
        private float nextScroll;

        public static Mouse current { get; } = new Mouse();

        public Vector2Control scroll { get; } = new Vector2Control();

        /// <summary>The host turns the wheel for the next frame, in notches (up is positive).</summary>
        public void Scroll(float notches) => nextScroll += notches;

        internal void BeginFrame()
        {
            scroll.value = new Vector2(0f, nextScroll);
            nextScroll = 0f;
        }
    }
}
