/*
 * Restores health on a persisted FeralisInstanceData, either from elapsed time or from a fixed
 * heal. The fraction lost to flooring is kept in healthRecoveryRemainder, so the next call adds it
 * back. Both paths first clamp current health into 0..max, can lift a defeated Feralis to 1, and
 * clear the remainder once health is full. Each returns whether current health changed.
 */
using System;

namespace SelroFen.Feralis
{
    /// <summary>
    /// Gradually recovers a persisted Feralis and carries the subhealth remainder
    /// so regeneration does not lose points to rounding.
    /// </summary>
    public static class FeralisHealthRecovery
    {
        public const double DefaultHealthPerMinute = 100d;
        public const double DefaultMaximumFullRecoveryMinutes = 10d;

        public static bool ApplyElapsedRecovery(
            FeralisInstanceData feralis,
            int maximumHealth,
            double elapsedSeconds,
            double healthPerMinute,
            double maximumFullRecoveryMinutes,
            bool reviveDefeated)
        {
            if (feralis == null) throw new ArgumentNullException(nameof(feralis));
            // Maximum health below 1 is raised to 1, so the clamp and the full-recovery rate stay
            // defined.
            maximumHealth = Math.Max(1, maximumHealth);
            int originalHealth = feralis.currentHealth;
            feralis.currentHealth = Math.Clamp(feralis.currentHealth, 0, maximumHealth);
            if (reviveDefeated && feralis.currentHealth <= 0) feralis.currentHealth = 1;

            double maximumSeconds = Math.Max(1d, maximumFullRecoveryMinutes * 60d);
            // Longer absences are enough for a full recovery, so elapsed time
            // is clamped to the full-recovery window before applying the rate.
            elapsedSeconds = Math.Min(maximumSeconds, Math.Max(0d, elapsedSeconds));
            if (feralis.currentHealth < maximumHealth && elapsedSeconds > 0d)
            {
                double configuredPointsPerSecond = Math.Max(0d, healthPerMinute) / 60d;
                double fullRecoveryPointsPerSecond = maximumHealth / maximumSeconds;
                // The rate is the faster of the configured rate and the rate that fills maximum
                // health within the window. Example: max 3000, 100 per minute (about 1.67/s) and a
                // 10-minute window give max(1.67, 5) = 5 points per second.
                double pointsPerSecond = Math.Max(configuredPointsPerSecond, fullRecoveryPointsPerSecond);
                double recovered = elapsedSeconds * pointsPerSecond + Math.Max(0d, feralis.healthRecoveryRemainder);
                // Checking before the cast keeps very large totals from overflowing int.
                int points = recovered >= int.MaxValue ? int.MaxValue : (int)Math.Floor(recovered);
                // Comparing points against the missing health, instead of adding them first,
                // avoids overflow when points is int.MaxValue.
                feralis.currentHealth = points >= maximumHealth - feralis.currentHealth
                    ? maximumHealth
                    : feralis.currentHealth + points;
                // Example: 7.4 recovered adds 7 points and keeps 0.4 for the next call.
                feralis.healthRecoveryRemainder = feralis.currentHealth >= maximumHealth ? 0d : recovered - points;
            }
            else if (feralis.currentHealth >= maximumHealth)
            {
                feralis.healthRecoveryRemainder = 0d;
            }
            return feralis.currentHealth != originalHealth;
        }

        public static bool Heal(
            FeralisInstanceData feralis,
            int maximumHealth,
            double healthPoints,
            bool reviveDefeated)
        {
            if (feralis == null) throw new ArgumentNullException(nameof(feralis));
            maximumHealth = Math.Max(1, maximumHealth);
            int originalHealth = Math.Clamp(feralis.currentHealth, 0, maximumHealth);
            feralis.currentHealth = originalHealth;
            // Without revive, a defeated Feralis stays at 0 and the call reports no change.
            if (!reviveDefeated && feralis.currentHealth <= 0) return false;
            if (reviveDefeated && feralis.currentHealth <= 0) feralis.currentHealth = 1;
            if (feralis.currentHealth >= maximumHealth)
            {
                feralis.healthRecoveryRemainder = 0d;
                // Here health changes only when a revive lifted it to 1 and maximum health is 1.
                return feralis.currentHealth != originalHealth;
            }

            // A negative heal counts as 0, but a stored remainder can still add a point.
            double recovered = Math.Max(0d, healthPoints) + Math.Max(0d, feralis.healthRecoveryRemainder);
            int points = recovered >= int.MaxValue ? int.MaxValue : (int)Math.Floor(recovered);
            feralis.currentHealth = points >= maximumHealth - feralis.currentHealth
                ? maximumHealth
                : feralis.currentHealth + points;
            feralis.healthRecoveryRemainder = feralis.currentHealth >= maximumHealth ? 0d : recovered - points;
            return feralis.currentHealth != originalHealth;
        }

        public static void ResetFractionalRecovery(FeralisInstanceData feralis)
        {
            if (feralis == null) throw new ArgumentNullException(nameof(feralis));
            feralis.healthRecoveryRemainder = 0d;
        }
    }
}
