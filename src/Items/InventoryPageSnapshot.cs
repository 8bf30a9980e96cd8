/*
 * One broadcast page of an inventory; the pages of one send share a transfer id and a revision.
 */
using System;
using FishNet.Broadcast;

namespace SelroFen.Items
{
    [Serializable]
    public struct InventoryPageSnapshot : IBroadcast
    {
        public string TransferId;
        public long Revision;
        public int Page;
        public int PageCount;
        public InventoryEntrySnapshot[] Entries;
    }
}
