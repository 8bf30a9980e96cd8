using System;
using FishNet.Broadcast;

namespace SelroFen.Auth
{
    /// <summary>
    /// Sent as a FishNet broadcast, so its fields are the message layout and both ends must be
    /// built from the same definition.
    /// </summary>
    [Serializable]
    public struct GameAuthRequest : IBroadcast
    {
        public string Token;
    }
}
