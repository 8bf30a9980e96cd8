/*
 * Makes one map marker react to the pointer for its MinimapIcon. Configure stores the icon and
 * tooltip view and rebuilds the EventTrigger entries: hover goes to the tooltip, clicks go to
 * Select, presses and drag starts set a drag flag, and scroll goes to the enclosing MapScrollZoom.
 * Select passes a click to an assigned handler, or else opens the atlas at the icon's travel
 * point.
 */
using SelroFen.Gameplay;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SelroFen.UI
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(EventTrigger))]
    public sealed class MapIconEventTarget : MonoBehaviour
    {
        private MinimapIcon _source;
        private MapIconTooltipView _tooltip;
        private RectTransform _rectTransform;
        private EventTrigger _eventTrigger;
        private System.Action<MinimapIcon> _clickHandler;
        private Image _badgeImage;

        public void RefreshBadge(float portraitPixels)
        {
            // MissionAttentionPulse receives the portrait and whether the icon is a mission. The
            // flag is false when there is no icon.
            Image portrait=GetComponent<Image>(); if(portrait!=null)MissionAttentionPulse.SetUI(portrait,_source!=null&&_source.Kind==MinimapIconKind.Mission);
            Sprite sprite = _source != null ? _source.BadgeSprite : null;
            if (sprite == null)
            {
                if (_badgeImage != null) _badgeImage.gameObject.SetActive(false);
                return;
            }
            // Created on first need as a child anchored to the marker's top-right corner. The 0.75
            // pivot lets it overhang that corner by a quarter of its size. It ignores raycasts so
            // clicks still reach the marker.
            if (_badgeImage == null)
            {
                GameObject badge = new GameObject("MissionBadge", typeof(RectTransform), typeof(Image));
                badge.transform.SetParent(transform, false);
                _badgeImage = badge.GetComponent<Image>();
                _badgeImage.preserveAspect = true;
                _badgeImage.raycastTarget = false;
                _badgeImage.maskable = true;
                RectTransform rect = _badgeImage.rectTransform;
                rect.anchorMin = rect.anchorMax = Vector2.one;
                rect.pivot = new Vector2(.75f, .75f);
                rect.anchoredPosition = Vector2.zero;
            }
            _badgeImage.gameObject.SetActive(true);
            _badgeImage.sprite = sprite;
            _badgeImage.color = _source.BadgeColor;
            // A fraction of the portrait size: a 28-pixel portrait with relative size 0.5 gives a
            // 14-pixel badge.
            _badgeImage.rectTransform.sizeDelta = Vector2.one * (portraitPixels * _source.BadgeRelativeSize);
            MissionAttentionPulse.SetUI(_badgeImage,_source.MissionAttention);
        }

        public void Configure(MinimapIcon source, MapIconTooltipView tooltip)
        {
            _source = source;
            _tooltip = tooltip;
            _rectTransform = transform as RectTransform;
            ConfigureEventSystemTriggers();
        }

        public void SetClickHandler(System.Action<MinimapIcon> clickHandler)
        {
            _clickHandler = clickHandler;
        }

        public void ShowTooltip(BaseEventData eventData)
        {
            if (_source != null && _tooltip != null && _rectTransform != null)
                _tooltip.Show(_source, _rectTransform);
        }

        public void HideTooltip(BaseEventData eventData)
        {
            if (_source != null)
                _tooltip?.Hide(_source);
        }

        /// <summary>
        /// Cleared on each press and set when a drag begins, so releasing after dragging the map
        /// does not count as a selection.
        /// </summary>
        private bool _pointerDragged;

        public void Select(BaseEventData eventData)
        {
            if (eventData is PointerEventData pointerData
                && pointerData.button == PointerEventData.InputButton.Left
                && _source != null)
            {
                if (pointerData.dragging || _pointerDragged) return;
                if (_clickHandler != null)
                {
                    _clickHandler.Invoke(_source);
                    return;
                }

                // With no handler, only travel points react: the full map is requested if it is
                // closed, then the atlas opens at the destination.
                if (_source.TryGetComponent(out AtlasTravelPoint travelPoint))
                {
                    if (MinimapController.Instance?.IsFullMapOpen != true) MinimapController.Instance?.RequestFullMap();
                    WorldAtlasView.Instance?.OpenDestination(travelPoint.areaId, travelPoint.pointId);
                }
            }
        }

        /// <summary>
        /// Markers are deactivated when they leave view, so the tooltip is hidden here instead of
        /// staying up for an icon that is no longer drawn.
        /// </summary>
        private void OnDisable()
        {
            if (_source != null)
                _tooltip?.Hide(_source);
        }

        private void ConfigureEventSystemTriggers()
        {
            if (_eventTrigger == null)
                _eventTrigger = GetComponent<EventTrigger>();

            _eventTrigger.triggers ??= new();
            // Clearing first stops repeated Configure calls from stacking duplicate entries.
            _eventTrigger.triggers.Clear();

            AddTrigger(EventTriggerType.PointerEnter, ShowTooltip);
            AddTrigger(EventTriggerType.PointerExit, HideTooltip);
            AddTrigger(EventTriggerType.PointerClick, Select);
            AddTrigger(
                EventTriggerType.PointerDown,
                _ => _pointerDragged = false);
            AddTrigger(
                EventTriggerType.BeginDrag,
                _ => _pointerDragged = true);
            // EventTrigger takes scroll events itself, so without this entry, wheel input over an
            // icon would never reach the map's zoom handler.
            AddTrigger(
                EventTriggerType.Scroll,
                data => GetComponentInParent<MapScrollZoom>()?.OnScroll((PointerEventData)data));
        }

        private void AddTrigger(EventTriggerType eventType, UnityEngine.Events.UnityAction<BaseEventData> callback)
        {
            if (_eventTrigger == null)
                return;

            var entry = new EventTrigger.Entry { eventID = eventType };
            entry.callback.AddListener(callback);
            _eventTrigger.triggers.Add(entry);
        }
    }
}
