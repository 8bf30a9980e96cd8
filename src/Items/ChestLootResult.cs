/*
 * Broadcast carrying a loot receipt and the item entries it granted.
 */
using System;
using FishNet.Broadcast;

namespace SelroFen.Items
{
    [Serializable]
    public struct ChestLootResult : IBroadcast
    {
        public string Receipt;
        public InventoryEntrySnapshot[] Entries;
    }
}
