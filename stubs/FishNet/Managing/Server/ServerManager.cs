// Stand-in for FishNet: ServerManager, the server's state, connections, broadcasts and spawning.
using System;
using System.Collections.Generic;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing.Client;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Managing.Server
{
    public sealed class ServerManager : MonoBehaviour
    {
        [NonSerialized] private LocalConnectionState _state = LocalConnectionState.Stopped;
        [NonSerialized] private readonly Dictionary<Type, List<ServerHandler>> _handlers = new Dictionary<Type, List<ServerHandler>>();
        [NonSerialized] private readonly SortedDictionary<int, NetworkConnection> _clients = new SortedDictionary<int, NetworkConnection>();
        [NonSerialized] private ushort _listeningPort;

        /// <summary>Raised as the server starts and stops (Starting, Started, Stopping, Stopped).</summary>
        public event Action<ServerConnectionStateArgs> OnServerConnectionState;

        /// <summary>Raised when a client connects (Started) or disconnects (Stopped).</summary>
        public event Action<NetworkConnection, RemoteConnectionStateArgs> OnRemoteConnectionState;

        public NetworkManager NetworkManager { get; private set; }

        /// <summary>True while the server is started.</summary>
        public bool Started => _state == LocalConnectionState.Started;

        /// <summary>Spawned objects, and observer rebuilding.</summary>
        public ServerObjects Objects { get; private set; }

        internal IEnumerable<NetworkConnection> Connections => _clients.Values;

        internal void Initialize(NetworkManager networkManager)
        {
            NetworkManager = networkManager;
            Objects = new ServerObjects(this);
        }

        /// <summary>Starts the server on the transport's port. Returns false if it was not stopped.</summary>
        public bool StartConnection()
        {
            if (_state != LocalConnectionState.Stopped)
            {
                Debug.LogWarning("Server is already started.");
                return false;
            }

            // The port is kept only so that Accepts can compare a client's port against it. No
            // transport socket is opened, and the state goes from Starting to Started within this
            // one call. In FishNet, Started comes later, once the transport reports that the
            // server is listening.
            _listeningPort = NetworkManager.TransportManager.Transport.GetPort();
            Objects.Reset();
            SetState(LocalConnectionState.Starting);
            SetState(LocalConnectionState.Started);
            return true;
        }

        /// <summary>Stops the server: every client is disconnected and every object despawned.</summary>
        public bool StopConnection(bool sendDisconnectMessage)
        {
            if (_state != LocalConnectionState.Started && _state != LocalConnectionState.Starting)
                return false;

            SetState(LocalConnectionState.Stopping);
            foreach (NetworkConnection connection in new List<NetworkConnection>(_clients.Values))
            {
                RemoveClient(connection);
                if (connection.Client != null)
                    connection.Client.OnDisconnectedByServer();
            }
            Objects.DespawnAll();
            NetworkManager.SceneManager.ServerStopped();
            SetState(LocalConnectionState.Stopped);
            return true;
        }

        /// <summary>Registers a handler for a message clients send. With requireAuthentication, messages from unauthenticated clients are dropped.</summary>
        public void RegisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler, bool requireAuthentication = true) where T : struct, IBroadcast
        {
            if (handler == null)
                return;
            if (!_handlers.TryGetValue(typeof(T), out List<ServerHandler> list))
            {
                list = new List<ServerHandler>();
                _handlers[typeof(T)] = list;
            }
            list.Add(new ServerHandler(handler, requireAuthentication));
        }

        public void UnregisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler) where T : struct, IBroadcast
        {
            if (handler == null || !_handlers.TryGetValue(typeof(T), out List<ServerHandler> list))
                return;
            int index = list.FindIndex(entry => entry.Handler.Equals(handler));
            if (index >= 0)
                list.RemoveAt(index);
        }

        /// <summary>Sends a message to one client.</summary>
        public void Broadcast<T>(NetworkConnection connection, T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (!Started)
            {
                Debug.LogWarning($"Cannot send broadcast {typeof(T).Name} to client because server is not active.");
                return;
            }
            if (connection == null || !connection.IsActive || connection.Client == null)
                return;
            if (requireAuthenticated && !connection.IsAuthenticated)
                return;

            ClientManager client = connection.Client;
            // The message is handed to the client's ClientManager in this same process through
            // NetworkManager.Enqueue. Nothing is serialized or sent through a transport, and the
            // channel is only passed along. In FishNet, a broadcast is serialized and sent over
            // the transport on the given channel.
            NetworkManager.Enqueue(connection, () => client.Receive(connection, message, channel));
        }

        /// <summary>Sends a message to each of some clients.</summary>
        public void Broadcast<T>(HashSet<NetworkConnection> connections, T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (connections == null)
                return;
            foreach (NetworkConnection connection in new List<NetworkConnection>(connections))
                Broadcast(connection, message, requireAuthenticated, channel);
        }

        /// <summary>Sends a message to every client.</summary>
        public void Broadcast<T>(T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (!Started)
            {
                Debug.LogWarning($"Cannot send broadcast {typeof(T).Name} to clients because server is not active.");
                return;
            }
            foreach (NetworkConnection connection in new List<NetworkConnection>(_clients.Values))
                Broadcast(connection, message, requireAuthenticated, channel);
        }

        /// <summary>Spawns the NetworkObject on a GameObject, owned by ownerConnection if given.</summary>
        public void Spawn(GameObject go, NetworkConnection ownerConnection = null)
        {
            if (go == null)
            {
                Debug.LogWarning("GameObject cannot be spawned because it is null.");
                return;
            }
            NetworkObject networkObject = go.GetComponent<NetworkObject>();
            if (networkObject == null)
            {
                Debug.LogError($"GameObject {go.name} cannot be spawned because it does not have a NetworkObject.");
                return;
            }
            Spawn(networkObject, ownerConnection);
        }

        /// <summary>
        /// Spawns an object: it gets an ObjectId and owner, starts on the server (OnStartNetwork,
        /// OnStartServer), gets its observers, and starts on the local client (OnStartClient,
        /// OnOwnershipClient) when that client is connected.
        /// </summary>
        public void Spawn(NetworkObject networkObject, NetworkConnection ownerConnection = null)
        {
            if (!Started)
            {
                Debug.LogWarning("Cannot spawn object because server is not active.");
                return;
            }
            if (networkObject == null)
            {
                Debug.LogWarning("NetworkObject cannot be spawned because it is null.");
                return;
            }
            if (networkObject.IsSpawned)
            {
                Debug.LogWarning($"NetworkObject {networkObject.name} cannot be spawned because it is already spawned.");
                return;
            }
            Objects.Spawn(networkObject, ownerConnection != null && ownerConnection.IsActive ? ownerConnection : null);
        }

        /// <summary>Despawns an object (OnStopServer, OnStopClient, OnStopNetwork) and destroys it.</summary>
        public void Despawn(NetworkObject networkObject)
        {
            if (networkObject == null || !networkObject.IsSpawned)
                return;
            Objects.Despawn(networkObject, true);
        }

        /// <summary>A client connects: its connection is made and, with no authenticator, authenticated.</summary>
        internal NetworkConnection AddClient(ClientManager client)
        {
            int clientId = 0;
            while (_clients.ContainsKey(clientId))
                clientId++;

            NetworkConnection connection = new NetworkConnection(NetworkManager, client, clientId);
            connection.Connected = true;
            _clients[clientId] = connection;
            client.AssignConnection(connection);
            NetworkManager.Raise(OnRemoteConnectionState, connection, new RemoteConnectionStateArgs(RemoteConnectionState.Started, clientId));

            if (connection.IsActive)
            {
                // Every connection is authenticated as soon as it connects, because no
                // authenticator is ever consulted. In FishNet, this happens only when the server
                // has no authenticator set; otherwise it waits until the authenticator passes the
                // connection.
                connection.IsAuthenticated = true;
                Objects.RebuildObservers(connection);
            }
            return connection;
        }

        /// <summary>A client is gone: OnRemoteConnectionState(Stopped), then what it owned is despawned.</summary>
        internal void RemoveClient(NetworkConnection connection)
        {
            if (connection == null || !connection.Connected || connection.Disconnecting)
                return;

            connection.Disconnecting = true;
            NetworkManager.Raise(OnRemoteConnectionState, connection, new RemoteConnectionStateArgs(RemoteConnectionState.Stopped, connection.ClientId));
            _clients.Remove(connection.ClientId);
            Objects.ClientDisconnected(connection);
            NetworkManager.SceneManager.ClientDisconnected(connection);
            connection.Connected = false;
        }

        /// <summary>The server disconnects a client.</summary>
        internal void Kick(NetworkConnection connection, bool immediately)
        {
            if (!immediately)
                NetworkManager.DeliverPendingTo(connection);
            if (!connection.IsActive)
                return;
            RemoveClient(connection);
            if (connection.Client != null)
                connection.Client.OnDisconnectedByServer();
        }

        /// <summary>Whether a client may connect: the server is started and listens on the client's port.</summary>
        internal bool Accepts(ushort port)
        {
            return Started && port == _listeningPort;
        }

        /// <summary>Delivers a message a client sent to the server's handlers.</summary>
        internal void Receive<T>(NetworkConnection sender, T message, Channel channel)
        {
            if (!Started || sender == null || !sender.IsActive)
                return;
            if (!_handlers.TryGetValue(typeof(T), out List<ServerHandler> list) || list.Count == 0)
            {
                Debug.LogWarning($"Broadcast {typeof(T).Name} received from client {sender.ClientId} has no server handler.");
                return;
            }

            foreach (ServerHandler entry in new List<ServerHandler>(list))
            {
                if (entry.RequireAuthentication && !sender.IsAuthenticated)
                {
                    Debug.LogWarning($"Client {sender.ClientId} sent broadcast {typeof(T).Name} which requires authentication, but client was not authenticated.");
                    continue;
                }
                Action<NetworkConnection, T, Channel> handler = (Action<NetworkConnection, T, Channel>)entry.Handler;
                NetworkManager.Run(() => handler(sender, message, channel));
            }
        }

        private void SetState(LocalConnectionState state)
        {
            _state = state;
            NetworkManager.Raise(OnServerConnectionState, new ServerConnectionStateArgs(state));
        }

        private readonly struct ServerHandler
        {
            public readonly Delegate Handler;
            public readonly bool RequireAuthentication;

            public ServerHandler(Delegate handler, bool requireAuthentication)
            {
                Handler = handler;
                RequireAuthentication = requireAuthentication;
            }
        }
    }
}
