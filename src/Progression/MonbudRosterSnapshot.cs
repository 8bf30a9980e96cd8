/*
 * Broadcast of a player's team: its members, the active index, the roster size limit and the
 * unlocked slots.
 */
using System;
using FishNet.Broadcast;

namespace SelroFen.Progression
{
    [Serializable]
    public struct MonbudRosterSnapshot : IBroadcast
    {
        public MonbudRosterMemberSnapshot[] Members;
        public int ActiveIndex;
        public int MaximumSlots;
        public int UnlockedSlots;
    }
}
