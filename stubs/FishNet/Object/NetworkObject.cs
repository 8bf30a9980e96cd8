// Stand-in for FishNet: NetworkObject, the component that makes a GameObject a spawnable network object.
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using UnityEngine;

namespace FishNet.Object
{
    /// <summary>
    /// One object serves the server and the local client in this process. It starts on the
    /// server when spawned and on the local client when that client is connected; the
    /// NetworkBehaviours on it and its children get the callbacks in FishNet's order.
    /// </summary>
    public sealed class NetworkObject : MonoBehaviour
    {
        [NonSerialized] private bool _hasObjectId;
        [NonSerialized] private int _objectId;
        [NonSerialized] private bool _spawned;
        [NonSerialized] private bool _serverInitialized;
        [NonSerialized] private bool _clientInitialized;
        [NonSerialized] private NetworkConnection _owner;
        [NonSerialized] private HashSet<NetworkConnection> _observers;
        [NonSerialized] private NetworkBehaviour[] _behaviours;

        /// <summary>Id while spawned; -1 when not spawned.</summary>
        public int ObjectId => _hasObjectId ? _objectId : -1;

        /// <summary>True from Spawn until despawning begins.</summary>
        public bool IsSpawned => _spawned;

        /// <summary>The owner; the empty connection (ClientId -1) when nobody owns the object.</summary>
        public NetworkConnection Owner => _owner ?? NetworkConnection.Empty;

        /// <summary>Connections that observe this object, as the server last decided.</summary>
        public HashSet<NetworkConnection> Observers => _observers ??= new HashSet<NetworkConnection>();

        public NetworkManager NetworkManager { get; private set; }

        public bool IsServerInitialized => _serverInitialized;

        /// <summary>For the acting client: the local client once the object started on it; another client while connected.</summary>
        public bool IsClientInitialized
        {
            get
            {
                ClientManager acting = NetworkManager != null ? NetworkManager.ActingClient : null;
                if (acting == null || !acting.StartedSelf)
                    return false;
                if (acting.IsLocalClient)
                    return _clientInitialized;
                return _spawned && acting.ConnectionSelf.IsAuthenticated;
            }
        }

        /// <summary>True when the acting client is connected and owns this object.</summary>
        public bool IsOwner
        {
            get
            {
                if (_owner == null || !_owner.IsValid || NetworkManager == null)
                    return false;
                ClientManager acting = NetworkManager.ActingClient;
                return acting != null && acting.StartedSelf && ReferenceEquals(acting.ConnectionSelf, _owner);
            }
        }

        internal void InitializeServer(NetworkManager networkManager, int objectId, NetworkConnection owner)
        {
            NetworkManager = networkManager;
            _objectId = objectId;
            _hasObjectId = true;
            _spawned = true;
            _owner = owner;
            _behaviours = FindBehaviours();
            owner?.AddObject(this);

            _serverInitialized = true;
            foreach (NetworkBehaviour behaviour in _behaviours)
                Invoke(behaviour, behaviour.OnStartNetwork);
            foreach (NetworkBehaviour behaviour in _behaviours)
                Invoke(behaviour, behaviour.OnStartServer);
        }

        internal void InitializeClient()
        {
            if (_clientInitialized || !_spawned)
                return;
            _clientInitialized = true;
            NetworkBehaviour[] behaviours = _behaviours ?? FindBehaviours();
            if (!_serverInitialized)
            {
                foreach (NetworkBehaviour behaviour in behaviours)
                    Invoke(behaviour, behaviour.OnStartNetwork);
            }
            foreach (NetworkBehaviour behaviour in behaviours)
                Invoke(behaviour, behaviour.OnStartClient);
            foreach (NetworkBehaviour behaviour in behaviours)
                Invoke(behaviour, () => behaviour.OnOwnershipClient(NetworkConnection.Empty));
        }

        /// <summary>The local client stops while the server keeps the object.</summary>
        internal void DeinitializeClient()
        {
            if (!_clientInitialized)
                return;
            NetworkBehaviour[] behaviours = _behaviours ?? FindBehaviours();
            foreach (NetworkBehaviour behaviour in behaviours)
                Invoke(behaviour, behaviour.OnStopClient);
            if (!_serverInitialized)
            {
                foreach (NetworkBehaviour behaviour in behaviours)
                    Invoke(behaviour, behaviour.OnStopNetwork);
            }
            _clientInitialized = false;
        }

        /// <summary>Despawn: OnStopServer, then OnStopClient, then OnStopNetwork; then the id, owner and observers are cleared.</summary>
        internal void Deinitialize()
        {
            if (!_spawned)
                return;
            _spawned = false;
            NetworkBehaviour[] behaviours = _behaviours ?? FindBehaviours();
            if (_serverInitialized)
            {
                foreach (NetworkBehaviour behaviour in behaviours)
                    Invoke(behaviour, behaviour.OnStopServer);
            }
            if (_clientInitialized)
            {
                foreach (NetworkBehaviour behaviour in behaviours)
                    Invoke(behaviour, behaviour.OnStopClient);
            }
            foreach (NetworkBehaviour behaviour in behaviours)
                Invoke(behaviour, behaviour.OnStopNetwork);

            _serverInitialized = false;
            _clientInitialized = false;
            _owner?.RemoveObject(this);
            _owner = null;
            Observers.Clear();
            _hasObjectId = false;
            _objectId = 0;
        }

        /// <summary>The NetworkBehaviours on this object and on children that belong to no nearer NetworkObject.</summary>
        private NetworkBehaviour[] FindBehaviours()
        {
            List<NetworkBehaviour> result = new List<NetworkBehaviour>();
            foreach (NetworkBehaviour behaviour in GetComponentsInChildren<NetworkBehaviour>(true))
            {
                if (behaviour != null && behaviour.GetComponentInParent<NetworkObject>(true) == this)
                    result.Add(behaviour);
            }
            return result.ToArray();
        }

        private static void Invoke(NetworkBehaviour behaviour, Action callback)
        {
            if (behaviour == null)
                return;
            NetworkManager.Run(callback);
        }

        /// <summary>An object destroyed while spawned is despawned first.</summary>
        private void OnDestroy()
        {
            if (_spawned && NetworkManager != null && NetworkManager.ServerManager != null)
                NetworkManager.ServerManager.Objects.Despawn(this, false);
        }
    }
}
