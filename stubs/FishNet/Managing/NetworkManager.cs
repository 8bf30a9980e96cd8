// Stand-in for FishNet: NetworkManager, the owner of the server, client, scene, time and transport managers.
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing.Client;
using FishNet.Managing.Scened;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using FishNet.Managing.Transporting;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Managing
{
    /// <summary>
    /// Server and clients live in this one process. The NetworkManager's own ClientManager is the
    /// local client; CreateAdditionalClient adds more clients that join the same server. Messages
    /// (broadcasts) are queued and delivered during this component's Update, so a reply chain
    /// completes within one frame; connection state changes happen at once.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    public sealed class NetworkManager : MonoBehaviour
    {
        private static readonly List<NetworkManager> Instances = new List<NetworkManager>();

        [NonSerialized] private bool _initialized;
        [NonSerialized] private ClientManager _actingClient;
        [NonSerialized] private readonly List<ClientManager> _clients = new List<ClientManager>();
        [NonSerialized] private readonly LinkedList<PendingMessage> _pending = new LinkedList<PendingMessage>();

        public ServerManager ServerManager { get; private set; }

        /// <summary>The local client. While a caller acts as another client, its answers are that client's.</summary>
        public ClientManager ClientManager { get; private set; }

        public SceneManager SceneManager { get; private set; }
        public TimeManager TimeManager { get; private set; }
        public TransportManager TransportManager { get; private set; }

        public bool IsServerStarted => ServerManager != null && ServerManager.Started;

        /// <summary>True while the acting client (the local client unless a caller acts as another) is connected.</summary>
        public bool IsClientStarted => ClientManager != null && ClientManager.Started;

        /// <summary>
        /// Adds another client endpoint to this process. It has its own connection once started,
        /// its own broadcast handlers and its own OnClientConnectionState; inside
        /// <c>using (client.Act()) { ... }</c> IsOwner, IsClientInitialized, IsClientStarted and
        /// the sends of InstanceFinder.ClientManager are for it.
        /// </summary>
        public ClientManager CreateAdditionalClient()
        {
            InitializeOnce();
            ClientManager client = gameObject.AddComponent<ClientManager>();
            client.Initialize(this, false);
            _clients.Add(client);
            return client;
        }

        /// <summary>The client whose view client-side answers give: the local client unless a caller acts as another.</summary>
        internal ClientManager ActingClient
        {
            get
            {
                ClientManager acting = _actingClient;
                return acting != null ? acting : ClientManager;
            }
            set { _actingClient = value; }
        }

        internal IReadOnlyList<ClientManager> Clients => _clients;

        /// <summary>True when the local client is connected and authenticated, so objects start on it.</summary>
        internal bool LocalClientReady
        {
            get
            {
                ClientManager local = ClientManager;
                return local != null && local.StartedSelf && local.ConnectionSelf.IsActive && local.ConnectionSelf.IsAuthenticated;
            }
        }

        internal static NetworkManager Find()
        {
            for (int i = Instances.Count - 1; i >= 0; i--)
            {
                if (Instances[i] == null)
                    Instances.RemoveAt(i);
            }

            if (Instances.Count == 0)
            {
                NetworkManager found = UnityEngine.Object.FindAnyObjectByType<NetworkManager>();
                if (found != null)
                    found.InitializeOnce();
            }

            return Instances.Count > 0 ? Instances[0] : null;
        }

        internal void InitializeOnce()
        {
            if (_initialized)
                return;
            _initialized = true;
            Instances.Add(this);

            TransportManager = GetOrAdd<TransportManager>();
            Transport transport = GetComponent<Transport>();
            if (transport == null)
                transport = gameObject.AddComponent<FishNet.Transporting.Tugboat.Tugboat>();
            TransportManager.Initialize(this, transport);

            TimeManager = GetOrAdd<TimeManager>();
            TimeManager.Initialize(this);
            ServerManager = GetOrAdd<ServerManager>();
            ServerManager.Initialize(this);
            ClientManager = GetOrAdd<ClientManager>();
            ClientManager.Initialize(this, true);
            _clients.Insert(0, ClientManager);
            SceneManager = GetOrAdd<SceneManager>();
            SceneManager.Initialize(this);
        }

        private T GetOrAdd<T>() where T : UnityEngine.Component
        {
            T component = GetComponent<T>();
            return component != null ? component : gameObject.AddComponent<T>();
        }

        private void Awake()
        {
            InitializeOnce();
        }

        private void Update()
        {
            DeliverPending();
            TimeManager.Advance(Time.unscaledDeltaTime);
        }

        private void OnDestroy()
        {
            Instances.Remove(this);
            _pending.Clear();
            for (int i = _clients.Count - 1; i >= 0; i--)
            {
                if (_clients[i] != null)
                    _clients[i].Shutdown();
            }
            if (ServerManager != null && ServerManager.Started)
                ServerManager.StopConnection(false);
        }

        /// <summary>Queues a message; target null means the server.</summary>
        internal void Enqueue(NetworkConnection target, Action deliver)
        {
            _pending.AddLast(new PendingMessage(target, deliver));
        }

        /// <summary>Delivers at once the messages still queued for one client (before it is kicked).</summary>
        internal void DeliverPendingTo(NetworkConnection target)
        {
            List<PendingMessage> messages = new List<PendingMessage>();
            LinkedListNode<PendingMessage> node = _pending.First;
            while (node != null)
            {
                LinkedListNode<PendingMessage> next = node.Next;
                if (node.Value.Target == target)
                {
                    messages.Add(node.Value);
                    _pending.Remove(node);
                }
                node = next;
            }
            foreach (PendingMessage message in messages)
                Run(message.Deliver);
        }

        private void DeliverPending()
        {
            // Replies sent by handlers are delivered in the same pass; the limit stops a loop of
            // messages that answer each other for ever.
            int limit = 100000;
            while (_pending.Count > 0 && limit-- > 0)
            {
                PendingMessage message = _pending.First.Value;
                _pending.RemoveFirst();
                Run(message.Deliver);
            }
        }

        internal static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        /// <summary>Raises an event one handler at a time, so one failing handler does not stop the rest.</summary>
        internal static void Raise<T>(Action<T> handlers, T args)
        {
            if (handlers == null)
                return;
            foreach (Delegate handler in handlers.GetInvocationList())
                Run(() => ((Action<T>)handler)(args));
        }

        internal static void Raise<T1, T2>(Action<T1, T2> handlers, T1 first, T2 second)
        {
            if (handlers == null)
                return;
            foreach (Delegate handler in handlers.GetInvocationList())
                Run(() => ((Action<T1, T2>)handler)(first, second));
        }

        internal static void Raise(Action handlers)
        {
            if (handlers == null)
                return;
            foreach (Delegate handler in handlers.GetInvocationList())
                Run((Action)handler);
        }

        /// <summary>Starts the local client's side of every spawned object not yet started on it.</summary>
        internal void StartLocalClientObjects()
        {
            List<NetworkObject> objects = new List<NetworkObject>(ServerManager.Objects.Spawned.Values);
            objects.Sort((a, b) => a.ObjectId.CompareTo(b.ObjectId));
            foreach (NetworkObject networkObject in objects)
            {
                if (networkObject != null && networkObject.IsSpawned && LocalClientReady)
                    networkObject.InitializeClient();
            }
        }

        /// <summary>Stops the local client's side of every object started on it.</summary>
        internal void StopLocalClientObjects()
        {
            List<NetworkObject> objects = new List<NetworkObject>(ServerManager.Objects.Spawned.Values);
            objects.Sort((a, b) => b.ObjectId.CompareTo(a.ObjectId));
            foreach (NetworkObject networkObject in objects)
            {
                if (networkObject != null)
                    networkObject.DeinitializeClient();
            }
        }

        private readonly struct PendingMessage
        {
            public readonly NetworkConnection Target;
            public readonly Action Deliver;

            public PendingMessage(NetworkConnection target, Action deliver)
            {
                Target = target;
                Deliver = deliver;
            }
        }
    }
}
