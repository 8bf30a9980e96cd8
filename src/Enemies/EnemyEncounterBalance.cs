/*
 * Scales enemy stats and damage for encounters. CalculateStats takes level-only stats from
 * FeralisStatCalculator, multiplies health and defense, and leaves attack and speed untouched.
 * ScaleDamage applies the same boss factor to outgoing damage, and every scaled value rounds half
 * away from zero with a floor of 1.
 */
using System;
using SelroFen.Feralis;

namespace SelroFen.Enemies
{
    public static class EnemyEncounterBalance
    {
        public const int BossMultiplier = 3;

        public static FeralisStats CalculateStats(FeralisDefinition definition, EnemySpawnSettings settings)
        {
            var stats = FeralisStatCalculator.Calculate(definition, settings.level);
            // Bosses ignore the configured multiplier. Otherwise NaN or infinity falls back to 1,
            // and finite values are clamped to 1–20, so 0.5 becomes 1 and 30 becomes 20.
            double healthMultiplier = settings.isBoss ? BossMultiplier :
                float.IsFinite(settings.healthMultiplier) ? Math.Clamp(settings.healthMultiplier, 1f, 20f) : 1f;
            double defenseMultiplier = settings.isBoss ? BossMultiplier : 1d;
            return new FeralisStats(
                Scale(stats.MaximumHealth, healthMultiplier),
                stats.Attack,
                Scale(stats.Defense, defenseMultiplier),
                stats.Speed);
        }

        public static int ScaleDamage(int normalDamage, bool isBoss) => Scale(normalDamage, isBoss ? BossMultiplier : 1);

        /// <summary>
        /// Example: 7 × 1.5 = 10.5 rounds to 11. A product above int.MaxValue is clamped before the
        /// cast, so the cast cannot overflow.
        /// </summary>
        private static int Scale(int value, double multiplier)
            => (int)Math.Clamp(Math.Round(value * multiplier, MidpointRounding.AwayFromZero), 1, int.MaxValue);
    }
}
