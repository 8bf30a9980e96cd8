using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using SelroFen.UI;

namespace SelroFen.Optimization
{
    /// <summary>
    /// Indexes decorative scenery props and temporarily hides them while they block the camera's view of its subjects.
    /// </summary>
    internal sealed class CameraObstructionResolver
    {
        /// <summary>
        /// Keyed by the prop root, so every mesh renderer under one root is hidden or kept together
        /// as a single prop.
        /// </summary>
        private readonly Dictionary<Transform, Prop> _props = new();
        /// <summary>
        /// Only renderers that had no property block of their own get the fallback block, and only
        /// those are cleared again on release.
        /// </summary>
        private readonly HashSet<MeshRenderer> _ownedPropertyBlocks = new();
        /// <summary>
        /// Maps each force-hidden renderer to its forceRenderingOff value from before the pass, so
        /// the next pass can put it back.
        /// </summary>
        private readonly Dictionary<Renderer, bool> _renderRestore = new();
        /// <summary>
        /// Holds at most three subjects: the player, an optional second subject and the selected
        /// enemy.
        /// </summary>
        private readonly Bounds[] _subjects = new Bounds[3];
        /// <summary>
        /// Starts at 32 entries and doubles whenever a cast fills it, so no hit is dropped.
        /// </summary>
        private RaycastHit[] _hits = new RaycastHit[32];
        private readonly Plane[] _planes = new Plane[6];
        private MaterialPropertyBlock _fallbackBlock;
        private bool _indexed;
        private bool _revealEnabled;
        private Camera _renderCamera;
        private bool _restoreOcclusionCulling;
        private static readonly string[] SoftWords =
        {
            "tree", "palm", "umbrella", "parasol", "sombrilla", "arbol", "streetlight", "lamppost", "streetsign",
            "sign", "bench", "rock", "boulder", "bush", "hedge", "fence", "awning", "canopy", "planter", "statue",
            "crate", "barrel", "plant", "trash", "bin", "box", "pallet", "pole", "hydrant", "billboard",
            "ventilation", "antenna"
        };

        internal int PropCount => _props.Count;
        internal int HiddenRendererCount => _renderRestore.Count;

        /// <summary>
        /// Changing the mode drops the index and owned property blocks, so the next call rebuilds
        /// with or without fallback blocks.
        /// </summary>
        internal void SetRevealEnabled(bool enabled)
        {
            if (_revealEnabled == enabled) return;
            Release();
            _revealEnabled = enabled;
        }

        internal void Rebuild()
        {
            Release();
            _fallbackBlock ??= new MaterialPropertyBlock();
            _fallbackBlock.SetFloat("_TalvaniaCameraPropFallback", 1f);
            // Inactive objects are included so props that become active later are already indexed.
            foreach (MeshRenderer renderer in Object.FindObjectsByType<MeshRenderer>(FindObjectsInactive.Include))
            {
                if (renderer == null) continue;
                Transform root = FindSoftRoot(renderer.transform);
                if (root == null) continue;
                if (!_props.TryGetValue(root, out Prop prop))
                {
                    prop = new Prop { Root = root, Override = root.GetComponent<CameraOcclusionObstacle>() };
                    _props.Add(root, prop);
                }
                prop.Renderers.Add(renderer);
                // A renderer that already has a property block keeps it untouched; only blank ones
                // are marked and later cleared.
                if (_revealEnabled && !renderer.HasPropertyBlock())
                {
                    // Mark renderers without their own property block with the camera-only fallback property.
                    renderer.SetPropertyBlock(_fallbackBlock);
                    _ownedPropertyBlocks.Add(renderer);
                }
            }
            _indexed = true;
        }

        internal void Release()
        {
            RestoreRendering();
            foreach (MeshRenderer renderer in _ownedPropertyBlocks)
                if (renderer != null) renderer.SetPropertyBlock(null);
            _ownedPropertyBlocks.Clear();
            _props.Clear();
            _indexed = false;
        }

        /// <summary>
        /// Returns the transform that groups a renderer into a prop, or null when it is not an
        /// indexable prop.
        /// </summary>
        internal static Transform FindSoftRoot(Transform item)
        {
            if (item == null) return null;
            // Only props inside area scenes are considered.
            Scene scene = item.gameObject.scene;
            if (!scene.IsValid() || string.IsNullOrEmpty(scene.name) || !scene.name.StartsWith("Area_", System.StringComparison.Ordinal)) return null;

            CameraOcclusionObstacle obstacle = item.GetComponentInParent<CameraOcclusionObstacle>(true);
            if (obstacle != null)
            {
                // The nearest authored obstacle component decides and may veto automatic detection.
                return obstacle.HideWhenObstructing ? obstacle.transform : null;
            }
            Transform found = null;
            for (Transform scan = item; scan != null; scan = scan.parent)
            {
                // Keep automatic detection local to a prop. Walking above a structure would classify neighboring tents,
                // houses, food stalls and box piles as one expendable group.
                if (HasWord(scan.name, "building") || HasWord(scan.name, "wall") || HasWord(scan.name, "roof")) break;
                foreach (string word in SoftWords)
                    if (HasWord(scan.name, word)) { found = scan; break; }
            }
            return found;
        }

        /// <summary>
        /// Matches whole words only, case-insensitively, where a boundary is any non-letter.
        /// "Tree_01" and "tree" match, but "Street" does not match "tree".
        /// </summary>
        private static bool HasWord(string name, string word)
        {
            int start = 0;
            while ((start = name.IndexOf(word, start, System.StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                int end = start + word.Length;
                bool leftBoundary = start == 0 || !char.IsLetter(name[start - 1]);
                bool rightBoundary = end == name.Length || !char.IsLetter(name[end]);
                if (leftBoundary && rightBoundary) return true;
                // Searching on past a failed match finds a later whole-word occurrence, as
                // "signal_sign" still matches "sign".
                start = end;
            }
            return false;
        }

        /// <summary>Returns the camera distance after snapping to solid obstructions; indexed soft props are ignored.</summary>
        internal float ResolveDistance(Vector3 pivot, Vector3 direction, float radius, float distance, float minimum, LayerMask layers)
        {
            // Rebuild scans the whole scene, so the first call after Release or a mode change
            // costs more.
            if (!_indexed) Rebuild();
            int count;
            while (true)
            {
                count = Physics.SphereCastNonAlloc(pivot, radius, direction, _hits, distance, layers, QueryTriggerInteraction.Ignore);
                // A full buffer may mean hits were cut off, so the cast is retried with twice the
                // room.
                if (count < _hits.Length) break;
                System.Array.Resize(ref _hits, _hits.Length * 2);
            }

            float resolved = distance;
            for (int i = 0; i < count; i++)
            {
                Transform root = FindSoftRoot(_hits[i].collider.transform);
                // Solid obstructions snap the camera instead of becoming transparent. Transparency is reserved for
                // indexed decorative props.
                if (root == null || !_props.ContainsKey(root))
                    resolved = Mathf.Min(resolved, Mathf.Clamp(_hits[i].distance - radius, minimum, distance));
            }
            return resolved;
        }

        /// <summary>
        /// Temporarily hide soft props between the render camera and the selected character subjects. Gameplay colliders
        /// remain active; this only prevents occluding decoration from drawing over focused Digimon.
        /// </summary>
        internal void RenderGameplay(Camera camera, float releaseDelay, float padding)
        {
            // Subjects are the local player, an optional second subject and the selected enemy.
            int subjectCount = 0;
            PlayerShardController local = PlayerShardController.LocalInstance;
            if (local != null)
            {
                local.GetClientCameraSubjectBounds(out Bounds player, out Bounds second, out bool hasSecond);
                _subjects[subjectCount++] = player;
                if (hasSecond) _subjects[subjectCount++] = second;
                if (EnemyTargetController.TryGetSelectedVisualBounds(out Bounds selectedEnemy))
                    _subjects[subjectCount++] = selectedEnemy;
            }
            RenderSubjects(camera, _subjects, subjectCount, Time.unscaledTime, releaseDelay, padding);
        }

        internal void RenderSubjects(Camera camera, Bounds[] subjects, int count, float now, float releaseDelay, float padding)
        {
            // Each pass first undoes the previous pass, so a prop stays hidden only while it is
            // marked again.
            RestoreRendering();
            if (!_indexed) Rebuild();
            GeometryUtility.CalculateFrustumPlanes(camera, _planes);
            foreach (Prop prop in _props.Values)
            {
                if (prop.Root == null || !prop.Root.gameObject.activeInHierarchy) continue;
                if (prop.Override != null && !prop.Override.HideWhenObstructing) continue;
                bool blocked = false;
                foreach (Renderer renderer in prop.Renderers)
                {
                    if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                    if ((camera.cullingMask & (1 << renderer.gameObject.layer)) == 0) continue;
                    Bounds expanded = renderer.bounds;
                    // Expand takes the full size, so doubling grows each side by the padding. A
                    // padding of 0.25 adds 0.5 to each dimension.
                    expanded.Expand(Mathf.Max(0f, padding) * 2f);
                    if (!GeometryUtility.TestPlanesAABB(_planes, expanded)) continue;
                    // Test each subject individually.
                    for (int i = 0; i < count; i++)
                    {
                        Bounds subject = subjects[i];
                        // Subjects outside the frustum cannot be blocked on screen, so they are
                        // skipped.
                        if (!GeometryUtility.TestPlanesAABB(_planes, subject)) continue;
                        Vector3 center = subject.center;
                        Vector3 right = camera.transform.right;
                        // Projects the extents onto the camera's right axis to get the subject's
                        // half-width as seen on screen.
                        float width = Vector3.Dot(subject.extents, new Vector3(Mathf.Abs(right.x), Mathf.Abs(right.y), Mathf.Abs(right.z)));
                        Vector3 side = right * width * 0.85f;
                        // One ray is not enough: a small pillar can sit over the head while wings or feet remain
                        // visible. Sample upper silhouette, centroid, lower body and left/right extremities together.
                        if (BlocksView(camera, expanded, center) ||
                            BlocksView(camera, expanded, center + Vector3.up * subject.extents.y * 0.65f) ||
                            BlocksView(camera, expanded, center - Vector3.up * subject.extents.y * 0.85f) ||
                            BlocksView(camera, expanded, center + side) ||
                            BlocksView(camera, expanded, center - side) ||
                            // Also sample the subject point closest to the obstacle.
                            BlocksView(camera, expanded, subject.ClosestPoint(expanded.center)))
                        { blocked = true; break; }
                    }
                    if (blocked) break;
                }
                // A prop stays hidden for releaseDelay seconds after its last block, which stops
                // flicker when a subject moves along its edge.
                if (blocked) prop.LastBlocked = now;
                // With no subjects the delay is dropped, so unblocked props draw again at once.
                if (count == 0) prop.LastBlocked = float.NegativeInfinity;
                if (!blocked && now - prop.LastBlocked >= releaseDelay) continue;
                foreach (Renderer renderer in prop.Renderers)
                {
                    if (renderer == null) continue;
                    // The value from before the pass is saved, not assumed to be false.
                    _renderRestore[renderer] = renderer.forceRenderingOff;
                    renderer.forceRenderingOff = true;
                }
            }
            if (_renderRestore.Count > 0)
            {
                _renderCamera = camera;
                // The camera's own setting is saved so RestoreRendering can put it back.
                _restoreOcclusionCulling = camera.useOcclusionCulling;
                // Occlusion culling is disabled while renderers are force-hidden for this pass.
                camera.useOcclusionCulling = false;
            }
        }

        /// <summary>
        /// True when the obstacle lies between the camera and the sampled target point.
        /// </summary>
        private static bool BlocksView(Camera camera, Bounds obstacle, Vector3 target)
        {
            Vector3 origin = camera.transform.position;
            if (camera.orthographic)
            {
                // For orthographic cameras, measure from the point on the camera's depth plane directly in front
                // of the target rather than from the physical camera position.
                Vector3 forward = camera.transform.forward;
                // Drops the target onto the plane through the camera that is perpendicular to
                // forward, so the ray runs parallel to the view direction.
                origin = target - forward * Vector3.Dot(target - origin, forward);
            }
            return BlocksSegment(obstacle, origin, target);
        }

        internal static bool BlocksSegment(Bounds obstacle, Vector3 origin, Vector3 target)
        {
            Vector3 segment = target - origin;
            float distance = segment.magnitude;
            // A target at the origin itself is never blocked.
            if (distance <= 0.01f) return false;
            // An obstacle containing the origin always blocks.
            if (obstacle.Contains(origin)) return true;
            return obstacle.IntersectRay(new Ray(origin, segment / distance), out float rayDistance)
                && rayDistance < distance - 0.05f;
        }

        internal void RestoreRendering()
        {
            // The camera setting is restored before the renderers, and only for the camera that
            // the previous pass changed.
            if (_renderCamera != null) _renderCamera.useOcclusionCulling = _restoreOcclusionCulling;
            _renderCamera = null;
            foreach (KeyValuePair<Renderer, bool> pair in _renderRestore)
                if (pair.Key != null) pair.Key.forceRenderingOff = pair.Value;
            _renderRestore.Clear();
        }

        /// <summary>
        /// Applies an external culling state; while a pass hides the renderer, the state is kept for restoration.
        /// </summary>
        internal void ApplyCullingState(Renderer renderer, bool hidden)
        {
            // A renderer this pass has hidden must stay hidden now. The outside state is stored so
            // that RestoreRendering applies it afterwards.
            if (_renderRestore.ContainsKey(renderer))
            {
                _renderRestore[renderer] = hidden;
                renderer.forceRenderingOff = true;
                return;
            }
            renderer.forceRenderingOff = hidden;
        }

        private sealed class Prop
        {
            public Transform Root;
            public CameraOcclusionObstacle Override;
            public readonly List<Renderer> Renderers = new();
            /// <summary>
            /// Negative infinity means the prop has never blocked, so the release delay has always
            /// run out.
            /// </summary>
            public float LastBlocked = float.NegativeInfinity;
        }
    }
}
