/*
 * Models a serializable inventory of item stacks together with the receipts already granted and a
 * revision counter. Each mutation first validates the current data. It then builds a deep-copied
 * InventoryData with the revision increased by one and hands it back through next, leaving this
 * instance untouched. Receipts make grants idempotent, and the expected revision in TryRemove
 * rejects changes computed from stale data.
 */
using System;
using System.Collections.Generic;

namespace SelroFen.Items
{
    [Serializable]
    public sealed class InventoryStack
    {
        public string itemId = string.Empty;
        public long quantity;
    }

    [Serializable]
    public sealed class InventoryData
    {
        public long revision;
        /// <summary>
        /// Valid means a non-negative revision, non-null lists, stacks with non-blank unique ids
        /// and positive quantities, and non-blank unique receipts.
        /// </summary>
        public bool IsValid()
        {
            if (revision < 0L || stacks == null || receipts == null) return false;
            HashSet<string> ids = new(StringComparer.Ordinal);
            foreach (InventoryStack stack in stacks)
                if (stack == null || string.IsNullOrWhiteSpace(stack.itemId) ||
                    stack.quantity <= 0L || !ids.Add(stack.itemId)) return false;
            ids.Clear();
            foreach (string receipt in receipts)
                if (string.IsNullOrWhiteSpace(receipt) || !ids.Add(receipt)) return false;
            return true;
        }

        public List<InventoryStack> stacks = new();
        public List<string> receipts = new();

        public bool TryGrant(string itemId, long quantity, string receipt, out InventoryData next) =>
            TryGrantBundle(new[] { new InventoryStack { itemId = itemId, quantity = quantity } },
                receipt, out next);

        public bool TryGrantBundle(IReadOnlyList<InventoryStack> items, string receipt,
            out InventoryData next)
        {
            next = null;
            // A receipt already recorded makes the grant fail, and a revision at long.MaxValue
            // cannot be incremented.
            if (!IsValid() || !ItemBundle.TryNormalize(items, out List<InventoryStack> normalized) ||
                string.IsNullOrWhiteSpace(receipt) ||
                receipts.Contains(receipt) || revision == long.MaxValue) return false;
            InventoryData copy = new() { revision = revision + 1L, receipts = new List<string>(receipts) };
            Dictionary<string, InventoryStack> byId = new(StringComparer.Ordinal);
            foreach (InventoryStack stack in stacks)
            {
                InventoryStack copiedStack = new() { itemId = stack.itemId, quantity = stack.quantity };
                copy.stacks.Add(copiedStack);
                byId.Add(copiedStack.itemId, copiedStack);
            }
            // Normalized stacks are fresh objects from ItemBundle, so new ids are added directly.
            // Existing ids add to the copied stack: holding 5 and granting 3 gives 8.
            foreach (InventoryStack item in normalized)
                if (byId.TryGetValue(item.itemId, out InventoryStack existing))
                {
                    // An overflow rejects the whole grant, and next stays null because it is
                    // assigned only at the end.
                    if (item.quantity > long.MaxValue - existing.quantity) return false;
                    existing.quantity += item.quantity;
                }
                else
                    copy.stacks.Add(item);
            copy.receipts.Add(receipt);
            next = copy;
            return true;
        }

        public bool TryGrantLoot(IReadOnlyList<InventoryStack> items, string receipt,
            out InventoryData next)
        {
            // A null or non-empty list goes through the normal bundle grant, which rejects null.
            // An empty list still records the receipt and bumps the revision, with the stacks
            // unchanged.
            if (items == null || items.Count > 0) return TryGrantBundle(items, receipt, out next);
            next = null;
            if (!IsValid() || string.IsNullOrWhiteSpace(receipt) ||
                receipts.Contains(receipt) || revision == long.MaxValue) return false;
            next = new InventoryData
            {
                revision = revision + 1L,
                receipts = new List<string>(receipts)
            };
            foreach (InventoryStack stack in stacks)
                next.stacks.Add(new InventoryStack { itemId = stack.itemId, quantity = stack.quantity });
            next.receipts.Add(receipt);
            return true;
        }

        public bool TryRemove(string itemId, long quantity, long expectedRevision,
            out InventoryData next)
        {
            next = null;
            // The expected revision must equal the current one, so a removal computed from an
            // older snapshot fails.
            if (!IsValid() || expectedRevision != revision || revision == long.MaxValue || quantity <= 0L) return false;
            InventoryStack existing = stacks.Find(stack => stack.itemId == itemId);
            if (existing == null || existing.quantity < quantity) return false;
            next = new InventoryData { revision = revision + 1L, receipts = new List<string>(receipts) };
            foreach (InventoryStack stack in stacks)
            {
                // A stack reduced to zero is left out of next rather than kept at zero; removing 3
                // of 3 deletes it.
                long remaining = stack.itemId == itemId ? stack.quantity - quantity : stack.quantity;
                if (remaining > 0L)
                    next.stacks.Add(new InventoryStack { itemId = stack.itemId, quantity = remaining });
            }
            return true;
        }
    }
}
