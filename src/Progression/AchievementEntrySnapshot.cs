/*
 * Holds one achievement's id, its progress count and whether it was claimed.
 */
using System;

namespace SelroFen.Progression
{
    [Serializable]
    public struct AchievementEntrySnapshot
    {
        public string Id;
        public long Progress;
        public bool Claimed;
    }
}
