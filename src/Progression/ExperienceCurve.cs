/*
 * Computes the experience needed to leave a level as the ceiling of BaseExperience times level
 * raised to Exponent, with both parameters floored in the constructor so the curve stays positive.
 */
using System;

namespace SelroFen.Progression
{
    public sealed class ExperienceCurve
    {
        public const int MinimumLevel = 1;
        public const int MaximumLevel = 200;

        public double BaseExperience { get; }
        public double Exponent { get; }

        public ExperienceCurve(double baseExperience, double exponent)
        {
            BaseExperience = Math.Max(1d, baseExperience);
            Exponent = Math.Max(.01d, exponent);
        }

        public long RequiredForNextLevel(int level)
        {
            // The cap level needs nothing more; for example base 100, exponent 1.5 and level 4
            // give 100 × 8 = 800.
            if (level >= MaximumLevel) return 0;
            level = Math.Clamp(level, MinimumLevel, MaximumLevel);
            var value = Math.Ceiling(BaseExperience * Math.Pow(level, Exponent));
            return value >= long.MaxValue ? long.MaxValue : Math.Max(1L, (long)value);
        }
    }
}
