/*
 * Counts pending notification badges for a player: claimable rewards on the character, Feralis and
 * season tracks, and achievements whose target is met but not yet claimed.
 */
using System;
using System.Linq;

namespace SelroFen.Progression
{
    public struct NotificationSummary : IEquatable<NotificationSummary>
    {
        public int Character;
        public int Feralis;
        public int Season;
        public int Achievements;
        public int Market;

        /// <summary>
        /// Totals the three reward tracks only; achievement and market counts are kept separate.
        /// </summary>
        public int Rewards => Character + Feralis + Season;

        public bool Equals(NotificationSummary other) =>
            Character == other.Character && Feralis==other.Feralis && Season==other.Season &&
            Achievements==other.Achievements && Market==other.Market;

        public static NotificationSummary Evaluate(PlayerProgressProfile profile, RewardCatalog rewards,
            AchievementCatalog achievements, long now)
        {
            NotificationSummary value = default;
            // With no profile or reward state, all counts stay zero.
            if (profile?.rewards == null) return value;
            // Works on a copy, so raising highestFeralisLevel to the best level across roster and
            // reserve affects only this evaluation, not the stored profile.
            var state = profile.rewards.Copy();
            foreach (var monbud in profile.monbuds.Concat(profile.feralisReserve))
                if (monbud != null)
                    state.highestFeralisLevel = Math.Max(state.highestFeralisLevel, monbud.level);
            if (rewards != null && rewards.IsValid)
            {
                value.Character = rewards.For(RewardTrack.Character).Count(r =>
                    RewardTransaction.CanClaim(state, rewards, RewardTrack.Character, r, now));
                value.Feralis = rewards.For(RewardTrack.Feralis).Count(r =>
                    RewardTransaction.CanClaim(state, rewards, RewardTrack.Feralis, r, now));
                value.Season = rewards.For(RewardTrack.Season).Count(r =>
                    RewardTransaction.CanClaim(state, rewards, RewardTrack.Season, r, now));
            }
            if (achievements != null && achievements.IsValid)
            {
                var observed = AchievementProgress.Observe(profile);
                // An achievement counts when its id is absent from the observed claims and its
                // progress has reached the target.
                value.Achievements = achievements.entries.Count(d =>
                    !observed.claims.Contains(d.id) && observed.Progress(d, profile) >= d.target);
            }
            return value;
        }
    }
}
