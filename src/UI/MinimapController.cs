/*
 * Drives two map views of the world around the local player: a small HUD minimap that follows the
 * player, and a full-screen map the player can pan, zoom and use to pick a guide target. Each view
 * renders an orthographic top-down camera into a RenderTexture shown by a RawImage; the controller
 * finds those HUD objects by name and re-binds them once a second while any are missing. Each
 * frame, Update resolves the local player, resets per-area state when the player's shard area
 * changes, repositions the cameras and writes coordinate text. The full map's pan limits come from
 * NavMesh bounds near the player's floor. Pointer drag and the M key come from input actions this
 * class creates.
 */
using System;
using SelroFen.Inputs;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SelroFen.UI
{
    /// <summary>
    /// Owns the two minimap render paths assigned on the original HUD Prefab.
    /// It binds to the existing UI children by name.
    /// </summary>
    [DefaultExecutionOrder(-300)]
    [DisallowMultipleComponent]
    public sealed class MinimapController : MonoBehaviour
    {
        /// <summary>
        /// Shard area of the current target. When it changes, Update resets state as if a scene had
        /// loaded, and FindSceneMapCamera looks for a scene named "Area_" plus this value.
        /// </summary>
        private string _displayedArea = string.Empty;
        /// <summary>
        /// Map cameras exclude both layers. Other cameras drop the icon layer and add the hidden
        /// layer, so hidden-layer objects appear in gameplay views but not on the maps.
        /// </summary>
        public const string IconLayerName = "MinimapIcons";
        public const string HiddenLayerName = "MinimapHidden";

        [Header("Minimap View")]
        [SerializeField] [Min(64)] private int textureResolution = 512;
        /// <summary>
        /// Used for the minimap camera's height above the player, the far clip plane (height +
        /// 500), the height of a created full-map camera above the area's top, and
        /// IconHeightOffset.
        /// </summary>
        [SerializeField] [Min(10f)] private float cameraHeight = 100f;
        /// <summary>
        /// Icons sit this far below the minimap camera: with the defaults, 100 - 5 = 95, which
        /// matches the fallback used when no instance exists.
        /// </summary>
        [SerializeField] [Min(0.5f)] private float iconDistanceBelowCamera = 5f;
        /// <summary>
        /// Zoom values are orthographic half-heights in world units; Awake clamps this default into
        /// minimumZoom..maximumZoom.
        /// </summary>
        [SerializeField] [Min(1f)] private float defaultZoom = 64f;
        [SerializeField] [Min(1f)] private float minimumZoom = 12f;
        [SerializeField] [Min(1f)] private float maximumZoom = 80f;
        /// <summary>
        /// One button press changes the minimap zoom by this much, e.g. 64 becomes 58 on zoom in,
        /// never going below minimumZoom.
        /// </summary>
        [SerializeField] [Min(0.5f)] private float zoomStep = 6f;
        /// <summary>
        /// The minimap camera renders at most this many times per second of unscaled time: 15 gives
        /// one render about every 0.067 s.
        /// </summary>
        [SerializeField] [Range(5, 60)] private int minimapFramesPerSecond = 15;
        [SerializeField] private Color backgroundColor = new Color(0.025f, 0.08f, 0.11f, 1f);
        [Header("World Icon Sizing")]
        [SerializeField] [Range(0.02f, 0.2f)] private float iconViewportSize = 0.075f;

        /// <summary>
        /// Set by the first Awake and cleared in OnDestroy. Later copies destroy themselves.
        /// </summary>
        public static MinimapController Instance { get; private set; }
        /// <summary>
        /// World height for minimap icons: camera height minus the gap, never below 1, or 95 when
        /// no controller exists.
        /// </summary>
        public static float IconHeightOffset
        {
            get
            {
                return Instance == null ? 95f : Mathf.Max(1f, Instance.cameraHeight - Instance.iconDistanceBelowCamera);
            }
        }
        /// <summary>
        /// Icons grow with the minimap zoom so they cover the same share of the view: zoom 64 ×
        /// 0.075 = 4.8 world units. The fallback is 2.4.
        /// </summary>
        public static float IconWorldSize
        {
            get { return Instance == null ? 2.4f : Instance._zoom * Instance.iconViewportSize; }
        }

        /// <summary>
        /// Raised when the map opens through RequestFullMap or OpenGuideTo. Calling
        /// SetFullMapVisible directly does not raise it.
        /// </summary>
        public static event Action FullMapRequested;
        /// <summary>
        /// Uses activeSelf, so this is true even when a parent of the panel is inactive.
        /// </summary>
        public bool IsFullMapOpen { get { return _fullMapPanel != null && _fullMapPanel.activeSelf; } }
        public RectTransform FullMapSurface { get { return _fullMapImage == null ? null : _fullMapImage.rectTransform; } }
        /// <summary>
        /// Converts a screen point into a world point on the full map, using the player's height
        /// (or 0 with no player) as the plane height. Returns false, with world left at default,
        /// when the map is closed or not bound.
        /// </summary>
        public bool TryPickFullMap(Vector2 screen, out Vector3 world)
        {
            world = default;
            return IsFullMapOpen && _fullMapCamera != null && _fullMapImage != null
                && MapCoordinates.TryGetPointerWorldPosition(_fullMapCamera, _fullMapImage, screen, _target != null ? _target.transform.position.y : 0f, out world);
        }

        /// <summary>
        /// Runs once after the first scene loads. It creates a persistent controller unless running
        /// in batch mode or a controller already exists, including an inactive one in the scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            if (Application.isBatchMode || Instance != null) return;
            if (FindAnyObjectByType<MinimapController>(FindObjectsInactive.Include) != null) return;

            var go = new GameObject("MinimapController");
            DontDestroyOnLoad(go);
            go.AddComponent<MinimapController>();
        }

        /// <summary>
        /// Settings load before the zoom clamps because the full-map limits read them. Zoom must be
        /// set before BindExistingUi, because binding creates the cameras with the current zoom
        /// values.
        /// </summary>
        private void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            _visualSettings = Resources.Load<MinimapVisualSettings>("UI/MinimapVisualSettings");
            _zoom = Mathf.Clamp(defaultZoom, minimumZoom, maximumZoom);
            // With no settings asset, the full map opens at 64, clamped to the fallback range
            // 20..220.
            _fullMapZoom = Mathf.Clamp(_visualSettings != null ? _visualSettings.fullMapDefaultZoom : 64f, FullMapMinimumZoom, FullMapMaximumZoom);
            ConfigureMapInput();
            SceneManager.sceneLoaded += HandleSceneLoaded;
            BindExistingUi();
            HideIconsFromGameplayCameras();
        }

        /// <summary>
        /// Also clears the map-panel flag in the input context, so input is not left in map mode
        /// after the controller goes away.
        /// </summary>
        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= HandleSceneLoaded;
            UnbindButtons();
            DisposeMapInput();
            GameInputContext.SetMapPanelOpen(false);
            DestroyCameraAndTexture(ref _minimapCamera, ref _minimapTexture);
            ReleaseFullMapCamera();
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Each frame, in order: retry UI binding, follow the player and area, move the cameras,
        /// write coordinates, and once a second refresh the gameplay camera masks.
        /// </summary>
        private void Update()
        {
            if (_minimapImage == null || _fullMapPanel == null)
            {
                // The HUD may become active after this controller starts. Reconnect periodically.
                if (Time.unscaledTime >= _nextBindAttempt)
                {
                    // Unscaled time keeps the retry ticking while the game is paused.
                    _nextBindAttempt = Time.unscaledTime + 1f;
                    BindExistingUi();
                }
            }

            // Runs before the area check so the area read next belongs to the current local
            // player.
            ResolveTarget();
            // The minimap must follow the loaded instance, not the physical row once an area has several instances.
            string displayedArea = _target != null ? _target.Shard.Area : string.Empty;
            if (_displayedArea != displayedArea)
            {
                _displayedArea = displayedArea;
                // Treat an area switch like a scene load, so the guide is cancelled and bounds,
                // zoom and center reset. The full-map camera is also released, which lets the
                // rebind pick up that area's own MapCamera. HandleSceneLoaded clears _target, so
                // it is resolved again right after.
                HandleSceneLoaded(default, LoadSceneMode.Additive);
                ResolveTarget();
            }
            UpdateCameras();
            UpdateCoordinates();

            // Cameras spawned after load would still show icons. Checking once a second catches
            // them without scanning every frame.
            if (Time.unscaledTime >= _nextCameraMaskRefresh)
            {
                _nextCameraMaskRefresh = Time.unscaledTime + 1f;
                HideIconsFromGameplayCameras();
            }
        }

        /// <summary>
        /// A smaller orthographic size shows less world, so zooming in subtracts the step and stops
        /// at minimumZoom.
        /// </summary>
        public void ZoomIn()
        {
            _zoom = Mathf.Max(minimumZoom, _zoom - zoomStep);
            ApplyZoom();
        }

        public void ZoomOut()
        {
            _zoom = Mathf.Min(maximumZoom, _zoom + zoomStep);
            ApplyZoom();
        }

        /// <summary>
        /// Same as ZoomIn for the full map, using the settings step (12 without settings) and the
        /// settings limits.
        /// </summary>
        public void FullMapZoomIn()
        {
            _fullMapZoom = Mathf.Max(FullMapMinimumZoom, _fullMapZoom - FullMapZoomStep);
            ApplyFullMapZoom();
        }

        public void FullMapZoomOut()
        {
            _fullMapZoom = Mathf.Min(FullMapMaximumZoom, _fullMapZoom + FullMapZoomStep);
            ApplyFullMapZoom();
        }

        /// <summary>
        /// Acts as a toggle and is ignored during NPC interaction. Closing goes through
        /// CloseFullMap, so an active guide finishes with no selection.
        /// </summary>
        public void RequestFullMap()
        {
            if (GameInputContext.IsNpcInteractionOpen) return;
            if (IsFullMapOpen)
            {
                CloseFullMap();
                return;
            }

            SetFullMapVisible(true);
            FullMapRequested?.Invoke();
        }

        /// <summary>
        /// While a guide is active, closing completes it with a null selection. CompleteGuide then
        /// hides the panel itself.
        /// </summary>
        public void CloseFullMap()
        {
            if (_guideTarget != null)
            {
                CompleteGuide(null);
                return;
            }
            SetFullMapVisible(false);
        }
        /// <summary>
        /// Opens the map to let the player pick target. Returns false if target is null, an NPC
        /// interaction is open, or the panel or overlay can't be bound. SetFullMapVisible may
        /// center on the player first; the center is then moved to the target and clamped. finished
        /// later receives the clicked icon, or null when the map is closed or the area changes.
        /// </summary>
        public bool OpenGuideTo(MinimapIcon target, Action<MinimapIcon> finished)
        {
            if (target == null || GameInputContext.IsNpcInteractionOpen) return false;
            if (_fullMapPanel == null || _fullMapOverlay == null) BindExistingUi();
            if (_fullMapPanel == null || _fullMapOverlay == null) return false;
            _guideTarget = target;
            _guideFinished = finished;
            _fullMapOverlay.SetGuideTarget(target, HandleGuideTargetClicked);
            SetFullMapVisible(true);
            Vector3 position = target.transform.position;
            _fullMapCenter = new Vector2(position.x, position.z);
            _fullMapCenterInitialized = true;
            ClampAndApplyFullMapCenter();
            FullMapRequested?.Invoke();
            return true;
        }

        /// <summary>
        /// Closing also closes the world atlas. Opening is refused during NPC interaction.
        /// </summary>
        public void SetFullMapVisible(bool visible)
        {
            if (!visible) WorldAtlasView.Instance?.Close();
            if (visible && GameInputContext.IsNpcInteractionOpen) return;
            if (_fullMapPanel == null) BindExistingUi();
            if (_fullMapPanel == null) return;
            _tooltip?.Hide();
            _fullMapPanel.SetActive(visible);
            GameInputContext.SetMapPanelOpen(visible);
            // On open, bounds, center, clamping and coordinates are refreshed now instead of
            // waiting for the next Update, so the first frame shown is already positioned.
            if (visible)
            {
                RefreshAreaBounds();
                InitializeFullMapCenter();
                ClampAndApplyFullMapCenter();
                UpdateCoordinates();
                return;
            }
            // On close, any drag in progress is cancelled and the camera stops rendering. The
            // camera and texture stay allocated for the next open.
            if (_fullMapCamera != null)
            {
                _isDraggingFullMap = false;
                _fullMapCamera.enabled = false;
            }
        }

        /// <summary>
        /// Full-map limits come from settings with floors (minimum zoom at least 1, step at least
        /// 0.5, drag sensitivity at least 0.1), and the maximum is never below the minimum. Without
        /// settings the values are 20, 220, 12 and 1.
        /// </summary>
        private float FullMapMinimumZoom { get { return _visualSettings != null ? Mathf.Max(1f, _visualSettings.fullMapMinimumZoom) : 20f; } }
        private float FullMapMaximumZoom { get { return _visualSettings != null ? Mathf.Max(FullMapMinimumZoom, _visualSettings.fullMapMaximumZoom) : 220f; } }
        private float FullMapZoomStep { get { return _visualSettings != null ? Mathf.Max(0.5f, _visualSettings.fullMapZoomStep) : 12f; } }
        private float FullMapDragSensitivity { get { return _visualSettings != null ? Mathf.Max(0.1f, _visualSettings.fullMapDragSensitivity) : 1f; } }

        /// <summary>
        /// Also called from Update with a default scene when the area changes. It drops every
        /// per-area value and releases the full-map camera and texture. BindExistingUi then
        /// recreates them, possibly picking the new area's scene camera.
        /// </summary>
        private void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            CancelGuide();
            _target = null;
            _areaBoundsValid = false;
            _fullMapZoomInitialized = false;
            _fullMapCenterInitialized = false;
            _isDraggingFullMap = false;
            ReleaseFullMapCamera();
            BindExistingUi();
            HideIconsFromGameplayCameras();
        }

        /// <summary>
        /// The HUD is found by object name among all transforms, including inactive ones. It
        /// returns quietly when the HUD is absent, leaving Update to retry. Calling it again reuses
        /// existing children and components instead of duplicating them.
        /// </summary>
        private void BindExistingUi()
        {
            Transform hud = FindTransform("GameplayHud");
            if (hud == null) return;
            EnsureTooltip(hud.GetComponentInParent<Canvas>());
            BindMinimap(FindDirectChild(hud, "MiniMap"));
            BindFullMap(FindDirectChild(hud, "Map"));
        }

        /// <summary>
        /// The coordinate text is rebound even when the panel is missing, which sets it to null.
        /// </summary>
        private void BindMinimap(Transform miniMap)
        {
            _minimapCoordinatesText = BindCoordinateText(miniMap);
            _lastMinimapCoordinates = null;
            if (miniMap == null) return;

            Transform surface = FindDescendant(miniMap, "MinimapImage");
            if (surface == null) return;

            // The render surface goes first among its siblings so existing HUD children draw over
            // it; the icon overlay below goes last so it draws on top.
            Transform render = EnsureStretchChild(surface, "MinimapRenderSurface", true);
            _minimapImage = render.TryGetComponent(out RawImage existingImage) ? existingImage : render.gameObject.AddComponent<RawImage>();
            _minimapImage.raycastTarget = true;
            MapScrollZoom scrollZoom = surface.TryGetComponent(out MapScrollZoom existingZoom) ? existingZoom : surface.gameObject.AddComponent<MapScrollZoom>();
            scrollZoom.fullMap = false;
            EnsureMinimapCamera();
            // The texture is assigned after EnsureMinimapCamera because that call creates it on
            // the first bind.
            _minimapImage.texture = _minimapTexture;

            Transform overlay = EnsureStretchChild(surface, "MinimapIconOverlay", false);
            _minimapOverlay = overlay.TryGetComponent(out MapIconOverlay existingOverlay) ? existingOverlay : overlay.gameObject.AddComponent<MapIconOverlay>();
            // The overlay is configured only once both the camera and the tooltip exist; without
            // settings, minimap icons are 28 pixels.
            if (_minimapCamera != null && _tooltip != null) _minimapOverlay.Configure(_minimapCamera, _tooltip, _visualSettings != null ? _visualSettings.minimapIconPixels : 28f);

            // Replace any designer nulls from a prior hot reload with a fresh, explicit binding set.
            UnbindMinimapButtons();
            // Buttons may sit anywhere under MiniMap; GetButton takes a Button on the object
            // itself or on any child.
            _plusButton = GetButton(FindDescendant(miniMap, "PlusButton"));
            _minusButton = GetButton(FindDescendant(miniMap, "MinusButton"));
            _mapButton = GetButton(FindDescendant(miniMap, "MapButton"));
            _plusButton?.onClick.AddListener(ZoomIn);
            _minusButton?.onClick.AddListener(ZoomOut);
            _mapButton?.onClick.AddListener(RequestFullMap);
            RefreshZoomButtonStates();
        }

        /// <summary>
        /// The panel named "Map" holds an inner direct child also named "Map", which is the render
        /// surface.
        /// </summary>
        private void BindFullMap(Transform mapPanel)
        {
            _fullMapCoordinatesText = BindCoordinateText(mapPanel);
            _lastFullMapCoordinates = null;
            if (mapPanel == null) return;
            _fullMapPanel = mapPanel.gameObject;

            Transform surface = FindDirectChild(mapPanel, "Map");
            if (surface != null)
            {
                _fullMapImage = surface.TryGetComponent(out RawImage existingImage) ? existingImage : surface.gameObject.AddComponent<RawImage>();
                _fullMapImage.raycastTarget = true;
                MapScrollZoom scrollZoom = surface.TryGetComponent(out MapScrollZoom existingZoom) ? existingZoom : surface.gameObject.AddComponent<MapScrollZoom>();
                scrollZoom.fullMap = true;
                // The camera must exist before its texture is assigned to the image.
                EnsureFullMapCamera();
                _fullMapImage.texture = _fullMapTexture;
                Transform overlay = EnsureStretchChild(surface, "FullMapIconOverlay", false);
                _fullMapOverlay = overlay.TryGetComponent(out MapIconOverlay existingOverlay) ? existingOverlay : overlay.gameObject.AddComponent<MapIconOverlay>();
                if (_fullMapCamera != null && _tooltip != null)
                {
                    _fullMapOverlay.Configure(_fullMapCamera, _tooltip, _visualSettings != null ? _visualSettings.fullMapIconPixels : 42f);
                    // Rebinding during a guide may create a fresh overlay, so the guide target is
                    // applied again.
                    if (_guideTarget != null) _fullMapOverlay.SetGuideTarget(_guideTarget, HandleGuideTargetClicked);
                }
            }

            UnbindFullMapButtons();
            _fullMapZoomInButton = GetButton(FindDirectChild(mapPanel, "ZoomIn"));
            _fullMapZoomOutButton = GetButton(FindDirectChild(mapPanel, "ZoomOut"));
            // The close button lives under Buttons.
            _fullMapBackButton = GetOrAddButton(FindDescendant(FindDirectChild(mapPanel, "Buttons"), "Volver"));
            _fullMapZoomInButton?.onClick.AddListener(FullMapZoomIn);
            _fullMapZoomOutButton?.onClick.AddListener(FullMapZoomOut);
            _fullMapBackButton?.onClick.AddListener(CloseFullMap);
            RefreshZoomButtonStates();

            // Only the first bind that finds the panel hides it. Later rebinds leave its
            // visibility alone.
            if (!_fullMapInitialStateApplied)
            {
                _fullMapInitialStateApplied = true;
                SetFullMapVisible(false);
            }
        }

        /// <summary>
        /// The tooltip is created once, under the HUD's canvas. The prefab comes from settings,
        /// then from Resources, and otherwise a default is built in code. The pointer offset is
        /// (18, -18) without settings, and the tooltip starts hidden.
        /// </summary>
        private void EnsureTooltip(Canvas canvas)
        {
            if (_tooltip != null || canvas == null) return;
            MapIconTooltipView prefab = _visualSettings != null ? _visualSettings.tooltipPrefab : null;
            if (prefab == null)
            {
                GameObject prefabObject = Resources.Load<GameObject>("UI/MapIconTooltip");
                prefab = prefabObject != null ? prefabObject.GetComponent<MapIconTooltipView>() : null;
            }
            _tooltip = prefab != null
                ? Instantiate(prefab, canvas.transform, false)
                : MapIconTooltipView.CreateDefault(canvas.transform);
            _tooltip.name = "MapIconTooltip";
            _tooltip.SetPointerOffset(_visualSettings != null ? _visualSettings.tooltipOffset : new Vector2(18, -18));
            // Last sibling so it draws above the rest of the canvas.
            _tooltip.transform.SetAsLastSibling();
            _tooltip.Hide();
        }

        private void EnsureMinimapCamera()
        {
            if (_minimapCamera != null) return;
            // Example: a serialized 4096 becomes 2048, and the texture is square.
            int resolution = Mathf.Clamp(textureResolution, 64, 2048);
            _minimapTexture = CreateRenderTexture("MonbudRealms_Minimap", resolution, resolution);
            _minimapCamera = CreateMapCamera("MinimapCamera", _minimapTexture, _zoom);
        }

        private void EnsureFullMapCamera()
        {
            if (_fullMapCamera != null) return;
            // Fixed 1536×1024 target, a 3:2 aspect for the full-map camera.
            _fullMapTexture = CreateRenderTexture("MonbudRealms_FullMap", 1536, 1024);

            // Prefer a designer-owned top-down camera for a rectangular area.
            _fullMapCamera = FindSceneMapCamera();
            // A camera taken from the scene is not owned, so ReleaseFullMapCamera only disables it
            // and detaches the texture instead of destroying it.
            _usesSceneFullMapCamera = _fullMapCamera != null;
            _ownsFullMapCamera = !_usesSceneFullMapCamera;
            if (_fullMapCamera == null)
            {
                _fullMapCamera = CreateMapCamera("FullMapCamera", _fullMapTexture, _fullMapZoom);
                _fullMapZoomInitialized = true;
                return;
            }
            // The scene camera is redirected into the map texture and given the map culling mask.
            // It stays disabled until UpdateCameras sees the map open.
            _fullMapCamera.targetTexture = _fullMapTexture;
            _fullMapCamera.cullingMask = BuildMapCullingMask();
            _fullMapCamera.enabled = false;
            // Stops the scene camera from adding a second active audio listener.
            AudioListener listener = _fullMapCamera.GetComponent<AudioListener>();
            if (listener != null) listener.enabled = false;
            _fullMapCamera.orthographic = true;
            _fullMapCamera.orthographicSize = _fullMapZoom;
            _fullMapZoomInitialized = true;
            InitializeFullMapCenter();
        }

        /// <summary>
        /// Matches only a camera named MapCamera, ignoring case, in a loaded scene named "Area_"
        /// plus the displayed area. For area "Forest", the scene may be "Area_Forest" or
        /// "area_forest".
        /// </summary>
        private Camera FindSceneMapCamera()
        {
            foreach (Camera camera in FindObjectsByType<Camera>(FindObjectsInactive.Include))
            {
                // Editor preview/hidden scene cameras may also carry this name while their scene remains valid.
                if (!camera.gameObject.scene.IsValid() || !camera.gameObject.scene.isLoaded) continue;
                if (!camera.gameObject.scene.name.StartsWith("Area_", StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.Equals(camera.gameObject.scene.name, "Area_" + _displayedArea, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(camera.name, "MapCamera", StringComparison.OrdinalIgnoreCase)) return camera;
            }
            return null;
        }

        /// <summary>
        /// Created cameras are parented to the controller, so they share its lifetime. Untagged
        /// keeps them from being returned as Camera.main. Depth -100 orders them before other
        /// cameras.
        /// </summary>
        private Camera CreateMapCamera(string objectName, RenderTexture texture, float zoom)
        {
            var cameraObject = new GameObject(objectName) { tag = "Untagged" };
            cameraObject.transform.SetParent(transform, false);
            Camera mapCamera = cameraObject.AddComponent<Camera>();
            mapCamera.orthographic = true;
            mapCamera.orthographicSize = zoom;
            mapCamera.clearFlags = CameraClearFlags.SolidColor;
            mapCamera.backgroundColor = backgroundColor;
            mapCamera.nearClipPlane = 0.1f;
            // The far plane reaches past the camera height: 100 + 500 = 600 with the defaults.
            mapCamera.farClipPlane = cameraHeight + 500f;
            mapCamera.allowHDR = false;
            mapCamera.allowMSAA = false;
            mapCamera.useOcclusionCulling = false;
            mapCamera.targetTexture = texture;
            mapCamera.depth = -100f;
            // Visible world content only. Interaction markers are excluded below.
            mapCamera.cullingMask = BuildMapCullingMask();
            return mapCamera;
        }

        private static RenderTexture CreateRenderTexture(string textureName, int width, int height)
        {
            // ARGB32 color with a 16-bit depth buffer and no mipmaps.
            var texture = new RenderTexture(width, height, 16, RenderTextureFormat.ARGB32)
            {
                name = textureName,
                filterMode = FilterMode.Bilinear,
                useMipMap = false,
                autoGenerateMips = false
            };
            // Allocates the GPU resource now rather than on first render.
            texture.Create();
            return texture;
        }

        /// <summary>
        /// Starts with every layer and clears each named layer that exists. A missing layer yields
        /// -1 and is skipped. If MinimapIcons were layer 8, bit 256 would be cleared.
        /// </summary>
        private static int BuildMapCullingMask()
        {
            int mask = ~0;
            foreach (string layerName in new[] { HiddenLayerName, IconLayerName, "UI" })
            {
                int layer = LayerMask.NameToLayer(layerName);
                if (layer >= 0) mask &= ~(1 << layer);
            }
            return mask;
        }

        /// <summary>
        /// Acts only when the local player changes. The new player gets a MinimapIcon (added if
        /// missing) configured as the player icon, and the camera masks are refreshed.
        /// </summary>
        private void ResolveTarget()
        {
            PlayerShardController localPlayer = PlayerShardController.LocalInstance;
            if (localPlayer == _target) return;
            _target = localPlayer;
            if (_target == null) return;

            HideIconsFromGameplayCameras();
            MinimapIcon icon = _target.TryGetComponent(out MinimapIcon existingIcon) ? existingIcon : _target.gameObject.AddComponent<MinimapIcon>();
            icon.ConfigureAsPlayer(_visualSettings);
        }

        private static TMP_Text BindCoordinateText(Transform panel)
        {
            TMP_Text text = FindDescendant(panel, "Coords")?.GetComponent<TMP_Text>();
            // The placeholder shows until a position is known. Turning off raycasts keeps the
            // label from taking pointer events meant for the map.
            if (text != null) { text.raycastTarget = false; text.SetText("--,--"); }
            return text;
        }
        /// <summary>
        /// Without settings, the origin is (0,0) and the scale is one coordinate per world unit.
        /// </summary>
        private void UpdateCoordinates()
        {
            if (Application.isBatchMode) return;
            if (_target == null || !_target.isActiveAndEnabled)
            {
                // With no active player, both labels show the placeholder.
                ClearCoordinates(_minimapCoordinatesText, ref _lastMinimapCoordinates);
                ClearCoordinates(_fullMapCoordinatesText, ref _lastFullMapCoordinates);
                return;
            }
            Vector3 worldPosition = _target.transform.position;
            Vector2 origin = _visualSettings != null ? _visualSettings.coordinateOrigin : Vector2.zero;
            float scale = _visualSettings != null ? _visualSettings.coordinatesPerWorldUnit : 1f;
            Vector2Int minimapCoordinates = MapCoordinates.FromWorld(worldPosition, origin, scale);
            ApplyCoordinates(_minimapCoordinatesText, minimapCoordinates, ref _lastMinimapCoordinates);

            // Developer-facing pointer readout. The minimap intentionally remains centered on the player.
            Vector3 fullMapPosition = worldPosition;
            var pointer = Pointer.current;
            // The full-map label follows the pointer when settings allow it (or there are none),
            // the map is open and rendering, and the pointer resolves to a world point. The plane
            // height is the area's center height when bounds are known, else the player's height.
            // Otherwise it shows the player's position.
            if ((_visualSettings == null || _visualSettings.fullMapCoordinatesFollowPointer)
                && IsFullMapOpen && _fullMapImage != null && _fullMapImage.isActiveAndEnabled && _fullMapCamera != null && pointer != null
                && MapCoordinates.TryGetPointerWorldPosition(_fullMapCamera, _fullMapImage, pointer.position.ReadValue(),
                    _areaBoundsValid ? _areaBounds.center.y : worldPosition.y, out Vector3 hoveredWorld))
                fullMapPosition = hoveredWorld;
            ApplyCoordinates(_fullMapCoordinatesText, MapCoordinates.FromWorld(fullMapPosition, origin, scale), ref _lastFullMapCoordinates);
        }
        /// <summary>
        /// Skips SetText when the value hasn't changed. previous updates only when text is actually
        /// written, so a label that was inactive gets the current value once it becomes active.
        /// </summary>
        private static void ApplyCoordinates(TMP_Text text, Vector2Int coordinates, ref Vector2Int? previous)
        {
            if (text == null || !text.isActiveAndEnabled || previous == coordinates) return;
            text.SetText("{0:0},{1:0}", coordinates.x, coordinates.y);
            previous = coordinates;
        }

        /// <summary>
        /// Writes the placeholder only if a value had been shown. Resetting previous to null forces
        /// the next ApplyCoordinates to write.
        /// </summary>
        private static void ClearCoordinates(TMP_Text text, ref Vector2Int? previous)
        {
            if (text != null && previous.HasValue) text.SetText("--,--");
            previous = null;
        }

        /// <summary>
        /// Enabling the minimap camera makes it render that frame, so it stays enabled only on
        /// frames when a render is due. At 15 per second and 60 fps, that is about every fourth
        /// frame. The camera moves only on those frames.
        /// </summary>
        private void UpdateCameras()
        {
            if (_minimapCamera != null)
            {
                bool hasImage = _target != null && _minimapImage != null && _minimapImage.isActiveAndEnabled;
                bool shouldRender = hasImage && Time.unscaledTime >= _nextMinimapRenderTime;
                _minimapCamera.enabled = shouldRender;
                if (shouldRender)
                {
                    Vector3 center = _target.transform.position;
                    SetTopDownCamera(_minimapCamera, center, center.y + cameraHeight);
                    _nextMinimapRenderTime = Time.unscaledTime + 1f / Mathf.Max(1, minimapFramesPerSecond);
                }
                else if (!hasImage)
                {
                    // Re-render immediately when the HUD shows the existing texture again.
                    _nextMinimapRenderTime = 0f;
                }
            }

            if (_fullMapCamera == null) return;
            // The full map renders only while it is open, its image is active, a player exists and
            // the atlas view is closed.
            bool shouldRenderFullMap = _target != null && _fullMapImage != null && IsFullMapOpen
                && _fullMapImage.isActiveAndEnabled && (WorldAtlasView.Instance?.IsOpen != true);
            _fullMapCamera.enabled = shouldRenderFullMap;
            if (!shouldRenderFullMap) return;
            // The bounds refresh returns early once valid, so the NavMesh is scanned only until
            // bounds are found.
            RefreshAreaBounds();
            InitializeFullMapCenter();
            ClampAndApplyFullMapCenter();
        }

        /// <summary>
        /// Looking down with world +Z as the camera's up puts +Z at the top of the texture and +X
        /// at the right.
        /// </summary>
        private static void SetTopDownCamera(Camera mapCamera, Vector3 center, float height)
        {
            mapCamera.transform.SetPositionAndRotation(new Vector3(center.x, height, center.z),
                Quaternion.LookRotation(Vector3.down, Vector3.forward));
        }

        /// <summary>
        /// Centers on the player once. The center then stays put across opens until a scene or area
        /// reset clears the flag.
        /// </summary>
        private void InitializeFullMapCenter()
        {
            if (_fullMapCenterInitialized || _fullMapCamera == null) return;
            if (_target == null) return;
            Vector3 position = _target.transform.position;
            _fullMapCenter = new Vector2(position.x, position.z);
            _fullMapCenterInitialized = true;
        }

        /// <summary>
        /// _fullMapCenter holds world X in x and world Z in y.
        /// </summary>
        private void ClampAndApplyFullMapCenter()
        {
            if (_fullMapCamera == null || !_fullMapCenterInitialized) return;

            if (_areaBoundsValid && _fullMapCamera.orthographic)
            {
                // orthographicSize is the half-height and width the half-width. For a top-down
                // camera, right is (1,0,0) and up is (0,0,1), so extentX = width and extentZ =
                // height. Example: size 50, aspect 1.5 → width 75. With bounds X 0..300, the
                // center X is clamped to 75..225.
                float height = _fullMapCamera.orthographicSize;
                float width = height * Mathf.Max(0.1f, _fullMapCamera.aspect);

                // Use the camera's actual right/up directions to derive the world bounding box
                // of its rotated orthographic viewport.
                Vector3 right = Vector3.ProjectOnPlane(_fullMapCamera.transform.right, Vector3.up).normalized;
                Vector3 up = Vector3.ProjectOnPlane(_fullMapCamera.transform.up, Vector3.up).normalized;
                float extentX = Mathf.Abs(right.x) * width + Mathf.Abs(up.x) * height;
                float extentZ = Mathf.Abs(right.z) * width + Mathf.Abs(up.z) * height;

                _fullMapCenter.x = ClampMapAxis(_fullMapCenter.x, _areaBounds.min.x, _areaBounds.max.x, extentX);
                _fullMapCenter.y = ClampMapAxis(_fullMapCenter.y, _areaBounds.min.z, _areaBounds.max.z, extentZ);
            }

            Vector3 position = _fullMapCamera.transform.position;
            position.x = _fullMapCenter.x;
            position.z = _fullMapCenter.y;
            // A created camera is placed above the top of the bounds, e.g. bounds max Y 20 +
            // height 100 = 120. A scene camera keeps its own height and rotation and only moves in
            // X and Z.
            if (!_usesSceneFullMapCamera)
            {
                float focusHeight = _areaBoundsValid ? _areaBounds.center.y : position.y;
                float automaticHeight = (_areaBoundsValid ? _areaBounds.max.y : focusHeight) + cameraHeight;
                SetTopDownCamera(_fullMapCamera, new Vector3(position.x, focusHeight, position.z), automaticHeight);
                return;
            }
            _fullMapCamera.transform.position = position;
        }

        /// <summary>
        /// If the view is wider than the area, the center snaps to the middle. Example: area 0..100
        /// with extent 75 gives lower 75 &gt; upper 25, so the result is 50.
        /// </summary>
        private static float ClampMapAxis(float value, float minimum, float maximum, float visibleExtent)
        {
            float lower = minimum + visibleExtent;
            float upper = maximum - visibleExtent;
            if (lower > upper) return (minimum + maximum) * 0.5f;
            return Mathf.Clamp(value, lower, upper);
        }

        /// <summary>
        /// Bounds come from the NavMesh triangulation, keeping only vertices within 60 units
        /// vertically of the player (or of Y 0 with no player). For a player at Y 10, that is Y in
        /// (-50, 70). If nothing qualifies, bounds stay invalid and the next call tries again.
        /// </summary>
        private void RefreshAreaBounds()
        {
            if (_areaBoundsValid) return;
            NavMeshTriangulation triangulation = NavMesh.CalculateTriangulation();
            if (triangulation.vertices == null || triangulation.vertices.Length == 0) return;
            float floorY = _target != null ? _target.transform.position.y : 0f;
            bool hasBounds = false;
            foreach (Vector3 vertex in triangulation.vertices)
            {
                if (Mathf.Abs(vertex.y - floorY) >= 60f) continue;
                if (!hasBounds) { _areaBounds = new Bounds(vertex, Vector3.zero); hasBounds = true; }
                else _areaBounds.Encapsulate(vertex);
            }
            if (!hasBounds) return;
            _areaBoundsValid = true;

            // Fits the zoom to the area once, while the zoom flag is unset, with an 8% margin.
            // Example: extents X 150, Z 60, aspect 1.5 → max(60, 100) × 1.08 = 108, within
            // 20..220.
            if (!_fullMapZoomInitialized && _fullMapCamera != null)
            {
                float aspect = Mathf.Max(0.1f, _fullMapCamera.aspect);
                float requiredHeight = Mathf.Max(_areaBounds.extents.z, _areaBounds.extents.x / aspect) * 1.08f;
                _fullMapZoom = Mathf.Clamp(requiredHeight, FullMapMinimumZoom, FullMapMaximumZoom);
                _fullMapZoomInitialized = true;
                ApplyFullMapZoom();
            }

            InitializeFullMapCenter();
            ClampAndApplyFullMapCenter();
        }

        private void ApplyZoom()
        {
            if (_minimapCamera != null) _minimapCamera.orthographicSize = _zoom;
            RefreshZoomButtonStates();
        }

        /// <summary>
        /// Changing the size changes the visible extent, so the center is re-clamped.
        /// </summary>
        private void ApplyFullMapZoom()
        {
            if (_fullMapCamera != null)
            {
                _fullMapCamera.orthographicSize = _fullMapZoom;
                ClampAndApplyFullMapCenter();
            }
            RefreshZoomButtonStates();
        }

        /// <summary>
        /// Each zoom button is disabled at its limit, with a 0.001 tolerance so float rounding
        /// doesn't leave it enabled.
        /// </summary>
        private void RefreshZoomButtonStates()
        {
            if (_plusButton != null) _plusButton.interactable = _zoom > minimumZoom + 0.001f;
            if (_minusButton != null) _minusButton.interactable = _zoom < maximumZoom - 0.001f;
            if (_fullMapZoomInButton != null) _fullMapZoomInButton.interactable = _fullMapZoom > FullMapMinimumZoom + 0.001f;
            if (_fullMapZoomOutButton != null) _fullMapZoomOutButton.interactable = _fullMapZoom < FullMapMaximumZoom - 0.001f;
        }

        /// <summary>
        /// Actions are built in code, not from an asset. M toggles the map. Pointer position is a
        /// pass-through action, so every move reports. Press start and cancel begin and end a drag.
        /// Nothing is created in batch mode.
        /// </summary>
        private void ConfigureMapInput()
        {
            if (Application.isBatchMode) return;
            _toggleMapAction = new InputAction("ToggleMap", binding: "<Keyboard>/m");
            _mapPointerPositionAction = new InputAction("MapPointerPosition", InputActionType.PassThrough, "<Pointer>/position");
            _mapPointerPressAction = new InputAction("MapPointerPress", InputActionType.Button, "<Pointer>/press");
            _toggleMapAction.performed += OnToggleMapInput;
            _mapPointerPositionAction.performed += OnMapPointerMoved;
            _mapPointerPressAction.started += OnMapPointerPressed;
            _mapPointerPressAction.canceled += OnMapPointerReleased;
            _toggleMapAction.Enable();
            _mapPointerPositionAction.Enable();
            _mapPointerPressAction.Enable();
        }

        /// <summary>
        /// Handlers are removed before each action is disposed, and the fields are nulled so a
        /// second call does nothing.
        /// </summary>
        private void DisposeMapInput()
        {
            if (_toggleMapAction != null)
            {
                _toggleMapAction.performed -= OnToggleMapInput;
                _toggleMapAction.Dispose();
                _toggleMapAction = null;
            }
            if (_mapPointerPositionAction != null)
            {
                _mapPointerPositionAction.performed -= OnMapPointerMoved;
                _mapPointerPositionAction.Dispose();
                _mapPointerPositionAction = null;
            }
            if (_mapPointerPressAction != null)
            {
                _mapPointerPressAction.started -= OnMapPointerPressed;
                _mapPointerPressAction.canceled -= OnMapPointerReleased;
                _mapPointerPressAction.Dispose();
                _mapPointerPressAction = null;
            }
        }

        /// <summary>
        /// A drag starts only if the map input profile is allowed, the map is open, the atlas and
        /// action menu are closed, and the press lands inside the map image. The event camera is
        /// null for overlay canvases, as RectTransformUtility expects.
        /// </summary>
        private void OnMapPointerPressed(InputAction.CallbackContext context)
        {
            if (!GameInputContext.Allows(GameInputProfile.MapPanel) || !IsFullMapOpen || _fullMapImage == null || WorldAtlasView.Instance?.IsOpen == true || MapActionMenu.IsShowing) return;
            Vector2 pointer = _mapPointerPositionAction?.ReadValue<Vector2>() ?? Vector2.zero;
            Canvas canvas = _fullMapImage.canvas;
            Camera eventCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            if (!RectTransformUtility.RectangleContainsScreenPoint(_fullMapImage.rectTransform, pointer, eventCamera)) return;
            _lastMapPointerPosition = pointer;
            _isDraggingFullMap = true;
            _tooltip?.Hide();
        }

        private void OnMapPointerReleased(InputAction.CallbackContext context)
        {
            _isDraggingFullMap = false;
        }

        /// <summary>
        /// Both samples are converted into the image's local space, so the delta is a fraction of
        /// the rect times the visible world size. The sign is negated so the content follows the
        /// pointer. Example: rect width 600, a 60-unit drag right, size 50, aspect 1.5 → full width
        /// 150, so the center moves 15 units in -X.
        /// </summary>
        private void OnMapPointerMoved(InputAction.CallbackContext context)
        {
            if (!_isDraggingFullMap || !IsFullMapOpen || WorldAtlasView.Instance?.IsOpen == true
                || _fullMapCamera == null || _fullMapImage == null) return;
            Vector2 currentScreenPoint = context.ReadValue<Vector2>();
            Canvas canvas = _fullMapImage.canvas;
            Camera eventCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_fullMapImage.rectTransform, currentScreenPoint, eventCamera, out Vector2 currentLocal);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_fullMapImage.rectTransform, _lastMapPointerPosition, eventCamera, out Vector2 previousLocal);
            Vector2 delta = currentLocal - previousLocal;
            // The last position updates before the tiny-delta check, so skipped samples don't pile
            // up into a later jump.
            _lastMapPointerPosition = currentScreenPoint;
            if (delta.sqrMagnitude <= Mathf.Epsilon) return;

            Rect rect = _fullMapImage.rectTransform.rect;
            if (rect.width <= 0f || rect.height <= 0f) return;
            InitializeFullMapCenter();

            // Unlike ClampAndApplyFullMapCenter, this uses the full view height (size × 2),
            // because the delta is a fraction of the whole rect.
            float height = _fullMapCamera.orthographicSize * 2f;
            float width = height * Mathf.Max(0.1f, _fullMapCamera.aspect);
            Vector3 right = Vector3.ProjectOnPlane(_fullMapCamera.transform.right, Vector3.up).normalized;
            Vector3 up = Vector3.ProjectOnPlane(_fullMapCamera.transform.up, Vector3.up).normalized;
            Vector3 worldDelta = (-right * (delta.x / rect.width) * width) - (up * (delta.y / rect.height) * height);
            _fullMapCenter += new Vector2(worldDelta.x, worldDelta.z) * FullMapDragSensitivity;
            ClampAndApplyFullMapCenter();
        }

        /// <summary>
        /// Ignored while chat is typing. Otherwise it works from either gameplay or the open map,
        /// which lets the key close the map too.
        /// </summary>
        private void OnToggleMapInput(InputAction.CallbackContext context)
        {
            if (ChatService.IsTyping) return;
            if (GameInputContext.Allows(GameInputProfile.Gameplay) || GameInputContext.Allows(GameInputProfile.MapPanel)) RequestFullMap();
        }

        private void HandleGuideTargetClicked(MinimapIcon target)
        {
            CompleteGuide(target);
        }

        /// <summary>
        /// The callback is captured and state cleared before the map hides and the callback runs,
        /// so a callback that starts a new guide is not wiped.
        /// </summary>
        private void CompleteGuide(MinimapIcon selectedTarget)
        {
            Action<MinimapIcon> callback = _guideFinished;
            _fullMapOverlay?.ClearGuideTarget();
            _guideTarget = null;
            _guideFinished = null;
            SetFullMapVisible(false);
            callback?.Invoke(selectedTarget);
        }

        /// <summary>
        /// Used on scene or area resets. Unlike CompleteGuide it leaves the map's visibility alone,
        /// and it does nothing when no guide is pending.
        /// </summary>
        private void CancelGuide()
        {
            if (_guideTarget == null && _guideFinished == null) return;
            Action<MinimapIcon> callback = _guideFinished;
            _fullMapOverlay?.ClearGuideTarget();
            _guideTarget = null;
            _guideFinished = null;
            callback?.Invoke(null);
        }
        /// <summary>
        /// Applies to every other camera, inactive ones included, and skips both map cameras.
        /// Without the icon layer nothing changes.
        /// </summary>
        private void HideIconsFromGameplayCameras()
        {
            int iconLayer = LayerMask.NameToLayer(IconLayerName);
            int hiddenLayer = LayerMask.NameToLayer(HiddenLayerName);
            if (iconLayer < 0) return;
            foreach (Camera camera in FindObjectsByType<Camera>(FindObjectsInactive.Include))
            {
                if (camera == _minimapCamera || camera == _fullMapCamera) continue;
                camera.cullingMask &= ~(1 << iconLayer);
                if (hiddenLayer >= 0) camera.cullingMask |= 1 << hiddenLayer;
            }
        }

        private void UnbindButtons()
        {
            UnbindMinimapButtons();
            UnbindFullMapButtons();
        }

        private void UnbindMinimapButtons()
        {
            _plusButton?.onClick.RemoveListener(ZoomIn);
            _minusButton?.onClick.RemoveListener(ZoomOut);
            _mapButton?.onClick.RemoveListener(RequestFullMap);
            _plusButton = null;
            _minusButton = null;
            _mapButton = null;
        }

        private void UnbindFullMapButtons()
        {
            _fullMapZoomInButton?.onClick.RemoveListener(FullMapZoomIn);
            _fullMapZoomOutButton?.onClick.RemoveListener(FullMapZoomOut);
            _fullMapBackButton?.onClick.RemoveListener(CloseFullMap);
            _fullMapZoomInButton = null;
            _fullMapZoomOutButton = null;
            _fullMapBackButton = null;
        }

        /// <summary>
        /// The texture is released on the GPU before the object is destroyed, and both references
        /// are nulled through ref.
        /// </summary>
        private static void DestroyCameraAndTexture(ref Camera camera, ref RenderTexture texture)
        {
            if (camera != null) Destroy(camera.gameObject);
            camera = null;
            if (texture != null) { texture.Release(); Destroy(texture); }
            texture = null;
        }

        /// <summary>
        /// Reuses a direct child with that name if present. Otherwise it creates one stretched to
        /// fill the parent with zero offsets.
        /// </summary>
        private static Transform EnsureStretchChild(Transform parent, string objectName, bool firstSibling)
        {
            Transform existing = parent.Find(objectName);
            if (existing != null) return existing;

            var child = new GameObject(objectName, typeof(RectTransform));
            child.transform.SetParent(parent, false);
            var rect = (RectTransform)child.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            if (firstSibling) rect.SetAsFirstSibling();
            else rect.SetAsLastSibling();
            return rect;
        }

        private static Button GetButton(Transform root)
        {
            // Prefers a Button on root itself, then the first one found among its children,
            // inactive ones included.
            return root == null ? null : root.TryGetComponent(out Button own) ? own : root.GetComponentInChildren<Button>(true);
        }

        /// <summary>
        /// Like GetButton, but adds a Button when none exists, using the object's own Graphic (if
        /// any) as its target.
        /// </summary>
        private static Button GetOrAddButton(Transform root)
        {
            if (root == null) return null;
            Button button = root.TryGetComponent(out Button own) ? own : root.GetComponentInChildren<Button>(true);
            if (button != null) return button;
            button = root.gameObject.AddComponent<Button>();
            button.targetGraphic = root.GetComponent<Graphic>();
            return button;
        }

        /// <summary>
        /// An owned camera is destroyed. A scene camera is only disabled and detached from the
        /// texture. The texture is always freed, and the ownership flags reset.
        /// </summary>
        private void ReleaseFullMapCamera()
        {
            if (_fullMapCamera != null)
            {
                _fullMapCamera.enabled = false;
                _fullMapCamera.targetTexture = null;
                if (_ownsFullMapCamera) Destroy(_fullMapCamera.gameObject);
            }
            _fullMapCamera = null;
            _ownsFullMapCamera = false;
            _usesSceneFullMapCamera = false;
            if (_fullMapTexture != null)
            {
                _fullMapTexture.Release();
                Destroy(_fullMapTexture);
                _fullMapTexture = null;
            }
        }

        /// <summary>
        /// Returns the first transform with that name in the order Unity returns them, inactive
        /// ones included.
        /// </summary>
        private static Transform FindTransform(string objectName)
        {
            foreach (Transform transform in FindObjectsByType<Transform>(FindObjectsInactive.Include))
                if (transform.name == objectName) return transform;
            return null;
        }

        /// <summary>
        /// Depth-first search that includes root itself.
        /// </summary>
        private static Transform FindDescendant(Transform root, string objectName)
        {
            if (root == null) return null;
            if (root.name == objectName) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindDescendant(root.GetChild(i), objectName);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Looks only one level down, unlike FindDescendant.
        /// </summary>
        private static Transform FindDirectChild(Transform root, string objectName)
        {
            if (root == null) return null;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                if (child.name == objectName) return child;
            }
            return null;
        }

        private RawImage _minimapImage, _fullMapImage;
        private TMP_Text _minimapCoordinatesText, _fullMapCoordinatesText;
        /// <summary>
        /// The last text written to each label; null means the placeholder is shown or nothing has
        /// been written yet.
        /// </summary>
        private Vector2Int? _lastMinimapCoordinates, _lastFullMapCoordinates;
        private Button _plusButton, _minusButton, _mapButton;
        private Button _fullMapZoomInButton, _fullMapZoomOutButton, _fullMapBackButton;
        private GameObject _fullMapPanel;
        private Camera _minimapCamera, _fullMapCamera;
        private RenderTexture _minimapTexture, _fullMapTexture;
        private MapIconOverlay _minimapOverlay, _fullMapOverlay;
        private MapIconTooltipView _tooltip;
        private PlayerShardController _target;
        private MinimapVisualSettings _visualSettings;
        private InputAction _toggleMapAction, _mapPointerPositionAction, _mapPointerPressAction;
        /// <summary>
        /// Orthographic half-heights of the minimap and full-map cameras.
        /// </summary>
        private float _zoom, _fullMapZoom;
        /// <summary>
        /// Deadlines in unscaled time for the UI rebind retry, the camera-mask refresh and the next
        /// minimap render.
        /// </summary>
        private float _nextBindAttempt, _nextCameraMaskRefresh, _nextMinimapRenderTime;
        private bool _fullMapInitialStateApplied;
        private bool _areaBoundsValid;
        private bool _fullMapZoomInitialized;
        /// <summary>
        /// Owned means the controller created the camera and destroys it. Scene means the camera
        /// came from an area scene, keeps its own height and rotation, and only has its X and Z
        /// moved.
        /// </summary>
        private bool _ownsFullMapCamera, _usesSceneFullMapCamera;
        private bool _fullMapCenterInitialized;
        private bool _isDraggingFullMap;
        /// <summary>
        /// World X in x and world Z in y.
        /// </summary>
        private Vector2 _fullMapCenter;
        /// <summary>
        /// Screen position of the previous drag sample.
        /// </summary>
        private Vector2 _lastMapPointerPosition;
        private Bounds _areaBounds;
        private MinimapIcon _guideTarget;
        private Action<MinimapIcon> _guideFinished;
    }
}
