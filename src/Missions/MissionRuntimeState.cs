/*
 * Holds one player's progress in one mission: the current objective index, the progress toward
 * that objective, and the completion and reward-claim flags. After construction, values change
 * only through the clamping SetProgress, Complete and ClaimReward, and the loading constructor
 * lets a reward be marked claimed only on a completed mission.
 */
using System;

namespace SelroFen.Missions
{
    [Serializable]
    public sealed class MissionRuntimeState
    {
        public string MissionId { get; }

        public int ObjectiveIndex { get; private set; }

        public int Progress { get; private set; }

        public bool IsCompleted { get; private set; }

        public bool IsRewardClaimed { get; private set; }

        public MissionRuntimeState(string missionId)
        {
            MissionId = missionId;
        }

        public MissionRuntimeState(
            string missionId,
            int objectiveIndex,
            int progress,
            bool completed,
            bool rewardClaimed = false)
        {
            MissionId = missionId;
            // Negative values are clamped to zero, e.g. objectiveIndex -2 becomes 0; upper bounds
            // are left to the caller.
            ObjectiveIndex = Math.Max(0, objectiveIndex);
            Progress = Math.Max(0, progress);
            IsCompleted = completed;
            // A claimed flag without completion is dropped, so (completed false, rewardClaimed
            // true) loads as unclaimed.
            IsRewardClaimed = completed && rewardClaimed;
        }

        public void SetProgress(int objectiveIndex, int progress)
        {
            ObjectiveIndex = Math.Max(0, objectiveIndex);
            Progress = Math.Max(0, progress);
        }

        public void Complete()
        {
            IsCompleted = true;
        }

        /// <summary>
        /// Succeeds once per completed mission: it returns false if the mission is not completed or
        /// is already claimed, so repeated calls cannot claim twice.
        /// </summary>
        public bool ClaimReward()
        {
            if (!IsCompleted || IsRewardClaimed)
                return false;

            IsRewardClaimed = true;
            return true;
        }
    }
}
