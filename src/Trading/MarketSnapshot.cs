/*
 * Serializable page of market rows with request, page and total counts, an NpcId, a status, a Mine
 * flag, a gem count, and separate inventory and wallet revisions.
 */
using System;

namespace SelroFen.Trading
{
    [Serializable]
    public struct MarketSnapshot
    {
        public int Request;
        public int Page;
        public int Total;
        public string NpcId;
        public MarketStatus Status;
        public bool Mine;
        public long Gems;
        public long InventoryRevision;
        public long WalletRevision;
        public MarketRow[] Rows;
    }
}
