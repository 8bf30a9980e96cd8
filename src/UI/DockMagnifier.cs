/*
 * Every LateUpdate, maps the mouse into the dock's local space and works out an influence for each
 * item from its horizontal distance to the pointer, then hands it to DockHoverItem.Animate. The
 * pointer counts as inside only within the dock's rectangle, extended upward by topReach. When the
 * pointer is outside or the app is unfocused, every item receives 0 and shrinks back smoothly.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace SelroFen.UI
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public sealed class DockMagnifier : MonoBehaviour
    {
        [Min(1f)]
        public float influenceRadius = 115f;
        [Min(0f)]
        public float topReach = 32f;
        public DockHoverItem[] items = System.Array.Empty<DockHoverItem>();

        RectTransform _rect;
        Canvas _canvas;

        void Awake()
        {
            _rect = (RectTransform)transform;
            _canvas = GetComponentInParent<Canvas>();
            if (Application.isBatchMode) enabled = false;
        }

        void LateUpdate()
        {
            if (_rect == null || _canvas == null) return;
            var mouse = Mouse.current;
            // Screen Space Overlay canvases convert screen points without a camera, so null is
            // passed for them.
            var camera = _canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : _canvas.worldCamera;
            bool inside = false;
            Vector2 pointer = default;
            if (mouse != null &&
                Application.isFocused &&
                RectTransformUtility.ScreenPointToLocalPointInRectangle(_rect, mouse.position.ReadValue(), camera, out pointer))
            {
                var rect = _rect.rect;
                inside = pointer.x >= rect.xMin && pointer.x <= rect.xMax &&
                         pointer.y >= rect.yMin && pointer.y <= rect.yMax + topReach;
            }
            AnimateAt(pointer, inside, Time.unscaledDeltaTime);
        }

        public void AnimateAt(Vector2 localPointer, bool inside, float deltaTime)
        {
            foreach (var item in items)
            {
                if (item == null) continue;
                var itemRect = (RectTransform)item.transform;
                // Each item's centre is converted to the dock's local x, so the distance can be
                // compared directly with the local pointer.
                float center = transform.InverseTransformPoint(itemRect.TransformPoint(itemRect.rect.center)).x;
                float normalized = Mathf.Abs(localPointer.x - center) / Mathf.Max(1f, influenceRadius);
                // Raised-cosine falloff: an item directly under the pointer gets 1, one half a
                // radius away (57.5 with the default 115) gets 0.5, and anything a full radius or
                // more away gets 0.
                float influence = inside && normalized < 1f ? 0.5f + 0.5f * Mathf.Cos(normalized * Mathf.PI) : 0f;
                item.Animate(influence, deltaTime);
            }
        }

        void OnDisable()
        {
            // Items return to their cached transforms immediately instead of easing back, since no
            // further frames will drive them.
            foreach (var item in items) if (item != null) item.ResetVisual();
        }
    }
}
