using System;
using FishNet.Broadcast;

namespace SelroFen.Auth
{
    /// <summary>
    /// A FishNet broadcast whose key parts and signature travel as strings, so both ends must
    /// encode them the same way.
    /// </summary>
    [Serializable]
    public struct LocalIdentityProof : IBroadcast
    {
        public int Version;
        public string Modulus;
        public string Exponent;
        public string Name;
        public string Signature;
    }
}
