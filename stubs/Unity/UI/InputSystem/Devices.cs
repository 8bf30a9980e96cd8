// Stand-in for the Unity Input System: the keyboard, mouse, pointer and gamepads, which exist and read as idle.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// This enum holds only some of Unity's keys. From Escape onward its numbers differ from
    /// Unity's, where, for example, A is 15 rather than 6.
    /// </summary>
    public enum Key
    {
        None = 0,
        Space, Enter, Tab, Escape, Backspace,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftArrow, RightArrow, UpArrow, DownArrow,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9
    }

    public abstract class InputDevice : InputControl
    {
        private readonly List<InputControl> _controls = new List<InputControl>();
        private readonly Dictionary<string, InputControl> _byName = new Dictionary<string, InputControl>(StringComparer.OrdinalIgnoreCase);

        public IReadOnlyList<InputControl> allControls { get { return _controls; } }

        internal override Vector2 Current { get { return Vector2.zero; } }

        internal T Add<T>(T control) where T : InputControl
        {
            _controls.Add(control);
            _byName[control.controlName] = control;
            return control;
        }

        // Another name for a control of this device, e.g. a mouse's "press" is its left button.
        internal void Alias(string name, InputControl control)
        {
            _byName[name] = control;
        }

        internal override void ResetState()
        {
            foreach (InputControl control in _controls) control.ResetState();
        }

        internal InputControl Find(string name)
        {
            return _byName.TryGetValue(name, out InputControl control) ? control : null;
        }
    }

    public class Keyboard : InputDevice
    {
        private static Keyboard _current;
        private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();

        /// <summary>
        /// The keyboard is created on first use, so it is never null here. In Unity,
        /// Keyboard.current is null when no keyboard is present.
        /// </summary>
        public static Keyboard current
        {
            get { return _current ?? (_current = new Keyboard()); }
        }

        public ButtonControl anyKey { get; }

        public KeyControl wKey { get { return this[Key.W]; } }
        public KeyControl aKey { get { return this[Key.A]; } }
        public KeyControl sKey { get { return this[Key.S]; } }
        public KeyControl dKey { get { return this[Key.D]; } }
        public KeyControl eKey { get { return this[Key.E]; } }
        public KeyControl escapeKey { get { return this[Key.Escape]; } }
        public KeyControl upArrowKey { get { return this[Key.UpArrow]; } }
        public KeyControl downArrowKey { get { return this[Key.DownArrow]; } }
        public KeyControl leftArrowKey { get { return this[Key.LeftArrow]; } }
        public KeyControl rightArrowKey { get { return this[Key.RightArrow]; } }

        // Test hook as well as Unity's: the control of a key, e.g. Keyboard.current[Key.Digit1].Press().
        public KeyControl this[Key key]
        {
            // Key.None gives null here, whereas Unity's keyboard indexer throws
            // ArgumentOutOfRangeException for it.
            get { return _keys.TryGetValue(key, out KeyControl control) ? control : null; }
        }

        private Keyboard()
        {
            foreach (Key key in Enum.GetValues(typeof(Key)))
            {
                if (key == Key.None) continue;
                var control = new KeyControl(ControlName(key)) { keyboard = this };
                _keys[key] = control;
                Add(control);
            }
            anyKey = Add(new ButtonControl("anyKey"));
        }

        // The binding-path name of a key: "w", "1", "numpad1", "upArrow", "escape".
        private static string ControlName(Key key)
        {
            string name = key.ToString();
            if (name.StartsWith("Digit", StringComparison.Ordinal)) return name.Substring(5);
            if (name.StartsWith("Numpad", StringComparison.Ordinal)) return "numpad" + name.Substring(6);
            return char.ToLowerInvariant(name[0]) + name.Substring(1);
        }

        // anyKey is held while at least one key is.
        internal void KeyChanged()
        {
            bool any = false;
            foreach (KeyControl control in _keys.Values)
                if (control.isPressed) { any = true; break; }
            if (any) anyKey.Press();
            else anyKey.Release();
        }
    }

    public class Pointer : InputDevice
    {
        /// <summary>
        /// Here this is always the mouse. In Unity it is the pointer device last used or added,
        /// which can be a pen or a touchscreen, and it can be null.
        /// </summary>
        public static Pointer current
        {
            get { return Mouse.current; }
        }

        public Vector2Control position { get; }

        internal Pointer()
        {
            position = Add(new Vector2Control("position"));
        }
    }

    public class Mouse : Pointer
    {
        private static Mouse _current;

        /// <summary>
        /// The mouse is created on first use, so it is never null here, unlike Unity, where
        /// Mouse.current is null when no mouse is present.
        /// </summary>
        public static new Mouse current
        {
            get { return _current ?? (_current = new Mouse()); }
        }

        public Vector2Control delta { get; }
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }

        private Mouse()
        {
            delta = Add(new Vector2Control("delta"));
            scroll = Add(new Vector2Control("scroll"));
            leftButton = Add(new ButtonControl("leftButton"));
            rightButton = Add(new ButtonControl("rightButton"));
            Alias("press", leftButton);
        }
    }

    // No gamepad is connected.
    public class Gamepad : InputDevice
    {
        private static readonly Gamepad[] None = new Gamepad[0];

        public static IReadOnlyList<Gamepad> all { get { return None; } }

        private Gamepad() { }
    }

    public class InputSettings
    {
        public enum ScrollDeltaBehavior
        {
            UniformAcrossAllPlatforms = 0,
            KeepPlatformSpecificInputRange = 1
        }

        public ScrollDeltaBehavior scrollDeltaBehavior = ScrollDeltaBehavior.UniformAcrossAllPlatforms;
    }

    public static class InputSystem
    {
        private static readonly InputSettings Settings = new InputSettings();

        public static InputSettings settings { get { return Settings; } }

        // Puts every device back to idle and forgets the enabled actions, without callbacks, so a
        // new run starts clean; PlayerLoop.Reset is the place to call it.
        internal static void Reset()
        {
            InputActionState.Clear();
            Keyboard.current.ResetState();
            Mouse.current.ResetState();
            Settings.scrollDeltaBehavior = InputSettings.ScrollDeltaBehavior.UniformAcrossAllPlatforms;
        }

        // The device a binding path names ("<Keyboard>", "<Mouse>", "<Pointer>").
        internal static InputDevice Device(string layout)
        {
            switch (layout.ToLowerInvariant())
            {
                case "keyboard": return Keyboard.current;
                case "mouse": return Mouse.current;
                case "pointer": return Pointer.current;
                default: return null;
            }
        }
    }
}
