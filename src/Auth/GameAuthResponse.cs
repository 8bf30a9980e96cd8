using System;
using FishNet.Broadcast;

namespace SelroFen.Auth
{
    /// <summary>
    /// A FishNet broadcast whose two fields form the message layout, so client and server must
    /// share this definition.
    /// </summary>
    [Serializable]
    public struct GameAuthResponse : IBroadcast
    {
        public bool Success;
        public string Message;
    }
}
