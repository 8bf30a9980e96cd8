// Stand-in for TextMesh Pro: TMP_InputField and TMP_Dropdown, value holders whose events fire as typing, submitting and choosing would fire them.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        public enum ContentType
        {
            Standard = 0,
            Autocorrected = 1,
            IntegerNumber = 2,
            DecimalNumber = 3,
            Alphanumeric = 4,
            Name = 5,
            EmailAddress = 6,
            Password = 7,
            Pin = 8,
            Custom = 9
        }

        public enum InputType
        {
            Standard = 0,
            AutoCorrect = 1,
            Password = 2
        }

        public enum LineType
        {
            SingleLine = 0,
            MultiLineSubmit = 1,
            MultiLineNewline = 2
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string> { }

        [Serializable]
        public class SubmitEvent : UnityEvent<string> { }

        [Serializable]
        public class SelectionEvent : UnityEvent<string> { }

        [SerializeField] private string _text = string.Empty;
        [SerializeField] private ContentType _contentType = ContentType.Standard;
        [SerializeField] private int _characterLimit;
        [NonSerialized] private bool _focused;

        public InputType inputType = InputType.Standard;
        public LineType lineType = LineType.SingleLine;
        public Graphic placeholder;
        public TMP_Text textComponent;
        public RectTransform textViewport;

        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SubmitEvent onEndEdit = new SubmitEvent();
        public SubmitEvent onSubmit = new SubmitEvent();
        public SelectionEvent onSelect = new SelectionEvent();
        public SelectionEvent onDeselect = new SelectionEvent();

        // Setting the text as typing would: onValueChanged hears of a change.
        public string text
        {
            get { return _text; }
            set { SetText(value, true); }
        }

        public void SetTextWithoutNotify(string input)
        {
            SetText(input, false);
        }

        public ContentType contentType
        {
            get { return _contentType; }
            set
            {
                _contentType = value;
                inputType = value == ContentType.Password || value == ContentType.Pin
                    ? InputType.Password : InputType.Standard;
                if (value != ContentType.Standard && value != ContentType.Custom) lineType = LineType.SingleLine;
            }
        }

        // 0 means no limit; a longer text is cut to the limit.
        public int characterLimit
        {
            get { return _characterLimit; }
            set
            {
                _characterLimit = Math.Max(0, value);
                SetText(_text, false);
            }
        }

        public bool isFocused
        {
            get { return _focused; }
        }

        private void SetText(string input, bool notify)
        {
            string value = input ?? string.Empty;
            if (_characterLimit > 0 && value.Length > _characterLimit) value = value.Substring(0, _characterLimit);
            bool changed = value != _text;
            _text = value;
            if (textComponent != null)
                textComponent.text = inputType == InputType.Password ? new string('*', value.Length) : value;
            if (changed && notify) onValueChanged.Invoke(value);
        }

        // Takes the focus: the field becomes the event system's selection and starts editing.
        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable()) return;
            _focused = true;
            EventSystem system = EventSystem.current;
            if (system != null && system.currentSelectedGameObject != gameObject) system.SetSelectedGameObject(gameObject);
        }

        // Ends editing; onEndEdit hears the text.
        public void DeactivateInputField()
        {
            if (!_focused) return;
            _focused = false;
            onEndEdit.Invoke(_text);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            onSelect.Invoke(_text);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            onDeselect.Invoke(_text);
            base.OnDeselect(eventData);
        }
    }

    public class TMP_Dropdown : Selectable
    {
        [Serializable]
        public class DropdownEvent : UnityEvent<int> { }

        [SerializeField] private List<string> _options = new List<string>();
        [SerializeField] private int _value;

        public DropdownEvent onValueChanged = new DropdownEvent();

        // The chosen option's index, kept within the options; onValueChanged hears of a change.
        public int value
        {
            get { return _value; }
            set { Set(value, true); }
        }

        public void SetValueWithoutNotify(int input)
        {
            Set(input, false);
        }

        public void ClearOptions()
        {
            _options.Clear();
            _value = 0;
        }

        public void AddOptions(List<string> options)
        {
            _options.AddRange(options);
        }

        // Nothing is drawn, so the caption has nothing to show.
        public void RefreshShownValue() { }

        private void Set(int input, bool notify)
        {
            int clamped = Mathf.Clamp(input, 0, Mathf.Max(0, _options.Count - 1));
            if (clamped == _value) return;
            _value = clamped;
            if (notify) onValueChanged.Invoke(clamped);
        }
    }
}
