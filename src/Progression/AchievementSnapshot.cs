/*
 * Reply to an achievement request: status, revision, equipped title, claimed and claimable counts,
 * and one entry per achievement.
 */
using System;

namespace SelroFen.Progression
{
    [Serializable]
    public struct AchievementSnapshot
    {
        public int RequestId;
        public int Completed;
        public int Available;
        public long Revision;
        public string Equipped;
        public string Username;
        public RewardStatus Status;
        public AchievementEntrySnapshot[] Entries;
    }
}
