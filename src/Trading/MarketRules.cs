/*
 * Holds tunable market limits as an asset that can be loaded from a resource path. It decides
 * which ids may be traded and prices assets so merchant purchases can be capped. Gems are always
 * tradable. Items must exist in the catalog, be discardable and not be quest items.
 */
using SelroFen.Items;
using UnityEngine;

namespace SelroFen.Trading
{
    [CreateAssetMenu(menuName = "Feralis/Trade market rules")]
    public sealed class MarketRules : ScriptableObject
    {
        public const string ResourcePath = "Trading/MarketRules";
        [Range(1, 20)] public int maximumListingsPerPlayer = 10;
        [Range(20, 1000)] public int maximumWorldListings = 200;
        public bool wanderingMerchant = true;
        [Min(60)] public int merchantIntervalSeconds = 600;
        [Range(0f, 1f)] public float merchantChance = .0005f;
        [Min(60)] public int minimumOfferAgeSeconds = 1800;
        [Min(1)] public int maximumMerchantValue = 100;
        [Range(.1f, 2f)] public float maximumRequestedValueRatio = 1.25f;
        public bool Tradable(string id, WorldItemCatalog catalog) =>
            id == MarketAsset.Gems || (catalog != null && catalog.TryGet(id, out var item) && item.CanDiscard && item.category != ItemCategory.Quest);
        public long Value(MarketAsset asset, WorldItemCatalog catalog)
        {
            if (asset.id == MarketAsset.Gems) return asset.quantity;
            if (!Tradable(asset.id, catalog) || !catalog.TryGet(asset.id, out var item)) return long.MaxValue;
            // Rarity picks a multiplier, clamped to the table's six entries. For example, rarity 2
            // with quantity 3 is worth 5*3 = 15. Untradable assets return long.MaxValue so any
            // value cap rejects them.
            long[] scale = { 1, 2, 5, 10, 20, 40 }; return scale[Mathf.Clamp((int)item.rarity, 0, scale.Length - 1)] * asset.quantity;
        }
    }
}
