/*
 * Validates a list of stacks to be granted and merges repeated item ids into one stack each.
 */
using System;
using System.Collections.Generic;

namespace SelroFen.Items
{
    public static class ItemBundle
    {
        public const int MaximumEntries = 128;

        public static bool TryNormalize(IReadOnlyList<InventoryStack> source,
            out List<InventoryStack> result)
        {
            result = null;
            // Between 1 and MaximumEntries items are allowed, and the same constant also caps the
            // length of each item id.
            if (source == null || source.Count == 0 || source.Count > MaximumEntries) return false;
            var totals = new Dictionary<string, InventoryStack>(StringComparer.Ordinal);
            var ordered = new List<InventoryStack>(source.Count);
            foreach (InventoryStack item in source)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.itemId) ||
                    item.itemId.Length > MaximumEntries || item.quantity <= 0L) return false;
                // Repeated ids are summed into the first occurrence, and the order of first
                // appearance is kept: [a:2, b:1, a:3] becomes [a:5, b:1].
                if (totals.TryGetValue(item.itemId, out InventoryStack existing))
                {
                    if (item.quantity > long.MaxValue - existing.quantity) return false;
                    existing.quantity += item.quantity;
                    continue;
                }
                // Copies are made so the caller's stacks are never changed.
                InventoryStack normalized = new() { itemId = item.itemId, quantity = item.quantity };
                totals.Add(normalized.itemId, normalized);
                ordered.Add(normalized);
            }
            result = ordered;
            return true;
        }
    }
}
