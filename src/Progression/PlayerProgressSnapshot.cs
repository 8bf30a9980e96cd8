/*
 * Broadcast of the tamer's level, the experience within that level, the amount the next level
 * needs, and lifetime experience.
 */
using System;
using FishNet.Broadcast;

namespace SelroFen.Progression
{
    [Serializable]
    public struct PlayerProgressSnapshot : IBroadcast
    {
        public int Level;
        public long CurrentExperience;
        public long RequiredExperience;
        public long LifetimeExperience;
    }
}
