/*
 * Applies one reward request to a profile: unlocking the premium season, claiming one milestone,
 * or claiming every claimable milestone on a track. The work is done on a copy of the reward
 * ledger and on an inventory passed along through TryGrantLoot. Only after every grant succeeds
 * are the new ledger and inventory placed on the profile and saved. A save failure puts the
 * previous objects back.
 */
using System;
using System.Linq;
using SelroFen.Items;
using UnityEngine;

namespace SelroFen.Progression
{
    public static class RewardTransaction
    {
        /// <summary>
        /// The caller passes the ledger revision it last saw, and a mismatch returns Stale before
        /// any change. Each successful apply increments the revision, so repeating a request with
        /// the old revision is rejected.
        /// </summary>
        public static RewardStatus Apply(PlayerProgressProfile profile,
            RewardCatalog catalog, RewardTrack track, RewardAction action, string id, long revision,
            long now, Action<PlayerProgressProfile> save)
        {
            if (profile?.rewards == null || !profile.rewards.IsValid() ||
                profile.inventory == null || !profile.inventory.IsValid() || catalog == null || !catalog.IsValid ||
                save == null || !Enum.IsDefined(typeof(RewardTrack), track) ||
                !Enum.IsDefined(typeof(RewardAction), action) || action == RewardAction.Ready)
                return RewardStatus.Invalid;
            var originalRewards = profile.rewards;
            if (originalRewards.revision != revision || revision == long.MaxValue) return RewardStatus.Stale;
            // Season requests, unlocks included, are refused outside the season window even when
            // the season was bought.
            if (track == RewardTrack.Season && !catalog.SeasonActive(now)) return RewardStatus.Expired;
            var next = originalRewards.Copy();
            var inventory = profile.inventory;
            RewardStatus status;
            if (action == RewardAction.Unlock)
            {
                if (track != RewardTrack.Season) return RewardStatus.Invalid;
                var season = next.Season(catalog.seasonId);
                if (season.unlocked) return RewardStatus.AlreadyClaimed;
                if (next.gems < catalog.gemPrice) return RewardStatus.NotEnoughGems;
                next.gems -= catalog.gemPrice; season.unlocked = true; status = RewardStatus.Unlocked;
            }
            else
            {
                MilestoneReward[] rewards;
                if (action == RewardAction.ClaimAll)
                {
                    // ClaimAll on a paid season that is not unlocked reports Locked rather than
                    // NothingAvailable.
                    if (track == RewardTrack.Season && catalog.gemPrice > 0 &&
                        next.seasons.Find(s => s.id == catalog.seasonId)?.unlocked != true) return RewardStatus.Locked;
                    rewards = catalog.For(track).Where(r => CanClaim(next, catalog, track, r, now)).ToArray();
                    if (rewards.Length == 0) return RewardStatus.NothingAvailable;
                }
                else
                {
                    var selected = catalog.For(track).FirstOrDefault(r => r.id == id);
                    if (selected == null) return RewardStatus.Invalid;
                    if (next.claims.Contains(catalog.Receipt(track, selected.id))) return RewardStatus.AlreadyClaimed;
                    if (!CanClaim(next, catalog, track, selected, now)) return RewardStatus.Locked;
                    rewards = new[] { selected };
                }
                // Each grant is keyed by its receipt. Returning early inside this loop leaves
                // profile.rewards and profile.inventory unreplaced.
                foreach (var reward in rewards)
                {
                    var receipt = catalog.Receipt(track, reward.id);
                    if (reward.gems > long.MaxValue - next.gems) return RewardStatus.Invalid;
                    if (!inventory.TryGrantLoot(reward.items.Select(i =>
                        new InventoryStack { itemId = i.item.itemId, quantity = i.quantity }).ToArray(), receipt, out inventory))
                        return RewardStatus.Invalid;
                    next.gems += reward.gems; next.claims.Add(receipt);
                }
                status = RewardStatus.Claimed;
            }
            var oldInventory = profile.inventory;
            var oldSavedAt = profile.savedAtUtc;
            next.revision++;
            profile.rewards = next;
            profile.inventory = inventory;
            try { save(profile); return status; }
            catch { profile.rewards = originalRewards; profile.inventory = oldInventory; profile.savedAtUtc = oldSavedAt; return RewardStatus.SaveFailed; }
        }

        /// <summary>
        /// Rejects rewards whose receipt is already claimed. Season rewards need an active season
        /// that is free or unlocked, plus season experience at or above requiredExperience, with a
        /// missing season entry counting as zero. Other tracks compare the character level or the
        /// highest Feralis level with requiredLevel.
        /// </summary>
        public static bool CanClaim(RewardProgressData state, RewardCatalog catalog, RewardTrack track,
            MilestoneReward reward, long now)
        {
            if (state.claims.Contains(catalog.Receipt(track, reward.id))) return false;
            if (track == RewardTrack.Season)
            {
                var season = state.seasons.Find(s => s.id == catalog.seasonId);
                return catalog.SeasonActive(now) && (catalog.gemPrice == 0 || season?.unlocked == true) &&
                    (season?.experience ?? 0) >= reward.requiredExperience;
            }
            return (track == RewardTrack.Character ? state.characterLevel : state.highestFeralisLevel) >= reward.requiredLevel;
        }
    }
}
