/*
 * Changes the player's tamer appearance and charges gems when the chosen character is not yet
 * owned. A character counts as owned if it is free, is the configured character, or has a
 * 'tamer-unlock:' receipt in the reward ledger. A purchase must pass the revision and price the
 * client saw, otherwise it returns Stale. On a switch, a receipt for the previous character is
 * added so it stays owned, and the ledger revision is bumped. If persisting throws, both the
 * appearance and the ledger are restored.
 */
using System;
using SelroFen.Visuals;

namespace SelroFen.Progression
{
    public static class TamerAppearanceTransaction
    {
        public static string Receipt(string id) => "tamer-unlock:" + id;
        public static bool Owns(PlayerProgressProfile profile, TamerDefinition character) =>
            character.gemPrice == 0 ||
            profile.tamer.configured && profile.tamer.characterId == character.id ||
            profile.rewards.claims.Contains(Receipt(character.id));
        public static TamerSaveStatus Save(PlayerProgressProfile profile, TamerCatalog catalog,
            TamerAppearance candidate, Action<PlayerProgressProfile> persist, bool purchase = false,
            long expectedRevision = -1, int expectedPrice = -1)
        {
            if (profile == null || catalog == null || persist == null || !catalog.IsValid(candidate))
                return TamerSaveStatus.Invalid;
            if (profile.rewards == null || !profile.rewards.IsValid()) return TamerSaveStatus.Invalid;
            catalog.TryResolve(candidate, out var character, out _);
            if (character.gemPrice < 0) return TamerSaveStatus.Invalid;
            bool owned = Owns(profile, character);
            if (!owned && !purchase) return TamerSaveStatus.Locked;
            if (!owned && (expectedRevision != profile.rewards.revision || expectedPrice != character.gemPrice))
                return TamerSaveStatus.Stale;
            if (!owned && profile.rewards.gems < character.gemPrice) return TamerSaveStatus.NotEnoughGems;
            // Re-selecting the current appearance returns Saved without charging, bumping the
            // revision or persisting.
            if (profile.tamer.Equals(candidate)) return TamerSaveStatus.Saved;
            var original = profile.tamer;
            var originalRewards = profile.rewards;
            var nextRewards = originalRewards.Copy();
            if (original.configured && !nextRewards.claims.Contains(Receipt(original.characterId)))
                nextRewards.claims.Add(Receipt(original.characterId));
            if (!owned)
            {
                nextRewards.gems -= character.gemPrice;
                nextRewards.claims.Add(Receipt(character.id));
            }
            if (nextRewards.revision == long.MaxValue) return TamerSaveStatus.Invalid;
            nextRewards.revision++;
            profile.rewards = nextRewards;
            profile.tamer = candidate;
            try { persist(profile); return TamerSaveStatus.Saved; }
            catch { profile.tamer = original; profile.rewards = originalRewards; return TamerSaveStatus.SaveFailed; }
        }
    }
}
