using System;
using FishNet.Broadcast;

namespace SelroFen.Auth
{
    /// <summary>
    /// A FishNet broadcast carrying a single string, so both ends must use this definition.
    /// </summary>
    [Serializable]
    public struct LocalIdentityChallenge : IBroadcast
    {
        public string Nonce;
    }
}
