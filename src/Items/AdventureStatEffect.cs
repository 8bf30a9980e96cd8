/*
 * Defines a configurable item effect that gives the active companion a temporary percentage bonus
 * to one adventure stat for a set number of seconds. Validation is delegated to
 * TimedAdventureEffects.IsValid. TryPrepare requires an adventure use context with a living
 * companion, then captures the settings in a Prepared object. Nothing is written during the
 * persistent phase. The bonus is granted only through ApplyAfterCommit, after the item's
 * consumption has been saved.
 */
using SelroFen.Localization;
using UnityEngine;

namespace SelroFen.Items
{
    [CreateAssetMenu(menuName = "Feralis/Items/Effects/Temporary combat stat")]
    public sealed class AdventureStatEffect : ItemEffectDefinition
    {
        public AdventureStat stat;
        [Range(1f, 50f)]
        public float bonusPercent = 15f;
        [Range(1f, 1800f)]
        public float durationSeconds = 120f;
        /// <summary>
        /// The key includes the stat, so a consumable holding two of these effects for the same
        /// stat fails the distinct-key check in ConsumableItemType.
        /// </summary>
        public override string Key => "adventure-" + stat;
        public override bool IsValid => TimedAdventureEffects.IsValid(stat, bonusPercent, durationSeconds);

        public override string Summary
        {
            get
            {
                // Any stat other than Attack, Defense or MaximumHealth falls through to the speed
                // label.
                string name = stat == AdventureStat.Attack
                    ? LocalizationService.Select("Ataque", "Attack")
                    : stat == AdventureStat.Defense
                        ? LocalizationService.Select("Defensa", "Defense")
                        : stat == AdventureStat.MaximumHealth
                            ? LocalizationService.Select("Vida maxima", "Maximum health")
                            : LocalizationService.Select("Velocidad", "Speed");
                // With bonusPercent 15 and durationSeconds 120 the suffix is " +15% / 120 s"; the
                // 0.# format drops a zero fraction.
                return name + string.Format(" +{0:0.#}% / {1:0.#} s", bonusPercent, durationSeconds);
            }
        }

        public override bool TryPrepare(IItemUseContext context, out IPreparedItemEffect effect,
            out string message)
        {
            effect = null;
            // The failure text is set first so every early return below reports it; it is cleared
            // only on success.
            message = LocalizationService.Select("Necesitas un Feralis acompanante con vida.",
                "You need a living Feralis companion.");
            if (!IsValid || context is not IAdventureItemUseContext adventure
                         || string.IsNullOrEmpty(context.ActiveAnimalId) || context.AnimalHealth <= 0) return false;
            effect = new Prepared(adventure, stat, bonusPercent, durationSeconds);
            message = string.Empty;
            return true;
        }

        private sealed class Prepared : IPreparedItemEffect
        {
            private readonly IAdventureItemUseContext _context;
            private readonly AdventureStat _stat;
            private readonly float _percent;
            private readonly float _seconds;
            public Prepared(IAdventureItemUseContext context, AdventureStat stat, float percent, float seconds)
            {
                _context = context; _stat = stat; _percent = percent; _seconds = seconds;
            }
            public bool HasChange => true;
            /// <summary>
            /// HasChange is always true and both persistent steps are empty, because the stat bonus
            /// is only granted after commit.
            /// </summary>
            public void ApplyPersistent() { }
            public void RollbackPersistent() { }
            public void ApplyAfterCommit() => _context.GrantAdventureStat(_stat, _percent, _seconds);
        }
    }
}
