/*
 * Plays interface sounds for the Selectable on the same object: hover, click, text focus, dropdown
 * open and value changes. A left press or submit stamps _interacted, and toggle and dropdown value
 * sounds play only within a window after that stamp, so changes made by code stay silent.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SelroFen.Audio
{
    [DisallowMultipleComponent]
    public sealed class FeralisUiAudio : MonoBehaviour,
        IPointerEnterHandler, IPointerDownHandler, ISubmitHandler, ISelectHandler
    {
        Selectable _control;
        float _interacted = float.NegativeInfinity;

        void Awake()
        {
            _control = GetComponent<Selectable>();
            if (_control is Button button) button.onClick.AddListener(Click);
            if (_control is Toggle toggle) toggle.onValueChanged.AddListener(ToggleChanged);
            if (_control is Slider slider) slider.onValueChanged.AddListener(ValueChanged);
            if (_control is TMP_Dropdown dropdown) dropdown.onValueChanged.AddListener(ChoiceChanged);
            if (_control is Dropdown legacyDropdown) legacyDropdown.onValueChanged.AddListener(ChoiceChanged);
        }
        bool Available => _control && _control.IsActive() && _control.IsInteractable();
        void Click() => FeralisAudioService.Play("UI_Click");
        void ToggleChanged(bool value)
        {
            // Only within half a second of a left press or submit on this control.
            if (Time.unscaledTime - _interacted < .5f)
                FeralisAudioService.Play(value ? "UI_ToggleOn" : "UI_ToggleOff");
        }
        void ValueChanged(float _)
        {
            // Only while this slider is the EventSystem's selected object, i.e. the user is
            // driving it.
            if (Available && EventSystem.current?.currentSelectedGameObject == gameObject)
                FeralisAudioService.Play("UI_Scroll");
        }
        void ChoiceChanged(int _)
        {
            // The 30-second window covers the time a dropdown list can stay open before a choice
            // is made.
            if (Available && Time.unscaledTime - _interacted < 30f)
                FeralisAudioService.Play("UI_Confirm");
        }
        public void OnPointerEnter(PointerEventData data) { if (Available) FeralisAudioService.Play("UI_Hover"); }
        public void OnSelect(BaseEventData data)
        {
            if (Available && (_control is TMP_InputField || _control is InputField))
                FeralisAudioService.Play("UI_TextFocus");
        }
        public void OnPointerDown(PointerEventData data)
        {
            // Right and middle presses neither play sounds nor count as interaction.
            if (!Available || data.button != PointerEventData.InputButton.Left) return;
            _interacted = Time.unscaledTime;
            if (_control is TMP_Dropdown || _control is Dropdown) FeralisAudioService.Play("UI_Dropdown");
        }
        public void OnSubmit(BaseEventData data)
        {
            if (!Available) return;
            _interacted = Time.unscaledTime;
            // Submit reaches the toggle first (this component is added after it), so isOn here is
            // the value after the change.
            if (_control is Toggle toggle) FeralisAudioService.Play(toggle.isOn ? "UI_ToggleOn" : "UI_ToggleOff");
        }
        void OnDestroy()
        {
            // Removes exactly the listeners added in Awake.
            if (_control is Button button) button.onClick.RemoveListener(Click);
            if (_control is Toggle toggle) toggle.onValueChanged.RemoveListener(ToggleChanged);
            if (_control is Slider slider) slider.onValueChanged.RemoveListener(ValueChanged);
            if (_control is TMP_Dropdown dropdown) dropdown.onValueChanged.RemoveListener(ChoiceChanged);
            if (_control is Dropdown legacyDropdown) legacyDropdown.onValueChanged.RemoveListener(ChoiceChanged);
        }
    }
}
