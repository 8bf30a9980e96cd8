// Stand-in for the Unity Input System: input controls (buttons, keys, 2D vectors) that read as idle until a caller presses or sets them.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        // The control's name in binding paths, e.g. "w" in "<Keyboard>/w".
        internal string controlName;

        // The control as a 2D value: a button reads (1, 0) while pressed.
        internal abstract Vector2 Current { get; }

        internal virtual void ResetState() { }

        // Enabled actions bound to this control re-read it.
        internal void Changed()
        {
            InputActionState.ControlChanged(this);
        }

        // The frame that sees a change: the PlayerLoop counts a frame when it ends, so between two
        // frames Time.frameCount is already the number of the frame to come, and a change made
        // then is seen by that frame, as Unity processes input at the start of each frame.
        internal static int SeeingFrame
        {
            get { return Time.frameCount; }
        }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    // A button or key. Tests press it with Press() and let go with Release().
    public class ButtonControl : InputControl<float>
    {
        private bool _pressed;
        private int _pressedFrame = -1;
        private int _releasedFrame = -1;

        internal ButtonControl(string name) { controlName = name; }

        public bool isPressed { get { return _pressed; } }
        public bool wasPressedThisFrame { get { return _pressedFrame == Time.frameCount; } }
        public bool wasReleasedThisFrame { get { return _releasedFrame == Time.frameCount; } }

        public override float ReadValue() { return _pressed ? 1f : 0f; }

        internal override Vector2 Current { get { return new Vector2(ReadValue(), 0f); } }

        // Test hook: holds the button down until Release().
        public void Press()
        {
            if (_pressed) return;
            _pressed = true;
            _pressedFrame = SeeingFrame;
            Changed();
            OnStateChanged();
        }

        // Test hook: lets the button go.
        public void Release()
        {
            if (!_pressed) return;
            _pressed = false;
            _releasedFrame = SeeingFrame;
            Changed();
            OnStateChanged();
        }

        internal virtual void OnStateChanged() { }

        // Back to idle without telling anyone (see InputSystem.Reset).
        internal override void ResetState()
        {
            _pressed = false;
            _pressedFrame = -1;
            _releasedFrame = -1;
        }
    }

    public class KeyControl : ButtonControl
    {
        internal Keyboard keyboard;

        internal KeyControl(string name) : base(name) { }

        internal override void OnStateChanged()
        {
            if (keyboard != null) keyboard.KeyChanged();
        }
    }

    // A 2D value such as a pointer position. Tests set it with Set().
    public class Vector2Control : InputControl<Vector2>
    {
        private Vector2 _value;

        internal Vector2Control(string name) { controlName = name; }

        public override Vector2 ReadValue() { return _value; }

        internal override Vector2 Current { get { return _value; } }

        internal override void ResetState()
        {
            _value = Vector2.zero;
        }

        // Test hook: holds the value until set again.
        public void Set(Vector2 value)
        {
            if (_value == value) return;
            _value = value;
            Changed();
        }
    }
}
