/*
 * Marks a commanded move destination with a prefab loaded from Resources: a base plus a bobbing
 * arrow, optionally paired with a CommandRouteView drawn from an origin. Create instantiates and
 * places the marker. SetDestination can move it later and restarts the bob. ShowRoute creates the
 * route lazily and points it at the stored destination. Remove tears down both. Animation runs on
 * unscaled time, so it continues while the game's time scale is zero.
 */
using UnityEngine;

namespace SelroFen.Visuals
{
    [DisallowMultipleComponent]
    public sealed class MoveDestinationMarkerView : MonoBehaviour
    {
        const string PrefabResourcePath = "Movement/MoveDestinationMarker";
        [Header("Visual References")]
        [SerializeField] Transform baseVisual;
        [SerializeField] Transform arrowVisual;
        [Header("Animation")]
        [SerializeField, Min(0f)] float arrowMoveDistance = .25f;
        [SerializeField, Min(.1f)] float animationSpeed = 4f;
        Vector3 _anchorPosition;
        Vector3 _baseScale;
        Vector3 _arrowScale;
        Vector3 _arrowAnchorPosition;
        float _spawnTime;
        /// <summary>
        /// Owned by this marker and removed in both Remove and OnDestroy.
        /// </summary>
        CommandRouteView _route;
        /// <summary>
        /// Kept apart from _anchorPosition because the route targets the ground point, not the
        /// raised marker.
        /// </summary>
        Vector3 _destination;

        public static MoveDestinationMarkerView Create(Vector3 worldPosition, float heightOffset)
        {
            // Returns null in batch mode or when the prefab is missing, so callers must handle
            // null.
            if (Application.isBatchMode) return null;

            var prefab = Resources.Load<MoveDestinationMarkerView>(PrefabResourcePath);
            if (prefab == null)
            {
                Debug.LogWarning($"Move destination marker prefab was not found at Resources/{PrefabResourcePath}.");
                return null;
            }

            var marker = Instantiate(prefab);
            marker.name = "MoveDestinationMarker";
            marker.SetDestination(worldPosition, heightOffset);
            return marker;
        }

        /// <summary>
        /// Awake runs inside Instantiate, before Create calls SetDestination, which then overwrites
        /// the captured anchor and spawn time.
        /// </summary>
        void Awake() => CaptureAuthoredLayout();

        public void SetDestination(Vector3 worldPosition, float heightOffset)
        {
            _destination = worldPosition;
            if (_route != null) _route.SetDestination(worldPosition);
            _anchorPosition = worldPosition + Vector3.up * heightOffset;
            transform.position = _anchorPosition;
            _spawnTime = Time.unscaledTime;
        }

        public void Remove()
        {
            if (_route != null) _route.Remove();
            _route = null;
            // Deactivating hides the marker at once, since Destroy only takes effect later in the
            // frame.
            gameObject.SetActive(false);
            if (Application.isPlaying) Destroy(gameObject);
            else DestroyImmediate(gameObject);
        }

        public void ShowRoute(Transform origin, int areaMask)
        {
            if (_route == null) _route = CommandRouteView.Create(origin, CommandRouteView.RouteStyle.Arrows, areaMask);
            if (_route != null) _route.SetDestination(_destination);
        }

        /// <summary>
        /// Covers destruction through other paths. After Remove, _route is already null.
        /// </summary>
        void OnDestroy() { if (_route != null) _route.Remove(); }

        void CaptureAuthoredLayout()
        {
            if (baseVisual == null)
                baseVisual = transform.Find("Base");
            if (arrowVisual == null)
                arrowVisual = transform.Find("Arrow");

            // Without both visuals the component disables itself and LateUpdate never animates.
            if (baseVisual == null || arrowVisual == null)
            {
                Debug.LogWarning("Move destination marker prefab requires Base and Arrow visual references.", this);
                enabled = false;
                return;
            }

            _baseScale = baseVisual.localScale;
            _arrowScale = arrowVisual.localScale;
            _arrowAnchorPosition = arrowVisual.localPosition;
            _anchorPosition = transform.position;
            _spawnTime = Time.unscaledTime;
        }

        void LateUpdate()
        {
            if (baseVisual == null || arrowVisual == null) return;

            // Example: speed 4 and 1 s elapsed give time 4. With the 0.25 distance, the arrow
            // offset is Sin(3.2) × 0.25 ≈ -0.015.
            var animationTime = (Time.unscaledTime - _spawnTime) * Mathf.Max(.1f, animationSpeed);
            // Scales and position are reset to their captured values every frame, overriding any
            // other change.
            baseVisual.localScale = _baseScale;
            arrowVisual.localScale = _arrowScale;
            arrowVisual.localPosition = _arrowAnchorPosition
                + Vector3.up * (Mathf.Sin(animationTime * .8f) * Mathf.Max(0f, arrowMoveDistance));
            transform.position = _anchorPosition;
        }
    }
}
