/*
 * Grows a dock entry's visual up to maximumScale and lifts it, with the amount set by an influence
 * value from DockMagnifier and smoothed over time. The starting scale and position are cached the
 * first time and restored when the component is disabled or destroyed.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SelroFen.UI
{
    [DisallowMultipleComponent]
    public sealed class DockHoverItem : MonoBehaviour
    {
        [Range(1f, 1.8f)]
        public float maximumScale = 1.40f;
        [Min(0f)]
        public float lift = 4f;
        [Min(0.01f)]
        public float responseSeconds = 0.09f;
        public RectTransform visual;
        public Selectable selectable;

        Vector3 _baseScale;
        Vector2 _basePosition;
        RectTransform _cachedVisual;
        float _amount;

        public bool CanAnimate =>
            isActiveAndEnabled &&
            visual != null &&
            (selectable == null || (selectable.IsActive() && selectable.IsInteractable()));

        void Cache()
        {
            // The cache is refreshed whenever a different visual is assigned, so each visual's own
            // starting transform is remembered.
            if (visual == null || _cachedVisual == visual) return;
            _cachedVisual = visual;
            _baseScale = visual.localScale;
            _basePosition = visual.anchoredPosition;
        }

        public void Animate(float influence, float deltaTime)
        {
            Cache();
            if (visual == null) return;
            float target = CanAnimate ? Mathf.Clamp01(influence) : 0f;
            // Frame-rate-independent smoothing: with a 16 ms frame and 0.09 s response, each step
            // covers 1 − e^(−0.178) ≈ 16 % of the remaining distance.
            _amount = Mathf.Lerp(
                _amount,
                target,
                1f - Mathf.Exp(-Mathf.Max(0f, deltaTime) / Mathf.Max(0.01f, responseSeconds)));
            // Snapping to the target stops endless tiny changes once the value is close enough.
            if (Mathf.Abs(_amount - target) < 0.001f) _amount = target;
            float scale = (maximumScale - 1f) * _amount;
            visual.localScale = _baseScale * (1f + scale);
            visual.anchoredPosition =
                _basePosition +
                Vector2.up * (visual.rect.height * visual.pivot.y * _baseScale.y * scale + lift * _amount);
        }

        public void ResetVisual()
        {
            _amount = 0f;
            if (_cachedVisual == null) return;
            _cachedVisual.localScale = _baseScale;
            _cachedVisual.anchoredPosition = _basePosition;
        }

        void OnDisable() => ResetVisual();
        void OnDestroy() => ResetVisual();
    }
}
