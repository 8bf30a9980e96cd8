/*
 * Holds the configuration for food a companion eats: eating time, bite fraction, health restored,
 * and the whole and bitten prefabs. These values are exposed through the IFeralisFood properties.
 */
using SelroFen.Localization;
using UnityEngine;

namespace SelroFen.Items
{
    [CreateAssetMenu(menuName = "SelroFen/Items/Tipos/Comida Feralis",
        fileName = "FeralisFood")]
    public sealed class FeralisFoodItemType : ItemTypeDefinition, IFeralisFood
    {
        [Min(0.5f)] public float eatingSeconds = 4f;
        [Range(0.1f, 0.9f)] public float biteFraction = 0.45f;
        [Min(0)] public int restoreHealth = 10;
        public GameObject wholePrefab;
        public GameObject bittenPrefab;

        public override ItemCategory Category => ItemCategory.Consumable;
        /// <summary>
        /// The runtime check repeats the inspector ranges. It also rejects non-finite eating times
        /// and anything over 60 seconds, since the attributes only constrain edits made in the
        /// inspector.
        /// </summary>
        public bool IsValid => !float.IsNaN(eatingSeconds) && !float.IsInfinity(eatingSeconds)
            && eatingSeconds >= .5f && eatingSeconds <= 60f && biteFraction >= .1f &&
            biteFraction <= .9f && restoreHealth >= 0;
        public float EatingSeconds => eatingSeconds;
        public float BiteFraction => biteFraction;
        public int RestoreHealth => restoreHealth;
        public GameObject WholePrefab => wholePrefab;
        public GameObject BittenPrefab => bittenPrefab;
        public string Summary => LocalizationService.Select(
            $"Alimenta a tu Feralis. Recupera {restoreHealth} de vida al terminar de comer.",
            $"Feed your Feralis. Restores {restoreHealth} health after eating.");
    }
}
