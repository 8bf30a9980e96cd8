// Stand-in for FishNet: ServerObjects, the server's spawned objects and their observers.
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Observing;

namespace FishNet.Managing.Server
{
    public sealed class ServerObjects
    {
        private readonly ServerManager _serverManager;
        private int _nextObjectId;

        internal ServerObjects(ServerManager serverManager)
        {
            _serverManager = serverManager;
        }

        /// <summary>Spawned objects by ObjectId. The server and the local client share these objects.</summary>
        public Dictionary<int, NetworkObject> Spawned { get; } = new Dictionary<int, NetworkObject>();

        /// <summary>
        /// Asks again whether a connection observes an object: an active, authenticated
        /// connection does when every ObserverCondition of the object's NetworkObserver is met (or
        /// it has none). A condition that answers notProcessed leaves the current answer as it is.
        /// </summary>
        public void RebuildObservers(NetworkObject networkObject, NetworkConnection connection)
        {
            if (networkObject == null || !networkObject.IsSpawned || connection == null)
                return;
            if (!connection.IsActive || !connection.IsAuthenticated)
            {
                networkObject.Observers.Remove(connection);
                return;
            }

            bool currentlyAdded = networkObject.Observers.Contains(connection);
            bool met = true;
            NetworkObserver observer = networkObject.GetComponent<NetworkObserver>();
            if (observer != null)
            {
                foreach (ObserverCondition condition in observer.ObserverConditions)
                {
                    if (condition == null)
                        continue;
                    condition.SetNetworkObject(networkObject);
                    bool conditionMet = condition.ConditionMet(connection, currentlyAdded, out bool notProcessed);
                    if (notProcessed)
                        return;
                    if (!conditionMet)
                    {
                        met = false;
                        break;
                    }
                }
            }

            if (met)
                networkObject.Observers.Add(connection);
            else
                networkObject.Observers.Remove(connection);
        }

        internal void RebuildObservers(NetworkConnection connection)
        {
            foreach (NetworkObject networkObject in new List<NetworkObject>(Spawned.Values))
                RebuildObservers(networkObject, connection);
        }

        internal void Reset()
        {
            Spawned.Clear();
            _nextObjectId = 0;
        }

        internal void Spawn(NetworkObject networkObject, NetworkConnection owner)
        {
            NetworkManager networkManager = _serverManager.NetworkManager;
            int objectId = _nextObjectId++;
            Spawned[objectId] = networkObject;
            networkObject.InitializeServer(networkManager, objectId, owner);

            foreach (NetworkConnection connection in new List<NetworkConnection>(_serverManager.Connections))
                RebuildObservers(networkObject, connection);

            // Here the local client starts the object within this same call, and no spawn message
            // goes to any observer; FishNet serializes a spawn message for the observers, and a
            // client starts the object when that message is read.
            if (networkObject.IsSpawned && networkManager.LocalClientReady)
                networkObject.InitializeClient();
        }

        internal void Despawn(NetworkObject networkObject, bool destroy)
        {
            int objectId = networkObject.ObjectId;
            networkObject.Deinitialize();
            if (Spawned.TryGetValue(objectId, out NetworkObject spawned) && ReferenceEquals(spawned, networkObject))
                Spawned.Remove(objectId);
            if (destroy && networkObject != null)
                UnityEngine.Object.Destroy(networkObject.gameObject);
        }

        /// <summary>A disconnected client observes nothing, and what it still owns is despawned.</summary>
        internal void ClientDisconnected(NetworkConnection connection)
        {
            foreach (NetworkObject networkObject in new List<NetworkObject>(Spawned.Values))
            {
                if (networkObject == null)
                    continue;
                networkObject.Observers.Remove(connection);
                if (networkObject.IsSpawned && networkObject.Owner == connection)
                    Despawn(networkObject, true);
            }
        }

        internal void DespawnAll()
        {
            List<NetworkObject> objects = new List<NetworkObject>(Spawned.Values);
            objects.Sort((a, b) => b.ObjectId.CompareTo(a.ObjectId));
            foreach (NetworkObject networkObject in objects)
            {
                if (networkObject != null && networkObject.IsSpawned)
                    Despawn(networkObject, true);
            }
            Spawned.Clear();
        }
    }
}
