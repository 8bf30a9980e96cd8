// Stand-in for the Unity Input System: input actions and action maps, bound by path to the stand-in devices, raising started/performed/canceled as their controls change.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum InputActionType
    {
        Value = 0,
        Button = 1,
        PassThrough = 2
    }

    internal enum InputActionPhase
    {
        Disabled = 0,
        Waiting = 1,
        Started = 2,
        Performed = 3,
        Canceled = 4
    }

    public class InputAction : IDisposable
    {
        public struct CallbackContext
        {
            private readonly InputAction _action;
            private readonly InputActionPhase _phase;

            internal CallbackContext(InputAction action, InputActionPhase phase)
            {
                _action = action;
                _phase = phase;
            }

            public bool canceled { get { return _phase == InputActionPhase.Canceled; } }

            public TValue ReadValue<TValue>() where TValue : struct
            {
                return _action != null ? _action.Convert<TValue>(_action._value) : default(TValue);
            }
        }

        // The parts of a composite binding, e.g. 2DVector's up, down, left and right.
        public struct CompositeSyntax
        {
            private readonly Binding _binding;

            internal CompositeSyntax(Binding binding) { _binding = binding; }

            /// <summary>
            /// Calling With twice for the same part here keeps only the later binding, whereas
            /// Unity keeps both bindings for that part and reads from either.
            /// </summary>
            public CompositeSyntax With(string name, string binding)
            {
                _binding.parts[name.ToLowerInvariant()] = InputActionState.Resolve(binding);
                return this;
            }
        }

        internal sealed class Binding
        {
            public InputControl control;
            public Dictionary<string, InputControl> parts;

            public Vector2 Read()
            {
                if (parts == null) return control != null ? control.Current : Vector2.zero;
                // A 2DVector composite: right minus left, up minus down; a diagonal is normalized.
                Vector2 value = new Vector2(Part("right") - Part("left"), Part("up") - Part("down"));
                return value.sqrMagnitude > 1f ? value.normalized : value;
            }

            public bool Uses(InputControl changed)
            {
                if (control == changed) return true;
                return parts != null && parts.ContainsValue(changed);
            }

            private float Part(string name)
            {
                return parts.TryGetValue(name, out InputControl part) && part != null ? part.Current.x : 0f;
            }
        }

        private readonly List<Binding> _bindings = new List<Binding>();
        private readonly InputActionType _type;
        private InputActionPhase _phase = InputActionPhase.Disabled;
        private Vector2 _value;

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        /// <summary>
        /// The name, interactions, processors and expected control type are ignored here. So no
        /// interaction (such as hold or tap) and no processor (such as invert or scale) applies,
        /// unlike in Unity, where these strings shape when callbacks fire and what value is read.
        /// </summary>
        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null,
            string interactions = null, string processors = null, string expectedControlType = null)
        {
            _type = type;
            if (!string.IsNullOrEmpty(binding)) AddBinding(binding);
        }

        public void AddBinding(string path)
        {
            _bindings.Add(new Binding { control = InputActionState.Resolve(path) });
        }

        /// <summary>
        /// The composite name is ignored, so every composite here behaves as a 2DVector. In Unity,
        /// names such as 1DAxis or OneModifier build other kinds of composite.
        /// </summary>
        public CompositeSyntax AddCompositeBinding(string composite)
        {
            var binding = new Binding { parts = new Dictionary<string, InputControl>() };
            _bindings.Add(binding);
            return new CompositeSyntax(binding);
        }

        // Enabling reads the controls at once, so keys already held act as Unity's initial
        // state check would make them.
        public void Enable()
        {
            if (_phase != InputActionPhase.Disabled) return;
            _phase = InputActionPhase.Waiting;
            _value = Vector2.zero;
            InputActionState.Register(this);
            if (_type != InputActionType.PassThrough) Evaluate();
        }

        // Disabling cancels an action in progress.
        public void Disable()
        {
            if (_phase == InputActionPhase.Disabled) return;
            bool inProgress = _phase == InputActionPhase.Started || _phase == InputActionPhase.Performed;
            InputActionState.Unregister(this);
            _value = Vector2.zero;
            if (inProgress && _type != InputActionType.PassThrough)
                Raise(canceled, InputActionPhase.Canceled);
            _phase = InputActionPhase.Disabled;
        }

        public void Dispose()
        {
            Disable();
        }

        // The current value of the action's most actuated binding (default while disabled).
        public TValue ReadValue<TValue>() where TValue : struct
        {
            return Convert<TValue>(_phase == InputActionPhase.Disabled ? Vector2.zero : _value);
        }

        // Disabled with no callbacks (see InputSystem.Reset).
        internal void ForgetEnabled()
        {
            _phase = InputActionPhase.Disabled;
            _value = Vector2.zero;
        }

        internal bool Uses(InputControl control)
        {
            foreach (Binding binding in _bindings)
                if (binding.Uses(control)) return true;
            return false;
        }

        // Re-reads the bindings after a control changed and raises the callbacks Unity would.
        internal void Evaluate()
        {
            if (_phase == InputActionPhase.Disabled) return;
            Vector2 value = Vector2.zero;
            foreach (Binding binding in _bindings)
            {
                Vector2 read = binding.Read();
                if (read.sqrMagnitude > value.sqrMagnitude) value = read;
            }
            if (_type == InputActionType.PassThrough)
            {
                _value = value;
                Raise(performed, InputActionPhase.Performed);
                return;
            }
            bool changed = value != _value;
            _value = value;
            bool actuated = _type == InputActionType.Button ? value.magnitude >= 0.5f : value.sqrMagnitude > 0f;
            bool inProgress = _phase == InputActionPhase.Started || _phase == InputActionPhase.Performed;
            if (actuated && !inProgress)
            {
                _phase = InputActionPhase.Started;
                Raise(started, InputActionPhase.Started);
                _phase = InputActionPhase.Performed;
                Raise(performed, InputActionPhase.Performed);
            }
            else if (actuated && changed && _type == InputActionType.Value)
            {
                Raise(performed, InputActionPhase.Performed);
            }
            else if (!actuated && inProgress)
            {
                _phase = InputActionPhase.Waiting;
                Raise(canceled, InputActionPhase.Canceled);
            }
        }

        private void Raise(Action<CallbackContext> callbacks, InputActionPhase phase)
        {
            if (callbacks != null) callbacks(new CallbackContext(this, phase));
        }

        /// <summary>
        /// Here a Vector2, float or bool can be read from any action. Unity throws
        /// InvalidOperationException when the type asked for does not match the value type of the
        /// bound control, for example a float from a 2D vector action.
        /// </summary>
        internal TValue Convert<TValue>(Vector2 value) where TValue : struct
        {
            if (typeof(TValue) == typeof(Vector2)) return (TValue)(object)value;
            if (typeof(TValue) == typeof(float)) return (TValue)(object)value.magnitude;
            if (typeof(TValue) == typeof(bool)) return (TValue)(object)(value.sqrMagnitude > 0f);
            throw new InvalidOperationException("Cannot read an input action value as " + typeof(TValue).Name + ".");
        }
    }

    public class InputActionMap : IDisposable
    {
        private readonly List<InputAction> _actions = new List<InputAction>();
        private bool _enabled;

        public InputActionMap(string name = null) { }

        // Actions of a map are enabled and disabled with it.
        public InputAction AddAction(string name, InputActionType type = InputActionType.Value, string binding = null,
            string interactions = null, string processors = null, string groups = null, string expectedControlLayout = null)
        {
            var action = new InputAction(name, type, binding, interactions, processors, expectedControlLayout);
            _actions.Add(action);
            // Here an action added to an enabled map is enabled at once. Unity throws
            // InvalidOperationException when an action is added to a map while that map is
            // enabled.
            if (_enabled) action.Enable();
            return action;
        }

        public void Enable()
        {
            _enabled = true;
            foreach (InputAction action in _actions) action.Enable();
        }

        public void Disable()
        {
            _enabled = false;
            foreach (InputAction action in _actions) action.Disable();
        }

        public void Dispose()
        {
            Disable();
        }
    }

    // The enabled actions, and binding paths resolved to the stand-in devices' controls.
    internal static class InputActionState
    {
        private static readonly List<InputAction> Enabled = new List<InputAction>();

        public static void Register(InputAction action)
        {
            if (!Enabled.Contains(action)) Enabled.Add(action);
        }

        public static void Unregister(InputAction action)
        {
            Enabled.Remove(action);
        }

        public static void Clear()
        {
            foreach (InputAction action in Enabled.ToArray()) action.ForgetEnabled();
            Enabled.Clear();
        }

        public static void ControlChanged(InputControl control)
        {
            foreach (InputAction action in Enabled.ToArray())
                if (action.Uses(control)) action.Evaluate();
        }

        // "<Keyboard>/w" → the keyboard's w key; an unknown path binds nothing.
        public static InputControl Resolve(string path)
        {
            if (string.IsNullOrEmpty(path) || path[0] != '<') return null;
            int close = path.IndexOf('>');
            if (close < 0 || close + 2 > path.Length || path[close + 1] != '/') return null;
            InputDevice device = InputSystem.Device(path.Substring(1, close - 1));
            return device != null ? device.Find(path.Substring(close + 2)) : null;
        }
    }
}
