/*
 * Shows a popup when the player right-clicks the open full map or world atlas, offering to walk or
 * teleport to the clicked point. Update reads the mouse and keyboard each frame, calls OpenAt to
 * open the popup, closes it when needed, and copies its visibility into the static IsShowing.
 * OpenAt picks the world point and checks it against the area's atlas region. It then fits the
 * popup inside the map viewport and sets the button states and a hint. The area, point and walk
 * target are kept in fields for the Walk and Teleport handlers.
 */
using System.Linq;
using SelroFen.Gameplay;
using SelroFen.Localization;
using SelroFen.Items;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SelroFen.UI
{
    public sealed class MapActionMenu : MonoBehaviour
    {
        public RectTransform popup;
        public Button walk;
        public Button teleport;
        public TMP_Text coordinates;
        public TMP_Text walkLabel;
        public TMP_Text teleportLabel;
        public TMP_Text hint;

        public static bool IsShowing { get; private set; }

        private string _area;
        private Vector3 _point, _walkPoint;
        /// <summary>
        /// Records whether the last pick came from the atlas rather than the minimap full map.
        /// Update closes the popup once this no longer matches the atlas's open state.
        /// </summary>
        private bool _atlas;
        private WorldAtlasCatalog _catalog;

        private static string L(string es, string en)
        { return LocalizationService.Select(es, en); }

        private void Awake()
        {
            // Loaded once. OpenAt looks up each area's region here for the in-region test and the
            // minimum level.
            _catalog = Resources.Load<WorldAtlasCatalog>("World/WorldAtlas");
            popup.gameObject.SetActive(false);
            walk.onClick.AddListener(Walk);
            teleport.onClick.AddListener(Teleport);
        }

        private void OnDisable()
        {
            IsShowing = false;
            if (popup) popup.gameObject.SetActive(false);
        }

        private void Update()
        {
            if (MinimapController.Instance?.IsFullMapOpen != true)
            { popup.gameObject.SetActive(false); return; }
            Mouse mouse = Mouse.current;
            if (mouse == null) return;
            // A shown popup closes if the atlas opened or closed, the atlas switched area, or the
            // wheel scrolled, because its stored point and placement were worked out against the
            // earlier map.
            if (popup.gameObject.activeSelf && (_atlas != (WorldAtlasView.Instance?.IsOpen ?? false) ||
                (_atlas && WorldAtlasView.Instance.mapSurface.AreaId != _area) || mouse.scroll.ReadValue().sqrMagnitude > 0f))
                popup.gameObject.SetActive(false);
            // A right click restarts the menu at the cursor. Otherwise Escape, or a left click
            // outside the popup's rectangle, closes it, so clicks on its own buttons are left
            // alone.
            if (mouse.rightButton.wasPressedThisFrame)
                OpenAt(mouse.position.ReadValue());
            else if (popup.gameObject.activeSelf && ((Keyboard.current?.escapeKey.wasPressedThisFrame ?? false) ||
                (mouse.leftButton.wasPressedThisFrame && !RectTransformUtility.RectangleContainsScreenPoint(popup, mouse.position.ReadValue(), EventCamera()))))
                popup.gameObject.SetActive(false);
            IsShowing = popup.gameObject.activeSelf;
        }

        private Camera EventCamera()
        {
            Canvas canvas = GetComponentInParent<Canvas>();
            return canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        }

        /// <summary>
        /// Places a popup beside the cursor with 8-unit margins, treating the result as its
        /// left-top corner. It tries right of and below the cursor, flips to the other side on
        /// overrun, then clamps. Example: bounds 0..400 by 0..300, cursor (390,20), size (100,50).
        /// x=398 would overrun 392, so it becomes 282. y=12 would put the bottom at -38, so it
        /// becomes 78. Result (282,78).
        /// </summary>
        public static Vector2 Fit(Rect bounds, Vector2 cursor, Vector2 size)
        {
            float x = cursor.x + 8f;
            if (x + size.x > bounds.xMax - 8f) x = cursor.x - size.x - 8f;
            float y = cursor.y - 8f;
            if (y - size.y < bounds.yMin + 8f) y = cursor.y + size.y + 8f;
            return new Vector2(Mathf.Clamp(x, bounds.xMin + 8f, bounds.xMax - size.x - 8f), Mathf.Clamp(y, bounds.yMin + size.y + 8f, bounds.yMax - 8f));
        }

        public void OpenAt(Vector2 screen)
        {
            // Hidden first so every early return below leaves the menu closed.
            popup.gameObject.SetActive(false); IsShowing = false;
            PlayerShardController player = PlayerShardController.LocalInstance;
            if (player == null) return;
            _atlas = WorldAtlasView.Instance?.IsOpen ?? false;
            RectTransform viewport;
            if (_atlas)
            {
                AtlasMapSurface surface = WorldAtlasView.Instance.mapSurface;
                if (!surface.TryPick(screen, out _point)) return;
                _area = surface.AreaId; viewport = surface.viewport;
            }
            else
            {
                if (!MinimapController.Instance.TryPickFullMap(screen, out _point))
                    return;
                _area = player.Shard.Area;
                viewport = MinimapController.Instance.FullMapSurface;
            }
            AtlasRegion region = _catalog.Find(_area);
            if (!MapNavigation.InRegion(region, _point)) return;
            popup.gameObject.SetActive(true);
            popup.SetAsLastSibling();
            IsShowing = true;
            RectTransform parent = (RectTransform)popup.parent;
            Vector3[] corners = new Vector3[4];
            viewport.GetWorldCorners(corners);
            Vector2 min = parent.InverseTransformPoint(corners[0]), max = parent.InverseTransformPoint(corners[2]), cursor;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screen, this.EventCamera(), out cursor);
            // Shrinks but never grows the popup so it fits the viewport with 16 units spare per
            // axis, with a floor of 0.1. For example, a viewport 200 wide and a popup 230 wide
            // give (200-16)/230 = 0.8.
            float scale = Mathf.Min(1f, (max.x - min.x - 16f) / popup.sizeDelta.x, (max.y - min.y - 16f) / popup.sizeDelta.y);
            popup.localScale = Vector3.one * Mathf.Max(.1f, scale);
            // Fit works in parent-local space; subtracting the parent's centre turns its result
            // into an offset from that centre.
            popup.anchoredPosition = Fit(Rect.MinMaxRect(min.x, min.y, max.x, max.y), cursor, popup.sizeDelta * popup.localScale.x) - parent.rect.center;
            bool sameScene = player.Shard.Area == _area;
            // Routes are resolved only inside the player's current area, in the scene named
            // "Area_" plus the area id with an upper-cased first letter. Success fills _walkPoint.
            Scene scene = SceneManager.GetSceneByName("Area_" + _area[0].ToString().ToUpperInvariant() + _area.Substring(1));
            bool walkable = sameScene && SelroFen.Gameplay.MapNavigation.TryResolve(scene, _point, player.transform.position, player.GetComponent<UnityEngine.AI.NavMeshAgent>(), out _walkPoint);
            bool compass = InventoryState.Entries.Any(static e => e.ItemId == "portal_compass" && e.Quantity > 0);
            bool levelOk = TamerProgressState.Level >= region.minimumLevel;
            walk.interactable  = walkable && !player.ClientInDomain;
            teleport.interactable =
                compass && levelOk && !player.ClientInDomain && (!sameScene || walkable);
            coordinates.text = Mathf.RoundToInt(_point.x) + ", " + Mathf.RoundToInt(_point.z);
            walkLabel.text = L("Caminar", "Walk"); teleportLabel.text = "Teleport";
            // Reports the first failing condition in this order: compass, level, other area, no
            // route. Within the current area, a missing route also disables teleport.
            hint.text = !compass
                ? L("Necesitas la Brujula de portales.", "Portal Compass required.")
                : !levelOk ? L("Requiere nivel ", "Requires level ") + region.minimumLevel
                : !sameScene ? L("Caminar: solo en el mapa actual.", "Walk: current map only.")
                : !walkable ? L("No hay una ruta hasta este punto.", "No walking route to this point.")
                : L("Brujula reutilizable", "Reusable compass");
        }

        private void Walk()
        {
            if (!walk.interactable) return;
            PlayerShardController player = PlayerShardController.LocalInstance;
            Vector3 destination = _walkPoint;
            popup.gameObject.SetActive(false);
            MinimapController.Instance.CloseFullMap();
            if (player != null) player.StartCoroutine(BeginWalk(player, destination));
        }
        private static System.Collections.IEnumerator BeginWalk(PlayerShardController player, Vector3 point)
        {
            // Waits two frames after the map closes before starting guided movement. The null
            // check covers the player being destroyed meanwhile.
            yield return null; yield return null;
            if (player != null) player.TryStartGuidedMovement(point);
        }

        private void Teleport()
        {
            if (!teleport.interactable) return;
            popup.gameObject.SetActive(false);
            MinimapController.Instance.CloseFullMap();
            PlayerShardController.LocalInstance?.RequestMapTravel(_area, _point);
        }
    }
}
