/*
 * Loads one randomly chosen family scene additively, finds its FamilyBackdropStage and renders
 * that stage's login camera into a RenderTexture shown by a RawImage behind the login card. Update
 * drives the work each frame while the login root is visible: it starts a load when no stage
 * exists, rebuilds the texture when the screen size changes, and fades the image in once the stage
 * camera has drawn into it. A loading screen request stays open until that first frame, or is
 * cancelled on failure or release. Shared RenderSettings lighting is saved before the stage
 * applies its own and restored by Release, which also unloads the scene when the login is hidden
 * or this component is disabled or destroyed.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SelroFen.UI
{
    /// <summary>
    /// Renders one family scene behind the login card.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LoginFamilyBackdrop : MonoBehaviour
    {
        public GameObject loginRoot;
        public RawImage background;
        public RectTransform loginPanel, logo;
        public string[] familyScenes = System.Array.Empty<string>();
        [Range(512, 3840)] public int maximumWidth = 1920;

        private readonly System.Random _random = new System.Random();
        private AsyncOperation _pending, _unloading;
        private Scene _scene;
        private FamilyBackdropStage _stage;
        private RenderTexture _texture;
        private LoadingScreenController _loadingScreen;
        /// <summary>
        /// Id returned by the loading screen; 0 means no request is open.
        /// </summary>
        private int _loadingRequest;
        private bool _loadingCompleted;
        /// <summary>
        /// _wasVisible holds last frame's visibility so a hidden-to-shown change can be detected;
        /// _failed blocks further load attempts until then.
        /// </summary>
        private bool _hasRendered, _failed, _wasVisible;
        private bool _lightingSaved;
        // The family scene applies its own lighting, so preserve and restore the shared lighting.
        private Light _previousSun;
        private UnityEngine.Rendering.AmbientMode _ambientMode;
        private Color _ambientSky, _ambientEquator, _ambientGround;
        private bool _fog;
        private FogMode _fogMode;
        private Color _fogColor;
        private float _fogStart, _fogEnd, _fogDensity;
        /// <summary>
        /// Static so the last picked family carries over to later instances and PickFamily can
        /// avoid repeating it.
        /// </summary>
        private static int _lastFamily = -1;

        public bool WantsBackground => isActiveAndEnabled && !Application.isBatchMode && loginRoot != null && loginRoot.activeInHierarchy;
        public string CurrentFamily => _stage != null ? _stage.family : string.Empty;

        private void Awake()
        {
            if (Application.isBatchMode)
            {
                enabled = false;
                return;
            }
            // Starts fully transparent and ignores raycasts, so it neither shows an empty texture
            // nor blocks clicks on the login card.
            if (background != null) { background.raycastTarget = false; background.color = new Color(1, 1, 1, 0); }
        }

        private void OnEnable()
        {
            // Scriptable pipelines raise endCameraRendering and the built-in pipeline raises
            // onPostRender, so both are hooked.
            RenderPipelineManager.endCameraRendering += OnCameraRendered;
            Camera.onPostRender += OnBuiltinCameraRendered;
        }
        private void OnCameraRendered(ScriptableRenderContext context, Camera camera) => OnBuiltinCameraRendered(camera);
        private void OnBuiltinCameraRendered(Camera camera)
        {
            // Only a frame the stage camera drew into the current texture counts, so a frame into
            // a replaced texture does not mark it ready.
            if (_stage != null && camera == _stage.loginCamera && _texture != null && camera.targetTexture == _texture)
                _hasRendered = true;
        }

        private void Update()
        {
            bool visible = WantsBackground;
            if (visible && !_wasVisible)
            {
                // Each time the login reappears, a previous failure is cleared so a new load is
                // tried.
                _failed = false;
                ShowLoading();
            }
            _wasVisible = visible;
            if (!visible) { Release(); return; }
            UpdateLayout();
            // A new load waits until any pending load and earlier unload have finished, so two
            // family scenes are not requested together.
            if (_unloading != null && _unloading.isDone) _unloading = null;
            if (_stage == null) { if (!_failed) { ShowLoading(); _loadingScreen?.ReportLoginBackdropProgress(_loadingRequest, _pending != null ? _pending.progress / 0.9f * 0.9f : 0f); } if (_pending == null && _unloading == null && !_failed) BeginLoad(); return; }
            EnsureTexture();
            // The image stays transparent until the first rendered frame, hiding an empty texture.
            if (!_hasRendered) return;
            background.color = Color.white;
            if (!_loadingCompleted)
            {
                _loadingScreen?.NotifyLoginBackdropReady(_loadingRequest);
                _loadingCompleted = true;
            }
        }

        public static int PickFamily(int count, int previous, System.Random random)
        {
            if (count <= 0) return -1;
            if (count == 1) return 0;
            // Example: count 4, previous 2: Next(3) gives 0, 1 or 2, and 2 is shifted to 3, so
            // every family but the previous one is equally likely. An out-of-range previous allows
            // any index.
            if (previous < 0 || previous >= count) return random.Next(count);
            int result = random.Next(count - 1);
            return result < previous ? result : result + 1;
        }

        private void BeginLoad()
        {
            if (background == null || familyScenes == null || familyScenes.Length == 0) { FailLoading(); return; }
            int family = PickFamily(familyScenes.Length, _lastFamily, _random);
            string path = familyScenes[family];
            // CanStreamedLevelBeLoaded is false when the scene is not in the build, and the load
            // then falls back to the flat color.
            if (!Application.CanStreamedLevelBeLoaded(path)) { Debug.LogWarning("Family background missing from build: " + path, this); FailLoading(); return; }
            _lastFamily = family;
            _pending = SceneManager.LoadSceneAsync(path, LoadSceneMode.Additive);
            if (_pending == null) { FailLoading(); return; }
            _pending.completed += _ =>
            {
                Scene loaded = SceneManager.GetSceneByPath(path);
                // this == null is Unity's check for a destroyed component; if the login closed
                // during the load, the scene is deactivated and unloaded instead of shown.
                if (this == null || !WantsBackground)
                {
                    DisableRoots(loaded);
                    AsyncOperation cleanup = loaded.IsValid() && loaded.isLoaded ? SceneManager.UnloadSceneAsync(loaded) : null;
                    if (this != null) { _pending = null; _unloading = cleanup; }
                    return;
                }
                _pending = null;
                _scene = loaded;
                if (!loaded.IsValid() || !loaded.isLoaded) { FailLoading(); return; }
                _stage = loaded.GetRootGameObjects().SelectMany(g => g.GetComponentsInChildren<FamilyBackdropStage>(true)).FirstOrDefault();
                if (_stage == null || _stage.loginCamera == null) { Release(); FailLoading(); return; }
                // Must run before ApplyLighting, otherwise the saved values would already be the
                // family's.
                SaveLighting();
                _stage.ApplyLighting();
                _stage.transform.position += new Vector3(10000f, 10000f, 10000f);
                EnsureTexture();
            };
        }

        private void EnsureTexture()
        {
            int width = Mathf.Clamp(Screen.width, 64, maximumWidth);
            // Keeps the screen aspect at a capped width: a 2560x1440 screen with maximumWidth 1920
            // gives 1920x1080, and both sides stay at least 64.
            int height = Mathf.Max(64, Mathf.RoundToInt(width * (float)Screen.height / Mathf.Max(1, Screen.width)));
            if (_texture != null && _texture.width == width && _texture.height == height) return;
            ShowLoading();
            _loadingScreen?.ReportLoginBackdropProgress(_loadingRequest, 0.95f);
            _hasRendered = false;
            background.color = new Color(1f, 1f, 1f, 0f);
            // The stage is stopped before its old texture is destroyed, then given the new one at
            // the end.
            if (_stage != null) _stage.StopPresentation();
            DestroyTexture();
            _texture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32) { name = "Login family", antiAliasing = 2 };
            _texture.filterMode = FilterMode.Bilinear;
            _texture.Create();
            background.texture = _texture;
            _stage.Present(_texture);
        }

        private void ShowLoading()
        {
            // Reuses an open request that has not completed, so calls every frame do not stack
            // loading screens.
            if (_loadingRequest != 0 && !_loadingCompleted) return;
            _loadingScreen = LoadingScreenController.Instance;
            if (_loadingScreen == null) return;
            _loadingRequest = _loadingScreen.ShowWaitingForLoginBackdrop();
            _loadingCompleted = false;
        }

        private void FinishLoading()
        {
            if (_loadingScreen != null) _loadingScreen.CancelLoginBackdrop(_loadingRequest);
            _loadingRequest = 0;
            _loadingCompleted = false;
        }

        private void FailLoading()
        {
            _failed = true;
            FinishLoading();
            // On failure a flat color replaces the scene image, so the login still has a backdrop.
            if (background != null) { background.texture = null; background.color = new Color(0.65f, 0.82f, 0.93f, 1f); }
        }

        private void UpdateLayout()
        {
            if (loginPanel == null || !(loginRoot.transform is RectTransform rectT)) return;
            float screenWidth = rectT.rect.width, screenHeight = rectT.rect.height;
            // Scale is the smallest of 0.76, 31% of root width over panel width, and 83% of root
            // height over panel height: a 1920x1080 root with an 800x900 panel gives min(0.76,
            // 0.744, 0.996) = 0.744.
            float scale = Mathf.Min(0.76f, screenWidth * 0.31f / Mathf.Max(1f, loginPanel.rect.width), screenHeight * 0.83f / Mathf.Max(1f, loginPanel.rect.height));
            loginPanel.localScale = Vector3.one * scale;
            // The logo shrinks to fit 28% of the root width but never grows above its own size.
            if (logo != null) logo.localScale = Vector3.one * Mathf.Min(1f, screenWidth * 0.28f / Mathf.Max(1f, logo.rect.width));
        }

        private void SaveLighting()
        {
            _previousSun = RenderSettings.sun;
            _ambientMode = RenderSettings.ambientMode;
            _ambientSky = RenderSettings.ambientSkyColor;
            _ambientEquator = RenderSettings.ambientEquatorColor;
            _ambientGround = RenderSettings.ambientGroundColor;
            _fog = RenderSettings.fog;
            _lightingSaved = true;
            _fogMode = RenderSettings.fogMode;
            _fogColor = RenderSettings.fogColor;
            _fogStart = RenderSettings.fogStartDistance;
            _fogEnd = RenderSettings.fogEndDistance;
            _fogDensity = RenderSettings.fogDensity;
        }

        private void Release()
        {
            _hasRendered = false;
            FinishLoading();
            if (_stage != null) _stage.StopPresentation();
            _stage = null;
            if (background != null) { background.texture = null; background.color = new Color(1, 1, 1, 0); }
            DestroyTexture();
            // Lighting is restored only if SaveLighting ran since the last restore, so a release
            // without a loaded stage leaves RenderSettings untouched.
            if (_lightingSaved)
            {
                RenderSettings.sun = _previousSun;
                RenderSettings.ambientMode = _ambientMode;
                RenderSettings.ambientSkyColor = _ambientSky;
                RenderSettings.ambientEquatorColor = _ambientEquator;
                RenderSettings.ambientGroundColor = _ambientGround;
                RenderSettings.fog = _fog;
                _lightingSaved = false;
                RenderSettings.fogMode = _fogMode;
                RenderSettings.fogColor = _fogColor;
                RenderSettings.fogStartDistance = _fogStart;
                RenderSettings.fogEndDistance = _fogEnd;
                RenderSettings.fogDensity = _fogDensity;
            }
            // Roots are deactivated first so the scene's objects stop updating and rendering while
            // the asynchronous unload finishes; _unloading lets Update wait for it.
            if (_scene.IsValid() && _scene.isLoaded) { DisableRoots(_scene); _unloading = SceneManager.UnloadSceneAsync(_scene); }
            _scene = default;
        }

        private static void DisableRoots(Scene scene)
        {
            if (!scene.IsValid() || !scene.isLoaded) return;
            foreach (GameObject root in scene.GetRootGameObjects()) root.SetActive(false);
        }

        private void DestroyTexture()
        {
            if (_texture == null) return;
            // Release frees the GPU memory; Destroy removes the texture object itself.
            _texture.Release();
            Destroy(_texture);
            _texture = null;
        }

        private void OnDisable()
        {
            RenderPipelineManager.endCameraRendering -= OnCameraRendered;
            Camera.onPostRender -= OnBuiltinCameraRendered;
            // Resetting visibility makes the next enable count as a fresh show.
            _wasVisible = false;
            Release();
        }
        private void OnDestroy() => Release();
    }
}
