// Stand-in for FishNet: NetworkConnection, one client as the server and that client both see it.
using System;
using System.Collections.Generic;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Object;

namespace FishNet.Connection
{
    /// <summary>
    /// A client's connection. The server and the client endpoint share this one object. A
    /// connection with ClientId -1 is the empty connection (for example the owner of an object
    /// nobody owns).
    /// </summary>
    public class NetworkConnection : IEquatable<NetworkConnection>
    {
        /// <summary>The connection of nobody: the owner of an object no client owns.</summary>
        internal static readonly NetworkConnection Empty = new NetworkConnection(null, null, -1);

        private readonly NetworkManager _networkManager;
        private bool _loadedStartScenesAsServer;
        private bool _loadedStartScenesAsClient;

        internal NetworkConnection(NetworkManager networkManager, ClientManager client, int clientId)
        {
            _networkManager = networkManager;
            Client = client;
            ClientId = clientId;
        }

        /// <summary>Raised once the connection has loaded the scenes it joined with (asServer tells the side).</summary>
        public event Action<NetworkConnection, bool> OnLoadedStartScenes;

        public int ClientId { get; }

        /// <summary>True for a real connection (not the empty one).</summary>
        public bool IsValid => ClientId >= 0;

        /// <summary>True while the connection is connected and not disconnecting.</summary>
        public bool IsActive => IsValid && Connected && !Disconnecting;

        public bool IsAuthenticated { get; internal set; }

        /// <summary>The first object spawned with this connection as owner, unless set otherwise.</summary>
        public NetworkObject FirstObject { get; private set; }

        /// <summary>Objects this connection owns.</summary>
        public HashSet<NetworkObject> Objects { get; } = new HashSet<NetworkObject>();

        internal ClientManager Client { get; }
        internal bool Connected { get; set; }
        internal bool Disconnecting { get; set; }

        public void SetFirstObject(NetworkObject networkObject)
        {
            FirstObject = networkObject;
        }

        public bool LoadedStartScenes(bool asServer)
        {
            return asServer ? _loadedStartScenesAsServer : _loadedStartScenesAsClient;
        }

        /// <summary>Kicks this client. With immediately false, messages already sent to it arrive first.</summary>
        public void Disconnect(bool immediately)
        {
            if (!IsActive || _networkManager == null)
                return;
            _networkManager.ServerManager.Kick(this, immediately);
        }

        internal void SetLoadedStartScenes(bool asServer)
        {
            if (asServer)
            {
                if (_loadedStartScenesAsServer) return;
                _loadedStartScenesAsServer = true;
            }
            else
            {
                if (_loadedStartScenesAsClient) return;
                _loadedStartScenesAsClient = true;
            }
            OnLoadedStartScenes?.Invoke(this, asServer);
        }

        internal void AddObject(NetworkObject networkObject)
        {
            Objects.Add(networkObject);
            if (FirstObject == null)
                FirstObject = networkObject;
        }

        internal void RemoveObject(NetworkObject networkObject)
        {
            Objects.Remove(networkObject);
            if (FirstObject != networkObject)
                return;
            FirstObject = null;
            foreach (NetworkObject other in Objects)
            {
                FirstObject = other;
                break;
            }
        }

        public bool Equals(NetworkConnection other)
        {
            return ReferenceEquals(this, other);
        }

        public override bool Equals(object obj)
        {
            return ReferenceEquals(this, obj);
        }

        public override int GetHashCode()
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        }

        public override string ToString()
        {
            return IsValid ? $"Id [{ClientId}]" : "Id [Unset]";
        }
    }
}
