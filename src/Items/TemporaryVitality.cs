/*
 * Maps a stored vitality amount between a base maximum and an effective maximum, so storage stays
 * on the base scale while the visible value uses the effective one. Visible and Stored scale
 * proportionally and clamp any positive result to between 1 and the target maximum; Damage charges
 * visible damage against storage.
 */
using System;

namespace SelroFen.Items
{
    public static class TemporaryVitality
    {
        public static int Visible(int stored, int baseMaximum, int effectiveMaximum)
        {
            if (stored <= 0) return 0;
            double visible = (double)stored * effectiveMaximum / Math.Max(1, baseMaximum);
            return (int)Math.Clamp(Math.Round(visible), 1.0, effectiveMaximum);
        }

        public static int Stored(int visible, int baseMaximum, int effectiveMaximum)
        {
            if (visible <= 0) return 0;
            double stored = (double)visible * baseMaximum / Math.Max(1, effectiveMaximum);
            return (int)Math.Clamp(Math.Round(stored), 1.0, baseMaximum);
        }

        public static int Damage(int stored, int damage, int baseMaximum, int effectiveMaximum)
        {
            if (damage <= 0) return stored;
            int currentVisible = Visible(stored, baseMaximum, effectiveMaximum);
            if (damage >= currentVisible) return 0;
            // The cost rounds up. For example, with stored 50, base 100 and effective 200, the
            // visible value is 100, and damage 30 costs ceil(15.0) = 15, leaving 35.
            int cost = (int)Math.Min(int.MaxValue,
                Math.Ceiling((double)damage * baseMaximum / Math.Max(1, effectiveMaximum)));
            return Math.Max(0, stored - cost);
        }
    }
}
