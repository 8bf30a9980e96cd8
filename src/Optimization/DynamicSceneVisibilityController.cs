/*
 * Adapts rendering on the client camera at runtime. It sets a far clip per loaded area scene and
 * sorts static decoration renderers in area scenes into three size buckets. Each bucket uses a
 * CullingGroup to hide renderers and turn off their shadows by distance. It also switches area
 * animators and particle systems to cull while offscreen, and suspends registered visual-update
 * targets that stay out of view. On mobile it lowers or raises the render scale from the measured
 * frame time. Scene loads and unloads queue a deferred rebuild that first restores every recorded
 * original before capturing again. Render-pipeline callbacks swap each renderer between its
 * gameplay state and its original state, so map cameras draw the unculled scene.
 */
using System.Collections;
using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace SelroFen.Optimization
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Camera))]
    public sealed class DynamicSceneVisibilityController : MonoBehaviour
    {
        /// <summary>
        /// Scenes whose names start with this prefix count as area content, for both culling and
        /// far-clip lookup.
        /// </summary>
        private const string AreaScenePrefix = "Area_";

        [Header("Camera Range")]
        [SerializeField] private float townFarClip = 350f;
        [SerializeField] private float forestFarClip = 250f;
        [SerializeField] private float dungeonFarClip = 220f;
        [SerializeField] private float fallbackFarClip = 500f;

        [Header("Decoration Culling")]
        [SerializeField] private float smallObjectRadius = 2f;
        [SerializeField] private float smallObjectDistance = 55f;
        [SerializeField] private float mediumObjectRadius = 8f;
        [SerializeField] private float mediumObjectDistance = 105f;
        [SerializeField] private float largeObjectRadius = 25f;
        [SerializeField] private float largeObjectDistance = 175f;

        [Header("Shadow Culling")]
        [SerializeField, Min(1f)] private float smallObjectShadowDistance = 18f;
        [SerializeField, Min(1f)] private float mediumObjectShadowDistance = 28f;
        [SerializeField, Min(1f)] private float largeObjectShadowDistance = 35f;

        [Header("Character Visibility")]
        [SerializeField] private bool hideObstructingProps;

        [Header("Dynamic Visual Updates")]
        [SerializeField] private bool suspendOffscreenVisualUpdates = true;
        /// <summary>
        /// A target stays updating while its padded bounds sit inside a sphere of this radius, plus
        /// the bounds' own extent, around the camera, and also inside the frustum.
        /// </summary>
        [SerializeField, Min(10f)] private float visualUpdateDistance = 90f;
        [SerializeField, Range(0.05f, 0.5f)] private float visualCullingInterval = 0.12f;
        [SerializeField, Min(0f)] private float visualOffscreenGraceSeconds = 0.30f;
        [SerializeField, Min(0f)] private float visualBoundsPadding = 3f;

        [Header("Mobile Dynamic Resolution")]
        [SerializeField] private bool useMobileDynamicResolution = true;
        [SerializeField, Range(0.6f, 1f)] private float minimumResolutionScale = 0.72f;
        [SerializeField, Range(20, 60)] private int mobileTargetFrameRate = 50;
        [SerializeField, Range(0f, 1f)] private float obstructionReleaseDelay = 0.20f;
        [SerializeField, Range(0f, 0.5f)] private float obstructionPadding = 0.12f;

        /// <summary>
        /// Hides props between the camera and the character; its methods are called with the
        /// gameplay culling decisions and around every camera render.
        /// </summary>
        private readonly CameraObstructionResolver _obstructions = new();
        private readonly List<RendererBucket> _buckets = new();
        /// <summary>
        /// Holds the forceRenderingOff value each managed renderer had before this controller
        /// touched it; map cameras draw with these values, and a restore writes them back.
        /// </summary>
        private readonly Dictionary<Renderer, bool> _originalForceRenderingOff = new();
        /// <summary>
        /// Holds the hidden flag this controller wants under the gameplay camera, kept apart from
        /// the renderer itself so map cameras can draw with the originals in between.
        /// </summary>
        private readonly Dictionary<Renderer, bool> _gameplayForceRenderingOff = new();
        /// <summary>
        /// Only renderers that cast shadows at capture time are stored, so shadow culling and its
        /// restore skip renderers whose mode was already Off.
        /// </summary>
        private readonly Dictionary<Renderer, ShadowCastingMode> _originalShadowCastingModes = new();
        private readonly HashSet<Renderer> _culledShadowRenderers = new();
        private readonly Dictionary<Animator, AnimatorCullingMode> _originalAnimatorModes = new();
        private readonly Dictionary<ParticleSystem, ParticleSystemCullingMode> _originalParticleModes = new();
        /// <summary>
        /// Scratch list filled from the registry on enable and cleared right after, so it holds
        /// nothing between calls.
        /// </summary>
        private readonly List<IClientVisualUpdateTarget> _registeredVisualTargets = new();
        private readonly List<VisualUpdateEntry> _visualUpdateEntries = new();
        /// <summary>
        /// Indexes the same entries as _visualUpdateEntries by owner, which blocks duplicates and
        /// gives quick removal; the two collections must always change together.
        /// </summary>
        private readonly Dictionary<MonoBehaviour, VisualUpdateEntry> _visualUpdateEntriesByOwner = new();

        private Camera _camera;
        private Coroutine _refreshRoutine;
        private string _lastPlayerArea;
        private float _resolutionScale = 1f;
        private float _frameTimeTotal;
        private int _frameSamples;
        private float _nextResolutionCheck;
        private float _nextVisualCullingCheck;

        /// <summary>
        /// True only when the inspector flag is set, the component is active, and the process is
        /// not running headless.
        /// </summary>
        public bool HidesObstructingProps =>
            hideObstructingProps && isActiveAndEnabled && !Application.isBatchMode;
        /// <summary>
        /// Forwards to the obstruction resolver so outside camera code can find how far the camera
        /// may sit before solid geometry.
        /// </summary>
        public float ResolveSolidCameraDistance(Vector3 pivot, Vector3 direction,
            float radius, float distance, float minimum, LayerMask layers) =>
            _obstructions.ResolveDistance(pivot, direction, radius, distance, minimum, layers);

        /// <summary>
        /// Lower-case fragments matched against renderer object names; any match keeps the renderer
        /// out of decoration culling.
        /// </summary>
        private static readonly string[] StructuralWords =
        {
            "floor", "ground", "terrain", "pavement", "wall", "ceiling", "roof",
            "stair", "bridge", "building", "temple", "dungeon"
        };

        public int ManagedVisualTargetCount => _visualUpdateEntries.Count;

        public int ManagedShadowCasterCount => _originalShadowCastingModes.Count;

        public int CulledShadowCasterCount => _culledShadowRenderers.Count;

        /// <summary>
        /// Counts by walking every entry, so each read costs time in proportion to the number of
        /// managed targets.
        /// </summary>
        public int SuspendedVisualTargetCount
        {
            get
            {
                var count = 0;
                foreach (var entry in _visualUpdateEntries)
                {
                    if (entry.Suspended)
                    {
                        count++;
                    }
                }

                return count;
            }
        }

        /// <summary>
        /// Runs once after the first scene loads and then again on every later scene load, so the
        /// controller ends up on the persistent main camera. Headless builds never install it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void InstallOnPersistentCamera()
        {
            if (Application.isBatchMode)
            {
                return;
            }

            // Removing the handler before adding it keeps one subscription even if this method
            // runs more than once.
            SceneManager.sceneLoaded -= HandleSceneLoadedForInstall;
            SceneManager.sceneLoaded += HandleSceneLoadedForInstall;
            TryInstall();
        }

        private static void HandleSceneLoadedForInstall(Scene scene, LoadSceneMode mode)
        {
            TryInstall();
        }

        /// <summary>
        /// Prefers a MainCamera-tagged camera in the scene named Bootstrap and otherwise falls back
        /// to Camera.main. It removes controllers from every other object and then makes sure the
        /// candidate carries exactly one.
        /// </summary>
        private static void TryInstall()
        {
            var cameras = FindObjectsByType<Camera>(FindObjectsInactive.Include);
            Camera candidate = null;
            foreach (var camera in cameras)
            {
                if (camera.gameObject.scene.name == "Bootstrap"
                    && camera.CompareTag("MainCamera"))
                {
                    candidate = camera;
                    break;
                }
            }

            candidate ??= Camera.main;
            if (candidate == null)
            {
                return;
            }

            var others = FindObjectsByType<DynamicSceneVisibilityController>(FindObjectsInactive.Include);
            foreach (var other in others)
            {
                if (other != null && other.gameObject != candidate.gameObject)
                {
                    // Disabling first runs OnDisable at once, so that controller restores what it
                    // changed, because Destroy only takes effect at the end of the frame.
                    other.enabled = false;
                    Destroy(other);
                }
            }

            if (candidate.GetComponent<DynamicSceneVisibilityController>() == null)
            {
                candidate.gameObject.AddComponent<DynamicSceneVisibilityController>();
            }
        }

        /// <summary>
        /// Occlusion culling is forced on, and dynamic resolution is only allowed on mobile when
        /// the inspector flag asks for it, matching the check in Update.
        /// </summary>
        private void Awake()
        {
            _camera = GetComponent<Camera>();
            _camera.useOcclusionCulling = true;
            _camera.allowDynamicResolution =
                useMobileDynamicResolution && Application.isMobilePlatform;

        }

        /// <summary>
        /// Subscribes to scene, render-pipeline and registry events, then picks up targets that
        /// were registered before this enable, and defers the first scene scan.
        /// </summary>
        private void OnEnable()
        {
            SceneManager.sceneLoaded += HandleSceneChanged;
            SceneManager.sceneUnloaded += HandleSceneUnloaded;
            RenderPipelineManager.beginCameraRendering += HandleBeginCameraRendering;
            RenderPipelineManager.endCameraRendering += HandleEndCameraRendering;
            ClientVisualUpdateRegistry.TargetAdded += HandleVisualTargetAdded;
            ClientVisualUpdateRegistry.TargetRemoved += HandleVisualTargetRemoved;
            CaptureRegisteredVisualTargets();
            QueueRefresh();
        }

        /// <summary>
        /// Unsubscribes first so no callback runs during the restore. It then returns visual
        /// targets, renderers, shadows, animators, particles and render scale to their captured
        /// originals.
        /// </summary>
        private void OnDisable()
        {
            _obstructions.Release();
            SceneManager.sceneLoaded -= HandleSceneChanged;
            SceneManager.sceneUnloaded -= HandleSceneUnloaded;
            RenderPipelineManager.beginCameraRendering -= HandleBeginCameraRendering;
            RenderPipelineManager.endCameraRendering -= HandleEndCameraRendering;
            ClientVisualUpdateRegistry.TargetAdded -= HandleVisualTargetAdded;
            ClientVisualUpdateRegistry.TargetRemoved -= HandleVisualTargetRemoved;
            RestoreVisualUpdateTargets();
            DisposeBucketsAndRestore();
            RestoreSimulationCulling();
            RestoreResolutionScale();
        }

        /// <summary>
        /// The far clip is recomputed only when the local player's shard area changes. While no
        /// local player exists the area stays null, so the value set by a refresh stays in place.
        /// </summary>
        private void Update()
        {
            var playerArea = PlayerShardController.LocalInstance != null
                ? PlayerShardController.LocalInstance.Shard.Area
                : null;
            if (_lastPlayerArea != playerArea)
            {
                _lastPlayerArea = playerArea;
                _camera.farClipPlane = FarClipFor(FindLoadedAreaName());
            }

            UpdateVisualCulling();

            // The frame-time sampling below only runs when mobile dynamic resolution is enabled
            // and the platform is mobile.
            if (!useMobileDynamicResolution || !Application.isMobilePlatform)
            {
                return;
            }

            _frameTimeTotal += Time.unscaledDeltaTime;
            _frameSamples++;
            // Decisions come at most once per unscaled second and need at least ten frames, so one
            // slow frame cannot shrink the buffers.
            if (Time.unscaledTime < _nextResolutionCheck || _frameSamples < 10)
            {
                return;
            }

            // Example at 50 fps: the target frame is 0.02 s, so scale drops by 0.05 above 0.0224 s
            // and rises by 0.05 below 0.0176 s. Six drops from 1.0 reach 0.75, and the next is
            // clamped to 0.72.
            var averageFrame = _frameTimeTotal / _frameSamples;
            var targetFrame = 1f / mobileTargetFrameRate;
            var target = _resolutionScale;

            // A deliberately wide hysteresis band prevents scale oscillation.
            if (averageFrame > targetFrame * 1.12f)
            {
                target = Mathf.Max(minimumResolutionScale, _resolutionScale - 0.05f);
            }
            else if (averageFrame < targetFrame * 0.88f)
            {
                target = Mathf.Min(1f, _resolutionScale + 0.05f);
            }

            if (!Mathf.Approximately(target, _resolutionScale))
            {
                _resolutionScale = target;
                ScalableBufferManager.ResizeBuffers(_resolutionScale, _resolutionScale);
            }

            // The sums are reset even when the scale did not change, so each decision only looks
            // at the latest window.
            _frameTimeTotal = 0f;
            _frameSamples = 0;
            _nextResolutionCheck = Time.unscaledTime + 1f;
        }

        /// <summary>
        /// Replays every target already in the registry through the add handler, because the
        /// registry events only report targets added after the subscription.
        /// </summary>
        private void CaptureRegisteredVisualTargets()
        {
            ClientVisualUpdateRegistry.CopyTargetsTo(_registeredVisualTargets);
            foreach (var target in _registeredVisualTargets)
            {
                HandleVisualTargetAdded(target);
            }

            _registeredVisualTargets.Clear();
        }

        /// <summary>
        /// Only targets that are live MonoBehaviours get tracked, keyed by owner, so a second
        /// registration of the same owner is ignored.
        /// </summary>
        private void HandleVisualTargetAdded(IClientVisualUpdateTarget target)
        {
            if (target is not MonoBehaviour owner || owner == null
                || _visualUpdateEntriesByOwner.ContainsKey(owner))
            {
                return;
            }

            var entry = new VisualUpdateEntry
            {
                Owner = owner,
                Target = target
            };
            _visualUpdateEntries.Add(entry);
            _visualUpdateEntriesByOwner.Add(owner, entry);
        }

        private void HandleVisualTargetRemoved(IClientVisualUpdateTarget target)
        {
            if (target is not MonoBehaviour owner || owner == null
                || !_visualUpdateEntriesByOwner.Remove(owner, out var entry))
            {
                return;
            }

            // The target is un-suspended before the entry is dropped, so removal never leaves it
            // frozen.
            entry.Target.SetVisualUpdatesSuspended(false);
            _visualUpdateEntries.Remove(entry);
        }

        /// <summary>
        /// Runs every visualCullingInterval unscaled seconds and walks the list backwards so
        /// entries can be removed in place.
        /// </summary>
        private void UpdateVisualCulling()
        {
            if (!suspendOffscreenVisualUpdates
                || Time.unscaledTime < _nextVisualCullingCheck)
            {
                return;
            }

            _nextVisualCullingCheck = Time.unscaledTime + visualCullingInterval;
            var planes = GeometryUtility.CalculateFrustumPlanes(_camera);
            var cameraPosition = _camera.transform.position;
            var currentTime = Time.unscaledTime;

            for (var index = _visualUpdateEntries.Count - 1; index >= 0; index--)
            {
                var entry = _visualUpdateEntries[index];
                // A destroyed owner compares equal to null under Unity's equality, yet the
                // reference still works as the dictionary key, so both collections lose the entry.
                if (entry.Owner == null)
                {
                    _visualUpdateEntriesByOwner.Remove(entry.Owner);
                    _visualUpdateEntries.RemoveAt(index);
                    continue;
                }

                // A target that reports no bounds cannot be tested, so it is always kept updating
                // and its offscreen timer is cleared.
                if (!entry.Target.TryGetVisualBounds(out var bounds))
                {
                    SetVisualTargetSuspended(entry, false);
                    entry.InvisibleSince = -1f;
                    continue;
                }

                // Expand grows the size, so each side moves out by visualBoundsPadding. With
                // extents (1,1,1) and padding 3 the extents become (4,4,4), about 6.93 long, and
                // the distance limit is 90 + 6.93 = 96.93.
                bounds.Expand(visualBoundsPadding * 2f);
                var sphereRadius = visualUpdateDistance + bounds.extents.magnitude;
                var distanceVisible = (bounds.center - cameraPosition).sqrMagnitude
                    <= sphereRadius * sphereRadius;
                // The plane test only runs when the cheaper distance test passes, and a target
                // beyond the distance counts as out of view even when it is inside the frustum.
                var frustumVisible = distanceVisible
                    && GeometryUtility.TestPlanesAABB(planes, bounds);
                if (frustumVisible)
                {
                    entry.InvisibleSince = -1f;
                    SetVisualTargetSuspended(entry, false);
                    continue;
                }

                // A value of -1 marks a target that is in view; the first check that finds it out
                // of view stamps the time.
                if (entry.InvisibleSince < 0f)
                {
                    entry.InvisibleSince = currentTime;
                }

                // The grace avoids a one-frame stutter on the first frame every
                // animation fades or returns into view.
                if (currentTime - entry.InvisibleSince >= visualOffscreenGraceSeconds)
                {
                    SetVisualTargetSuspended(entry, true);
                }
            }
        }

        /// <summary>
        /// Calls the target only when the state actually changes, so repeated checks do not spam
        /// it.
        /// </summary>
        private static void SetVisualTargetSuspended(VisualUpdateEntry entry, bool suspended)
        {
            if (entry.Suspended == suspended)
            {
                return;
            }

            entry.Suspended = suspended;
            entry.Target.SetVisualUpdatesSuspended(suspended);
        }

        /// <summary>
        /// Every live target is told to resume whatever its recorded state, and then all tracking
        /// is dropped; CaptureRegisteredVisualTargets rebuilds it on the next enable.
        /// </summary>
        private void RestoreVisualUpdateTargets()
        {
            foreach (var entry in _visualUpdateEntries)
            {
                if (entry.Owner != null)
                {
                    entry.Target.SetVisualUpdatesSuspended(false);
                }
            }

            _visualUpdateEntries.Clear();
            _visualUpdateEntriesByOwner.Clear();
            _registeredVisualTargets.Clear();
        }

        private void HandleSceneChanged(Scene scene, LoadSceneMode mode)
        {
            QueueRefresh();
        }

        private void HandleSceneUnloaded(Scene scene)
        {
            QueueRefresh();
        }

        /// <summary>
        /// Restarting the coroutine folds a burst of scene events into one refresh. While the
        /// component is inactive it does nothing, because coroutines cannot start then.
        /// </summary>
        private void QueueRefresh()
        {
            if (!isActiveAndEnabled)
            {
                return;
            }

            if (_refreshRoutine != null)
            {
                StopCoroutine(_refreshRoutine);
            }

            _refreshRoutine = StartCoroutine(RefreshAfterSceneSettles());
        }

        /// <summary>
        /// Waiting one frame and then to the end of the next lets newly loaded scene objects appear
        /// in FindObjectsByType before the scan.
        /// </summary>
        private IEnumerator RefreshAfterSceneSettles()
        {
            yield return null;
            yield return new WaitForEndOfFrame();
            _refreshRoutine = null;
            RefreshSceneOptimization();
        }

        [ContextMenu("Refresh Scene Visibility")]
        private void RefreshSceneOptimization()
        {
            if (!Application.isPlaying || Application.isBatchMode)
            {
                return;
            }

            _obstructions.SetRevealEnabled(HidesObstructingProps);
            _obstructions.Rebuild();
            DisposeBucketsAndRestore();
            RestoreSimulationCulling();
            var areaName = FindLoadedAreaName();
            _camera.farClipPlane = FarClipFor(areaName);
            _camera.useOcclusionCulling = true;

            var disabledCameras = DisableAreaDemoCameras();
            var animatorCount = ConfigureAnimators();
            var particleCount = ConfigureParticles();

            var small = new List<Renderer>();
            var medium = new List<Renderer>();
            var large = new List<Renderer>();
            // These planes come from the camera pose at refresh time and only seed the first
            // hidden states; after that the CullingGroup callbacks take over.
            var gameplayFrustumPlanes = GeometryUtility.CalculateFrustumPlanes(_camera);

            foreach (var renderer in FindObjectsByType<Renderer>(FindObjectsInactive.Exclude))
            {
                // Skips renderers outside area scenes and every kind that moves or deforms:
                // skinned, particle, trail, networked, LOD-managed, animated or physics-driven
                // ones. Names that look structural are skipped too.
                var shouldSkip = !IsAreaObject(renderer.gameObject)
                    || renderer is SkinnedMeshRenderer
                    || renderer is ParticleSystemRenderer
                    || renderer is TrailRenderer
                    || renderer.GetComponentInParent<NetworkObject>() != null
                    || renderer.GetComponentInParent<LODGroup>() != null
                    || renderer.GetComponentInParent<Animator>() != null
                    || renderer.GetComponentInParent<Rigidbody>() != null
                    || IsStructural(renderer.gameObject.name);
                if (shouldSkip)
                {
                    continue;
                }

                // Example: bounds extents (3,4,0) give a radius of 5, which goes in the medium
                // bucket; a radius of 30 or one of 0.01 or below is not managed.
                var radius = renderer.bounds.extents.magnitude;
                if (radius <= 0.01f || radius > largeObjectRadius)
                {
                    continue;
                }

                _originalForceRenderingOff[renderer] = renderer.forceRenderingOff;
                if (renderer.shadowCastingMode != ShadowCastingMode.Off)
                {
                    _originalShadowCastingModes[renderer] = renderer.shadowCastingMode;
                }

                if (radius <= smallObjectRadius)
                {
                    small.Add(renderer);
                }
                else if (radius <= mediumObjectRadius)
                {
                    medium.Add(renderer);
                }
                else
                {
                    large.Add(renderer);
                }
            }

            // Only the small bucket also hides renderers outside the gameplay frustum; medium and
            // large ones are culled by distance alone.
            CreateBucket(
                small,
                smallObjectShadowDistance,
                smallObjectDistance,
                cullOutsideGameplayFrustum: true,
                gameplayFrustumPlanes);
            CreateBucket(
                medium,
                mediumObjectShadowDistance,
                mediumObjectDistance,
                cullOutsideGameplayFrustum: false,
                gameplayFrustumPlanes);
            CreateBucket(
                large,
                largeObjectShadowDistance,
                largeObjectDistance,
                cullOutsideGameplayFrustum: false,
                gameplayFrustumPlanes);

            Debug.Log(
                $"Dynamic area rendering ready for '{areaName}': " +
                $"{small.Count} small, {medium.Count} medium, {large.Count} large renderers; " +
                $"{_originalShadowCastingModes.Count} distance-managed shadow casters; " +
                $"{animatorCount} animators, {particleCount} particles, {disabledCameras} demo cameras disabled; " +
                $"far clip {_camera.farClipPlane:0}m.");
        }

        /// <summary>
        /// Builds one CullingGroup over the renderers, with two distance bands: shadow distance,
        /// then rendering distance. It sets each renderer's starting state directly, because the
        /// group only reports later changes.
        /// </summary>
        private void CreateBucket(
            List<Renderer> source,
            float shadowDistance,
            float renderingDistance,
            bool cullOutsideGameplayFrustum,
            Plane[] gameplayFrustumPlanes)
        {
            if (source.Count == 0)
            {
                return;
            }

            var bucket = new RendererBucket
            {
                Renderers = source.ToArray(),
                Group = new CullingGroup(),
                CullOutsideGameplayFrustum = cullOutsideGameplayFrustum
            };
            // Spheres share their index with Renderers, and the callback's state.index points into
            // both. They are computed once here and never moved afterwards.
            bucket.Spheres = new BoundingSphere[bucket.Renderers.Length];
            for (var index = 0; index < bucket.Renderers.Length; index++)
            {
                var renderer = bucket.Renderers[index];
                var bounds = renderer.bounds;
                bucket.Spheres[index] = new BoundingSphere(bounds.center, bounds.extents.magnitude);
                SetInitialGameplayState(
                    renderer,
                    bounds,
                    shadowDistance,
                    renderingDistance,
                    cullOutsideGameplayFrustum,
                    gameplayFrustumPlanes);
            }

            bucket.Group.targetCamera = _camera;
            bucket.Group.SetDistanceReferencePoint(_camera.transform);
            // Band 0 lies within the shadow distance and band 1 within the rendering distance;
            // past the last boundary the group reports band 2.
            bucket.Group.SetBoundingDistances(new[] { shadowDistance, renderingDistance });
            bucket.Group.SetBoundingSpheres(bucket.Spheres);
            bucket.Group.SetBoundingSphereCount(bucket.Spheres.Length);
            bucket.Group.onStateChanged = state =>
            {
                // Guards against an index outside the array before it is used.
                if (state.index < 0 || state.index >= bucket.Renderers.Length)
                {
                    return;
                }

                var renderer = bucket.Renderers[state.index];
                if (renderer != null)
                {
                    // A renderer that was hidden to begin with stays hidden; others hide in band 2
                    // or, in the small bucket, when the group reports them not visible. Shadows go
                    // off from band 1 outward.
                    var hide = WasOriginallyHidden(renderer)
                        || state.currentDistance >= 2
                        || (bucket.CullOutsideGameplayFrustum && !state.isVisible);
                    SetGameplayRenderingState(renderer, hide);
                    SetGameplayShadowState(renderer, state.currentDistance >= 1);
                }
            };

            _buckets.Add(bucket);
        }

        /// <summary>
        /// Mirrors the callback rules using the camera's current position. Adding the radius to
        /// each distance measures to the sphere's near edge, so a small renderer of radius 1 hides
        /// beyond 56 m from its center and loses shadows beyond 19 m.
        /// </summary>
        private void SetInitialGameplayState(
            Renderer renderer,
            Bounds bounds,
            float shadowDistance,
            float renderingDistance,
            bool cullOutsideGameplayFrustum,
            Plane[] gameplayFrustumPlanes)
        {
            var radius = bounds.extents.magnitude;
            var renderSphereDistance = renderingDistance + radius;
            var outsideRenderDistance = (bounds.center - _camera.transform.position).sqrMagnitude
                > renderSphereDistance * renderSphereDistance;
            var outsideGameplayFrustum = cullOutsideGameplayFrustum
                && !GeometryUtility.TestPlanesAABB(gameplayFrustumPlanes, bounds);
            SetGameplayRenderingState(
                renderer,
                WasOriginallyHidden(renderer) || outsideRenderDistance || outsideGameplayFrustum);

            var shadowSphereDistance = shadowDistance + radius;
            var outsideShadowDistance = (bounds.center - _camera.transform.position).sqrMagnitude
                > shadowSphereDistance * shadowSphereDistance;
            SetGameplayShadowState(renderer, outsideShadowDistance);
        }

        /// <summary>
        /// Records the desired hidden flag for the gameplay camera and passes it to the obstruction
        /// resolver; the flag reaches the renderer itself when the gameplay camera begins
        /// rendering.
        /// </summary>
        private void SetGameplayRenderingState(Renderer renderer, bool hidden)
        {
            _gameplayForceRenderingOff[renderer] = hidden;
            _obstructions.ApplyCullingState(renderer, hidden);
        }

        /// <summary>
        /// Renderers without a recorded shadow mode are left alone, so a renderer that never cast
        /// shadows is never switched back on.
        /// </summary>
        private void SetGameplayShadowState(Renderer renderer, bool culled)
        {
            if (!_originalShadowCastingModes.TryGetValue(renderer, out var originalMode))
            {
                return;
            }

            renderer.shadowCastingMode = culled ? ShadowCastingMode.Off : originalMode;
            if (culled)
            {
                _culledShadowRenderers.Add(renderer);
            }
            else
            {
                _culledShadowRenderers.Remove(renderer);
            }
        }

        private void HandleBeginCameraRendering(ScriptableRenderContext context, Camera renderingCamera)
        {
            // Do not allow a previous culled frame's native object state to
            // leak into another camera's renderer list.
            _obstructions.SetRevealEnabled(HidesObstructingProps);
            _obstructions.RestoreRendering();

            if (renderingCamera == null)
            {
                return;
            }

            // The gameplay camera gets the culled states and, when enabled, obstruction reveal;
            // after it, no other camera is touched.
            if (renderingCamera == _camera)
            {
                ApplyGameplayRenderingStates();
                if (HidesObstructingProps)
                {
                    _obstructions.RenderGameplay(
                        _camera,
                        obstructionReleaseDelay,
                        obstructionPadding);
                }
                return;
            }

            // Map cameras get the original flags, so minimaps show decorations that gameplay
            // culling has hidden.
            if (IsMapCamera(renderingCamera))
            {
                ApplyOriginalRenderingStates();
            }
        }

        private void HandleEndCameraRendering(ScriptableRenderContext context, Camera renderingCamera)
        {
            _obstructions.RestoreRendering();

            // Restore the gameplay decision immediately so between-frame object
            // selection, input, and diagnostics never observe a map-only state.
            if (renderingCamera != null && IsMapCamera(renderingCamera))
            {
                ApplyGameplayRenderingStates();
            }
        }

        /// <summary>
        /// Writes the recorded gameplay flags onto the renderers, skipping destroyed ones.
        /// </summary>
        private void ApplyGameplayRenderingStates()
        {
            foreach (var entry in _gameplayForceRenderingOff)
            {
                if (entry.Key != null)
                {
                    entry.Key.forceRenderingOff = entry.Value;
                }
            }
        }

        private void ApplyOriginalRenderingStates()
        {
            foreach (var entry in _originalForceRenderingOff)
            {
                if (entry.Key != null)
                {
                    entry.Key.forceRenderingOff = entry.Value;
                }
            }
        }

        /// <summary>
        /// A map camera is one that renders to a texture and whose name contains one of three map
        /// substrings; a camera that renders to the screen never qualifies.
        /// </summary>
        private static bool IsMapCamera(Camera candidate)
        {
            if (candidate.targetTexture == null)
            {
                return false;
            }

            var cameraName = candidate.name;
            return cameraName.Contains("Minimap")
                || cameraName.Contains("FullMap")
                || cameraName.Contains("MapCamera");
        }

        /// <summary>
        /// A renderer that is not tracked counts as not hidden.
        /// </summary>
        private bool WasOriginallyHidden(Renderer renderer)
        {
            return _originalForceRenderingOff.TryGetValue(renderer, out var hidden) && hidden;
        }

        /// <summary>
        /// Disables every enabled camera found in area scenes other than this one, along with any
        /// AudioListener on it, and counts only cameras that were enabled before.
        /// </summary>
        private int DisableAreaDemoCameras()
        {
            var disabled = 0;
            foreach (var candidate in FindObjectsByType<Camera>(FindObjectsInactive.Include))
            {
                if (candidate == _camera || !IsAreaObject(candidate.gameObject))
                {
                    continue;
                }

                if (candidate.enabled)
                {
                    candidate.enabled = false;
                    disabled++;
                }

                var listener = candidate.GetComponent<AudioListener>();
                if (listener != null)
                {
                    listener.enabled = false;
                }
            }

            return disabled;
        }

        /// <summary>
        /// Records each area animator's mode and switches it to cull completely; the return value
        /// only feeds the log.
        /// </summary>
        private int ConfigureAnimators()
        {
            var count = 0;
            foreach (var animator in FindObjectsByType<Animator>(FindObjectsInactive.Include))
            {
                if (!IsAreaObject(animator.gameObject))
                {
                    continue;
                }

                _originalAnimatorModes[animator] = animator.cullingMode;
                animator.cullingMode = AnimatorCullingMode.CullCompletely;
                count++;
            }

            return count;
        }

        private int ConfigureParticles()
        {
            var count = 0;
            foreach (var particle in FindObjectsByType<ParticleSystem>(FindObjectsInactive.Include))
            {
                if (!IsAreaObject(particle.gameObject))
                {
                    continue;
                }

                // The main module is a struct, yet setting its properties changes the particle
                // system. Looping systems pause offscreen and catch up later, while one-shot
                // systems keep simulating.
                var main = particle.main;
                _originalParticleModes[particle] = main.cullingMode;
                main.cullingMode = main.loop
                    ? ParticleSystemCullingMode.PauseAndCatchup
                    : ParticleSystemCullingMode.AlwaysSimulate;
                count++;
            }

            return count;
        }

        /// <summary>
        /// Disposes each CullingGroup to free its native data, then writes back the original render
        /// flags and shadow modes and clears every related collection.
        /// </summary>
        private void DisposeBucketsAndRestore()
        {
            foreach (var bucket in _buckets)
            {
                bucket.Group?.Dispose();
            }
            _buckets.Clear();

            foreach (var entry in _originalForceRenderingOff)
            {
                if (entry.Key != null)
                {
                    entry.Key.forceRenderingOff = entry.Value;
                }
            }
            _originalForceRenderingOff.Clear();
            _gameplayForceRenderingOff.Clear();

            foreach (var entry in _originalShadowCastingModes)
            {
                if (entry.Key != null)
                {
                    entry.Key.shadowCastingMode = entry.Value;
                }
            }

            _originalShadowCastingModes.Clear();
            _culledShadowRenderers.Clear();
        }

        /// <summary>
        /// Puts back animator and particle culling modes captured by ConfigureAnimators and
        /// ConfigureParticles, skipping destroyed objects.
        /// </summary>
        private void RestoreSimulationCulling()
        {
            foreach (var entry in _originalAnimatorModes)
            {
                if (entry.Key != null)
                {
                    entry.Key.cullingMode = entry.Value;
                }
            }
            _originalAnimatorModes.Clear();

            foreach (var entry in _originalParticleModes)
            {
                if (entry.Key == null)
                {
                    continue;
                }

                var main = entry.Key.main;
                main.cullingMode = entry.Value;
            }
            _originalParticleModes.Clear();
        }

        /// <summary>
        /// Resizes buffers only when the scale is not already 1, so disabling on desktop makes no
        /// call.
        /// </summary>
        private void RestoreResolutionScale()
        {
            if (Mathf.Approximately(_resolutionScale, 1f))
            {
                return;
            }

            _resolutionScale = 1f;
            ScalableBufferManager.ResizeBuffers(1f, 1f);
        }

        /// <summary>
        /// Matching is exact and case-sensitive; any other name, including "none", gets the
        /// fallback distance.
        /// </summary>
        private float FarClipFor(string areaName)
        {
            return areaName switch
            {
                "Area_Town" => townFarClip,
                "Area_Forest" => forestFarClip,
                "Area_Dungeon" => dungeonFarClip,
                _ => fallbackFarClip
            };
        }

        /// <summary>
        /// Returns the first loaded area scene whose name matches the local player's area, ignoring
        /// case. With no player or an empty area it returns the first loaded area scene, and "none"
        /// when nothing matches.
        /// </summary>
        private static string FindLoadedAreaName()
        {
            var preferred = PlayerShardController.LocalInstance != null
                ? PlayerShardController.LocalInstance.Shard.Area
                : null;
            for (var index = 0; index < SceneManager.sceneCount; index++)
            {
                var scene = SceneManager.GetSceneAt(index);
                if (!scene.isLoaded || !scene.name.StartsWith(AreaScenePrefix))
                {
                    continue;
                }

                if (string.IsNullOrEmpty(preferred) ||
                    string.Equals(scene.name, AreaScenePrefix + preferred, System.StringComparison.OrdinalIgnoreCase))
                {
                    return scene.name;
                }
            }

            return "none";
        }

        /// <summary>
        /// Invalid scenes fail first, so the name is never read from them.
        /// </summary>
        private static bool IsAreaObject(GameObject gameObject)
        {
            return gameObject.scene.IsValid() && gameObject.scene.name.StartsWith(AreaScenePrefix);
        }

        /// <summary>
        /// Matches lower-case substrings, so "StoneWall_03" counts as structural through "wall".
        /// </summary>
        private static bool IsStructural(string objectName)
        {
            var lowerName = objectName.ToLowerInvariant();
            foreach (var word in StructuralWords)
            {
                if (lowerName.Contains(word))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// InvisibleSince holds -1 while the target is in view; otherwise it holds the unscaled
        /// time when it was first seen out of view.
        /// </summary>
        private sealed class VisualUpdateEntry
        {
            public MonoBehaviour Owner;
            public IClientVisualUpdateTarget Target;
            public bool Suspended;
            public float InvisibleSince = -1f;
        }

        /// <summary>
        /// Renderers and Spheres are parallel arrays, and Group reports state changes by their
        /// shared index.
        /// </summary>
        private sealed class RendererBucket
        {
            public Renderer[] Renderers;
            public BoundingSphere[] Spheres;
            public CullingGroup Group;
            public bool CullOutsideGameplayFrustum;
        }
    }
}
