/*
 * Slides a RectTransform panel between its authored position and a point offset along one axis,
 * turns an optional arrow to match, and times the motion in unscaled time. Awake stores the
 * visible position and applies the start state. The button listener is added on enable and removed
 * on disable. Toggle, Show and Hide start the Animate coroutine only when no animation is running,
 * and the button cannot be clicked while one runs. SetHiddenImmediate snaps to a state without
 * animating.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace SelroFen.UI
{
    // Smoothly docks a side HUD panel while leaving the owning button in place.
    // Distance and arrow angle are Inspector-editable.
    [DisallowMultipleComponent]
    public sealed class HudPanelSlideToggle : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private RectTransform panel;
        [SerializeField] private Button toggleButton;
        [SerializeField] private RectTransform arrowIcon;

        [Header("Movement")]
        [SerializeField, Min(0f), InspectorName("Distancia A Mover")] float moveDistance = 430f;
        [SerializeField, Min(0.01f)] float animationDuration = 0.24f;
        [SerializeField] HudPanelHideDirection hideDirection = HudPanelHideDirection.Right;
        [SerializeField] bool startHidden;

        [Header("Arrow")]
        [SerializeField] float visibleArrowAngle = 180f;
        [SerializeField] float hiddenArrowAngle = 0f;

        Vector2 _visiblePosition;
        Coroutine _animation;
        bool _isHidden;
        bool _initialized;

        public bool IsHidden => _isHidden;
        public bool IsAnimating => _animation != null;
        /// <summary>
        /// Unity calls Reset when the component is added or reset in the Editor. It defaults the
        /// panel to this object's own RectTransform.
        /// </summary>
        void Reset()
        {
            panel = transform as RectTransform;
        }

        void Awake()
        {
            if (panel == null) panel = transform as RectTransform;
            if (toggleButton == null || panel == null)
            {
                Debug.LogWarning($"{nameof(HudPanelSlideToggle)} on '{name}' needs Panel and Toggle Button references.", this);
                // _initialized stays false on this path, so Toggle, Show, Hide and
                // SetHiddenImmediate all return at once.
                enabled = false;
                return;
            }
            // The authored anchored position of the panel is the visible reference.
            // It is read only once so collapsing cannot move the reference.
            _visiblePosition = panel.anchoredPosition;
            _initialized = true;
            SetHiddenImmediate(startHidden);
        }

        void OnEnable()
        {
            if (toggleButton != null)
                toggleButton.onClick.AddListener(Toggle);
        }

        void OnDisable()
        {
            if (toggleButton != null)
                toggleButton.onClick.RemoveListener(Toggle);
            // A stopped animation never reaches its last step, so the panel stays mid-slide,
            // _isHidden keeps its old value, and the button has to be re-enabled here.
            if (_animation != null) StopCoroutine(_animation);
            _animation = null;
            if (toggleButton != null) toggleButton.interactable = true;
        }

        public void Toggle()
        {
            // Ignore repeated input during an active animation so the panel
            // cannot be asked to both collapse and expand at the same time.
            if (!_initialized || _animation != null) return;
            _animation = StartCoroutine(Animate(!_isHidden));
        }

        public void Show() => SetTarget(false);
        public void Hide() => SetTarget(true);

        /// <summary>
        /// Immediately moves the panel and arrow to the given state without animating.
        /// </summary>
        public void SetHiddenImmediate(bool hidden)
        {
            if (!_initialized || panel == null) return;
            _isHidden = hidden;
            panel.anchoredPosition = hidden ? GetHiddenPosition() : _visiblePosition;
            SetArrowAngle(hidden ? hiddenArrowAngle : visibleArrowAngle);
        }

        void SetTarget(bool hidden)
        {
            // Show on a visible panel and Hide on a hidden one are ignored. So is any call made
            // during an animation, even one heading the other way.
            if (!_initialized || _animation != null || hidden == _isHidden) return;
            _animation = StartCoroutine(Animate(hidden));
        }

        IEnumerator Animate(bool hide)
        {
            if (panel == null || toggleButton == null)
            {
                _animation = null;
                yield break;
            }

            toggleButton.interactable = false;
            Vector2 from = panel.anchoredPosition;
            Vector2 to = hide ? GetHiddenPosition() : _visiblePosition;
            float fromAngle = CurrentArrowAngle();
            float toAngle = hide ? hiddenArrowAngle : visibleArrowAngle;
            float elapsed = 0f;

            while (elapsed < animationDuration)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / animationDuration);
                // Smoothstep easing: t = 0.25 gives 0.0625·2.5 ≈ 0.156, and t = 0.5 gives 0.5, so
                // the motion starts and ends slowly.
                float smoothed = t * t * (3f - 2f * t);
                panel.anchoredPosition = Vector2.LerpUnclamped(from, to, smoothed);
                // LerpAngle takes the shorter arc, so an angle read back as 350° that eases toward
                // 0° turns 10°, not 350°.
                SetArrowAngle(Mathf.LerpAngle(fromAngle, toAngle, smoothed));
                yield return null;
            }

            panel.anchoredPosition = to;
            SetArrowAngle(toAngle);
            // _isHidden changes only on completion, so IsHidden still reports the old state while
            // IsAnimating is true.
            _isHidden = hide;
            toggleButton.interactable = true;
            _animation = null;
        }

        // Movement is relative to the side chosen in the Inspector.
        Vector2 GetHiddenPosition()
        {
            if (panel == null) return _visiblePosition;
            Vector2 direction = hideDirection switch
            {
                HudPanelHideDirection.Left => Vector2.left,
                HudPanelHideDirection.Right => Vector2.right,
                HudPanelHideDirection.Up => Vector2.up,
                HudPanelHideDirection.Down => Vector2.down,
                _ => Vector2.zero
            };
            // With the defaults (430, Right), a visible anchored position of (0, 0) hides at (430,
            // 0). An enum value outside the four cases gives a zero offset, so the hidden position
            // equals the visible one.
            return _visiblePosition + direction * moveDistance;
        }

        float CurrentArrowAngle()
        {
            // localEulerAngles.z is read back in the 0–360 range, so an angle set as -90 reads as
            // 270.
            return arrowIcon != null ? arrowIcon.localEulerAngles.z : 0f;
        }

        void SetArrowAngle(float angle)
        {
            if (arrowIcon != null)
                arrowIcon.localRotation = Quaternion.Euler(0f, 0f, angle);
        }
    }
}
