/*
 * Shows one region's map sprite inside a viewport and lets the user pan and zoom it, with one
 * pooled button per landmark placed on the content rect. Show switches regions. It saves the
 * outgoing region's zoom and offset under its id and restores them when that region returns.
 * Wheel, buttons and left-drag all change zoom or offset and then call Apply, which resizes the
 * content and clamps the offset. Marker hover components call Describe to update the hint text,
 * and LateUpdate places the player icon each frame. TryPick turns a screen point back into world
 * X/Z coordinates.
 */
using System.Collections.Generic;
using SelroFen.Gameplay;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SelroFen.UI
{
    /// <summary>
    /// Pan and zoom for one region atlas, clipped to the viewport and enlarged up to eight times.
    /// Only a left-button drag pans the map.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class AtlasMapSurface : MonoBehaviour, IScrollHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>
        /// Marker side lengths in pixels: a selected landmark gets selectedPixels, otherwise travel
        /// destinations get destinationPixels and the rest get landmarkPixels.
        /// </summary>
        public RectTransform viewport; public RectTransform content; public Image mapImage; public TMPro.TMP_Text hint; public TMPro.TMP_Text filterLabel; [Min(12)] public float landmarkPixels = 28, destinationPixels = 38, selectedPixels = 48;
        /// <summary>
        /// _markers is reused by index across regions; _views holds each visited region's zoom and
        /// content anchoredPosition, keyed by region id.
        /// </summary>
        private readonly List<Button> _markers = new(); private readonly Dictionary<string, (float zoom, Vector2 focus)> _views = new();
        /// <summary>
        /// _baseSize is the content size at zoom 1, and _lastPointer is the viewport-local pointer
        /// from the previous drag event.
        /// </summary>
        private MinimapVisualSettings _settings; private AtlasRegion _region; private AtlasLandmark _selected; private System.Action<AtlasLandmark> _select; private Image _player; private Vector2 _baseSize, _lastPointer; private float _zoom = 1; private bool _dragging, _travelOnly;
        public float Zoom => _zoom;
        public bool Dragging => _dragging;
        public string AreaId => _region?.id;

        /// <summary>Maps a screen point inside this atlas through the current pan and zoom.</summary>
        public bool TryPick(Vector2 screen, out Vector3 world)
        {
            // world is set before the early returns so callers get a zero vector on failure.
            world = default;
            if (_region == null) return false;
            var canvas = viewport.GetComponentInParent<Canvas>();
            // An overlay canvas needs a null camera for RectTransformUtility conversions.
            Camera camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            // The point must be inside the visible viewport, convertible to content space and
            // inside the content rect, so clicks on the clipped-off map are rejected.
            if (!RectTransformUtility.RectangleContainsScreenPoint(viewport, screen, camera) || !RectTransformUtility.ScreenPointToLocalPointInRectangle(content, screen, camera, out Vector2 local) || !content.rect.Contains(local)) return false;
            var normalized = new Vector2((local.x - content.rect.xMin) / content.rect.width, (local.y - content.rect.yMin) / content.rect.height);
            // Map vertical becomes world Z. Example: normalized (0.75, 0.5), mapCenter (100, 40)
            // and mapWorldSize (200, 200) give world (150, 0, 40).
            world = new Vector3(_region.mapCenter.x + (normalized.x - .5f) * _region.mapWorldSize.x, 0, _region.mapCenter.y + (normalized.y - .5f) * _region.mapWorldSize.y);
            return true;
        }

        /// <summary>
        /// The select callback is replaced on every call, even when the region is unchanged.
        /// </summary>
        public void Show(AtlasRegion region, System.Action<AtlasLandmark> select)
        {
            _select = select;
            // Showing the same region again keeps the current view and selection and only restyles
            // markers.
            if (_region == region) { RefreshMarkers(); return; }
            if (_region != null) _views[_region.id] = (_zoom, content.anchoredPosition);
            _region = region; _selected = null;
            mapImage.sprite = region.map;
            Vector2 r = viewport.rect.size;
            // A region without a sprite uses a 1.5 aspect ratio.
            float ratio = region.map != null ? region.map.rect.width / region.map.rect.height : 1.5f;
            // Fits the map inside the viewport. For a 1600x900 viewport and ratio 1.5, the
            // viewport is wider, so the base size is 1350x900.
            _baseSize = r.x / r.y > ratio ? new Vector2(r.y * ratio, r.y) : new Vector2(r.x, r.x / ratio);
            var saved = _views.TryGetValue(region.id, out var v) ? v : (1f, Vector2.zero);
            // Apply recomputes the size from the new base and clamps the restored offset against
            // it.
            _zoom = saved.Item1; content.anchoredPosition = saved.Item2; Apply();
            for (int i = 0; i < region.landmarks.Length; i++)
            {
                Button button;
                // New buttons are created only when this region has more landmarks than the pool
                // holds.
                if (i < _markers.Count) button = _markers[i];
                else { var o = new GameObject("Landmark", typeof(RectTransform), typeof(Image), typeof(Button), typeof(AtlasMarkerHover)); o.transform.SetParent(content, false); button = o.GetComponent<Button>(); button.image.preserveAspect = true; _markers.Add(button); }
                var point = region.landmarks[i]; button.gameObject.SetActive(true); button.name = "Landmark_" + point.id; button.image.sprite = point.icon != null ? point.icon : MinimapIconSprites.Get(point.kind);
                // Old listeners are removed so repeated Show calls do not stack them, and each
                // lambda captures its own loop-scoped point. Clicks are ignored while a pan is in
                // progress.
                button.onClick.RemoveAllListeners(); button.onClick.AddListener(() => { if (!_dragging) _select?.Invoke(point); });
                button.GetComponent<AtlasMarkerHover>().Setup(this, point);
                // Anchors are fractions of the content rect, so the marker follows the map as it
                // is resized and panned.
                var rect = (RectTransform)button.transform; rect.anchorMin = rect.anchorMax = region.Project(point.position); rect.anchoredPosition = Vector2.zero;
            }
            // Pooled markers beyond this region's landmark count are hidden rather than destroyed.
            for (int i = region.landmarks.Length; i < _markers.Count; i++) _markers[i].gameObject.SetActive(false);
            // The player icon and settings are set up once, on the first Show.
            if (_player == null)
            {
                // raycastTarget is off so the icon does not block marker clicks or drags.
                var icon = new GameObject("YourPosition", typeof(RectTransform), typeof(Image)); icon.transform.SetParent(content, false); _player = icon.GetComponent<Image>(); _player.sprite = MinimapIconSprites.Get(MinimapIconKind.Player); _player.raycastTarget = false; _player.preserveAspect = true; _player.color = Color.cyan;
                _settings = Resources.Load<MinimapVisualSettings>("UI/MinimapVisualSettings"); if (_settings != null) { if (_settings.playerIcon != null) _player.sprite = _settings.playerIcon; _player.color = _settings.playerColor; }
                // Stays hidden until LateUpdate finds the local player in the shown region.
                icon.SetActive(false);
            }
            // RefreshMarkers runs after this and moves travel destinations to the end, so they
            // draw above the player icon. Describe receives null after a region change, which
            // shows the controls hint.
            _player.transform.SetAsLastSibling(); RefreshMarkers(); Describe(_selected);
        }
        public void Select(AtlasLandmark point) { _selected = point; RefreshMarkers(); Describe(point); }
        public void Describe(AtlasLandmark point)
        {
            if (hint == null) return;
            // A null argument falls back to the selection, so leaving a marker restores the
            // selected landmark's text.
            if (point == null) point = _selected;
            hint.text = point == null
                ? L("Rueda: zoom  |  Arrastra: explorar  |  Click derecho: destino", "Wheel: zoom  |  Drag: explore  |  Right-click: destination")
                : point.Name + (point.travelDestination ? L("  |  Viaje - Nivel ", "  |  Travel - Level ") + point.minimumLevel : "");
        }

        private static string L(string es, string en) => Localization.LocalizationService.Select(es, en);
        public void ResetView() { _zoom = 1; content.anchoredPosition = Vector2.zero; Apply(); }
        public void ToggleFilter() { _travelOnly = !_travelOnly; RefreshMarkers(); }

        public void ZoomIn() => ZoomAt(1.35f, Vector2.zero);
        public void ZoomOut() => ZoomAt(1 / 1.35f, Vector2.zero);
        /// <summary>
        /// The offset may move by half of the overflow each way. Content 2700 wide in a 1600
        /// viewport allows ±550. Content smaller than the viewport gets a limit of 0 and stays
        /// centred.
        /// </summary>
        public static Vector2 ClampOffset(Vector2 offset, Vector2 contentSize, Vector2 viewportSize)
        {
            Vector2 limit = Vector2.Max(Vector2.zero, (contentSize - viewportSize) * .5f);
            return new Vector2(Mathf.Clamp(offset.x, -limit.x, limit.x), Mathf.Clamp(offset.y, -limit.y, limit.y));
        }
        public void ZoomAt(float factor, Vector2 pointer)
        {
            float old = _zoom;
            // Zoom is clamped between 1 and 8. At a limit the ratio below is 1, so the offset does
            // not shift.
            _zoom = Mathf.Clamp(_zoom * factor, 1, 8);
            // Keeps the content point under the pointer fixed. With pointer (100, 0), offset (0,
            // 0) and zoom 1→1.2, the new offset is (-20, 0).
            content.anchoredPosition = pointer - (pointer - content.anchoredPosition) * (_zoom / old);
            Apply();
        }
        /// <summary>
        /// The size must be updated before clamping, because the limits depend on it.
        /// </summary>
        private void Apply() { content.sizeDelta = _baseSize * _zoom; content.anchoredPosition = ClampOffset(content.anchoredPosition, content.sizeDelta, viewport.rect.size); }

        /// <summary>Zooms by a fixed wheel step and keeps the atlas focus under the pointer.</summary>
        public void OnScroll(PointerEventData e)
        {
            // Ignores scrolls with no vertical component.
            if (Mathf.Abs(e.scrollDelta.y) < .001f) return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(viewport, e.position, e.enterEventCamera, out Vector2 pointer);
            ZoomAt(e.scrollDelta.y > 0 ? 1.2f : 1 / 1.2f, pointer);
            e.Use();
        }
        /// <summary>Begins a left-button pan. Dragging preserves the current zoom.</summary>
        public void OnBeginDrag(PointerEventData e)
        {
            // For other buttons _dragging stays false, so OnDrag ignores the drag.
            if (e.button != PointerEventData.InputButton.Left) return;
            _dragging = true;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(viewport, e.position, e.pressEventCamera, out _lastPointer);
        }
        public void OnDrag(PointerEventData e)
        {
            if (!_dragging) return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(viewport, e.position, e.pressEventCamera, out Vector2 cursor);
            // The pointer delta is applied directly, then Apply clamps it to the map bounds.
            content.anchoredPosition += cursor - _lastPointer; _lastPointer = cursor; Apply();
        }
        public void OnEndDrag(PointerEventData e) => _dragging = false;
        /// <summary>
        /// Clears the flag so that disabling the surface mid-drag does not leave clicks suppressed.
        /// </summary>
        private void OnDisable() => _dragging = false;
        private void RefreshMarkers()
        {
            if (_region == null) return;
            if (filterLabel != null) filterLabel.text = _travelOnly ? L("Iconos: viajes", "Icons: travel") : L("Iconos: todos", "Icons: all");
            // Bounded by both counts, since RefreshMarkers runs before the pool is filled only
            // when _region is null.
            for (int i = 0; i < _region.landmarks.Length && i < _markers.Count; i++)
            {
                var point = _region.landmarks[i]; var image = _markers[i].image;
                _markers[i].gameObject.SetActive(!_travelOnly || point.travelDestination);
                // Travel destinations above the player's level are greyed and partly transparent.
                image.color = point.travelDestination && TamerProgressState.Level < point.minimumLevel ? new Color(.55f, .55f, .55f, .80f) : Color.white;
                image.rectTransform.sizeDelta = Vector2.one * (point == _selected ? selectedPixels : point.travelDestination ? destinationPixels : landmarkPixels);
                if (point.travelDestination) image.transform.SetAsLastSibling();
            }
        }
        private void LateUpdate()
        {
            if (_player == null || _region == null) return;
            var local = PlayerShardController.LocalInstance;
            // The icon appears only when the local player's shard area matches the shown region
            // id.
            bool inside = local != null && local.Shard.Area == _region.id;
            _player.gameObject.SetActive(inside); if (!inside) return;
            var rect = _player.rectTransform;
            rect.anchorMin = rect.anchorMax = _region.Project(local.transform.position); rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = Vector2.one * (_settings != null ? _settings.fullMapIconPixels * _settings.playerSize : 32f);
            // Rotating by the negative yaw turns the icon toward the player's heading. Without
            // settings it still rotates.
            rect.localRotation = _settings == null || _settings.rotatePlayerIcon ? Quaternion.Euler(0, 0, -local.transform.eulerAngles.y) : Quaternion.identity;
        }
    }

    /// <summary>Describes each landmark without changing the pin size.</summary>
    public sealed class AtlasMarkerHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        private AtlasMapSurface _surface; private AtlasLandmark _point;
        /// <summary>
        /// Show calls this for each marker before pointer events can reach it.
        /// </summary>
        public void Setup(AtlasMapSurface surface, AtlasLandmark point) { _surface = surface; _point = point; }
        public void OnPointerEnter(PointerEventData e) => _surface.Describe(_point);
        public void OnPointerExit(PointerEventData e) => _surface.Describe(null);
    }
}
