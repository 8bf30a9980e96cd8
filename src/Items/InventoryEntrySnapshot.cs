/*
 * Holds one inventory stack as an item id and a quantity.
 */
using System;

namespace SelroFen.Items
{
    [Serializable]
    public struct InventoryEntrySnapshot
    {
        public string ItemId;
        public long Quantity;
    }
}
