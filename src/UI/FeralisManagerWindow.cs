/*
 * Builds a local 3D preview of a Feralis for a RawImage: a stage holding the model, an
 * orthographic camera and a point light, all on layer 2, renders into a 512×384 render texture.
 * Show reuses the stage when the same definition and appearance are requested, and otherwise tears
 * it down with Release and rebuilds it. Dragging on the image turns the model, and disabling the
 * component releases the stage and texture. FeralisManagerRow only holds references to one row's
 * widgets.
 */
using SelroFen.Feralis;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SelroFen.UI
{
    /// <summary>
    /// Reusable local Feralis preview. Renders the Feralis model into the
    /// assigned RawImage and lets the player rotate it by dragging.
    /// </summary>
    public sealed class FeralisManagerPreview : MonoBehaviour, IDragHandler
    {
        public RawImage image;
        private GameObject _stage, _model;
        private Camera _camera;
        private RenderTexture _texture;
        int _definitionId;
        FeralisAppearanceData _appearance;

        /// <summary>
        /// Returns false without building anything when the component is inactive, not playing, in
        /// batch mode, or the definition or its world model is missing.
        /// </summary>
        public bool Show(FeralisDefinition definition, FeralisAppearanceData appearance)
        {
            if (!isActiveAndEnabled || !Application.isPlaying || Application.isBatchMode || !definition || !definition.worldModelPrefab) return false;
            // Reuses the existing stage only while it is still alive and both the id and
            // appearance match.
            if (_stage && _definitionId == definition.id && _appearance.Equals(appearance)) return true;
            Release();
            _definitionId = definition.id; _appearance = appearance;
            _stage = new GameObject("Feralis Manager Preview (Local)");
            // Placed far from the origin so the preview camera, which culls to layer 2 only, does
            // not pick up scene objects near the origin.
            _stage.transform.position = new Vector3(20000f, 20000f, 20000f);
            _model = new GameObject("Model");
            _model.transform.SetParent(_stage.transform, false);
            var animator = _model.AddComponent<SelroFen.Visuals.FeralisModel3DAnimator>();
            animator.Configure(definition);
            _model.transform.localRotation = Quaternion.Euler(0f, 155f, 0f);
            // UI preview is purely visual: no physics/contact inside the roster window.
            foreach (var c in _model.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            foreach (var body in _model.GetComponentsInChildren<Rigidbody>(true)) { body.isKinematic = true; body.detectCollisions = false; }
            foreach (var t in _stage.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 2; // Ignore Raycast
            // Only renderers active in the hierarchy count; if none remain, the stage is torn down
            // and the preview fails.
            var renderers = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(animator.Renderers, r => r && r.gameObject.activeInHierarchy));
            if (renderers.Length == 0) { Release(); return false; }
            if (appearance.isShiny)
            {
                var shiny = _model.AddComponent<SelroFen.Visuals.FeralisShinyPreview>();
                shiny.targets = renderers; shiny.hueShift = appearance.hueShift; shiny.saturation = appearance.saturation;
                shiny.brightness = appearance.brightness; shiny.minimumSaturation = .4f; shiny.shadowLift = .08f;
                shiny.showSparkles = false; shiny.ApplyPreview();
            }
            // The union of all renderer bounds frames the whole model for the camera and light
            // below.
            var bounds = renderers[0].bounds; foreach (var r in renderers) bounds.Encapsulate(r.bounds);
            var cameraObject = new GameObject("Preview Camera", typeof(Camera));
            cameraObject.transform.SetParent(_stage.transform, false);
            _camera = cameraObject.GetComponent<Camera>();
            _camera.orthographic = true;
            // 512/384 is the texture aspect; the size fits the taller of half-height and
            // half-width over aspect, with a 1.4 margin, e.g. extents (2, 1, 1.5) give max(1, 1.5)
            // × 1.4 = 2.1.
            _camera.orthographicSize = Mathf.Max(bounds.extents.y, Mathf.Max(bounds.extents.x, bounds.extents.z) / (512f / 384f)) * 1.4f;
            // Raised by 15% of the height and pulled back at least 5 units or twice the diagonal;
            // the far plane below is at least 20 units or five diagonals, so the model stays
            // inside the clip range.
            _camera.transform.position = bounds.center + new Vector3(0f, bounds.size.y * .15f, -Mathf.Max(5f, bounds.size.magnitude * 2f));
            _camera.transform.LookAt(bounds.center); _camera.nearClipPlane = .05f;
            _camera.farClipPlane = Mathf.Max(20f, bounds.size.magnitude * 5f);
            _camera.cullingMask = 1 << 2; _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = new Color(.012f, .045f, .090f, 1f);
            _camera.useOcclusionCulling = false;
            var lightObject = new GameObject("Preview Light", typeof(Light));
            lightObject.transform.SetParent(_stage.transform, false);
            lightObject.transform.position = bounds.center + new Vector3(-3f, 4f, -4f);
            var sun = lightObject.GetComponent<Light>();
            sun.type = LightType.Point; sun.range = 25f; sun.intensity = 4f;
            sun.cullingMask = 1 << 2; sun.shadows = LightShadows.None;
            // 24-bit depth buffer; the size matches the aspect used for the orthographic size
            // above.
            _texture = new RenderTexture(512, 384, 24) { name = "Feralis manager preview" };
            _texture.Create();
            _camera.targetTexture = _texture; image.texture = _texture; image.enabled = true;
            return true;
        }
        /// <summary>
        /// Horizontal drag turns the model about world up by half a degree per pixel, opposite to
        /// the drag, e.g. 40 pixels right gives −20°.
        /// </summary>
        public void OnDrag(PointerEventData e) { if (_model) _model.transform.Rotate(Vector3.up, -e.delta.x * .5f, Space.World); }
        private void OnDisable() => Release();
        /// <summary>
        /// The camera is detached from the texture before both are destroyed, and all fields are
        /// nulled so the next Show rebuilds instead of reusing.
        /// </summary>
        void Release()
        {
            if (_camera) { _camera.enabled = false; _camera.targetTexture = null; }
            if (image) { image.texture = null; image.enabled = false; }
            if (_stage) { _stage.SetActive(false); Object.Destroy(_stage); }
            if (_texture) { _texture.Release(); Object.Destroy(_texture); }
            _stage = null; _model = null; _camera = null; _texture = null;
        }
    }

    /// <summary>
    /// Plain reference holder for one row's widgets, with no behaviour of its own.
    /// </summary>
    public sealed class FeralisManagerRow : MonoBehaviour
    {
        public Button button; public Image portrait; public TMPro.TMP_Text title, subtitle, favorite;
        public Image favoriteIcon;
        public Button favoriteButton; public GameObject selected;
    }
}
