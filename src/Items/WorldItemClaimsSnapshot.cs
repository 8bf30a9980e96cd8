/*
 * Broadcast of the spawn claims in one area and channel, stamped with the server's current UTC
 * milliseconds.
 */
using System;
using FishNet.Broadcast;

namespace SelroFen.Items
{
    [Serializable]
    public struct WorldItemClaimsSnapshot : IBroadcast
    {
        public string Area;
        public int Channel;
        public long ServerUtcMilliseconds;
        public WorldItemClaimState[] Entries;
    }
}
