/*
 * Formats item counts as invariant-culture text, either exact or shortened with k, m and b
 * suffixes.
 */
using System;
using System.Globalization;

namespace SelroFen.Items
{
    public static class ItemQuantityFormatter
    {
        public static string Compact(long quantity)
        {
            // Negatives show as 0 and division truncates, so 1999 gives "1k" and 2500000 gives
            // "2m". A trillion or more shows "999b+".
            quantity = Math.Max(0L, quantity);
            if (quantity < 1000L) return Exact(quantity);
            if (quantity < 1000000L) return Exact(quantity / 1000L) + "k";
            if (quantity < 1000000000L) return Exact(quantity / 1000000L) + "m";
            if (quantity < 1000000000000L) return Exact(quantity / 1000000000L) + "b";
            return "999b+";
        }

        public static string Exact(long quantity) =>
            quantity.ToString(CultureInfo.InvariantCulture);
    }
}
