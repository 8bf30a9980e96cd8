/*
 * A timed FishNet observer condition that shows a networked object to a connection only when the
 * connection's player object has the same shard and lies within the serialized radius. Enemy
 * objects also need the server bootstrap to permit observation for that connection. The player
 * object is the first object owned by the connection that carries PlayerShardController.
 */
using SelroFen.Enemies;
using SelroFen.Networking;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Observing;
using UnityEngine;

namespace SelroFen.Interest
{
    [CreateAssetMenu(menuName = "SelroFen/Observer Conditions/Shard AOI")]
    public sealed class ShardObserverCondition : ObserverCondition
    {
        [SerializeField] private float radius = 80f;

        public override bool ConditionMet(NetworkConnection connection, bool currentlyAdded, out bool notProcessed)
        {
            notProcessed = false;
            NetworkObject playerObject = ResolvePlayerObject(connection);
            // With no player object yet, the result is flagged as not processed and the current
            // observer membership is returned unchanged.
            if (playerObject == null) { notProcessed = true; return currentlyAdded; }
            if (NetworkObject == null) return false;

            if (NetworkObject.GetComponent<NetworkEnemyController>() != null)
            {
                // A missing ServerBootstrap hides every enemy from every connection.
                if (ServerBootstrap.Instance == null ||
                    !ServerBootstrap.Instance.IsEnemyObservationPermitted(connection, NetworkObject)) return false;
            }
            IShardEntity observer = playerObject.GetComponent<IShardEntity>();
            IShardEntity candidate = NetworkObject.GetComponent<IShardEntity>();
            if (observer == null || candidate == null) return false;
            if (!observer.Shard.Equals(candidate.Shard)) return false;

            // The radius is clamped to at least 1, so a zero or negative setting still shows
            // objects within 1 unit.
            float range = Mathf.Max(1f, radius);
            return Vector3.SqrMagnitude(playerObject.transform.position - NetworkObject.transform.position) <= range * range;
        }

        private static NetworkObject ResolvePlayerObject(NetworkConnection connection)
        {
            // The connection's first object is checked before its whole object set; the first one
            // with PlayerShardController wins, and null means none has it.
            NetworkObject first = connection.FirstObject;
            if (first != null && first.GetComponent<PlayerShardController>() != null) return first;
            foreach (NetworkObject candidate in connection.Objects)
                if (candidate != null && candidate.GetComponent<PlayerShardController>() != null) return candidate;
            return null;
        }

        /// <summary>
        /// A timed condition is rechecked periodically, which the distance test relies on because
        /// positions keep changing.
        /// </summary>
        public override ObserverConditionType GetConditionType() => ObserverConditionType.Timed;
    }
}
