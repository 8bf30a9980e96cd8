// Stand-in for the Unity engine: the UI controls (Selectable, Button, Toggle, Slider, Scrollbar, ScrollRect, InputField, Dropdown) as value holders with real events.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
        public Color selectedColor;
    }

    [Serializable]
    public struct Navigation
    {
        public enum Mode
        {
            None = 0,
            Horizontal = 1,
            Vertical = 2,
            Automatic = 3,
            Explicit = 4
        }

        public Mode mode;
    }

    public class Selectable : UIBehaviour, ISelectHandler, IDeselectHandler
    {
        public enum Transition
        {
            None = 0,
            ColorTint = 1,
            SpriteSwap = 2,
            Animation = 3
        }

        private static readonly List<Selectable> Enabled = new List<Selectable>();

        // The enabled selectables, in the order they were enabled.
        public static Selectable[] allSelectablesArray
        {
            get { return Enabled.ToArray(); }
        }

        public bool interactable = true;
        public Transition transition = Transition.ColorTint;
        public Navigation navigation = new Navigation { mode = Navigation.Mode.Automatic };
        public ColorBlock colors = new ColorBlock
        {
            normalColor = Color.white,
            highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            pressedColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 1f),
            selectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f)
        };
        public Graphic targetGraphic;

        public Image image
        {
            get { return targetGraphic as Image; }
            set { targetGraphic = value; }
        }

        // As in Unity, a control with no target graphic takes the Graphic on its own object.
        protected virtual void Awake()
        {
            if (targetGraphic == null) targetGraphic = GetComponent<Graphic>();
        }

        protected override void OnEnable()
        {
            if (!Enabled.Contains(this)) Enabled.Add(this);
        }

        protected override void OnDisable()
        {
            Enabled.Remove(this);
        }

        // Interactable unless switched off here or by a CanvasGroup above it.
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            Transform current = transform;
            while (current != null)
            {
                foreach (CanvasGroup group in current.GetComponents<CanvasGroup>())
                    if (group.enabled && !group.interactable) return false;
                current = current.parent;
            }
            return true;
        }

        public virtual void Select()
        {
            EventSystem system = EventSystem.current;
            if (system != null) system.SetSelectedGameObject(gameObject);
        }

        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool> { }

        [SerializeField] private bool _isOn;

        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn
        {
            get { return _isOn; }
            set
            {
                if (_isOn == value) return;
                _isOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) { _isOn = value; }
    }

    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float> { }

        [SerializeField] private float _minValue;
        [SerializeField] private float _maxValue = 1f;
        [SerializeField] private bool _wholeNumbers;
        [SerializeField] private float _value;

        public RectTransform fillRect;
        public SliderEvent onValueChanged = new SliderEvent();

        public float minValue
        {
            get { return _minValue; }
            set { _minValue = value; Set(_value, false); }
        }

        public float maxValue
        {
            get { return _maxValue; }
            set { _maxValue = value; Set(_value, false); }
        }

        public bool wholeNumbers
        {
            get { return _wholeNumbers; }
            set { _wholeNumbers = value; Set(_value, false); }
        }

        public float value
        {
            get { return _wholeNumbers ? Mathf.Round(_value) : _value; }
            set { Set(value, true); }
        }

        public void SetValueWithoutNotify(float input) { Set(input, false); }

        // The value is kept between the limits (and whole when asked); listeners hear of a change.
        private void Set(float input, bool notify)
        {
            float clamped = Mathf.Clamp(input, _minValue, _maxValue);
            if (_wholeNumbers) clamped = Mathf.Round(clamped);
            if (_value == clamped) return;
            _value = clamped;
            if (notify) onValueChanged.Invoke(clamped);
        }
    }

    public class Scrollbar : Selectable { }

    public class ScrollRect : UIBehaviour
    {
        public enum ScrollbarVisibility
        {
            Permanent = 0,
            AutoHide = 1,
            AutoHideAndExpandViewport = 2
        }

        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        [SerializeField] private float _verticalNormalizedPosition = 1f;

        public RectTransform content;
        public RectTransform viewport;
        public Scrollbar verticalScrollbar;
        public ScrollbarVisibility verticalScrollbarVisibility = ScrollbarVisibility.Permanent;
        public ScrollRectEvent onValueChanged = new ScrollRectEvent();

        // Held as set (0 is the bottom, 1 the top); listeners hear of a change.
        public float verticalNormalizedPosition
        {
            get { return _verticalNormalizedPosition; }
            set
            {
                float clamped = Mathf.Clamp01(value);
                if (_verticalNormalizedPosition == clamped) return;
                _verticalNormalizedPosition = clamped;
                onValueChanged.Invoke(new Vector2(0f, clamped));
            }
        }

        // Nothing moves on its own, so there is nothing to stop.
        public void StopMovement() { }
    }

    // The legacy text field; src only looks for it.
    public class InputField : Selectable { }

    // The legacy dropdown; src only listens to it.
    public class Dropdown : Selectable
    {
        [Serializable]
        public class DropdownEvent : UnityEvent<int> { }

        public DropdownEvent onValueChanged = new DropdownEvent();
    }
}
