/*
 * Serializable market listing with string ids for the listing, seller, buyer, and the given and
 * wanted items, long quantities for both items, and Mine, Sold and Merchant flags.
 */
using System;

namespace SelroFen.Trading
{
    [Serializable]
    public struct MarketRow
    {
        public string Id;
        public string Seller;
        public string Buyer;
        public string GiveId;
        public string WantId;
        public long GiveQuantity;
        public long WantQuantity;
        public bool Mine;
        public bool Sold;
        public bool Merchant;
    }
}
