// Stand-in for FishNet: TransportManager, which holds the NetworkManager's transport.
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Managing.Transporting
{
    public sealed class TransportManager : MonoBehaviour
    {
        public NetworkManager NetworkManager { get; private set; }

        /// <summary>The transport found on the NetworkManager's object, or a Tugboat added when there was none.</summary>
        public Transport Transport { get; set; }

        internal void Initialize(NetworkManager networkManager, Transport transport)
        {
            NetworkManager = networkManager;
            Transport = transport;
        }
    }
}
