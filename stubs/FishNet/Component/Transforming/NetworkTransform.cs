// Stand-in for FishNet: NetworkTransform, which would send a transform to observers (one shared transform here).
using UnityEngine;

namespace FishNet.Component.Transforming
{
    /// <summary>Server and clients share the one transform in this process, so there is nothing to send.</summary>
    public sealed class NetworkTransform : MonoBehaviour
    {
        /// <summary>Observers would snap to the next value instead of interpolating.</summary>
        public void Teleport()
        {
        }

        /// <summary>Sends the current values on the next tick.</summary>
        public void ForceSend()
        {
        }
    }
}
