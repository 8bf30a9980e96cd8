/*
 * Designer asset holding the header icon and the Spanish and English texts for a Feralis exchange
 * screen. Each text property returns one language through LocalizationService.Select. An optional
 * catalog can replace the recipes offered.
 */
using SelroFen.Localization;
using UnityEngine;

namespace SelroFen.Feralis
{
    [CreateAssetMenu(menuName = "SelroFen/Feralis/Perfil de intercambio", fileName = "FeralisExchange")]
    public sealed class FeralisExchangeDefinition : ScriptableObject
    {
        public Sprite headerIcon;
        public string titleSpanish = "INTERCAMBIO FERALIS";
        public string titleEnglish = "FERALIS EXCHANGE";
        [TextArea] public string descriptionSpanish = "Reúne la Data necesaria para obtener este Feralis.";
        [TextArea] public string descriptionEnglish = "Collect the required Data to obtain this Feralis.";
        public string currencySpanish = "Data";
        public string currencyEnglish = "Data";
        public string ownedLabelSpanish = "Data actuales:";
        public string ownedLabelEnglish = "Current Data:";
        [Tooltip("Opcional: cambia las recetas y sus costes para este NPC. La reserva y las probabilidades Shiny siguen siendo globales.")]
        public FeralisAcquisitionCatalog recipeCatalog;

        /// <summary>
        /// Both language strings are stored, and the choice between them is made on every read
        /// rather than cached.
        /// </summary>
        public string Title => LocalizationService.Select(titleSpanish, titleEnglish);
        public string Description => LocalizationService.Select(descriptionSpanish, descriptionEnglish);
        public string Currency => LocalizationService.Select(currencySpanish, currencyEnglish);
        public string OwnedLabel => LocalizationService.Select(ownedLabelSpanish, ownedLabelEnglish);
    }
}
