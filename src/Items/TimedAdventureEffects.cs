/*
 * Keeps timed percentage boosts to an animal's adventure stats. Apply validates the input and
 * removes expired doses, plus any earlier dose from the same source for the same animal and stat,
 * before adding the new one, so a source refreshes its dose rather than stacking it. Multiplier
 * returns the strongest live dose for an animal and stat, not a product of doses, and ApplyTo
 * scales an integer by that value.
 */
using System;
using System.Collections.Generic;

namespace SelroFen.Items
{
    public sealed class TimedAdventureEffects
    {
        private readonly List<Dose> _doses = new();

        /// <summary>
        /// Only stat values 0 to 3, read as a byte, pass. Percent must lie in (0, 50] and seconds
        /// in (0, 1800], and NaN or infinity fails.
        /// </summary>
        public static bool IsValid(AdventureStat stat, float percent, float seconds) =>
            (byte)stat <= 3
            && float.IsFinite(percent) && percent > 0f && percent <= 50f
            && float.IsFinite(seconds) && seconds > 0f && seconds <= 1800f;

        public bool Apply(string source, string animal, AdventureStat stat,
            float percent, float seconds, double now)
        {
            if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(animal)
                || !double.IsFinite(now) || !IsValid(stat, percent, seconds)) return false;
            _doses.RemoveAll(d => d.Expires <= now
                || (d.Source == source && d.Animal == animal && d.Stat == stat));
            _doses.Add(new Dose
            {
                Source = source,
                Animal = animal,
                Stat = stat,
                Multiplier = 1f + percent / 100f,
                Expires = now + seconds
            });
            return true;
        }

        public float Multiplier(string animal, AdventureStat stat, double now)
        {
            if (!double.IsFinite(now)) return 1f;
            float value = 1f;
            for (int i = _doses.Count - 1; i >= 0; i--)
            {
                var d = _doses[i];
                if (d.Expires > now && d.Animal == animal && d.Stat == stat)
                    value = Math.Max(value, d.Multiplier);
            }
            return value;
        }

        /// <summary>
        /// Rounds half away from zero and caps at int.MaxValue; for example, 10 with a 1.25
        /// multiplier gives 12.5, which becomes 13.
        /// </summary>
        public int ApplyTo(int value, string animal, AdventureStat stat, double now) =>
            (int)Math.Min(int.MaxValue,
                Math.Round((double)value * Multiplier(animal, stat, now), MidpointRounding.AwayFromZero));

        public bool RemoveExpired(double now) =>
            _doses.RemoveAll(d => d.Expires <= now) > 0;

        private struct Dose
        {
            public string Source;
            public string Animal;
            public AdventureStat Stat;
            public float Multiplier;
            public double Expires;
        }
    }
}
