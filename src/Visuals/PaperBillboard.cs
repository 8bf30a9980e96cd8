/*
 * Turns an object toward the camera each LateUpdate, either matching the full camera rotation or
 * yawing only around world up. It registers with ClientVisualUpdateRegistry while enabled.
 * SetVisualUpdatesSuspended stops the turning, and TryGetVisualBounds reports the renderer bounds.
 */
using SelroFen.Optimization;
using UnityEngine;
namespace SelroFen.Visuals {
    [DisallowMultipleComponent]
    public sealed class PaperBillboard : MonoBehaviour, IClientVisualUpdateTarget {
        [SerializeField] Camera targetCamera;
        [SerializeField] BillboardFacingMode facingMode = BillboardFacingMode.YAxisOnly;
        Renderer _visibilityRenderer;
        bool _visualUpdatesSuspended;
        void OnEnable() => ClientVisualUpdateRegistry.Register(this);
        void OnDisable() => ClientVisualUpdateRegistry.Unregister(this);
        void LateUpdate() {
            if (_visualUpdatesSuspended) return;
            // Uses the assigned camera if set, otherwise Camera.main, and does nothing when
            // neither exists.
            var camera = targetCamera != null ? targetCamera : Camera.main; if (camera == null) return;
            if (facingMode == BillboardFacingMode.FullCamera) { transform.rotation = camera.transform.rotation; return; }
            // Looking straight down flattens forward to nearly zero, so the previous rotation is
            // kept.
            var forward = camera.transform.forward; forward.y = 0f; if (forward.sqrMagnitude < .0001f) return;
            transform.rotation = Quaternion.LookRotation(forward.normalized, Vector3.up);
        }
        public bool TryGetVisualBounds(out Bounds bounds) {
            // The `is null` test checks the plain reference, so the lookup runs once. If that
            // renderer is later destroyed, Unity's == null on the next line reports it missing
            // without searching again.
            if (_visibilityRenderer is null) _visibilityRenderer = TryGetComponent(out Renderer own) ? own : GetComponentInChildren<Renderer>(true);
            if (_visibilityRenderer == null) { bounds = default; return false; }
            bounds = _visibilityRenderer.bounds;
            return true;
        }
        public void SetVisualUpdatesSuspended(bool suspended) => _visualUpdatesSuspended = suspended;
    }
}
