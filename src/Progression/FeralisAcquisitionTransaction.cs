/*
 * Two all-or-nothing profile edits: Convert spends data items to create a new Feralis in the
 * reserve, and Withdraw moves a reserve Feralis into the roster, either filling a free slot or
 * swapping with the active one. Both first reject stale callers by comparing revision counters,
 * then change the profile, bump collectionRevision and call save. If save throws, every field they
 * touched is put back, including savedAtUtc, and SaveFailed is returned. Callers pass the
 * revisions they last saw and a save delegate that persists the profile.
 */
using System;
using SelroFen.Feralis;
using SelroFen.Items;

namespace SelroFen.Progression
{
    public static class FeralisAcquisitionTransaction
    {
        /// <summary>
        /// All checks run before any profile field is reassigned, and created is set only on
        /// success.
        /// </summary>
        public static FeralisConversionStatus Convert(PlayerProgressProfile profile, FeralisDataRecipe recipe,
            FeralisDefinition definition, long inventoryRevision, long collectionRevision, int capacity,
            Func<FeralisAppearanceData> roll, Action<PlayerProgressProfile> save, out FeralisInstanceData created)
        {
            created = null;
            if (profile == null || recipe == null || !recipe.IsValid || definition == null ||
                definition.id != recipe.definitionId || roll == null || save == null)
                return FeralisConversionStatus.InvalidRequest;
            // A revision at long.MaxValue counts as stale because the increment below would
            // overflow.
            if (profile.collectionRevision != collectionRevision ||
                profile.inventory.revision != inventoryRevision || collectionRevision == long.MaxValue)
                return FeralisConversionStatus.Stale;
            // Capacity below 1 is raised to 1, so at capacity 0 a reserve holding any entry counts
            // as full.
            if (profile.feralisReserve.Count >= Math.Max(1, capacity))
                return FeralisConversionStatus.ReserveFull;
            // The reduced inventory comes back through the out value and is installed on the
            // profile only further down, once the new instance is ready.
            if (!profile.inventory.TryRemove(recipe.dataItem.itemId, recipe.requiredData, inventoryRevision,
                out var inventory))
                return FeralisConversionStatus.InsufficientData;

            var instance = FeralisInstanceData.Create(definition.id, definition.displayName);
            instance.appearance = roll();
            // An invalid roll ends the call before anything is assigned to the profile.
            if (!instance.appearance.IsValid) return FeralisConversionStatus.InvalidRequest;
            // New instances start at full health, taken from the stat calculator for this
            // definition and the rolled appearance.
            instance.currentHealth = FeralisStatCalculator.Calculate(definition, instance).MaximumHealth;
            var previous = profile.inventory;
            var previousAchievements = profile.achievements;
            if (previousAchievements?.IsValid != true || previousAchievements.conversions == long.MaxValue)
                return FeralisConversionStatus.InvalidRequest;
            // Achievements are copied before incrementing so the original object can be restored
            // untouched if saving fails.
            profile.achievements = previousAchievements.Copy();
            profile.achievements.conversions++;
            var previousSave = profile.savedAtUtc;
            profile.inventory = inventory;
            profile.feralisReserve.Add(instance);
            profile.collectionRevision++;
            try { save(profile); }
            catch
            {
                profile.inventory = previous;
                profile.achievements = previousAchievements;
                // The new instance was appended, so removing the last entry undoes the Add.
                profile.feralisReserve.RemoveAt(profile.feralisReserve.Count - 1);
                profile.collectionRevision = collectionRevision;
                profile.savedAtUtc = previousSave;
                return FeralisConversionStatus.SaveFailed;
            }
            created = instance;
            return FeralisConversionStatus.Created;
        }

        public static FeralisConversionStatus Withdraw(PlayerProgressProfile profile, string instanceId,
            long collectionRevision, Action<PlayerProgressProfile> save)
        {
            if (profile == null || string.IsNullOrEmpty(instanceId) || save == null) return FeralisConversionStatus.InvalidRequest;
            if (profile.collectionRevision != collectionRevision || collectionRevision == long.MaxValue)
                return FeralisConversionStatus.Stale;
            var reserveIndex = profile.feralisReserve.FindIndex(x => x.instanceId == instanceId);
            if (reserveIndex < 0 || profile.monbuds.Count == 0) return FeralisConversionStatus.InvalidRequest;
            var selected = profile.feralisReserve[reserveIndex];
            var activeIndex = Math.Clamp(profile.activeMonbudIndex, 0, profile.monbuds.Count - 1);
            var active = profile.monbuds[activeIndex];
            // Either side having no health blocks the move, even when a free slot would let the
            // active member stay.
            if (active.currentHealth <= 0 || selected.currentHealth <= 0) return FeralisConversionStatus.Busy;
            // Free roster slots are capped at five: with four members and six unlocked slots the
            // selected Feralis is appended; with five members it swaps with the active one, which
            // takes its reserve slot.
            var insert = profile.monbuds.Count < Math.Min(5, profile.unlockedMonbudSlots);
            var previousSave = profile.savedAtUtc;
            if (insert) { profile.monbuds.Add(selected); profile.feralisReserve.RemoveAt(reserveIndex); }
            else { profile.monbuds[activeIndex] = selected; profile.feralisReserve[reserveIndex] = active; }
            profile.collectionRevision++;
            try { save(profile); }
            catch
            {
                // Reinserting at the original index restores the reserve order as it was before.
                if (insert) { profile.monbuds.RemoveAt(profile.monbuds.Count - 1); profile.feralisReserve.Insert(reserveIndex, selected); }
                else { profile.monbuds[activeIndex] = active; profile.feralisReserve[reserveIndex] = selected; }
                profile.collectionRevision = collectionRevision;
                profile.savedAtUtc = previousSave;
                return FeralisConversionStatus.SaveFailed;
            }
            return FeralisConversionStatus.Withdrawn;
        }
    }
}
