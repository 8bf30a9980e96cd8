/*
 * Defines a temporary movement speed bonus for the player, the active companion, or both, chosen
 * by target. Validation is delegated to TimedMovementSpeedEffects.IsValid. TryPrepare only checks
 * preconditions and captures the settings. The bonus is granted through the context in
 * ApplyAfterCommit, after consumption is saved, so there is nothing to roll back.
 */
using SelroFen.Localization;
using UnityEngine;

namespace SelroFen.Items
{
    [CreateAssetMenu(menuName = "SelroFen/Items/Efectos/Velocidad temporal",
        fileName = "Velocidad")]
    public sealed class MovementSpeedEffect : ItemEffectDefinition
    {
        [Range(0f, 300f)] [InspectorName("Velocidad extra (%)")] public float bonusPercent = 20f;
        [Min(0f)] [InspectorName("Duracion (segundos)")] public float durationSeconds = 30f;
        [InspectorName("Destinatario")] public MovementEffectTarget target;

        /// <summary>
        /// The key includes the target, so one consumable can hold one speed effect per target
        /// value without failing the distinct-key check.
        /// </summary>
        public override string Key => "movement-" + target;
        public override bool IsValid => TimedMovementSpeedEffects.IsValid(target, bonusPercent,
            durationSeconds);
        /// <summary>
        /// For bonus 20, 30 seconds and the player target, the English variant reads "Movement
        /// speed +20% / 30 s (Player)". Any target other than the first two is labelled as both.
        /// </summary>
        public override string Summary => LocalizationService.Select("Velocidad", "Movement speed")
            + $" +{bonusPercent:0.#}% / {durationSeconds:0.#} s ("
            + (target == MovementEffectTarget.Player ? LocalizationService.Select("Jugador", "Player")
                : target == MovementEffectTarget.ActiveAnimal
                    ? LocalizationService.Select("Feralis acompanante", "Feralis companion")
                    : LocalizationService.Select("Tu y tu Feralis", "You and your Feralis")) + ")";

        public override bool TryPrepare(IItemUseContext context, out IPreparedItemEffect effect,
            out string message)
        {
            effect = null;
            message = LocalizationService.Select("Necesitas un Feralis acompanante con vida.",
                "You need a living Feralis companion.");
            if (!IsValid || string.IsNullOrWhiteSpace(context.ItemId)) return false;
            // A player-only effect needs no companion; every other target requires a companion id
            // and positive health.
            if (target != MovementEffectTarget.Player &&
                (string.IsNullOrEmpty(context.ActiveAnimalId) || context.AnimalHealth <= 0))
                return false;
            effect = new PreparedSpeed(context, Key, target, bonusPercent, durationSeconds);
            message = string.Empty;
            return true;
        }

        private sealed class PreparedSpeed : IPreparedItemEffect
        {
            private readonly IItemUseContext _context;
            private readonly string _key;
            private readonly MovementEffectTarget _target;
            private readonly float _percent;
            private readonly float _seconds;

            public PreparedSpeed(IItemUseContext context, string key, MovementEffectTarget target,
                float percent, float seconds)
            {
                _context = context; _key = key; _target = target;
                _percent = percent; _seconds = seconds;
            }

            public bool HasChange => true;
            public void ApplyPersistent() { }
            public void RollbackPersistent() { }
            public void ApplyAfterCommit() =>
                _context.GrantMovementSpeed(_key, _target, _percent, _seconds);
        }
    }
}
