/*
 * Broadcast carrying the id of a mission that was removed.
 */
using System;
using FishNet.Broadcast;

namespace SelroFen.Missions
{
    [Serializable]
    public struct MissionRemoved : IBroadcast
    {
        public string MissionId;
    }
}
