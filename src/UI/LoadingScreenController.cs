/*
 * Owns the single fullscreen loading panel, found by name in the loaded scenes, and drives it
 * through three kinds of load. Ordinary area loads come from FishNet's client-side scene events.
 * Portal transfers are bracketed by ShowWaitingForPortal and CompletePortalLoading. Login
 * backdrops report through numbered requests. Each show or cancel increments _generation, and
 * coroutines and callers carry the number they started with so results from a superseded load are
 * ignored. Update eases the displayed bar toward a target that only rises, and once content is
 * prepared, the area is ready and the bar is full, it holds briefly and hides.
 */
using SelroFen.Localization;
using FishNet;
using FishNet.Managing.Scened;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SelroFen.UI {
    // Keeps the fullscreen loading panel above login and area preloads.
    // Real scene loading drives the 0-95% range; the rest is the short,
    // explicit world/player readiness handoff.
    [DefaultExecutionOrder(-450)]
    public sealed class LoadingScreenController : MonoBehaviour {
        /// <summary>
        /// Created automatically after the first scene load. Any second instance destroys itself in
        /// Awake.
        /// </summary>
        public static LoadingScreenController Instance { get; private set; }
        public bool IsLoading => _isLoading;

        // Briefly hold the full bar after the area has been reported ready.
        private const float CompletionHoldSeconds = 0.8f;
        // Keep the remaining five percent for explicit readiness milestones.
        private const float SceneProgressShare = 0.95f;

        private GameObject _loadingRoot;
        private Slider _progressSlider;
        private TMP_Text _progressText;
        private TMP_Text _statusText;
        private TMP_Text _tipText;
        private Transform _spinner;
        private GameLanguage _lastLanguage;
        /// <summary>
        /// Last keys and language written to the texts. ApplyProgress asks the localization service
        /// again only when one of them changes.
        /// </summary>
        private string _lastStatusKey = string.Empty;
        private string _lastTipKey = string.Empty;
        private FishNet.Managing.Scened.SceneManager _fishNetSceneManager;
        private float _displayedProgress;
        private float _targetProgress;
        private bool _isLoading;
        private bool _areaReady;
        private bool _contentPrepared;
        private bool _preparingContent;
        private bool _loginBackdropLoading;
        /// <summary>
        /// Incremented on every show and cancel. The number a login backdrop request receives is
        /// this value.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Set from ShowWaitingForPortal until CompletePortalLoading. While it is set,
        /// ShowWaitingForArea does not assume readiness and NotifyAreaReady is ignored.
        /// </summary>
        private bool _portalTransfer;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install() {
            if (Application.isBatchMode || Instance != null) return;
            GameObject host = new GameObject("LoadingScreenController");
            DontDestroyOnLoad(host);
            host.AddComponent<LoadingScreenController>();
        }

        private void Awake() {
            if (Instance != null && Instance != this) {
                Destroy(gameObject); return;
            }
            Instance = this;
            BindExistingUi();
            HideImmediately();
            TrySubscribeToFishNet();
            // FishNet's scene manager may not exist yet at Awake, so the coroutine retries every
            // frame until the subscription succeeds.
            StartCoroutine(SubscribeWhenReady());
        }

        private void OnDestroy() {
            UnsubscribeFromFishNet();
            if (Instance == this) Instance = null;
        }

        private void Update() {
            if (!_isLoading) return;
            if (_spinner != null) _spinner.Rotate(0.0f, 0.0f, -110.0f * Time.unscaledDeltaTime);
            // Speed is three times the remaining gap per second, but never below 0.35. A gap of
            // 0.5 moves at 1.5 per second, and a gap of 0.05 moves at 0.35.
            float step = Mathf.Max(0.35f, Mathf.Abs(_targetProgress - _displayedProgress) * 3.0f);
            _displayedProgress = Mathf.MoveTowards(_displayedProgress, _targetProgress, step * Time.unscaledDeltaTime);
            ApplyProgress(_displayedProgress);
            // HoldAtComplete clears _contentPrepared at once, so this condition starts it only
            // once per load.
            if (_contentPrepared && _areaReady && _displayedProgress >= 0.999f)
                StartCoroutine(HoldAtComplete(_generation));
        }

        public void ShowWaitingForArea() {
            BindExistingUi();
            if (_loadingRoot == null) return;
            _generation++;
            _loginBackdropLoading = false;
            _isLoading = true;
            // A portal transfer is complete only after the destination loaded
            // and then reconnected this existing client to the new instance.
            // Ordinary area loads have no pending instance change.
            _areaReady = !_portalTransfer && PlayerShardController.LocalInstance != null;
            _contentPrepared = false;
            _preparingContent = false;
            _displayedProgress = 0.0f;
            // A small non-zero target starts the bar moving before any scene percentage arrives.
            _targetProgress = 0.02f;
            // Moving to the last sibling draws the panel above the other children of its parent.
            _loadingRoot.transform.SetAsLastSibling();
            _loadingRoot.SetActive(true);
            ApplyProgress(0.0f);
        }

        public void NotifyAreaReady() {
            // A login backdrop completes through its own readiness calls;
            // portal continuity must never consume its readiness flag.
            if (!_isLoading || _loginBackdropLoading || _portalTransfer) return;
            _areaReady = true;
            // With no scene list, readiness still passes through the same frame-delay preparation,
            // unless one is already running or finished.
            if (!_preparingContent && !_contentPrepared)
                StartCoroutine(PrepareLoadedAreaContent(System.Array.Empty<Scene>(), _generation));
        }

        // Explicit portal travel remains above scenes until its destination
        // shard assignment has been accepted by the client session.
        public void ShowWaitingForPortal() { _portalTransfer = true; ShowWaitingForArea(); }
        /// <summary>
        /// The flag is cleared before NotifyAreaReady so that call is not rejected. A failed
        /// transfer hides the panel instead.
        /// </summary>
        public void CompletePortalLoading(bool success) {
            _portalTransfer = false;
            if (success) NotifyAreaReady(); else CancelLoading();
        }

        public void CancelLoading() {
            _portalTransfer = false;
            _generation++;
            HideImmediately();
        }

        public int ShowWaitingForLoginBackdrop() {
            // A backdrop cannot replace an area or portal load that is already showing, but it can
            // replace an earlier backdrop. The returned 0 is always rejected by
            // IsLoginBackdropRequest, so the caller's later reports do nothing.
            if (Application.isBatchMode || (_isLoading && !_loginBackdropLoading)) return 0;
            BindExistingUi();
            if (_loadingRoot == null) return 0;
            _generation++;
            _loginBackdropLoading = true;
            _isLoading = true;
            _areaReady = _contentPrepared = _preparingContent = false;
            _displayedProgress = 0.0f;
            _targetProgress = 0.02f;
            _loadingRoot.transform.SetAsLastSibling();
            _loadingRoot.SetActive(true);
            ApplyProgress(0.0f);
            return _generation;
        }

        public void ReportLoginBackdropProgress(int request, float progress) {
            if (IsLoginBackdropRequest(request))
                _targetProgress = Mathf.Max(_targetProgress, Mathf.Clamp(progress, 0.0f, SceneProgressShare));
        }

        public void NotifyLoginBackdropReady(int request) {
            if (!IsLoginBackdropRequest(request)) return;
            // Backdrop readiness skips the frame-delay preparation and sets both completion
            // conditions at once.
            _areaReady = _contentPrepared = true;
            _targetProgress = 1.0f;
        }

        public void CancelLoginBackdrop(int request) {
            if (IsLoginBackdropRequest(request)) CancelLoading();
        }

        private bool IsLoginBackdropRequest(int request) {
            // A request matches only while its own backdrop is still the current load. Any later
            // show or cancel changes _generation and invalidates it.
            return request != 0 && request == _generation && _isLoading && _loginBackdropLoading;
        }

        private System.Collections.IEnumerator SubscribeWhenReady() {
            while (_fishNetSceneManager == null) {
                TrySubscribeToFishNet();
                if (_fishNetSceneManager == null) yield return null;
            }
        }

        private void TrySubscribeToFishNet() {
            if (_fishNetSceneManager != null || InstanceFinder.SceneManager == null) return;
            _fishNetSceneManager = InstanceFinder.SceneManager;
            _fishNetSceneManager.OnLoadStart += OnSceneLoadStart;
            _fishNetSceneManager.OnLoadPercentChange += OnSceneLoadPercent;
            _fishNetSceneManager.OnLoadEnd += OnSceneLoadEnd;
        }

        private void UnsubscribeFromFishNet() {
            if (_fishNetSceneManager == null) return;
            _fishNetSceneManager.OnLoadStart -= OnSceneLoadStart;
            _fishNetSceneManager.OnLoadPercentChange -= OnSceneLoadPercent;
            _fishNetSceneManager.OnLoadEnd -= OnSceneLoadEnd;
            _fishNetSceneManager = null;
        }

        private void OnSceneLoadStart(SceneLoadStartEventArgs args) {
            // Server-side loads on a host are ignored, so only client loads show the panel.
            if (args.QueueData.AsServer) return;
            ShowWaitingForArea();
        }

        private void OnSceneLoadPercent(SceneLoadPercentEventArgs args) {
            if (args.QueueData.AsServer || !_isLoading || _loginBackdropLoading) return;
            // A FishNet percent of 0.5 sets the target to 0.475. Reports are ignored during a
            // backdrop, so the two progress sources never mix.
            _targetProgress = Mathf.Max(_targetProgress, Mathf.Clamp01(args.Percent) * SceneProgressShare);
        }

        private void OnSceneLoadEnd(SceneLoadEndEventArgs args) {
            if (args.QueueData.AsServer) return;
            // A load end with no panel showing, or one that arrives during a backdrop, starts a
            // fresh area load so the end is still masked.
            if (!_isLoading || _loginBackdropLoading) {
                ShowWaitingForArea();
            }
            if (!_preparingContent)
                StartCoroutine(PrepareLoadedAreaContent(args.LoadedScenes, _generation));
        }

        private System.Collections.IEnumerator PrepareLoadedAreaContent(
            Scene[] loadedScenes, int generation) {
            _preparingContent = true;
            // FishNet may publish load-complete a frame before Unity has
            // activated the remote player's replicated visuals. Hold the same
            // mask through the rendered frames for both ordinary area
            // transfers and static login backdrops.
            Canvas.ForceUpdateCanvases();
            yield return null;
            Canvas.ForceUpdateCanvases();
            yield return null;
            yield return new WaitForEndOfFrame();
            // If a show or cancel happened during the wait, this result belongs to an older load
            // and is discarded.
            if (generation != _generation) yield break;
            _preparingContent = false;
            _contentPrepared = true;
            _targetProgress = 1.0f;
        }

        private System.Collections.IEnumerator HoldAtComplete(int generation) {
            // Cleared first so Update does not start another hold on the following frames.
            _contentPrepared = false;
            ApplyProgress(1.0f);
            yield return new WaitForSecondsRealtime(CompletionHoldSeconds);
            // The panel hides only if no new load began during the hold and the area is still
            // ready.
            if (generation == _generation && _areaReady) HideImmediately();
        }

        private void BindExistingUi() {
            if (_loadingRoot != null) return;
            Transform root = FindInLoadedScenes("LoadingScreen");
            if (root == null) return;
            _loadingRoot = root.gameObject;
            Transform sliderObject = FindDescendant(root, "LoadingSlider");
            _progressSlider = sliderObject != null ? sliderObject.GetComponent<Slider>() : null;
            _progressText = sliderObject != null ? FindDescendant(sliderObject, "Text")?.GetComponent<TMP_Text>() : null;
            _statusText = FindDescendant(root, "LoadingStatus")?.GetComponent<TMP_Text>();
            _tipText = FindDescendant(root, "LoadingTip")?.GetComponent<TMP_Text>();
            _spinner = FindDescendant(root, "LoadingFrame");
            // The spinner is kept only when a status text exists and the spinner has an Animation
            // component. That Animation is disabled and Update rotates the spinner instead;
            // otherwise _spinner is null and no rotation happens.
            if (_statusText != null && _spinner != null && _spinner.TryGetComponent<Animation>(out Animation animation))
                animation.enabled = false;
            else _spinner = null;
            if (_progressSlider == null || _progressText == null)
                Debug.LogWarning("LoadingScreen is missing its LoadingSlider or percentage Text reference.", root);
        }

        private void ApplyProgress(float normalizedProgress) {
            float progress = Mathf.Clamp01(normalizedProgress);
            _progressSlider?.SetValueWithoutNotify(progress);
            // The text shows the clamped value as a rounded percentage, for example 0.42 as 42%.
            if (_progressText != null) _progressText.SetText("{0}%", Mathf.RoundToInt(progress * 100.0f));

            // Status priority: ready once the bar is full and the area is ready, then startup for
            // backdrops, travel for portals and world otherwise.
            string statusKey = progress >= 0.999f && _areaReady
                ? "loading.ready" : _loginBackdropLoading
                    ? "loading.startup" : _portalTransfer
                    ? "loading.travel" : "loading.world";
            // The tip cycles among three keys by generation, so it changes from load to load but
            // stays fixed within one load.
            string tipKey = "loading.tip" + (_generation % 3).ToString();
            GameLanguage language = LocalizationService.CurrentLanguage;
            if (_statusText != null && (_lastStatusKey != statusKey || _lastLanguage != language))
                _statusText.text = LocalizationService.Get(statusKey);
            if (_tipText != null && (_lastTipKey != tipKey || _lastLanguage != language))
                _tipText.text = LocalizationService.Get(tipKey);
            _lastStatusKey = statusKey;
            _lastTipKey = tipKey;
            _lastLanguage = language;
        }

        private void HideImmediately() {
            _loginBackdropLoading = false;
            _isLoading = false;
            _areaReady = false;
            _contentPrepared = false;
            _preparingContent = false;
            _displayedProgress = 0.0f;
            _targetProgress = 0.0f;
            // This only resets flags and deactivates the panel, leaving _generation and
            // _portalTransfer as they are. CancelLoading increments _generation and clears the
            // portal flag itself, so pending coroutines of the cancelled load stop.
            if (_loadingRoot != null) _loadingRoot.SetActive(false);
        }

        private static Transform FindInLoadedScenes(string objectName) {
            // Scenes are scanned in index order and unloaded ones are skipped. The first match
            // wins.
            for (int index = 0; index < UnityEngine.SceneManagement.SceneManager.sceneCount; index++) {
                Scene scene = UnityEngine.SceneManagement.SceneManager.GetSceneAt(index);
                if (!scene.isLoaded) continue;
                foreach (GameObject root in scene.GetRootGameObjects()) {
                    Transform match = FindDescendant(root.transform, objectName);
                    if (match != null) return match;
                }
            }
            return null;
        }

        private static Transform FindDescendant(Transform root, string objectName) {
            // Names are compared without regard to case. The search is depth-first and can return
            // the root itself.
            if (string.Equals(root.name, objectName, System.StringComparison.OrdinalIgnoreCase)) return root;
            for (int index = 0; index < root.childCount; index++) {
                Transform match = FindDescendant(root.GetChild(index), objectName);
                if (match != null) return match;
            }
            return null;
        }
    }
}
