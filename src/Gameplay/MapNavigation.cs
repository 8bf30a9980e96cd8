/*
 * Projects world X/Z coordinates onto illustrated atlas regions and turns a point picked on a map
 * into a NavMesh position reachable from a given origin. It also defines the serializable atlas
 * data: regions with bounds, landmarks and connections, plus a catalog asset to look regions up.
 */
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace SelroFen.Gameplay
{
    public static class MapNavigation
    {
        /// <summary>
        /// A point is inside when its projection falls in the unit square, edges included. With
        /// mapCenter (0,0) and size (100,100), x = 50 projects to 1.0 and is inside, while x = 51
        /// projects to 1.01 and is outside.
        /// </summary>
        public static bool InRegion(AtlasRegion region, Vector3 point)
        {
            if (region == null || !float.IsFinite(point.x) || !float.IsFinite(point.z)) return false;
            var projected = region.Project(point);
            return projected.x >= 0f && projected.x <= 1f && projected.y >= 0f && projected.y <= 1f;
        }

        /// <summary>
        /// The origin must sample onto the NavMesh within 3 units to give a path start. A ray from
        /// height 10000 then collects this scene's hits nearest-first, and the first surface that
        /// passes the distance and path checks wins. Without an agent, the filter uses agent type 0
        /// and all areas.
        /// </summary>
        public static bool TryResolve(Scene scene, Vector3 point, Vector3 origin, NavMeshAgent agent, out Vector3 result)
        {
            result = default;
            if (!scene.IsValid() || !scene.isLoaded || !float.IsFinite(point.x) ||
                !float.IsFinite(point.z)) return false;
            var filter = new NavMeshQueryFilter
            {
                agentTypeID = agent != null ? agent.agentTypeID : 0,
                areaMask = agent != null ? agent.areaMask : NavMesh.AllAreas
            };
            if (!NavMesh.SamplePosition(origin, out var reachable, 3f, filter)) return false;
            var hits = Physics.RaycastAll(new Vector3(point.x, 10000f, point.z), Vector3.down,
                20000f, ~0, QueryTriggerInteraction.Ignore);
            // Search downward, collecting multiple surfaces, to reject
            // an empty ceiling above a map.
            foreach (var hit in System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.Where(hits, h => h.collider.gameObject.scene == scene),
                h => h.distance))
            {
                // Hits with no NavMesh within 1.5 units are skipped.
                if (!NavMesh.SamplePosition(hit.point, out var surface, 1.5f, filter)) continue;
                // A vertical sample can otherwise choose a bedroom floor,
                // balcony, roof, or doorway connected by a stairway.
                if (Mathf.Abs(surface.position.y - hit.point.y) > 1.2f ||
                    Vector2.Distance(new Vector2(point.x, point.z),
                        new Vector2(surface.position.x, surface.position.z)) > 1.5f) continue;
                // Only complete paths count, so surfaces that are sampled but unreachable are
                // rejected.
                var path = new NavMeshPath();
                if (!NavMesh.CalculatePath(reachable.position, surface.position,
                    filter, path) || path.status != NavMeshPathStatus.PathComplete) continue;
                result = surface.position;
                return true;
            }
            return false;
        }
    }

    [System.Serializable]
    public sealed class AtlasLandmark
    {
        public string id, spanishName, englishName, spanishDescription, englishDescription;
        public Vector3 position;
        public Sprite icon;
        [Min(1)] public int minimumLevel = 1;
        public SelroFen.UI.MinimapIconKind kind;
        public bool travelDestination;
        public string Name => SelroFen.Localization.LocalizationService.Select(spanishName, englishName);
        public string Description => SelroFen.Localization.LocalizationService.Select(spanishDescription, englishDescription);
    }

    [System.Serializable]
    public sealed class AtlasRegion
    {
        public string id, spanishName, englishName, spanishDescription, englishDescription;
        public Sprite map;
        /// <summary>
        /// Each region has a level band that defaults to 1 through 200.
        /// </summary>
        [Min(1)] public int minimumLevel = 1, maximumLevel = 200;
        /// <summary>World positions that establish the visible bounds of the illustrated map.</summary>
        public Vector2 mapCenter = Vector2.zero, mapWorldSize = Vector2.one;
        public AtlasLandmark[] landmarks = System.Array.Empty<AtlasLandmark>();
        public string[] connections = System.Array.Empty<string>();

        /// <summary>
        /// Returns the first landmark with that ID that is flagged as a travel destination, or
        /// null.
        /// </summary>
        public AtlasLandmark FindDestination(string pointId) => System.Array.Find(landmarks, p => p != null && p.travelDestination && p.id == pointId);

        /// <summary>Projects only X/Z coordinates.</summary>
        public Vector2 Project(Vector3 world) => new(
            (world.x - mapCenter.x) / Mathf.Max(1, mapWorldSize.x) + 0.5f,
            (world.z - mapCenter.y) / Mathf.Max(1, mapWorldSize.y) + 0.5f);
        public string Name => SelroFen.Localization.LocalizationService.Select(spanishName, englishName);
        public string Description => SelroFen.Localization.LocalizationService.Select(spanishDescription, englishDescription);
    }

    [CreateAssetMenu(menuName = "Feralis/World Atlas")]
    public sealed class WorldAtlasCatalog : ScriptableObject
    {
        public const string ResourcePath = "World/WorldAtlas";
        public const string TravelItemId = "portal_compass";
        public AtlasRegion[] regions = System.Array.Empty<AtlasRegion>();
        /// <summary>
        /// Returns the first region with a matching ID, or null.
        /// </summary>
        public AtlasRegion Find(string id) => System.Array.Find(regions, r => r != null && r.id == id);
    }
}
