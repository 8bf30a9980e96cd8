/*
 * Applies a player's market actions and the wandering merchant's purchases. Each player action
 * works on a copy of the stored book and on fresh copies of the inventory and wallet. Each action
 * is tagged with a receipt string and handed to the store's commit, which saves profile and book
 * together. Revision numbers give optimistic concurrency: the caller must pass the revisions it
 * last saw, and any mismatch returns Changed without side effects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelroFen.Items;
using SelroFen.Progression;

namespace SelroFen.Trading
{
    public static class MarketTransactions
    {
        public static MarketStatus Apply(MarketStore store, PlayerProgressProfile p, MarketRules rules, WorldItemCatalog catalog,
            MarketAction action, string id, MarketAsset give, MarketAsset want, long inventoryRevision, long walletRevision,
            long now, Action<PlayerProgressProfile> save)
        {
            store.Recover();
            if (action == MarketAction.Query) return MarketStatus.Ready;
            if (p?.inventory?.IsValid() != true || p.rewards?.IsValid() != true || !Enum.IsDefined(typeof(MarketAction), action)) return MarketStatus.Invalid;
            if (p.inventory.revision != inventoryRevision || p.rewards.revision != walletRevision) return MarketStatus.Changed;
            // All edits go to copies, so an early return leaves the store and profile untouched.
            var book = store.Book.Copy(); MarketAsset spend = null, refund = null;
            if (action == MarketAction.Publish)
            {
                if (!Guid.TryParseExact(id, "N", out _) || give?.Valid != true || want?.Valid != true || give.id == want.id || !rules.Tradable(give.id, catalog) || !rules.Tradable(want.id, catalog)) return MarketStatus.Invalid;
                // The supplied id only keys the publish receipt, so resending it is rejected. The
                // listed offer gets a fresh Guid.
                string post = "market-post:" + id; if (p.inventory.receipts.Contains(post)) return MarketStatus.Changed;
                if (book.offers.Count(o => o.owner == p.accountId) >= rules.maximumListingsPerPlayer || book.offers.Count >= rules.maximumWorldListings) return MarketStatus.Limit;
                book.offers.Add(new MarketOffer { id = Guid.NewGuid().ToString("N"), owner = p.accountId, seller = p.username, give = give, want = want, created = now });
                spend = give; id = post;
            }
            else
            {
                // The receipt is the action name plus the offer id, for example "market-Buy:"
                // followed by the id.
                var offer = book.offers.Find(o => o.id == id); if (offer == null) return MarketStatus.Changed; string receipt = "market-" + action + ":" + id;
                if (action == MarketAction.Buy)
                {
                    if (offer.sold || offer.owner == p.accountId) return MarketStatus.Changed; if (!rules.Tradable(offer.give.id, catalog) || !rules.Tradable(offer.want.id, catalog)) return MarketStatus.Invalid;
                    // The buyer pays the wanted asset and receives the given one. The offer stays
                    // listed as sold until its owner collects the payment.
                    spend = offer.want; refund = offer.give; offer.sold = true; offer.buyer = p.username; id = receipt;
                }
                else
                {
                    // Only the owner may cancel or collect. Cancel needs an unsold offer and
                    // returns the goods, while Collect needs a sold one and pays out the wanted
                    // asset.
                    if (offer.owner != p.accountId) return MarketStatus.Invalid;if ((action == MarketAction.Cancel && offer.sold) || (action == MarketAction.Collect && !offer.sold)) return MarketStatus.Changed;
                    refund = action == MarketAction.Cancel ? offer.give : offer.want; book.offers.Remove(offer); id = receipt;
                }
            }
            // Revisions are incremented below, so a value already at the maximum is refused
            // instead of wrapping.
            if (p.inventory.revision == long.MaxValue || p.rewards.revision == long.MaxValue || book.revision == long.MaxValue) return MarketStatus.Invalid;
            var inv = new InventoryData { revision = p.inventory.revision + 1, receipts = new List<string>(p.inventory.receipts), stacks = p.inventory.stacks.Select(s => new InventoryStack { itemId = s.itemId, quantity = s.quantity }).ToList() };
            var wallet = p.rewards.Copy(); wallet.revision++;
            // Spend is applied before refund, so a player cannot cover the cost with the goods
            // they are about to receive.
            if (!adjust(spend, false) || !adjust(refund, true)) return MarketStatus.Insufficient;
            // A receipt already present means this exact action already committed.
            if (inv.receipts.Contains(id)) return MarketStatus.Changed; inv.receipts.Add(id); book.revision++;
            if (!store.Commit(p, inv, wallet, book, id, save)) return MarketStatus.Unavailable;
            return MarketStatus.Done;
            // Gems change the wallet, and items change inventory stacks. Either way the change
            // fails on shortfall or long overflow, and a stack that reaches zero is removed.
            bool adjust(MarketAsset asset, bool add)
            {
                if (asset == null) return true;
                if (asset.id == MarketAsset.Gems) { if (add ? wallet.gems > long.MaxValue - asset.quantity : wallet.gems < asset.quantity) return false; wallet.gems += add ? asset.quantity : -asset.quantity; return true; }
                var s = inv.stacks.Find(x => x.itemId == asset.id); long current = s?.quantity ?? 0;
                if (add ? current > long.MaxValue - asset.quantity : current < asset.quantity) return false;
                if (s == null) { s = new InventoryStack { itemId = asset.id }; inv.stacks.Add(s); }
                s.quantity += add ? asset.quantity : -asset.quantity; if (s.quantity == 0) inv.stacks.Remove(s); return true;
            }
        }
        /// <summary>
        /// Runs at most once per interval, set by nextMerchantAt. The book is saved even when
        /// nothing is bought, so the new time persists.
        /// </summary>
        public static bool Merchant(MarketStore store, MarketRules rules, WorldItemCatalog catalog, long now, Func<double> random)
        {
            store.Recover(); if (!rules.wanderingMerchant || now < store.Book.nextMerchantAt) return false;
            var book = store.Book.Copy(); book.nextMerchantAt = now + Math.Max(60, rules.merchantIntervalSeconds);
            // An offer qualifies if it is unsold, old enough, tradable, asks at most the merchant
            // cap, and asks at most the ratio times what it gives. For example, a want worth 80
            // against a give worth 70 passes at ratio 1.25, since 80 is at most 87.5.
            var candidates = book.offers.Where(o => !o.sold && now - o.created >= Math.Max(60, rules.minimumOfferAgeSeconds) && rules.Tradable(o.give.id, catalog) && rules.Tradable(o.want.id, catalog) && rules.Value(o.want, catalog) <= rules.maximumMerchantValue && rules.Value(o.want, catalog) <= rules.Value(o.give, catalog) * rules.maximumRequestedValueRatio).ToArray();
            bool bought = candidates.Length > 0 && random() < rules.merchantChance;
            // A second random draw picks the offer, and the Min keeps the index in range if the
            // draw reaches 1.
            if (bought) { var offer = candidates[Math.Min(candidates.Length - 1, (int)(random() * candidates.Length))]; offer.sold = true; offer.merchant = true; offer.buyer = ""; book.revision++; }
            store.SaveBook(book); return bought;
        }
    }
}
