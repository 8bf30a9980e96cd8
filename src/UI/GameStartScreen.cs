/*
 * Shows a title prompt that pulses, and starts login when a keyboard key or gamepad button is
 * pressed after a short debounce. Awake hooks the optional button to Continue. OnEnable arms the
 * debounce and subscribes to language changes, and OnDisable unsubscribes. Continue and Update
 * both do nothing while the audio settings view or the tutorial is open. Continue calls Login on a
 * LoginController found on this object or its parents.
 */
using SelroFen.Auth;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace SelroFen.UI
{
    public sealed class GameStartScreen : MonoBehaviour
    {
        public Button continueButton;
        public TMP_Text prompt;

        /// <summary>
        /// Unscaled time before which Update ignores input. It is set 0.35 s after enable and
        /// pushed 0.25 s ahead on every frame an overlay is open.
        /// </summary>
        float _readyAt;
        void Awake()
        {
            if (prompt == null) prompt = transform.Find("Title")?.GetComponent<TMP_Text>();
            if (continueButton != null) continueButton.onClick.AddListener(Continue);
        }
        void OnEnable()
        {
            _readyAt = Time.unscaledTime + 0.35f;
            Refresh();
            Localization.LocalizationService.LanguageChanged += Refresh;
        }
        void OnDisable()
        {
            Localization.LocalizationService.LanguageChanged -= Refresh;
        }
        void Refresh()
        {
            if (prompt != null) prompt.text = Localization.LocalizationService.Select(
                "Presiona cualquier tecla para comenzar",
                "Press any key to begin");
        }
        public void Continue()
        {
            if ((Audio.FeralisAudioSettingsView.Instance?.IsOpen ?? false) ||
                (TutorialCoordinator.Instance?.IsOpen ?? false)) return;
            GetComponentInParent<LoginController>().Login();
        }
        void Update()
        {
            if (prompt != null)
            {
                var color = prompt.color;
                // Alpha swings between 0.6 and 1.0 with a period of π seconds. Unscaled time keeps
                // it pulsing when the time scale is zero.
                color.a = 0.8f + 0.2f * Mathf.Sin(Time.unscaledTime * 2f);
                prompt.color = color;
            }
            if ((Audio.FeralisAudioSettingsView.Instance?.IsOpen ?? false) ||
                (TutorialCoordinator.Instance?.IsOpen ?? false))
            {
                // Restart the debounce while an overlay owns input.
                _readyAt = Time.unscaledTime + 0.25f;
                return;
            }
            if (!Application.isFocused || Time.unscaledTime < _readyAt ||
                (Audio.FeralisAudioSettingsView.Instance?.IsOpen ?? false) ||
                (TutorialCoordinator.Instance?.IsOpen ?? false)) return;
            if (Keyboard.current?.anyKey.wasPressedThisFrame == true) { Continue(); return; }
            // Every button-type control on every connected gamepad counts, and the first press
            // found calls Continue once and stops the scan.
            foreach (var gamepad in Gamepad.all)
                foreach (var control in gamepad.allControls)
                    if (control is ButtonControl button && button.wasPressedThisFrame)
                    { Continue(); return; }
        }
    }
}
