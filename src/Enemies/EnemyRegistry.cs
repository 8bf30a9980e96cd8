/*
 * Keeps separate server and client maps from an integer enemy id to its NetworkEnemyController,
 * with guarded register, unregister and lookup.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SelroFen.Enemies
{
    internal sealed class EnemyRegistry
    {
        internal static readonly EnemyRegistry Server = new EnemyRegistry();
        internal static readonly EnemyRegistry Client = new EnemyRegistry();

        private readonly Dictionary<int, NetworkEnemyController> _byId =
            new Dictionary<int, NetworkEnemyController>();

        /// <summary>
        /// This is a live view of the map; adding or removing enemies while enumerating it throws.
        /// </summary>
        internal Dictionary<int, NetworkEnemyController>.ValueCollection Entries => _byId.Values;

        /// <summary>
        /// Both maps are cleared at subsystem registration, so entries do not carry over between
        /// play sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            Server._byId.Clear();
            Client._byId.Clear();
        }

        internal void Register(int id, NetworkEnemyController enemy)
        {
            // Negative ids and null enemies are ignored. A repeated id replaces the earlier enemy.
            if (id >= 0 && enemy != null) _byId[id] = enemy;
        }

        internal void Unregister(int id, NetworkEnemyController enemy)
        {
            // Removal happens only when the stored entry is this same instance, so a replaced
            // enemy cannot unregister its successor.
            if (_byId.TryGetValue(id, out var existing) && ReferenceEquals(existing, enemy)) _byId.Remove(id);
        }

        internal NetworkEnemyController Find(int id)
        {
            // Entries that now compare equal to null are reported as not found.
            return _byId.TryGetValue(id, out var enemy) && enemy != null ? enemy : null;
        }
    }
}
