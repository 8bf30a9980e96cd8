/*
 * Builds a hover tooltip for minimap icons and sends mouse-wheel input to minimap zoom.
 * CreateDefault can build the tooltip's whole UI tree in code and hand the child parts to
 * Configure. Otherwise, missing references are filled in by searching child objects named Icon,
 * Title and Description. Show fills the tooltip from a MinimapIcon, rebuilds the layout so its
 * size is current, then places it beside a marker and keeps it inside the canvas. Hide clears it,
 * or clears it only when asked by the icon being shown. MapScrollZoom turns scroll events into
 * zoom calls on MinimapController.Instance.
 */
using SelroFen.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SelroFen.UI
{
    [DisallowMultipleComponent]
    public sealed class MapIconTooltipView : MonoBehaviour
    {
        [SerializeField] private Image iconImage;
        [SerializeField] private TMP_Text titleText;
        [SerializeField] private TMP_Text descriptionText;
        [SerializeField] private CanvasGroup canvasGroup;
        /// <summary>
        /// Offset in canvas units added to the marker's point: with the default it sits 18 to the
        /// right and 18 below.
        /// </summary>
        [SerializeField] private Vector2 pointerOffset = new(18f, -18f);

        private RectTransform _rectTransform;
        private RectTransform _canvasRect;
        private Canvas _canvas;
        /// <summary>
        /// The icon whose data is on show, so that Hide(source) can ignore requests from other
        /// icons.
        /// </summary>
        private MinimapIcon _source;

        public static MapIconTooltipView CreateDefault(Transform parent)
        {
            var tooltipObject = new GameObject(
                "MapIconTooltip",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image),
                typeof(CanvasGroup),
                typeof(HorizontalLayoutGroup),
                typeof(ContentSizeFitter),
                typeof(MapIconTooltipView));
            // Passing false keeps local values, so the sizes set below stay in the parent's units.
            tooltipObject.transform.SetParent(parent, false);

            var rect = (RectTransform)tooltipObject.transform;
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            // The centred pivot is what lets PositionNextTo clamp by half the width and half the
            // height on each side.
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(360f, 92f);

            var background = tooltipObject.GetComponent<Image>();
            background.color = new Color(0.015f, 0.075f, 0.13f, 0.98f);
            background.raycastTarget = false;

            var layout = tooltipObject.GetComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset(14, 14, 12, 12);
            layout.spacing = 12f;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            var fitter = tooltipObject.GetComponent<ContentSizeFitter>();
            // Width stays at the 360 set by sizeDelta while height follows the content, so long
            // descriptions wrap and the box grows downward.
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var iconObject = new GameObject(
                "Icon",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image),
                typeof(LayoutElement));
            iconObject.transform.SetParent(tooltipObject.transform, false);
            var icon = iconObject.GetComponent<Image>();
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            var iconLayout = iconObject.GetComponent<LayoutElement>();
            iconLayout.preferredWidth = 56f;
            iconLayout.preferredHeight = 56f;

            var textObject = new GameObject(
                "Text",
                typeof(RectTransform),
                typeof(VerticalLayoutGroup),
                typeof(LayoutElement));
            textObject.transform.SetParent(tooltipObject.transform, false);
            var textLayout = textObject.GetComponent<VerticalLayoutGroup>();
            textLayout.spacing = 2f;
            textLayout.childControlWidth = true;
            textLayout.childControlHeight = true;
            textLayout.childForceExpandWidth = true;
            textLayout.childForceExpandHeight = false;
            // Flexible width gives the text column all width left after the 56-unit icon, the
            // padding and the spacing.
            textObject.GetComponent<LayoutElement>().flexibleWidth = 1f;
            var title = CreateText("Title", textObject.transform, 22f, FontStyles.Bold, Color.white);
            var description = CreateText(
                "Description",
                textObject.transform,
                16f,
                FontStyles.Normal,
                new Color(0.72f, 0.9f, 1f, 1f));

            var view = tooltipObject.GetComponent<MapIconTooltipView>();
            // Awake has already run when the component was added, before the object had a parent,
            // so Configure resolves references again now that a Canvas can be found above it.
            view.Configure(icon, title, description, tooltipObject.GetComponent<CanvasGroup>());
            return view;
        }

        public void Configure(Image icon, TMP_Text title, TMP_Text description, CanvasGroup group)
        {
            iconImage = icon;
            titleText = title;
            descriptionText = description;
            canvasGroup = group;
            ResolveReferences();
            Hide();
        }

        public void SetPointerOffset(Vector2 value)
        {
            pointerOffset = value;
        }

        public void Show(MinimapIcon source, RectTransform marker)
        {
            ResolveReferences();
            // Without its own RectTransform or a parent canvas there is no space to place the
            // tooltip in, so nothing is shown.
            if (_rectTransform == null || _canvasRect == null)
            {
                return;
            }

            _source = source;
            gameObject.SetActive(true);
            // Moving it to the last sibling draws it above the other children of its parent.
            transform.SetAsLastSibling();

            if (iconImage != null)
            {
                iconImage.sprite = source.DisplaySprite;
                iconImage.color = source.DisplayColor;
                iconImage.preserveAspect = true;
                iconImage.raycastTarget = false;
            }

            if (titleText != null)
            {
                titleText.text = source.TooltipTitle;
            }

            if (descriptionText != null)
            {
                descriptionText.text = source.TooltipDescription;
                // A blank description hides its object, so the vertical layout drops that row and
                // the box shrinks to the title.
                descriptionText.gameObject.SetActive(!string.IsNullOrWhiteSpace(descriptionText.text));
            }

            if (canvasGroup != null)
            {
                canvasGroup.alpha = 1f;
                canvasGroup.interactable = false;
                // The tooltip takes no clicks or hover, so it cannot steal pointer events from the
                // icon under it and make it flicker.
                canvasGroup.blocksRaycasts = false;
            }

            // The size must be rebuilt first, because PositionNextTo clamps using the rect size;
            // otherwise it would use the size left over from the last content.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_rectTransform);
            PositionNextTo(marker);
        }

        public void Hide(MinimapIcon source = null)
        {
            // When an icon's hover ends after another icon has already taken the tooltip, the old
            // icon passes itself and this returns, leaving the new content in place.
            if (source != null && source != _source)
            {
                return;
            }

            _source = null;
            if (canvasGroup != null)
            {
                canvasGroup.alpha = 0f;
            }

            gameObject.SetActive(false);
        }

        private void Awake()
        {
            ResolveReferences();
            Hide();
        }

        /// <summary>
        /// Fills only fields still null, so references set in the inspector or by Configure are
        /// kept. A canvas not found while unparented is looked up again on a later call.
        /// </summary>
        private void ResolveReferences()
        {
            if (_rectTransform is null)
            {
                _rectTransform = transform as RectTransform;
            }

            if (_canvas is null)
            {
                _canvas = GetComponentInParent<Canvas>();
            }

            if (_canvasRect is null)
            {
                // Depends on _canvas, so it must follow the canvas lookup.
                _canvasRect = _canvas != null ? _canvas.transform as RectTransform : null;
            }

            if (canvasGroup is null)
            {
                canvasGroup = GetComponent<CanvasGroup>();
            }

            if (iconImage is null)
            {
                iconImage = FindDescendant("Icon")?.GetComponent<Image>();
            }

            if (titleText is null)
            {
                titleText = FindDescendant("Title")?.GetComponent<TMP_Text>();
            }

            if (descriptionText is null)
            {
                descriptionText = FindDescendant("Description")?.GetComponent<TMP_Text>();
            }
        }

        private void PositionNextTo(RectTransform marker)
        {
            if (_rectTransform == null || _canvasRect == null)
            {
                return;
            }

            // Screen Space Overlay canvases map screen points without a camera, so null is passed
            // there; other modes use the canvas's worldCamera.
            var camera = _canvas != null && _canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? _canvas.worldCamera
                : null;
            var markerScreenPoint = RectTransformUtility.WorldToScreenPoint(camera, marker.position);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _canvasRect,
                markerScreenPoint,
                camera,
                out var localPoint);

            // Example: canvas rect x from -960 to 960, tooltip 360 wide, so halfWidth is 180. A
            // target x of 900 clamps to 780, keeping the right edge at 960.
            var target = localPoint + pointerOffset;
            var size = _rectTransform.rect.size;
            var bounds = _canvasRect.rect;
            var halfWidth = size.x * 0.5f;
            var halfHeight = size.y * 0.5f;
            target.x = Mathf.Clamp(target.x, bounds.xMin + halfWidth, bounds.xMax - halfWidth);
            target.y = Mathf.Clamp(target.y, bounds.yMin + halfHeight, bounds.yMax - halfHeight);
            // The point is written as anchoredPosition. It lands at the computed canvas point when
            // the anchor's reference point matches the canvas origin, as with CreateDefault's
            // centred anchors under a canvas whose pivot is centred.
            _rectTransform.anchoredPosition = target;
        }

        private Transform FindDescendant(string objectName)
        {
            // Passing true includes inactive children. The first match in hierarchy order wins,
            // and the tooltip's own transform is skipped.
            foreach (var candidate in GetComponentsInChildren<Transform>(true))
            {
                if (candidate != transform && candidate.name == objectName)
                {
                    return candidate;
                }
            }

            return null;
        }

        private static TMP_Text CreateText(
            string objectName,
            Transform parent,
            float size,
            FontStyles style,
            Color color)
        {
            var textObject = new GameObject(
                objectName,
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(TextMeshProUGUI),
                typeof(UiTextPresentation));
            textObject.transform.SetParent(parent, false);
            var text = textObject.GetComponent<TextMeshProUGUI>();
            // The object name is only initial text; Show replaces it.
            text.text = objectName;
            text.fontSize = size;
            text.fontStyle = style;
            text.color = color;
            text.textWrappingMode = TextWrappingModes.Normal;
            text.raycastTarget = false;
            return text;
        }
    }

    public sealed class MapScrollZoom : MonoBehaviour,
        UnityEngine.EventSystems.IScrollHandler
    {
        public bool fullMap;
        public void OnScroll(UnityEngine.EventSystems.PointerEventData e)
        {
            MinimapController mc = MinimapController.Instance;
            if (mc == null)
            {
                return;
            }

            // While the world atlas is open, scrolling is left alone and not marked as used.
            if (WorldAtlasView.Instance?.IsOpen == true)
            {
                return;
            }

            // Scroll events with no vertical movement, such as a horizontal-only wheel, are
            // ignored.
            if (Mathf.Abs(e.scrollDelta.y) < 0.001f)
            {
                return;
            }

            // One component type serves both views: the fullMap flag picks full-map zoom or
            // minimap zoom, and a positive y delta always zooms in.
            if (fullMap)
            {
                if (e.scrollDelta.y > 0f)
                {
                    mc.FullMapZoomIn();
                }
                else
                {
                    mc.FullMapZoomOut();
                }
            }
            else
            {
                if (e.scrollDelta.y > 0f)
                {
                    mc.ZoomIn();
                }
                else
                {
                    mc.ZoomOut();
                }
            }
            // Marks the event as used, so other handlers on the event system see it as consumed.
            e.Use();
        }
    }
}
