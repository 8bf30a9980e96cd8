/*
 * Guards the saved player position. Capture records area and point only when the player is ready,
 * not travelling, on the NavMesh and at a finite point. TryResolve accepts a point only if a
 * NavMesh position is found within 2 units and its height differs by at most 1 unit.
 */
using UnityEngine;
using UnityEngine.AI;

namespace SelroFen.Progression
{
    public static class SavedWorldPosition
    {
        public static bool IsFinite(Vector3 point) => float.IsFinite(point.x) &&
            float.IsFinite(point.y) && float.IsFinite(point.z);
        public static bool Capture(PlayerProgressProfile profile, string area, Vector3 point, bool ready,
            bool travelling, bool onNavMesh)
        {
            if (profile == null || !ready || travelling || !onNavMesh ||
                string.IsNullOrWhiteSpace(area) || !IsFinite(point)) return false;
            profile.worldArea = area; profile.worldPosition = point; profile.hasWorldPosition = true; return true;
        }
        public static bool TryResolve(Vector3 requested, NavMeshQueryFilter filter, out Vector3 position)
        {
            position = default;
            if (!IsFinite(requested) || !NavMesh.SamplePosition(requested, out var hit, 2f, filter) ||
                Mathf.Abs(hit.position.y - requested.y) > 1f) return false;
            position = hit.position; return true;
        }
    }
}
