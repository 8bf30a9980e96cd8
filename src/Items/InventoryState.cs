/*
 * Holds the client's current inventory, assembled from paged snapshots that share a transfer id
 * and revision. Pages are buffered until all pages of one transfer have arrived. Only then are
 * they joined in page order into Entries and the revision committed. Changed fires first, followed
 * by Acquired with the per-item increases. A newer transfer replaces an unfinished one, and a page
 * with a bad or repeated entry discards the buffer.
 */
using System;
using System.Collections.Generic;

namespace SelroFen.Items
{
    public static class InventoryState
    {
        public const int PageSize = 64;
        private static readonly List<InventoryEntrySnapshot> Current = new();
        private static readonly SortedDictionary<int, InventoryEntrySnapshot[]> Pages = new();
        private static readonly HashSet<string> PendingIds = new(StringComparer.Ordinal);
        private static string _transferId;
        private static long _pendingRevision;
        private static int _pageCount;
        public static long Revision { get; private set; } = -1L;
        public static IReadOnlyList<InventoryEntrySnapshot> Entries => Current;
        public static event Action Changed;
        public static event Action<InventoryEntrySnapshot[]> Acquired;

        public static bool ApplyPage(InventoryPageSnapshot page)
        {
            // Only revisions newer than the committed one are accepted. Each page index must lie
            // within its page count, and a page holds at most PageSize entries.
            if (page.Revision < 0L || page.Revision <= Revision || page.PageCount < 1 ||
                page.Page < 0 || page.Page >= page.PageCount ||
                string.IsNullOrEmpty(page.TransferId) || page.Entries == null ||
                page.Entries.Length > PageSize) return false;
            if (_transferId != page.TransferId)
            {
                // A different transfer can start only from page 0 and may not be older than the
                // transfer being buffered; when accepted, it replaces that buffer.
                if (page.Page != 0 || (_transferId != null && page.Revision < _pendingRevision))
                    return false;
                ResetPending();
                _transferId = page.TransferId; _pendingRevision = page.Revision; _pageCount = page.PageCount;
            }
            // Pages of the same transfer must agree on revision and page count, and a page index
            // already received is rejected.
            if (_pendingRevision != page.Revision || _pageCount != page.PageCount ||
                Pages.ContainsKey(page.Page)) return false;
            // Item ids must be unique across all pages of the transfer, not just within one page.
            foreach (InventoryEntrySnapshot entry in page.Entries)
                if (string.IsNullOrWhiteSpace(entry.ItemId) || entry.Quantity <= 0L ||
                    !PendingIds.Add(entry.ItemId)) { ResetPending(); return false; }
            Pages.Add(page.Page, (InventoryEntrySnapshot[])page.Entries.Clone());
            if (Pages.Count != _pageCount) return true;

            Dictionary<string, long> previous = new(StringComparer.Ordinal);
            bool hadPrevious = Revision >= 0L;
            if (hadPrevious)
                foreach (InventoryEntrySnapshot entry in Current)
                    previous[entry.ItemId] = entry.Quantity;
            List<InventoryEntrySnapshot> gains = new();
            Current.Clear();
            foreach (InventoryEntrySnapshot[] items in Pages.Values) Current.AddRange(items);
            // Gains are reported only when a previous inventory existed. Old {a:3} and new {a:5,
            // b:1} give a:2 and b:1, and decreases are never reported.
            if (hadPrevious)
                foreach (InventoryEntrySnapshot entry in Current)
                {
                    previous.TryGetValue(entry.ItemId, out long old);
                    if (entry.Quantity > old) gains.Add(new InventoryEntrySnapshot
                    { ItemId = entry.ItemId, Quantity = entry.Quantity - old });
                }
            Revision = _pendingRevision;
            ResetPending();
            Changed?.Invoke();
            if (gains.Count > 0) Acquired?.Invoke(gains.ToArray());
            return true;
        }

        public static void Clear() { Current.Clear(); Revision = -1L; ResetPending(); Changed?.Invoke(); }

        private static void ResetPending()
        {
            Pages.Clear();
            PendingIds.Clear();
            _transferId = null;
            _pendingRevision = -1L;
            _pageCount = 0;
        }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        { Changed = null; Acquired = null; Clear(); }
    }
}
