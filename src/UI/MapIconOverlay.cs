/*
 * Keeps one clickable marker per live MinimapIcon inside this RectTransform, placed through a map
 * camera. Configure supplies the camera, tooltip view and base size. It adds or enables a
 * RectMask2D to clip markers, then does a first reconcile. LateUpdate syncs markers with
 * MinimapIcon.ActiveIcons at most every 0.35 unscaled seconds and repositions, sizes and tints
 * them every frame. A guide target from SetGuideTarget pulses, is tinted gold, is drawn on top,
 * and alone gets the guide click handler.
 */
using System.Collections.Generic;
using SelroFen.Gameplay;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SelroFen.UI
{
    [DisallowMultipleComponent]
    public sealed class MapIconOverlay : MonoBehaviour
    {
        private RectTransform _rectTransform;
        private Camera _mapCamera;
        private MapIconTooltipView _tooltip;
        /// <summary>
        /// Keys whose icon was destroyed compare equal to null and are dropped on the next
        /// reconcile.
        /// </summary>
        private readonly Dictionary<MinimapIcon, MapIconEventTarget> _markers
            = new Dictionary<MinimapIcon, MapIconEventTarget>();
        private readonly List<MinimapIcon> _activeIconBuffer = new List<MinimapIcon>();
        private readonly List<MinimapIcon> _removalBuffer = new List<MinimapIcon>();
        private float _nextReconcile;
        private float _baseIconPixels = 28f;
        private MinimapIcon _guideTarget;
        private System.Action<MinimapIcon> _guideClickHandler;

        public void Configure(Camera mapCamera, MapIconTooltipView tooltip, float baseIconPixels)
        {
            _rectTransform = transform as RectTransform;
            RectMask2D mask=TryGetComponent(out RectMask2D existingMask)?existingMask:gameObject.AddComponent<RectMask2D>();mask.enabled=true;
            _mapCamera = mapCamera;
            _tooltip = tooltip;
            _baseIconPixels = Mathf.Max(12f, baseIconPixels);
            ReconcileMarkers();
        }

        public void SetGuideTarget(MinimapIcon target, System.Action<MinimapIcon> clickHandler)
        {
            _guideTarget = target;
            _guideClickHandler = clickHandler;
            ReconcileMarkers();
        }

        public void ClearGuideTarget()
        {
            _guideTarget = null; _guideClickHandler = null;
            // Existing markers lose the handler at once, without waiting for the next
            // UpdateMarker.
            foreach (var entry in _markers)
                if (entry.Value != null) entry.Value.SetClickHandler(null);
        }

        private void LateUpdate()
        {
            if (_rectTransform == null || _mapCamera == null || _tooltip == null) return;
            // Unscaled time keeps reconciling going even when the time scale is zero.
            if (Time.unscaledTime >= _nextReconcile) { _nextReconcile = Time.unscaledTime + .35f; ReconcileMarkers(); }
            foreach (var entry in _markers) UpdateMarker(entry.Key, entry.Value);
        }

        private void ReconcileMarkers()
        {
            if (_tooltip == null) return;
            _activeIconBuffer.Clear();
            foreach (MinimapIcon source in MinimapIcon.ActiveIcons)
                if (source != null) _activeIconBuffer.Add(source);

            foreach (MinimapIcon source in _activeIconBuffer)
                if (!_markers.ContainsKey(source)) _markers.Add(source, CreateMarker(source));

            _removalBuffer.Clear();
            // Stale keys go into a separate buffer because the dictionary cannot change while it
            // is being enumerated.
            foreach (var entry in _markers)
                if (entry.Key == null || !_activeIconBuffer.Contains(entry.Key))
                    _removalBuffer.Add(entry.Key);
            foreach (MinimapIcon source in _removalBuffer)
            {
                if (_markers.TryGetValue(source, out MapIconEventTarget marker) && marker != null)
                    Destroy(marker.gameObject);
                _markers.Remove(source);
            }
        }

        private MapIconEventTarget CreateMarker(MinimapIcon source)
        {
            GameObject markerObject = new GameObject(
                "MapIcon_" + source.name,
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image),
                typeof(EventTrigger),
                typeof(MapIconEventTarget));
            markerObject.transform.SetParent(transform, false);

            Image image = markerObject.GetComponent<Image>();
            image.preserveAspect = true;
            image.maskable = true;
            image.raycastTarget = true;

            MapIconEventTarget marker = markerObject.GetComponent<MapIconEventTarget>();
            marker.Configure(source, _tooltip);
            return marker;
        }

        private void UpdateMarker(MinimapIcon source, MapIconEventTarget target)
        {
            if (source == null || target == null || _mapCamera == null || _rectTransform == null)
                return;

            Vector3 viewport = _mapCamera.WorldToViewportPoint(source.transform.position);
            PlayerShardController local = PlayerShardController.LocalInstance;
            // Icons more than 60 units above or below the local player count as another floor.
            // With no local player, every height counts.
            bool sameFloor = local == null
                || Mathf.Abs(source.transform.position.y - local.transform.position.y) < 60f;
            bool visible = sameFloor && source.IsMapVisible && viewport.z > 0f
                && viewport.x >= 0f && viewport.x <= 1f
                && viewport.y >= 0f && viewport.y <= 1f;
            target.gameObject.SetActive(visible);
            if (!visible) return;

            Rect rect = _rectTransform.rect;
            RectTransform markerRect = (RectTransform) target.transform;
            // Anchoring at the overlay's pivot gives anchoredPosition the rect's own coordinates,
            // so viewport 0..1 spans the rect. For example, width 400 with a centre pivot gives
            // xMin -200, and viewport x 0.75 lands at 100.
            markerRect.anchorMin = markerRect.anchorMax = _rectTransform.pivot;
            markerRect.anchoredPosition = new Vector2(
                rect.xMin + viewport.x * rect.width,
                rect.yMin + viewport.y * rect.height);
            // Floored at 0.25 of base size: a base of 28 with DisplaySize 0.1 still gives 7
            // pixels.
            float visibleSize = _baseIconPixels * Mathf.Max(0.25f, source.DisplaySize);
            markerRect.sizeDelta = new Vector2(visibleSize, visibleSize);
            target.RefreshBadge(visibleSize);
            markerRect.localRotation = source.RotateWithTarget
                ? Quaternion.Euler(0f, 0f, -source.transform.eulerAngles.y)
                : Quaternion.identity;

            Image image = target.GetComponent<Image>();
            image.sprite = source.DisplaySprite;
            bool selected = source == _guideTarget;
            // Non-mission guide targets pulse between 1.05 and 1.23 scale. The tint moves 45%
            // toward gold and keeps the icon's alpha.
            float pulse = selected && source.Kind != MinimapIconKind.Mission
                ? 1.14f + Mathf.Sin(Time.unscaledTime * 7f) * 0.09f : 1f;
            markerRect.localScale = Vector3.one * pulse;
            image.color = selected
                ? Color.Lerp(source.DisplayColor, new Color(1f, .82f, .15f, source.DisplayColor.a), 0.45f)
                : source.DisplayColor;
            target.SetClickHandler(selected ? _guideClickHandler : null);
            if (selected) markerRect.SetAsLastSibling();
        }
    }
}
