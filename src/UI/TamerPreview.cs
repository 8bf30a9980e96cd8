/*
 * Renders a trainer outfit into a UI RawImage through a private studio built far from the origin.
 * EnsureStage lazily builds the stage, a camera that draws only one layer, a platform with a ring,
 * and a RenderTexture bound to the image. Show swaps in a new model instance on that layer and
 * starts its looping motion. Play and Update keep one looping motion remembered while short
 * gestures play and revert, and dragging on the image spins the model. Release runs on disable and
 * destroy; it tears the studio down and clears every reference, so the next Show builds it again.
 */
using SelroFen.Visuals;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SelroFen.UI
{
    public sealed class TamerPreview : MonoBehaviour, IDragHandler
    {
        /// <summary>
        /// Must be assigned before the first Show, because EnsureStage writes the render texture
        /// into it.
        /// </summary>
        public RawImage image;
        private GameObject _stage;
        private GameObject _model;
        private Animator _animator;
        private Camera _camera;
        private RenderTexture _texture;
        private Mesh _ringMesh;
        private Material _platformMaterial;
        private Material _ringMaterial;
        /// <summary>
        /// Unscaled time at which a running gesture ends and the remembered loop resumes; zero
        /// means no gesture is pending.
        /// </summary>
        private float _gestureUntil;
        /// <summary>
        /// The last looping motion requested; gestures return to it and each new model starts in
        /// it.
        /// </summary>
        private string _motion = "Idle";
        /// <summary>
        /// Every studio object goes on this layer, and the camera's culling mask is 1 &lt;&lt; 2 =
        /// 4, so the studio camera draws only them.
        /// </summary>
        private const int PreviewLayer = 2;

        public void Show(TamerOutfit outfit, TamerAppearance appearance)
        {
            // Nothing is built outside play mode, in batch mode, or without an outfit prefab; any
            // previous model then stays as it is.
            if (Application.isBatchMode || !Application.isPlaying || outfit == null ||
                outfit.prefab == null)
                return;
            EnsureStage();
            if (_model != null)
            {
                // Destroy is deferred to the end of the frame, so the old model is deactivated
                // first to keep it from rendering alongside the new one.
                _model.SetActive(false);
                Destroy(_model);
            }
            _model = Instantiate(outfit.prefab, _stage.transform);
            _model.name = "Selected Tamer";
            _model.transform.localPosition = Vector3.zero;
            _model.transform.localRotation = Quaternion.Euler(0f, 160f, 0f);
            // Layers aren't inherited, so every descendant, inactive ones included, is moved; any
            // part left on another layer would be culled by the studio camera.
            foreach (var item in
                _model.GetComponentsInChildren<Transform>(true))
                item.gameObject.layer = PreviewLayer;
            _model.GetComponent<TamerModelOptions>()?.Apply(appearance);
            // Each new instance gets its own TamerStudioMaterials, given the catalog's studio
            // material, which is null when the catalog can't be loaded.
            _model.AddComponent<TamerStudioMaterials>().Apply(
                Resources.Load<TamerCatalog>("Tamers/TamerCatalog")?.studioMaterial);
            _animator = _model.GetComponentInChildren<Animator>();
            if (_animator != null)
            {
                // AlwaysAnimate keeps the animator updating regardless of visibility. UnscaledTime
                // keeps it moving while Time.timeScale is zero.
                _animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                _animator.updateMode = AnimatorUpdateMode.UnscaledTime;
                // Restores the remembered motion, so swapping outfits keeps the current Idle, Walk
                // or Jog.
                Play(_motion);
            }
        }

        public void Apply(TamerAppearance appearance)
        {
            _model?.GetComponent<TamerModelOptions>()?.Apply(appearance);
        }

        public void Play(string state)
        {
            if (_animator == null)
                return;
            // Only these three states are remembered as loops; any other state plays but leaves
            // _motion unchanged.
            if (state == "Idle" || state == "Walk" || state == "Jog")
                _motion = state;
            // Command and Victory schedule a return after 1.5 unscaled seconds: played at t=10,
            // they revert at t=11.5. Any other call cancels a pending return.
            _gestureUntil = state == "Command" || state == "Victory" ? Time.unscaledTime + 1.5f : 0f;
            // A 0.18-second cross-fade measured in seconds rather than as a fraction of the
            // state's length.
            _animator.CrossFadeInFixedTime(state, 0.18f);
        }

        private void Update()
        {
            // Once a gesture's deadline passes, the deadline is cleared and the remembered loop
            // plays again.
            if (_gestureUntil > 0f && Time.unscaledTime >= _gestureUntil)
            {
                _gestureUntil = 0f;
                Play(_motion);
            }
        }

        public void OnDrag(UnityEngine.EventSystems.PointerEventData data)
        {
            // A horizontal drag spins the model about world up at 0.45 degrees per pixel: 100
            // pixels to the right turns it -45 degrees.
            if (_model != null)
                _model.transform.Rotate(
                    Vector3.up,
                    -data.delta.x * .45f,
                    Space.World);
        }

        private void EnsureStage()
        {
            // Built once and reused by later Show calls until Release sets _stage back to null.
            if (_stage != null)
                return;
            _stage = new GameObject("Tamer Dressing Studio (Local)");
            _stage.transform.position = new Vector3(12000f, 12000f, 12000f);
            _stage.layer = PreviewLayer;
            var cameraObject = new GameObject(
                "Studio Camera",
                typeof(Camera));
            cameraObject.transform.SetParent(
                _stage.transform,
                false);
            _camera = cameraObject.GetComponent<Camera>();
            _camera.orthographic = true;
            // A half-height of 1.2 gives a view 2.4 units tall; at the 640×768 texture aspect it
            // is 2.0 units wide.
            _camera.orthographicSize = 1.2f;
            // The camera sits 1.08 up and 4 back and aims at a point 0.9 above the stage origin,
            // so it looks slightly down. The 0.1–10 clip range contains that 4-unit distance.
            _camera.transform.localPosition =
                new Vector3(0f, 1.08f, -4f);
            _camera.transform.LookAt(
                _stage.transform.position +
                new Vector3(0f, .9f, 0f));
            _camera.nearClipPlane = .1f;
            _camera.farClipPlane = 10f;
            _camera.cullingMask = 1 << PreviewLayer;
            _camera.clearFlags =
                CameraClearFlags.SolidColor;
            _camera.backgroundColor =
                new Color(
                    .012f,
                    .038f,
                    .075f,
                    1f);
            _camera.useOcclusionCulling = false;
            _camera.allowHDR = false;
            _camera.allowMSAA = true;
            // Built before the texture. If the catalog or its studio material is missing,
            // BuildPlatform returns early and the studio renders with no platform or ring.
            BuildPlatform();
            // A 640×768 colour target with a 24-bit depth buffer and 2× MSAA; Create allocates it
            // right away rather than on first use.
            _texture = new RenderTexture(640, 768, 24)
            {
                name = "Tamer preview",
                antiAliasing = 2
            };
            _texture.Create();
            _camera.targetTexture = _texture;
            image.texture = _texture;
            image.enabled = true;
        }

        private void BuildPlatform()
        {
            var reference =
                Resources.Load<TamerCatalog>(
                    "Tamers/TamerCatalog")?.studioMaterial;
            if (reference == null)
                return;
            // Both materials are copies of the reference, so setting _BaseColor tints only the
            // studio and leaves the shared asset untouched. Release destroys these copies.
            _platformMaterial =
                new Material(reference);
            _platformMaterial.SetColor(
                "_BaseColor",
                new Color(
                    .015f,
                    .065f,
                    .12f));
            _ringMaterial =
                new Material(reference);
            _ringMaterial.SetColor(
                "_BaseColor",
                new Color(
                    .06f,
                    .78f,
                    1f));
            var pedestal =
                GameObject.CreatePrimitive(
                    PrimitiveType.Cylinder);
            pedestal.name =
                "Studio Platform";
            pedestal.transform.SetParent(
                _stage.transform,
                false);
            // Unity's cylinder primitive is 2 units tall with radius 0.5. This scale makes a disk
            // 0.05 thick with radius 0.34, whose top face sits at -0.02.
            pedestal.transform.localPosition =
                new Vector3(
                    0f,
                    -.045f,
                    0f);
            pedestal.transform.localScale =
                new Vector3(
                    .68f,
                    .025f,
                    .68f);
            pedestal.layer = PreviewLayer;
            var pedestalCollider =
                pedestal.GetComponent<Collider>();
            // Disabled at once because Destroy only takes effect at the end of the frame; the
            // pedestal needs no physics.
            pedestalCollider.enabled = false;
            Destroy(
                pedestalCollider);
            pedestal.GetComponent<Renderer>().sharedMaterial =
                _platformMaterial;
            // A ring of 64 segments. Each segment has an inner vertex at radius 0.63 and an outer
            // one at 0.67, giving 128 vertices. Each also has two triangles of three indices,
            // giving 384 indices.
            var vertices =
                new Vector3[128];
            var triangles =
                new int[384];
            var normals =
                new Vector3[vertices.Length];
            for (int index = 0; index < 64; index++)
            {
                var angle =
                    index * 2f *
                    Mathf.PI / 64f;
                var direction =
                    new Vector3(
                        Mathf.Cos(angle),
                        0f,
                        Mathf.Sin(angle));
                vertices[index * 2] =
                    direction * .63f;
                vertices[index * 2 + 1] =
                    direction * .67f;
                normals[index * 2] =
                normals[index * 2 + 1] =
                    Vector3.up;
                // Wraps 63 back to 0 so the last segment closes the loop.
                var next =
                    (index + 1) % 64;
                var offset =
                    index * 6;
                // Both triangles are wound clockwise as seen from above, which Unity treats as
                // front-facing, so the camera above the ring sees them.
                triangles[offset] =
                    index * 2;
                triangles[offset + 1] =
                    next * 2;
                triangles[offset + 2] =
                    index * 2 + 1;
                triangles[offset + 3] =
                    index * 2 + 1;
                triangles[offset + 4] =
                    next * 2;
                triangles[offset + 5] =
                    next * 2 + 1;
            }
            _ringMesh =
                new Mesh
                {
                    name =
                        "Tamer studio ring",
                    vertices =
                        vertices,
                    normals =
                        normals,
                    triangles =
                        triangles
                };
            _ringMesh.RecalculateBounds();
            var ring =
                new GameObject(
                    "Studio Ring",
                    typeof(MeshFilter),
                    typeof(MeshRenderer));
            ring.transform.SetParent(
                _stage.transform,
                false);
            // At -0.018 the ring sits 0.002 above the pedestal's top face at -0.02. Its 0.63–0.67
            // band lies outside the pedestal's 0.34 edge.
            ring.transform.localPosition =
                new Vector3(
                    0f,
                    -.018f,
                    0f);
            ring.layer = PreviewLayer;
            ring.GetComponent<MeshFilter>().sharedMesh =
                _ringMesh;
            ring.GetComponent<MeshRenderer>().sharedMaterial =
                _ringMaterial;
        }

        /// <summary>
        /// Because disabling releases everything, a re-enabled preview shows nothing until Show is
        /// called again; only Show calls EnsureStage.
        /// </summary>
        private void OnDisable()
        {
            Release();
        }

        private void OnDestroy()
        {
            Release();
        }

        private void Release()
        {
            // The camera is detached from the texture before the texture is released below.
            if (_camera != null)
            {
                _camera.enabled = false;
                _camera.targetTexture = null;
            }
            if (image != null)
            {
                image.texture = null;
                image.enabled = false;
            }
            if (_stage != null)
            {
                // The stage is deactivated first because Destroy is deferred. Destroying it also
                // removes the model, camera, pedestal and ring parented under it.
                _stage.SetActive(false);
                Destroy(_stage);
            }
            if (_texture != null)
            {
                _texture.Release();
                Destroy(_texture);
            }
            if (_ringMesh != null)
                Destroy(_ringMesh);
            if (_platformMaterial != null)
                Destroy(_platformMaterial);
            if (_ringMaterial != null)
                Destroy(_ringMaterial);
            // The fields are nulled so the next Show rebuilds through EnsureStage, and a second
            // Release, such as OnDestroy after OnDisable, has nothing left to free.
            _ringMesh = null;
            _platformMaterial = null;
            _ringMaterial = null;
            _stage = null;
            _model = null;
            _camera = null;
            _texture = null;
            _animator = null;
        }
    }
}
