/*
 * Accepts each chest loot result once per receipt, validates it, and forwards it with a copied
 * entry array to Received subscribers. A bounded first-in-first-out history rejects replays of
 * recent receipts. The history keeps receipt strings in a set for lookup and in a queue for age.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SelroFen.Items
{
    public static class ChestLootNotifications
    {
        private const int HistoryLimit = 256;
        private static readonly HashSet<string> Receipts = new(StringComparer.Ordinal);
        private static readonly Queue<string> Order = new();
        public static event Action<ChestLootResult> Received;

        public static bool Apply(ChestLootResult result)
        {
            if (Application.isBatchMode || string.IsNullOrWhiteSpace(result.Receipt) ||
                result.Receipt.Length > 128 || result.Entries == null ||
                result.Entries.Length > ItemBundle.MaximumEntries || Receipts.Contains(result.Receipt)) return false;
            // Every entry needs an id, a positive quantity and an id not repeated in the result. A
            // failure here returns before the receipt is recorded, so the same receipt can still
            // be applied later.
            HashSet<string> seen = new(StringComparer.Ordinal);
            foreach (InventoryEntrySnapshot entry in result.Entries)
                if (string.IsNullOrWhiteSpace(entry.ItemId) || entry.Quantity <= 0L ||
                    !seen.Add(entry.ItemId)) return false;
            Receipts.Add(result.Receipt);
            Order.Enqueue(result.Receipt);
            while (Order.Count > HistoryLimit) Receipts.Remove(Order.Dequeue());
            result.Entries = (InventoryEntrySnapshot[])result.Entries.Clone();
            Received?.Invoke(result);
            return true;
        }

        public static void Clear()
        {
            Receipts.Clear();
            Order.Clear();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset() { Received = null; Clear(); }
    }
}
