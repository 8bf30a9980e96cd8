/*
 * Defines a healing effect that restores a fixed amount plus an optional percentage of the
 * companion's maximum health. TryPrepare computes the target health from the context up front.
 * PreparedHeal writes that value during the persistent phase and restores the earlier value if the
 * consumption is not saved.
 */
using System;
using SelroFen.Localization;
using UnityEngine;

namespace SelroFen.Items
{
    [CreateAssetMenu(menuName = "SelroFen/Items/Efectos/Curar animal", fileName = "Curacion")]
    public sealed class HealAnimalEffect : ItemEffectDefinition
    {
        [Min(1)] [InspectorName("Vida que restaura")] public int amount = 10;
        [Range(0f, 100f)]
        [Tooltip("Additional percentage of maximum health. Zero preserves fixed healing.")]
        public float maximumHealthPercent;

        public override string Key => "heal-animal";
        /// <summary>
        /// Either part may be zero, but not both, so amount 0 passes here when a percentage is set.
        /// </summary>
        public override bool IsValid => amount >= 0 && float.IsFinite(maximumHealthPercent) &&
            maximumHealthPercent >= 0f && maximumHealthPercent <= 100f &&
            (amount > 0 || maximumHealthPercent > 0f);

        /// <summary>
        /// A percentage of zero, or one that is not a number, shows the fixed-amount text.
        /// Otherwise the percentage comes first, and the fixed part is appended only when positive.
        /// </summary>
        public override string Summary => !(maximumHealthPercent > 0f)
            ? LocalizationService.Select($"Restaura {amount} de vida a tu Feralis",
                $"Restores {amount} health to your Feralis")
            : LocalizationService.Select(
                $"Restaura {maximumHealthPercent:0.#}% de vida maxima" +
                (amount > 0 ? $" + {amount}" : "") + " a tu Feralis",
                $"Restores {maximumHealthPercent:0.#}% maximum health" +
                (amount > 0 ? $" + {amount}" : "") + " to your Feralis");

        public override bool TryPrepare(IItemUseContext context, out IPreparedItemEffect effect,
            out string message)
        {
            effect = null;
            message = LocalizationService.Select("Necesitas un Feralis acompanante con vida.",
                "You need a living Feralis companion.");
            if (!IsValid || string.IsNullOrEmpty(context.ActiveAnimalId) || context.AnimalHealth <= 0) return false;
            int before = context.AnimalHealth;
            // The percentage part rounds up: amount 10, maximum 85 and 10 percent give 10 +
            // ceil(8.5) = 19.
            long restored = amount + (long)Math.Ceiling(
                context.MaximumAnimalHealth * (double)maximumHealthPercent / 100d);
            // The cap is the larger of current and maximum health, so health already above maximum
            // is not lowered. From 70 with maximum 85 the result is min(85, 89) = 85.
            int after = (int)Math.Min(Math.Max(before, context.MaximumAnimalHealth),
                before + restored);
            effect = new PreparedHeal(context, before, after);
            message = string.Empty;
            return true;
        }

        private sealed class PreparedHeal : IPreparedItemEffect
        {
            private readonly IItemUseContext _context;
            private readonly int _before;
            private readonly int _after;

            public PreparedHeal(IItemUseContext context, int before, int after)
            {
                _context = context;
                _before = before;
                _after = after;
            }

            /// <summary>
            /// At full health, after equals before, so this effect reports no change.
            /// </summary>
            public bool HasChange => _after > _before;
            public void ApplyPersistent() => _context.AnimalHealth = _after;
            public void RollbackPersistent() => _context.AnimalHealth = _before;
            public void ApplyAfterCommit() { }
        }
    }
}
