/*
 * Draws a route mesh along a NavMesh path from an origin transform to either a fixed point or a
 * moving target, as blue chevrons or dashes. Create builds the object, mesh and renderer,
 * SetDestination or SetTarget picks the end point, and LateUpdate rebuilds the path about every
 * 0.15 seconds. Each rebuild snaps both ends onto the NavMesh, computes a complete path and lays
 * evenly spaced marks along its corners into one reused mesh. The view removes itself when its
 * origin or tracked target is destroyed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace SelroFen.Visuals
{
    /// <summary>
    /// Temporary local-only preview route. Production movement must be
    /// calculated and validated by the server before anyone else can observe it.
    /// </summary>
    public sealed class CommandRouteView : MonoBehaviour
    {
        public enum RouteStyle
        {
            /// <summary>Chevrons advancing along the avatar path.</summary>
            Arrows,
            /// <summary>Dashes from companion to target.</summary>
            Dashes
        }

        /// <summary>
        /// Cap on marks per path. On long paths the spacing grows so the marks still fit under this
        /// cap.
        /// </summary>
        private const int MaximumMarks = 192;

        /// <summary>
        /// Corner buffer for GetCornersNonAlloc. A path that fills all 512 slots is treated as
        /// possibly cut short and is not drawn.
        /// </summary>
        private readonly Vector3[] _corners = new Vector3[512];
        private readonly List<Vector3> _vertices = new List<Vector3>(MaximumMarks * 12);
        private readonly List<Color> _colors = new List<Color>(MaximumMarks * 12);
        private readonly List<int> _triangles = new List<int>(MaximumMarks * 24);

        private NavMeshPath _path;
        private Transform _origin;
        private Transform _target;
        private Vector3 _destination;
        private RouteStyle _style;
        private int _areaMask;
        private Mesh _mesh;
        private MeshRenderer _renderer;
        private float _nextRebuild;
        private bool _tracksTarget;

        /// <summary>
        /// Returns null in batch mode, for a null origin, or when the material resource is missing,
        /// so callers must handle null.
        /// </summary>
        public static CommandRouteView Create(Transform origin, RouteStyle style, int areaMask)
        {
            if (Application.isBatchMode || origin == null) return null;
            Material material = Resources.Load<Material>("Movement/CommandRouteBlue");
            if (material == null) return null;

            var routeObject = new GameObject(style == RouteStyle.Arrows ? "MovementRouteArrows" : "CompanionAttackDashes");
            // Unity's default raycasts skip the Ignore Raycast layer, so the route mesh does not
            // intercept them.
            routeObject.layer = UnityEngine.LayerMask.NameToLayer("Ignore Raycast");
            CommandRouteView route = routeObject.AddComponent<CommandRouteView>();
            route._path = new NavMeshPath();
            route._origin = origin;
            route._style = style;
            route._areaMask = areaMask;
            route._mesh = new Mesh { name = routeObject.name + "Mesh" };
            // Marked dynamic because its contents are replaced on every rebuild.
            route._mesh.MarkDynamic();

            routeObject.AddComponent<MeshFilter>().sharedMesh = route._mesh;
            route._renderer = routeObject.AddComponent<MeshRenderer>();
            route._renderer.sharedMaterial = material;
            route._renderer.shadowCastingMode = ShadowCastingMode.Off;
            route._renderer.receiveShadows = false;
            route._renderer.lightProbeUsage = LightProbeUsage.Off;
            route._renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            // Hidden until a successful rebuild produces marks.
            route._renderer.enabled = false;
            return route;
        }

        public void SetDestination(Vector3 destination)
        {
            _tracksTarget = false;
            _target = null;
            _destination = destination;
            // Resetting the timer makes the next LateUpdate rebuild at once instead of waiting out
            // the interval.
            _nextRebuild = 0f;
        }

        public void SetTarget(Transform target)
        {
            _tracksTarget = true;
            _target = target;
            _nextRebuild = 0f;
        }

        public void Remove()
        {
            // Deactivated first so it stops drawing and updating at once, because Destroy only
            // takes effect at the end of the frame.
            gameObject.SetActive(false);
            ReleaseMesh();
            if (Application.isPlaying) Destroy(gameObject);
            else DestroyImmediate(gameObject);
        }

        private void LateUpdate()
        {
            // Because && binds tighter than ||, this removes the view when the origin is gone, or
            // when a tracked target has been destroyed. A fixed destination never triggers
            // removal.
            if (_origin == null || _tracksTarget && _target == null)
            {
                Remove();
                return;
            }
            if (Time.unscaledTime < _nextRebuild) return;
            _nextRebuild = Time.unscaledTime + 0.15f;
            Rebuild();
        }

        private void Rebuild()
        {
            // Hiding first means any failed step below leaves no stale route visible.
            _renderer.enabled = false;
            Vector3 target = _tracksTarget ? _target.position : _destination;
            // Both ends must lie within 1.5 units of the NavMesh and the path must be complete;
            // partial or invalid paths are not drawn.
            if (!NavMesh.SamplePosition(_origin.position, out NavMeshHit begin, 1.5f, _areaMask) ||
                !NavMesh.SamplePosition(target, out NavMeshHit end, 1.5f, _areaMask) ||
                !NavMesh.CalculatePath(begin.position, end.position, _areaMask, _path) ||
                _path.status != NavMeshPathStatus.PathComplete)
                return;

            int count = _path.GetCornersNonAlloc(_corners);
            // Fewer than two corners leaves no segment to draw.
            if (count < 2 || count == _corners.Length) return;

            DrawPath(_corners, count);
        }

        private void DrawPath(Vector3[] points, int count)
        {
            _vertices.Clear(); _colors.Clear(); _triangles.Clear();
            float total = 0f;
            for (int index = 1; index < count; index++) total += Vector3.Distance(points[index - 1], points[index]);
            // mark is the margin kept free at the end of the path, and step is the spacing: at
            // least 0.95 for arrows or 0.48 for dashes, larger when total/192 exceeds it. Example:
            // a straight 10-unit arrow path uses step 0.95, and marks at 0.65, 1.60, and so on
            // stop before 9.15, giving nine marks.
            float mark = _style == RouteStyle.Arrows ? 0.85f : 0.55f;
            float step = Mathf.Max(_style == RouteStyle.Arrows ? 0.95f : 0.48f, total / MaximumMarks);
            // distance is measured from the start of the whole path and consumed is the length of
            // the segments already passed, so distance minus consumed is the offset within the
            // current segment.
            float distance = 0.65f, consumed = 0f;
            int marks = 0;
            for (int index = 1; index < count && marks < MaximumMarks; index++)
            {
                Vector3 segment = points[index] - points[index - 1];
                float length = segment.magnitude;
                // Near-zero segments are skipped so dividing by length cannot blow up.
                if (length < 0.001f) continue;
                // right is horizontal and perpendicular to the segment, giving each mark its
                // width.
                Vector3 forward = segment / length, right = Vector3.Cross(Vector3.up, forward).normalized;
                while (distance < consumed + length && distance < total - mark && marks < MaximumMarks)
                {
                    // Marks are lifted 0.065 above the path points.
                    Vector3 center = points[index - 1] + forward * (distance - consumed) + Vector3.up * 0.065f;
                    if (_style == RouteStyle.Arrows)
                    {
                        // Each arrow is two stacked chevrons: a full-size light one, and a smaller
                        // dark one raised 0.002 above it.
                        AddArrow(center, forward, right, 1f, new Color(0.3f, 0.85f, 1.6f));
                        AddArrow(center + Vector3.up * 0.002f, forward, right, 0.72f, new Color(0.015f, 0.3f, 1f));
                    }
                    else
                    {
                        AddDash(center, forward, right);
                    }
                    distance += step; marks++;
                }
                consumed += length;
            }
            _mesh.Clear();
            _mesh.SetVertices(_vertices); _mesh.SetColors(_colors); _mesh.SetTriangles(_triangles, 0);
            _mesh.RecalculateBounds();
            // The renderer stays off when no mark fits, as on a path no longer than the 0.65 start
            // offset plus the end margin.
            _renderer.enabled = _vertices.Count > 0;
        }

        private void AddArrow(Vector3 center, Vector3 forward, Vector3 right, float scale, Color color)
        {
            int start = _vertices.Count;
            // Four vertices form a chevron: tip, left rear corner, a notch behind the centre and
            // right rear corner, joined as two triangles that share the tip and the notch.
            _vertices.Add(center + forward * (0.30f * scale));
            _vertices.Add(center - forward * (0.22f * scale) - right * (0.23f * scale));
            _vertices.Add(center - forward * (0.09f * scale));
            _vertices.Add(center - forward * (0.22f * scale) + right * (0.23f * scale));
            for (int index = 0; index < 4; index++) _colors.Add(color);
            _triangles.Add(start); _triangles.Add(start + 1); _triangles.Add(start + 2);
            _triangles.Add(start); _triangles.Add(start + 2); _triangles.Add(start + 3);
        }

        private void AddDash(Vector3 center, Vector3 forward, Vector3 right)
        {
            int start = _vertices.Count;
            // A flat rectangle 0.30 long and 0.09 wide, centred on the mark.
            _vertices.Add(center + forward * 0.15f - right * 0.045f);
            _vertices.Add(center - forward * 0.15f - right * 0.045f);
            _vertices.Add(center - forward * 0.15f + right * 0.045f);
            _vertices.Add(center + forward * 0.15f + right * 0.045f);
            // The material multiplies this bright tint to produce a glowing dash head.
            for (int index = 0; index < 4; index++) _colors.Add(new Color(0.05f, 0.6f, 1.5f));
            _triangles.Add(start); _triangles.Add(start + 1); _triangles.Add(start + 2);
            _triangles.Add(start); _triangles.Add(start + 2); _triangles.Add(start + 3);
        }

        private void OnDestroy() { ReleaseMesh(); }

        private void ReleaseMesh()
        {
            if (_mesh == null) return;
            // Destroy is used in play mode and DestroyImmediate in edit mode. Nulling the field
            // makes the second call, from Remove and then OnDestroy, do nothing.
            if (Application.isPlaying) Destroy(_mesh); else DestroyImmediate(_mesh);
            _mesh = null;
        }
    }
}
