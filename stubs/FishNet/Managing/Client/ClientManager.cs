// Stand-in for FishNet: ClientManager, one client endpoint (the local client or an additional one).
using System;
using System.Collections.Generic;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Managing.Client
{
    /// <summary>
    /// A client endpoint. The NetworkManager's ClientManager is the local client: objects start on
    /// it (OnStartClient) and, while a caller acts as another client (<see cref="Act"/>), its
    /// Started, Connection, StartConnection, StopConnection and Broadcast answer for that client.
    /// Handlers and OnClientConnectionState always belong to the endpoint they are registered on.
    /// </summary>
    public sealed class ClientManager : MonoBehaviour
    {
        [NonSerialized] private bool _isLocalClient;
        [NonSerialized] private LocalConnectionState _state = LocalConnectionState.Stopped;
        [NonSerialized] private NetworkConnection _connection;
        [NonSerialized] private readonly Dictionary<Type, List<Delegate>> _handlers = new Dictionary<Type, List<Delegate>>();

        /// <summary>Raised on this endpoint as it connects and disconnects (Starting, Started, Stopping, Stopped).</summary>
        public event Action<ClientConnectionStateArgs> OnClientConnectionState;

        public NetworkManager NetworkManager { get; private set; }

        /// <summary>True while the client is connected to the server.</summary>
        public bool Started => Endpoint.StartedSelf;

        /// <summary>The client's connection (shared with the server); ClientId -1 while not connected.</summary>
        public NetworkConnection Connection => Endpoint.ConnectionSelf;

        internal bool IsLocalClient => _isLocalClient;
        internal bool StartedSelf => _state == LocalConnectionState.Started;
        internal NetworkConnection ConnectionSelf => _connection ?? NetworkConnection.Empty;

        /// <summary>The endpoint this manager answers for: the acting client when this is the local client's manager.</summary>
        private ClientManager Endpoint
        {
            get
            {
                if (_isLocalClient && NetworkManager != null)
                {
                    ClientManager acting = NetworkManager.ActingClient;
                    if (acting != null)
                        return acting;
                }
                return this;
            }
        }

        internal void Initialize(NetworkManager networkManager, bool isLocalClient)
        {
            NetworkManager = networkManager;
            _isLocalClient = isLocalClient;
        }

        /// <summary>
        /// Acts as this client until the returned scope is disposed: IsOwner, IsClientInitialized,
        /// InstanceFinder.IsClientStarted and the local ClientManager's sends are this client's.
        /// Scopes nest; disposing restores the previous actor.
        /// </summary>
        public IDisposable Act()
        {
            return new ActingScope(NetworkManager, this);
        }

        /// <summary>
        /// Connects to the server at once: Starting; then, if the server is started on the
        /// transport's port, the server's OnRemoteConnectionState(Started), Started, and (no
        /// authenticator) authentication, start scenes and the start of spawned objects on the
        /// local client. If no server listens there: Starting, Stopping, Stopped.
        /// </summary>
        public bool StartConnection()
        {
            return Endpoint.StartSelf();
        }

        /// <summary>Disconnects: Stopping, the client's objects stop, Stopped, then the server sees the connection stop.</summary>
        public bool StopConnection()
        {
            return Endpoint.StopSelf();
        }

        /// <summary>Registers a handler for a message the server sends to this client.</summary>
        public void RegisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast
        {
            if (handler == null)
                return;
            if (!_handlers.TryGetValue(typeof(T), out List<Delegate> list))
            {
                list = new List<Delegate>();
                _handlers[typeof(T)] = list;
            }
            list.Add(handler);
        }

        public void UnregisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast
        {
            if (handler == null || !_handlers.TryGetValue(typeof(T), out List<Delegate> list))
                return;
            int index = list.FindIndex(entry => entry.Equals(handler));
            if (index >= 0)
                list.RemoveAt(index);
        }

        /// <summary>Sends a message to the server, from the acting client's connection.</summary>
        public void Broadcast<T>(T message, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            ClientManager endpoint = Endpoint;
            if (!endpoint.StartedSelf)
            {
                Debug.LogWarning($"Cannot send broadcast {typeof(T).Name} to server because client is not active.");
                return;
            }
            NetworkConnection sender = endpoint.ConnectionSelf;
            Managing.Server.ServerManager server = NetworkManager.ServerManager;
            NetworkManager.Enqueue(null, () => server.Receive(sender, message, channel));
        }

        internal bool StartSelf()
        {
            if (_state != LocalConnectionState.Stopped)
            {
                Debug.LogWarning("Client is already started.");
                return false;
            }

            SetState(LocalConnectionState.Starting);
            ushort port = NetworkManager.TransportManager.Transport.GetPort();
            if (!NetworkManager.ServerManager.Accepts(port))
            {
                Debug.LogWarning($"Client could not connect: no server is listening on port {port}.");
                SetState(LocalConnectionState.Stopping);
                SetState(LocalConnectionState.Stopped);
                return true;
            }

            NetworkConnection connection = NetworkManager.ServerManager.AddClient(this);
            if (_state != LocalConnectionState.Starting || !connection.IsActive)
            {
                // The server dropped the connection while it was being announced.
                if (_state == LocalConnectionState.Starting)
                {
                    SetState(LocalConnectionState.Stopping);
                    SetState(LocalConnectionState.Stopped);
                }
                _connection = null;
                return true;
            }

            SetState(LocalConnectionState.Started);
            if (_state != LocalConnectionState.Started || !_connection.IsActive)
                return true;

            NetworkManager.SceneManager.ClientAuthenticated(_connection, _isLocalClient);
            if (_isLocalClient && _state == LocalConnectionState.Started)
                NetworkManager.StartLocalClientObjects();
            return true;
        }

        internal void AssignConnection(NetworkConnection connection)
        {
            _connection = connection;
        }

        internal bool StopSelf()
        {
            if (_state == LocalConnectionState.Stopped || _state == LocalConnectionState.Stopping)
                return false;

            SetState(LocalConnectionState.Stopping);
            if (_isLocalClient)
                NetworkManager.StopLocalClientObjects();
            NetworkConnection connection = _connection;
            SetState(LocalConnectionState.Stopped);
            _connection = null;
            if (connection != null)
                NetworkManager.ServerManager.RemoveClient(connection);
            return true;
        }

        /// <summary>The server dropped this client (kick or server stop).</summary>
        internal void OnDisconnectedByServer()
        {
            if (_state == LocalConnectionState.Stopped || _state == LocalConnectionState.Stopping)
                return;
            SetState(LocalConnectionState.Stopping);
            if (_isLocalClient)
                NetworkManager.StopLocalClientObjects();
            SetState(LocalConnectionState.Stopped);
            _connection = null;
        }

        /// <summary>Stops this endpoint (the NetworkManager or this component is going away).</summary>
        internal void Shutdown()
        {
            StopSelf();
        }

        private void OnDestroy()
        {
            if (NetworkManager != null)
                Shutdown();
        }

        /// <summary>Delivers a message the server sent to this client, while acting as this client.</summary>
        internal void Receive<T>(NetworkConnection target, T message, Channel channel)
        {
            if (!StartedSelf || !ReferenceEquals(_connection, target) || !target.IsActive)
                return;
            if (!_handlers.TryGetValue(typeof(T), out List<Delegate> list) || list.Count == 0)
                return;

            using (Act())
            {
                foreach (Delegate entry in new List<Delegate>(list))
                {
                    Action<T, Channel> handler = (Action<T, Channel>)entry;
                    NetworkManager.Run(() => handler(message, channel));
                }
            }
        }

        private void SetState(LocalConnectionState state)
        {
            _state = state;
            using (Act())
                NetworkManager.Raise(OnClientConnectionState, new ClientConnectionStateArgs(state));
        }

        private sealed class ActingScope : IDisposable
        {
            private readonly NetworkManager _networkManager;
            private readonly ClientManager _previous;
            private bool _disposed;

            public ActingScope(NetworkManager networkManager, ClientManager client)
            {
                _networkManager = networkManager;
                if (_networkManager == null)
                    return;
                _previous = _networkManager.ActingClient;
                _networkManager.ActingClient = client;
            }

            public void Dispose()
            {
                if (_disposed || _networkManager == null)
                    return;
                _disposed = true;
                _networkManager.ActingClient = _previous;
            }
        }
    }
}
