using System;

namespace SelroFen.Missions
{
    /// <summary>
    /// One mission's saved progress in the player profile. A StateVersion of 0 marks a save from
    /// before RewardClaimed was stored.
    /// </summary>
    [Serializable]
    public sealed class MissionSaveData
    {
        public string MissionId;
        public int ObjectiveIndex;
        public int Progress;
        public bool Completed;
        public bool RewardClaimed;
        public int StateVersion;
    }
}
