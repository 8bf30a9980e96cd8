/*
 * Broadcast view of one mission's current objective: its index within the count, progress toward
 * the required amount, type, target and defeat variant, together with the completion and
 * reward-claim flags.
 */
using System;
using FishNet.Broadcast;

namespace SelroFen.Missions
{
    [Serializable]
    public struct MissionSnapshot : IBroadcast
    {
        public string MissionId;
        public string DisplayName;
        public MissionCategory Category;
        public string ObjectiveDescription;
        public int ObjectiveIndex;
        public int ObjectiveCount;
        public int Progress;
        public int RequiredAmount;
        public bool Completed;
        public bool RewardClaimed;
        public MissionObjectiveType ObjectiveType;
        public string TargetId;
        public MissionEnemyVariant DefeatVariant;
    }
}
