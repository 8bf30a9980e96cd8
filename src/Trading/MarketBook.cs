/*
 * Holds the market's serializable state: assets are an id and a quantity, and offers pair a given
 * asset with a wanted one. The book keeps offers with a revision counter and the next merchant
 * time. Its validity check guards every save and load, and its copy lets callers edit a draft
 * without touching the stored book.
 */
using System.Collections.Generic;

namespace SelroFen.Trading
{
    [System.Serializable] public sealed class MarketAsset
    {
        public const string Gems = "$gems";
        public string id; public long quantity;
        /// <summary>
        /// Quantity must be 1 to 1,000,000 and the id must be non-blank and at most 96 characters.
        /// </summary>
        public bool Valid => !string.IsNullOrWhiteSpace(id) && id.Length <= 96 && quantity > 0 && quantity <= 1000000;
    }
    [System.Serializable] public sealed class MarketOffer
    {
        public string id, owner, seller, buyer;
        public MarketAsset give, want;
        public long created;
        public bool sold, merchant;
    }
    [System.Serializable] public sealed class MarketBook
    {
        public int version = 1;
        public long revision, nextMerchantAt;
        public List<MarketOffer> offers = new List<MarketOffer>();
        /// <summary>
        /// Every offer needs a 32-hex-digit Guid id, an owner, two valid and different assets, and
        /// a positive creation time. Ids must be unique, checked by comparing the distinct count
        /// with the total.
        /// </summary>
        public bool Valid => version == 1 && revision >= 0 && nextMerchantAt >= 0 && offers != null && offers.Count <= 2000 &&
            System.Linq.Enumerable.All(offers, o => o != null && System.Guid.TryParseExact(o.id, "N", out _) && !string.IsNullOrEmpty(o.owner) &&
            o.give?.Valid == true && o.want?.Valid == true && o.give.id != o.want.id && o.created > 0) &&
            System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(offers, o => o.id))) == offers.Count;
        /// <summary>
        /// A JSON round trip gives a deep copy, so edits to offers in the copy leave this book
        /// unchanged.
        /// </summary>
        public MarketBook Copy() => UnityEngine.JsonUtility.FromJson<MarketBook>(UnityEngine.JsonUtility.ToJson(this));
    }
}
