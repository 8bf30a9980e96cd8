/*
 * A Unity asset describing one item: its ID, names and descriptions in two languages, world
 * prefab, icon, rarity, discard flag and shared item type. Category, use and food behaviour,
 * summaries and discard permission are read from itemType through casts. The category falls back
 * to a hidden stored value when no type is set.
 */
using SelroFen.Localization;
using System;
using UnityEngine;
using UnityEngine.Serialization;

namespace SelroFen.Items
{
    /// Universal source of truth for one item's world, inventory, drop tables, and effects.
    [CreateAssetMenu(fileName = "Item", menuName = "SelroFen/Items/Definicion")]
    public sealed class WorldItemDefinition : ScriptableObject
    {
        public string itemId = string.Empty;
        [Tooltip("Nombre visible en español; nunca usar el ID persistente como nombre para el jugador.")]
        public string displayName = string.Empty;
        [Tooltip("Display name in English. Falls back to the Spanish name when empty.")]
        public string displayNameEnglish = string.Empty;
        public GameObject worldPrefab;
        public Sprite icon;
        public ItemRarity rarity;
        [Tooltip("Tipo compartido: material, mision o consumible con efectos reutilizables.")]
        public ItemTypeDefinition itemType;
        public bool canDiscard = true;
        /// <summary>
        /// FormerlySerializedAs loads values saved under the old "category" field name into this
        /// hidden field.
        /// </summary>
        [SerializeField, HideInInspector, FormerlySerializedAs("category")]
        private ItemCategory legacyCategory;
        [SerializeField, HideInInspector]
        private int restoreActiveAnimalHealth;
        [SerializeField, HideInInspector]
        private MovementEffectTarget movementSpeedTarget;
        [SerializeField, HideInInspector]
        private float movementSpeedBonusPercent;
        [SerializeField, HideInInspector]
        private float movementSpeedDurationSeconds = 30;
        [TextArea] public string description = string.Empty;
        [TextArea] public string descriptionEnglish = string.Empty;
        /// <summary>
        /// A blank or whitespace result from Select is replaced by the localized "item.unknown"
        /// text; any other label is trimmed.
        /// </summary>
        public string LocalizedDisplayName
        {
            get
            {
                string label = LocalizationService.Select(displayName, displayNameEnglish);
                return string.IsNullOrWhiteSpace(label) ? LocalizationService.Get("item.unknown") : label.Trim();
            }
        }
        public ItemCategory category =>
            itemType != null ? itemType.Category : legacyCategory;
        public IUsableItem UseBehavior => itemType as IUsableItem;
        public IFeralisFood FoodBehavior => itemType as IFeralisFood;
        /// <summary>
        /// itemType may implement either interface, both or neither, and a missing one counts as
        /// false.
        /// </summary>
        public bool HasUsableEffect => UseBehavior?.IsUsable == true || FoodBehavior?.IsValid == true;
        /// <summary>
        /// All three must hold: the asset's own flag, a non-null itemType, and that type's
        /// permission.
        /// </summary>
        public bool CanDiscard => canDiscard && itemType != null && itemType.AllowsDiscard;
        /// <summary>
        /// ?? skips only null, so an empty food summary wins over the use summary.
        /// </summary>
        public string UseSummary => FoodBehavior?.Summary ?? UseBehavior?.UseSummary ?? string.Empty;
        public string LocalizedDescription => LocalizationService.Select(description, descriptionEnglish);
    }
}
