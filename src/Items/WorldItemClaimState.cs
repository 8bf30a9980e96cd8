/*
 * One spawn's claim: its generation plus the collection and respawn times in UTC milliseconds.
 */
using System;

namespace SelroFen.Items
{
    [Serializable]
    public struct WorldItemClaimState
    {
        public string SpawnId;
        public long Generation;
        public long CollectedAtUtcMilliseconds;
        public long RespawnAtUtcMilliseconds;
    }
}
