// Stand-in for FishNet: NetworkBehaviour, the base of scripts on a NetworkObject, with its network callbacks.
using System;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Timing;
using UnityEngine;

namespace FishNet.Object
{
    /// <summary>
    /// Client-side answers (IsOwner, IsClientInitialized) are for the acting client: the local
    /// client, or another client while a caller acts as it. RPC methods are plain methods.
    /// </summary>
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        [NonSerialized] private NetworkObject _networkObject;

        /// <summary>The NetworkObject this script belongs to (on this object or a parent).</summary>
        public NetworkObject NetworkObject
        {
            get
            {
                if (_networkObject == null)
                    _networkObject = GetComponentInParent<NetworkObject>(true);
                return _networkObject;
            }
        }

        public NetworkManager NetworkManager
        {
            get
            {
                NetworkObject networkObject = NetworkObject;
                if (networkObject != null && networkObject.NetworkManager != null)
                    return networkObject.NetworkManager;
                return InstanceFinder.NetworkManager;
            }
        }

        public TimeManager TimeManager
        {
            get
            {
                NetworkManager networkManager = NetworkManager;
                return networkManager != null ? networkManager.TimeManager : null;
            }
        }

        /// <summary>The owner; the empty connection (ClientId -1) when nobody owns the object.</summary>
        public NetworkConnection Owner
        {
            get
            {
                NetworkObject networkObject = NetworkObject;
                return networkObject != null ? networkObject.Owner : NetworkConnection.Empty;
            }
        }

        public int OwnerId => Owner.ClientId;

        public int ObjectId
        {
            get
            {
                NetworkObject networkObject = NetworkObject;
                return networkObject != null ? networkObject.ObjectId : -1;
            }
        }

        public bool IsOwner
        {
            get
            {
                NetworkObject networkObject = NetworkObject;
                return networkObject != null && networkObject.IsOwner;
            }
        }

        public bool IsServerInitialized
        {
            get
            {
                NetworkObject networkObject = NetworkObject;
                return networkObject != null && networkObject.IsServerInitialized;
            }
        }

        public bool IsClientInitialized
        {
            get
            {
                NetworkObject networkObject = NetworkObject;
                return networkObject != null && networkObject.IsClientInitialized;
            }
        }

        public virtual void Awake()
        {
        }

        /// <summary>First of the start callbacks, once for the object (server side first in this process).</summary>
        public virtual void OnStartNetwork()
        {
        }

        public virtual void OnStartServer()
        {
        }

        public virtual void OnStartClient()
        {
        }

        /// <summary>On the local client after OnStartClient, with the previous owner.</summary>
        public virtual void OnOwnershipClient(NetworkConnection prevOwner)
        {
        }

        public virtual void OnStopServer()
        {
        }

        public virtual void OnStopClient()
        {
        }

        /// <summary>Last of the stop callbacks, once the object has stopped on both sides.</summary>
        public virtual void OnStopNetwork()
        {
        }
    }
}
