/*
 * Turns a hint object on and eases an icon's scale while the control it sits on is hovered or
 * selected, and hides both whenever gameplay input is blocked. The pointer and selection callbacks
 * only set flags, and LateUpdate reads those flags each frame. Enable, disable and click all clear
 * the flags and snap the visuals back.
 */
using SelroFen.Inputs;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SelroFen.UI
{
    // Shows an attached action prompt while its control is hovered or selected.
    public sealed class HudActionHint : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
        ISelectHandler, IDeselectHandler, IPointerClickHandler
    {
        public GameObject hint;
        public RectTransform icon;
        bool _hover, _selected;
        void OnEnable() { ResetVisual(); }
        void OnDisable() { ResetVisual(); }
        void ResetVisual()
        {
            _hover = _selected = false;
            if (hint != null) hint.SetActive(false);
            if (icon != null) icon.localScale = Vector3.one;
        }
        void LateUpdate()
        {
            // Native navigation may select the button before or without Unity's pointer-hover event.
            bool visible = (_hover || _selected) && !GameInputContext.BlocksGameplay;
            if (hint != null && hint.activeSelf != visible) hint.SetActive(visible);
            if (icon != null)
            {
                var target = Vector3.one * (visible ? 1.12f : 1f);
                // This easing does not depend on frame rate: 1 - e^(-18·dt) is about 0.26 at 60
                // fps, so the icon closes roughly a quarter of the gap to 1.12 or 1 each frame.
                icon.localScale = Vector3.Lerp(icon.localScale, target, 1f - Mathf.Exp(-18f * Time.unscaledDeltaTime));
            }
        }
        public void OnPointerEnter(PointerEventData e) { _hover = true; }
        public void OnPointerExit(PointerEventData e) { _hover = false; }
        public void OnSelect(BaseEventData e) { _selected = true; }
        public void OnDeselect(BaseEventData e) { _selected = false; }
        // Any activation closes the hint immediately.
        public void OnPointerClick(PointerEventData e) { ResetVisual(); }
    }
}
