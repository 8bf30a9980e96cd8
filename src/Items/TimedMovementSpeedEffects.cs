/*
 * Tracks timed movement speed boosts for the player and for animals. Apply drops expired entries,
 * and any entry from the same source on the same stored animal, before adding the new one.
 * GetMultiplier returns the largest live multiplier that applies and prunes expired entries as it
 * scans, so reading also mutates the list.
 */
using System;
using System.Collections.Generic;

namespace SelroFen.Items
{
    /// <summary>
    /// Movement speed boosts keyed by source and animal; Player boosts are stored with an empty
    /// animal ID.
    /// </summary>
    public sealed class TimedMovementSpeedEffects
    {
        private readonly List<Effect> _effects = new();

        /// <summary>
        /// Target byte values 0 to 2 pass, percent must lie in (0, 300] and seconds in (0, 86400];
        /// NaN fails every comparison and is rejected.
        /// </summary>
        public static bool IsValid(MovementEffectTarget target, float percent, float seconds)
        {
            return (byte)target <= 2
                && percent > 0f && percent <= 300f
                && seconds > 0f && seconds <= 86400f;
        }

        public bool Apply(string sourceId, MovementEffectTarget target, float percent, float seconds,
            string animalId, double now)
        {
            if (!IsValid(target, percent, seconds) || string.IsNullOrWhiteSpace(sourceId)
                || double.IsNaN(now) || double.IsInfinity(now)
                || (target != MovementEffectTarget.Player && string.IsNullOrWhiteSpace(animalId))) return false;
            // Player effects ignore the animal ID so one source keeps a single Player entry.
            string storedAnimal = target == MovementEffectTarget.Player ? string.Empty : animalId;
            // Iterates backwards so that RemoveAt does not shift entries that have not been
            // visited yet.
            for (int i = _effects.Count - 1; i >= 0; i--)
                if (_effects[i].EndsAt <= now
                    || (_effects[i].SourceId == sourceId
                        && _effects[i].AnimalId == storedAnimal)) _effects.RemoveAt(i);
            _effects.Add(new Effect
            {
                SourceId = sourceId,
                AnimalId = storedAnimal,
                Target = target,
                Multiplier = 1f + percent / 100f,
                EndsAt = now + seconds
            });
            return true;
        }

        /// <summary>
        /// A null animalId asks for the player multiplier and counts every target except
        /// ActiveAnimal. A non-null ID counts only non-Player entries stored under that exact ID.
        /// With no match the result is 1, and boosts of 20% and 50% together give 1.5, not 1.8.
        /// </summary>
        public float GetMultiplier(double now, string animalId = null)
        {
            float best = 1f;
            for (int i = _effects.Count - 1; i >= 0; i--)
            {
                var effect = _effects[i];
                if (effect.EndsAt <= now)
                {
                    _effects.RemoveAt(i);
                    continue;
                }
                bool applies = animalId == null
                    ? effect.Target != MovementEffectTarget.ActiveAnimal
                    : effect.Target != MovementEffectTarget.Player && effect.AnimalId == animalId;
                if (applies) best = Math.Max(best, effect.Multiplier);
            }
            return best;
        }

        private struct Effect
        {
            public string SourceId;
            public string AnimalId;
            public MovementEffectTarget Target;
            public float Multiplier;
            public double EndsAt;
        }
    }
}
