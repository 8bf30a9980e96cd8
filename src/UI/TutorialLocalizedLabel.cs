/*
 * Sets its TMP_Text to the Spanish or English string chosen by LocalizationService, refreshing on
 * each language change while enabled and once on every enable to catch changes missed while
 * disabled.
 */
using UnityEngine;
using TMPro;
using SelroFen.Localization;

namespace SelroFen.UI
{
    // Texto localizado de la escena tutorial.
    [RequireComponent(typeof(TMP_Text))]
    public sealed class TutorialLocalizedLabel : MonoBehaviour
    {
        [SerializeField, TextArea] private string spanish;
        [SerializeField, TextArea] private string english;
        TMP_Text _label;

        void OnEnable() { _label = GetComponent<TMP_Text>(); LocalizationService.LanguageChanged += Refresh; Refresh(); }
        void OnDisable() { LocalizationService.LanguageChanged -= Refresh; }
        void Refresh() { _label.text = LocalizationService.Select(spanish, english); }
    }
}
