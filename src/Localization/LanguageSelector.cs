/*
 * Drives a two-button language picker: the buttons call LocalizationService to switch language,
 * and the selector redraws whenever LocalizationService raises LanguageChanged. Click listeners
 * are paired in Awake and OnDestroy, while the language event is paired in OnEnable and OnDisable,
 * so a disabled selector stops redrawing but keeps its button wiring. Refresh runs right after
 * subscribing, so the view matches the current language on every enable.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SelroFen.Localization
{
    public sealed class LanguageSelector : MonoBehaviour
    {
        /// <summary>
        /// Every serialized reference is optional; each use is null-checked, so a selector with
        /// only some of these assigned still works.
        /// </summary>
        [SerializeField] private Button spanishButton;
        [SerializeField] private Button englishButton;
        [SerializeField] private Image spanishSelected;
        [SerializeField] private Image englishSelected;

        private void Awake()
        {
            if (spanishButton != null) spanishButton.onClick.AddListener(UseSpanish);
            if (englishButton != null) englishButton.onClick.AddListener(UseEnglish);
        }

        private void OnEnable()
        {
            LocalizationService.LanguageChanged += Refresh;
            Refresh();
        }

        private void OnDisable() => LocalizationService.LanguageChanged -= Refresh;

        private void OnDestroy()
        {
            if (spanishButton != null) spanishButton.onClick.RemoveListener(UseSpanish);
            if (englishButton != null) englishButton.onClick.RemoveListener(UseEnglish);
        }

        /// <summary>
        /// Marks exactly one language as selected by setting the indicator images and button colors
        /// for Spanish and English to opposite states from the single IsSpanish flag.
        /// </summary>
        private void Refresh()
        {
            bool spanish = LocalizationService.IsSpanish;
            if (spanishSelected != null) spanishSelected.enabled = spanish;
            if (englishSelected != null) englishSelected.enabled = !spanish;
            Style(spanishButton, spanish);
            Style(englishButton, !spanish);
        }

        private static void Style(Button button, bool selected)
        {
            if (button == null) {
                return;
            }
            // Button.colors is a struct, so the copy is edited and assigned back; editing the copy
            // alone would not change the button. Unselected buttons get a fixed non-white tint.
            var colors = button.colors;
            colors.normalColor = selected ? Color.white : new Color(0.48f, 0.59f, 0.68f, 1f);
            button.colors = colors;
        }

        public void UseSpanish() => LocalizationService.SetSpanish();
        public void UseEnglish() => LocalizationService.SetEnglish();

        /// <summary>
        /// When IsSpanish is false, whatever the current language is, this switches to Spanish.
        /// </summary>
        public void ToggleLanguage() =>
            LocalizationService.SetLanguage(LocalizationService.IsSpanish
                ? GameLanguage.English
                : GameLanguage.Spanish);
    }
}
