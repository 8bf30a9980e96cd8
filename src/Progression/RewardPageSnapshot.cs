/*
 * Serializable value type holding one page of reward data: paging counts, character and Feralis
 * levels, track, status, revision, gems, season experience and time bounds, server time, price,
 * pass state, and per-entry snapshots. Copying the struct copies its fields, but the Entries array
 * is shared by reference.
 */
using System;

namespace SelroFen.Progression
{
    [Serializable]
    public struct RewardPageSnapshot
    {
        public int RequestId;
        public int Page;
        public int Total;
        public int CharacterLevel;
        public int FeralisLevel;
        public int ClaimableCount;
        public int ClaimedCount;
        public RewardTrack Track;
        public RewardStatus Status;
        public long Revision;
        public long Gems;
        public long SeasonExperience;
        public long SeasonStarts;
        public long SeasonEnds;
        public long ServerNow;
        public long Price;
        public bool PassUnlocked;
        public string SeasonId;
        public RewardEntrySnapshot[] Entries;
    }
}
