/*
 * Keeps a static registry of enabled spawn points, and TryGet picks, for an area ID compared
 * case-insensitively, the active point with the highest priority.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SelroFen.Gameplay
{
    /// <summary>Designated arrival point. Disabled points are ignored.</summary>
    [DisallowMultipleComponent]
    public sealed class PlayerSpawnPoint : MonoBehaviour
    {
        static readonly HashSet<PlayerSpawnPoint> ActivePoints = new();

        [SerializeField] string areaId = "town";
        [SerializeField] int priority;

        public string AreaId => areaId;
        public int Priority => priority;

        void OnEnable() => ActivePoints.Add(this);
        void OnDisable() => ActivePoints.Remove(this);

        public static bool TryGet(string requestedAreaId, out PlayerSpawnPoint point)
        {
            point = null;
            foreach (var candidate in ActivePoints)
            {
                if (candidate == null || !candidate.isActiveAndEnabled || !string.Equals(candidate.areaId, requestedAreaId, System.StringComparison.OrdinalIgnoreCase)) continue;
                // Only a strictly higher priority replaces the current pick. HashSet order is
                // unspecified, so points with equal priorities have no fixed winner.
                if (point == null || candidate.priority > point.priority) point = candidate;
            }
            return point != null;
        }
    }
}
