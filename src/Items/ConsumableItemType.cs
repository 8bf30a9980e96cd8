/*
 * Defines a consumable item type built from a list of shared effect assets and drives its use in
 * two steps. TryPrepare asks each effect to prepare against the use context and bundles the
 * results into a PreparedItemUse, which the caller then commits. UseSummary builds the display
 * text and collapses four matching stat bonuses into one line.
 */
using SelroFen.Localization;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SelroFen.Items
{
    [CreateAssetMenu(menuName = "SelroFen/Items/Tipos/Consumible",
        fileName = "Consumible")]
    public sealed class ConsumableItemType : ItemTypeDefinition, IUsableItem
    {
        [Tooltip("Efectos compartidos. Editar un efecto actualiza todos los tipos que lo usan.")]
        public List<ItemEffectDefinition> effects = new();

        public override ItemCategory Category => ItemCategory.Consumable;
        /// <summary>
        /// The item is usable only with at least one effect, no null or invalid effect, and no two
        /// effects sharing a Key.
        /// </summary>
        public bool IsUsable => effects != null && effects.Count > 0
                                && effects.All(e => e != null && e.IsValid)
                                && effects.Select(e => e.Key).Distinct().Count() == effects.Count;

        /// <summary>
        /// True only for exactly four AdventureStatEffect entries on four different stats, each
        /// with the same bonus and duration as the first entry.
        /// </summary>
        public bool HasUniformAllStatsBonus => effects != null && effects.Count == 4
            && effects.All(e => e is AdventureStatEffect)
            && effects.Cast<AdventureStatEffect>().Select(e => e.stat).Distinct().Count() == 4
            && effects.Cast<AdventureStatEffect>().All(e => e.bonusPercent ==
                ((AdventureStatEffect)effects[0]).bonusPercent && e.durationSeconds ==
                ((AdventureStatEffect)effects[0]).durationSeconds);

        public string UseSummary
        {
            get
            {
                if (effects == null) return string.Empty;
                if (HasUniformAllStatsBonus)
                {
                    AdventureStatEffect first = (AdventureStatEffect)effects[0];
                    // Whole minutes are shown in minutes: 120 seconds gives "2 min", while 90
                    // seconds stays "90 s".
                    string duration = first.durationSeconds % 60f == 0f
                        ? string.Format("{0:0.#} min", first.durationSeconds / 60f)
                        : string.Format("{0:0.#} s", first.durationSeconds);
                    return LocalizationService.Select(
                        "Vida, ataque, defensa y velocidad",
                        "Health, attack, defense and speed")
                        + string.Format(" +{0:0.#}% / {1} (Feralis)", first.bonusPercent, duration);
                }
                // Otherwise each non-null effect contributes its own summary on a separate line.
                return string.Join("\n", effects.Where(e => e != null).Select(e => e.Summary));
            }
        }

        public bool TryPrepare(IItemUseContext context, out PreparedItemUse use, out string message)
        {
            use = null;
            message = LocalizationService.Select("Este item no se puede usar ahora.",
                "This item cannot be used now.");
            if (context == null || !IsUsable) return false;
            var prepared = new List<IPreparedItemEffect>();
            foreach (ItemEffectDefinition effect in effects)
            {
                // The first effect that fails stops preparation, and its message reaches the
                // caller through the out parameter.
                if (!effect.TryPrepare(context, out IPreparedItemEffect preparedEffect,
                        out message) || preparedEffect == null) return false;
                prepared.Add(preparedEffect);
            }
            // Every effect was prepared, but if none would change anything the item is refused and
            // no PreparedItemUse is returned. A heal at or above maximum health is one such case.
            if (!prepared.Any(e => e.HasChange))
            {
                message = LocalizationService.Select("El item no tiene efecto en este momento.",
                    "The item has no effect right now.");
                return false;
            }
            use = new PreparedItemUse(prepared);
            message = string.Empty;
            return true;
        }
    }
}
