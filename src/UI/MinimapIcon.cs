/*
 * Keeps a flat sprite marker above a world object for minimap cameras and supplies its sprite,
 * colour, size and localized tooltip text to other map code. While enabled, each instance sits in
 * a shared static set. When it is configured or enabled outside batch mode, it builds or reuses a
 * child SpriteRenderer on the "MinimapIcons" layer. Every LateUpdate moves that child above the
 * owner, lays it flat and scales it to a fixed world size. It can also move the owner's other
 * renderers to a "MinimapHidden" layer and record their old layers so OnDisable can put them back.
 */
using System.Collections.Generic;
using SelroFen.Localization;
using UnityEngine;
using UnityEngine.Rendering;

namespace SelroFen.UI
{
    /// <summary>
    /// Referencia y estado de una marca visual en el minimapa.
    ///
    /// Al activarse o configurarse, el componente construye automáticamente un
    /// SpriteRenderer hijo en la capa del minimapa y asigna el sprite plano según su tipo.
    /// La posición mundial del objeto indica dónde aparece el icono en el minimapa.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MinimapIcon : MonoBehaviour
    {
        /// <summary>
        /// The same name is used to find an existing child and to create one, so repeated
        /// EnsureVisual calls reuse one child instead of adding more.
        /// </summary>
        private const string IconObjectName = "MinimapIconVisual";
        /// <summary>
        /// Shared by all instances: OnEnable adds and OnDisable removes, and a set makes repeated
        /// adds harmless.
        /// </summary>
        private static readonly HashSet<MinimapIcon> ActiveIconSet = new();

        [SerializeField] private MinimapIconKind kind = MinimapIconKind.Npc;
        [SerializeField] private Color color = Color.white;
        [SerializeField, Min(0.25f)] private float size = 1f;
        [SerializeField] private bool visible = true;
        [SerializeField] private Sprite icon;
        [SerializeField] private bool rotateWithTarget;
        [SerializeField] private bool hideWorldRenderersOnMap = true;
        [SerializeField] private int sortingOrder = 32000;

        [Header("Map Tooltip")]
        [SerializeField] private string titleSpanish = string.Empty;
        [SerializeField] private string titleEnglish = string.Empty;
        [SerializeField, TextArea(1, 3)] private string descriptionSpanish = string.Empty;
        [SerializeField, TextArea(1, 3)] private string descriptionEnglish = string.Empty;

        private Transform _iconTransform;
        private SpriteRenderer _renderer;
        /// <summary>
        /// Holds each moved object's layer from before its first move; later rescans skip known
        /// keys so the hidden layer is never recorded as the original.
        /// </summary>
        private readonly Dictionary<GameObject, int> _originalLayers = new();
        /// <summary>
        /// Yaw used when the icon does not follow the target; EnsureVisual resets it to 0.
        /// </summary>
        private float _baseYaw;
        /// <summary>
        /// Starts at 0, so the first LateUpdate rescans at once.
        /// </summary>
        private float _nextRendererRefresh;

        public MinimapIconKind Kind => kind;
        /// <summary>
        /// A custom sprite wins; otherwise the shared generated or loaded sprite for the kind is
        /// used.
        /// </summary>
        public Sprite DisplaySprite => icon != null ? icon : MinimapIconSprites.Get(kind);
        /// <summary>
        /// A Portal without its own sprite gets a grey at the brightest channel with alpha kept:
        /// (0.2, 0.6, 0.4, 0.8) becomes (0.6, 0.6, 0.6, 0.8).
        /// </summary>
        public Color DisplayColor => kind == MinimapIconKind.Portal && icon == null
            ? new Color(color.maxColorComponent, color.maxColorComponent, color.maxColorComponent, color.a)
            : color;
        public float DisplaySize => size;

        /// <summary>
        /// The badge values are only stored here; this class never draws them.
        /// </summary>
        public Sprite BadgeSprite { get; private set; }
        public Color BadgeColor { get; private set; } = Color.white;
        public float BadgeRelativeSize { get; private set; } = 0.44f;
        public bool MissionAttention { get; set; }

        /// <summary>
        /// Insignia que se dibuja encima del icono, sin convertirla en un hijo interactivo.
        /// </summary>
        public void SetBadge(Sprite sprite, float relativeSize = 0.44f, Color? tint = null)
        {
            BadgeSprite = sprite;
            BadgeColor = tint ?? Color.white;
            // Clamped to 0.1..1, so 1.5 becomes 1 and 0.05 becomes 0.1; a null tint means white.
            BadgeRelativeSize = Mathf.Clamp(relativeSize, 0.1f, 1f);
        }

        public bool RotateWithTarget => rotateWithTarget;
        public bool IsMapVisible => visible && isActiveAndEnabled && gameObject.activeInHierarchy;

        public string TooltipTitle
        {
            get
            {
                // If the selected title is null or empty, the per-kind default from
                // GetDefaultTitle is used.
                string title = LocalizationService.Select(titleSpanish, titleEnglish);
                return string.IsNullOrEmpty(title) ? GetDefaultTitle(kind) : title;
            }
        }

        public string TooltipDescription => LocalizationService.Select(descriptionSpanish, descriptionEnglish);

        /// <summary>
        /// Exposes the live set rather than a copy, so it changes as icons are enabled and
        /// disabled.
        /// </summary>
        public static IReadOnlyCollection<MinimapIcon> ActiveIcons => ActiveIconSet;

        private void OnEnable()
        {
            ActiveIconSet.Add(this);
            // In batch mode no child is built, and LateUpdate stops after the layer rescan.
            if (!Application.isBatchMode)
                EnsureVisual();
        }

        private void LateUpdate()
        {
            // Algunos renderers pueden aparecer tarde durante la carga de la escena.
            // Este refresco ligero conserva ocultos todos sus renderers 3D del mapa.
            if (hideWorldRenderersOnMap && Time.unscaledTime >= _nextRendererRefresh)
            {
                _nextRendererRefresh = Time.unscaledTime + 1f;
                HideWorldRenderersFromMap();
            }

            // Nothing to place until EnsureVisual has produced both the transform and the
            // renderer.
            if (_iconTransform == null || _renderer == null)
                return;

            _renderer.enabled = visible;
            if (!visible)
                return;

            float topY = transform.position.y + MinimapController.IconHeightOffset;
            _iconTransform.position = new Vector3(transform.position.x, topY, transform.position.z);

            float yaw = rotateWithTarget ? transform.eulerAngles.y : _baseYaw;
            // The 90 degree X turn lays the sprite's plane horizontal so a downward camera sees it
            // face on.
            _iconTransform.rotation = Quaternion.Euler(90f, yaw, 0f);

            Sprite sprite = _renderer.sprite;
            if (sprite == null)
                return;

            Vector2 spriteSize = sprite.bounds.size;
            // The longest sprite side, with a floor of 0.001 to avoid dividing by zero; a 1x1
            // generated sprite gets a scale of IconWorldSize * size, and a 2x1 sprite gets half
            // that.
            float maxSpriteAxis = Mathf.Max(0.001f, spriteSize.x, spriteSize.y);
            float desiredWorldSize = MinimapController.IconWorldSize * size;
            // The scale is local, so any scale on the owner multiplies it.
            _iconTransform.localScale = Vector3.one * (desiredWorldSize / maxSpriteAxis);
        }

        /// <summary>
        /// With null settings, hard-coded values are used; they match MinimapVisualSettings' field
        /// defaults, and rotation and hiding then default to true.
        /// </summary>
        public void ConfigureAsPlayer(MinimapVisualSettings settings = null)
        {
            kind = MinimapIconKind.Player;
            icon = settings != null ? settings.playerIcon : null;
            color = settings != null ? settings.playerColor : new Color(0.10f, 0.95f, 1f, 1f);
            // The Min attribute only limits inspector input, so the 0.25 floor is applied again in
            // code.
            size = settings != null ? Mathf.Max(0.25f, settings.playerSize) : 1.15f;
            rotateWithTarget = settings == null || settings.rotatePlayerIcon;
            hideWorldRenderersOnMap = settings == null || settings.hidePlayerWorldRenderers;
            sortingOrder = settings != null ? settings.sortingOrder : 32000;
            EnsureVisual();
        }

        public void Configure(MinimapIconKind iconKind, Sprite customIcon, Color iconColor, float iconSize,
            bool rotate, bool hideWorldRenderers = false, string spanishTitle = "", string englishTitle = "",
            string spanishDescription = "", string englishDescription = "")
        {
            kind = iconKind;
            icon = customIcon;
            color = iconColor;
            // Same 0.25 floor as the inspector's Min on this field.
            size = Mathf.Max(0.25f, iconSize);
            rotateWithTarget = rotate;
            hideWorldRenderersOnMap = hideWorldRenderers;
            titleSpanish = spanishTitle;
            titleEnglish = englishTitle;
            descriptionSpanish = spanishDescription;
            descriptionEnglish = englishDescription;
            // EnsureVisual is the only place sprite, colour and sortingOrder reach the renderer,
            // so these changes appear only when it runs.
            EnsureVisual();
        }

        /// <summary>
        /// Actualiza únicamente el texto flotante sin reconstruir el icono ni alterar su posición.
        /// </summary>
        public void SetTooltip(string spanishTitle, string englishTitle, string spanishDescription = "",
            string englishDescription = "")
        {
            // The renderer is untouched; TooltipTitle and TooltipDescription read these fields on
            // every access.
            titleSpanish = spanishTitle;
            titleEnglish = englishTitle;
            descriptionSpanish = spanishDescription;
            descriptionEnglish = englishDescription;
        }

        /// <summary>
        /// Also switches the renderer now rather than waiting for the next LateUpdate.
        /// </summary>
        public void SetVisible(bool value)
        {
            visible = value;
            if (_renderer != null)
                _renderer.enabled = value;
        }

        private void OnDisable()
        {
            ActiveIconSet.Remove(this);
            // Hidden renderers return to their layers; re-enabling hides them again through
            // EnsureVisual and LateUpdate.
            RestoreWorldRendererLayers();
        }

        /// <summary>
        /// SubsystemRegistration runs before scene load, so entries left from an earlier play
        /// session are dropped when the editor skips domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRegistry() => ActiveIconSet.Clear();

        private void EnsureVisual()
        {
            // A missing layer logs an error and disables the component, which also removes it from
            // the set through OnDisable.
            int minimapLayer = LayerMask.NameToLayer("MinimapIcons");
            if (minimapLayer < 0)
            {
                Debug.LogError("Missing Unity layer 'MinimapIcons'.", this);
                enabled = false;
                return;
            }

            // transform.Find only checks direct children by name.
            Transform existing = transform.Find(IconObjectName);
            GameObject iconObject = existing != null
                ? existing.gameObject
                : new GameObject(IconObjectName);

            if (existing == null)
                iconObject.transform.SetParent(transform, false);

            iconObject.layer = minimapLayer;
            _iconTransform = iconObject.transform;

            // Reuses an existing renderer; the second null check covers AddComponent returning
            // nothing.
            SpriteRenderer sprite = iconObject.GetComponent<SpriteRenderer>();
            if (sprite == null)
                sprite = iconObject.AddComponent<SpriteRenderer>();
            if (sprite == null)
            {
                Debug.LogError("Could not create the minimap icon SpriteRenderer.", iconObject);
                return;
            }

            _renderer = sprite;
            _renderer.sprite = DisplaySprite;
            _renderer.color = DisplayColor;
            _renderer.sortingOrder = sortingOrder;
            _renderer.shadowCastingMode = ShadowCastingMode.Off;
            _renderer.receiveShadows = false;

            _baseYaw = 0f;

            // Sustituye los renderers 3D completos del objeto por este plano 2D en el mapa.
            if (hideWorldRenderersOnMap)
                HideWorldRenderersFromMap();
        }

        /// <summary>
        /// Does nothing if either layer is undefined. Covers inactive children too, and skips
        /// anything already on the icon layer so the marker child is never hidden.
        /// </summary>
        private void HideWorldRenderersFromMap()
        {
            int hiddenLayer = LayerMask.NameToLayer("MinimapHidden");
            int iconsLayer = LayerMask.NameToLayer("MinimapIcons");
            if (hiddenLayer < 0 || iconsLayer < 0)
                return;

            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                GameObject go = renderer.gameObject;
                if (go.layer == iconsLayer)
                    continue;

                if (!_originalLayers.ContainsKey(go))
                    _originalLayers.Add(go, go.layer);

                go.layer = hiddenLayer;
            }
        }

        /// <summary>
        /// Only objects still on the hidden layer are reverted, so a layer set by other code in the
        /// meantime is kept, and destroyed objects are skipped. Clearing lets the next hide record
        /// fresh originals.
        /// </summary>
        private void RestoreWorldRendererLayers()
        {
            int hiddenLayer = LayerMask.NameToLayer("MinimapHidden");
            foreach (KeyValuePair<GameObject, int> pair in _originalLayers)
            {
                if (pair.Key != null && pair.Key.layer == hiddenLayer)
                    pair.Key.layer = pair.Value;
            }

            _originalLayers.Clear();
        }

        /// <summary>
        /// "NPC" is the same in both languages; any kind not listed gets the point-of-interest
        /// title.
        /// </summary>
        private static string GetDefaultTitle(MinimapIconKind iconKind) => iconKind switch
        {
            MinimapIconKind.Player => LocalizationService.Select("Tu personaje", "Your character"),
            MinimapIconKind.Npc => "NPC",
            MinimapIconKind.Mission => LocalizationService.Select("Mision", "Mission"),
            MinimapIconKind.Portal => LocalizationService.Select("Portal", "Portal"),
            MinimapIconKind.Shop => LocalizationService.Select("Tienda", "Shop"),
            MinimapIconKind.Enemy => LocalizationService.Select("Animal enemigo", "Enemy animal"),
            MinimapIconKind.Healing => LocalizationService.Select("Area de curacion", "Healing Area"),
            _ => LocalizationService.Select("Punto de interes", "Point of interest"),
        };
    }
}
