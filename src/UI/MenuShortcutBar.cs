/*
 * Runs a HUD bar of four menu shortcuts. Button clicks and a C key action both go into Toggle,
 * which checks CanUse and then calls the matching menu's controller. CanUse refuses while a
 * blocking panel, an NPC interaction, the settings profile, chat typing or a focused InputField is
 * active. It also refuses when the input profile belongs to another menu or when a different
 * shortcut's panel is already open. Each frame, Update refreshes buttons and drives a delayed,
 * fading tooltip for the hovered button, and LateUpdate places that tooltip and keeps it inside
 * the root canvas. The bar binds each button in Awake, and each button forwards clicks and pointer
 * enter/exit back to the bar.
 */
using System;
using SelroFen.Localization;
using SelroFen.Missions;
using SelroFen.Inputs;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using TMPro;

namespace SelroFen.UI
{
    /// <summary>
    /// Standard menu shortcut bar: Inventory=I, Feralis=C, Map=M, Quests=J.
    /// Buttons and the keyboard toggle through one path, opening only one panel at a time.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(100)]
    public sealed class MenuShortcutBar : MonoBehaviour
    {
        /// <summary>
        /// Null entries are skipped wherever this array is walked.
        /// </summary>
        public MenuShortcutButton[] shortcuts = Array.Empty<MenuShortcutButton>();
        /// <summary>
        /// Panel maps each menu to one of these; a null panel makes CanUse false for that menu.
        /// </summary>
        public GameObject inventoryPanel, feralisPanel, mapPanel, missionsPanel;
        /// <summary>
        /// Any active entry hides the whole bar and makes CanUse false for every menu.
        /// </summary>
        public GameObject[] blockingPanels = Array.Empty<GameObject>();
        public CanvasGroup barGroup;
        public CanvasGroup tooltipGroup;
        public RectTransform tooltipRect, tooltipClearance;
        public TMP_Text tooltipTitle, tooltipBody, tooltipKey;
        /// <summary>
        /// Seconds of unscaled time between BeginHover and the tooltip starting to fade in.
        /// </summary>
        [Min(0f)] public float hoverDelay = .45f;
        /// <summary>
        /// Time for the tooltip alpha to go from 0 to 1. At .12 and 60 fps it rises about 0.14 per
        /// frame, so it is fully shown in roughly eight frames.
        /// </summary>
        [Min(.01f)] public float fadeSeconds = .12f;
        MenuShortcutButton _hovered;
        float _hoverAt;
        bool _tooltipOpen;
        InputAction _feralisAction;
        RectTransform _canvasRect;
        /// <summary>
        /// Tooltip text is rebuilt only when the menu, its open state or the language differs from
        /// these cached values.
        /// </summary>
        HudMenu _lastMenu;
        bool _lastOpen, _lastSpanish;

        void Awake()
        {
            // In batch mode the bar deactivates itself before binding anything.
            if (Application.isBatchMode)
            {
                gameObject.SetActive(false);
                return;
            }
            var canvas = GetComponentInParent<Canvas>();
            // The root canvas rect is the coordinate space for clamping; without it
            // PositionTooltip does nothing.
            _canvasRect = canvas != null ? canvas.rootCanvas.transform as RectTransform : null;
            foreach (var shortcut in shortcuts)
                if (shortcut != null)
                    shortcut.Bind(this);
            // Only C gets its own action here. It is created in Awake so it exists before OnEnable
            // enables it.
            _feralisAction = new InputAction("ToggleFeralisMenu", binding: "<Keyboard>/c");
            _feralisAction.performed += OnFeralisKey;
            HideTooltip();
            if (tooltipGroup != null)
            {
                // The tooltip never takes raycasts or interaction, so it cannot steal clicks or
                // pointer events.
                tooltipGroup.blocksRaycasts = false;
                tooltipGroup.interactable = false;
            }
        }

        void OnEnable() { _feralisAction?.Enable(); }

        void OnDisable()
        {
            // Disabling drops the hover so a stale tooltip does not reappear when the bar is
            // enabled again.
            _feralisAction?.Disable();
            _hovered = null;
            HideTooltip();
        }

        void OnDestroy()
        {
            HideTooltip();
            // Unbind removes each button's click listener and clears its link to this bar.
            foreach (var shortcut in shortcuts)
                if (shortcut != null)
                    shortcut.Unbind();
            _feralisAction?.Dispose();
        }

        void OnFeralisKey(InputAction.CallbackContext context) => Toggle(HudMenu.Feralis);

        public bool IsOpen(HudMenu menu)
        {
            var panel = Panel(menu);
            // Uses activeInHierarchy, so a panel whose parent is inactive counts as closed.
            return panel != null && panel.activeInHierarchy;
        }

        GameObject Panel(HudMenu menu) => menu == HudMenu.Inventory ? inventoryPanel
            : menu == HudMenu.Feralis ? feralisPanel
            : menu == HudMenu.Map ? mapPanel : missionsPanel;

        /// <summary>
        /// Input profile expected while the given menu is the current context; the inventory shares
        /// Gameplay.
        /// </summary>
        static GameInputProfile Profile(HudMenu menu) => menu == HudMenu.Inventory ? GameInputProfile.Gameplay
            : menu == HudMenu.Feralis ? GameInputProfile.TeamPanel
            : menu == HudMenu.Map ? GameInputProfile.MapPanel
            : GameInputProfile.MissionPanel;

        bool HasBlockingPanel()
        {
            if (GameInputContext.IsNpcInteractionOpen || GameInputContext.Current == GameInputProfile.SettingsPanel)
                return true;
            foreach (var panel in blockingPanels)
                if (panel != null && panel.activeInHierarchy)
                    return true;
            return false;
        }

        /// <summary>Returns true only while the target menu may be toggled; owned modal flows block input.</summary>
        public bool CanUse(HudMenu menu)
        {
            if (!isActiveAndEnabled || Application.isBatchMode || Panel(menu) == null || HasBlockingPanel() || ChatService.IsTyping)
                return false;
            var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (selected != null && selected.GetComponentInParent<InputField>() != null)
                return false;
            var profile = GameInputContext.Current;
            // Toggling is allowed from Gameplay or from the menu's own profile, which is how an
            // open menu can close itself. For example, with the map open the profile is MapPanel,
            // so J is refused.
            if (profile != GameInputProfile.Gameplay && profile != Profile(menu))
                return false;
            // A different shortcut's panel being open blocks this menu, so shortcuts open only one
            // panel at a time.
            foreach (var shortcut in shortcuts)
                if (shortcut != null && shortcut.menu != HudMenu.None && shortcut.menu != menu && IsOpen(shortcut.menu))
                    return false;
            return true;
        }

        public void Toggle(HudMenu menu)
        {
            if (!CanUse(menu))
                return;
            // Inventory and Map let their controllers decide open or close; Feralis and Missions
            // choose show or hide from IsOpen.
            switch (menu)
            {
                case HudMenu.Inventory:
                    InventoryPanelController.Instance?.Toggle();
                    break;
                case HudMenu.Feralis:
                    if (IsOpen(menu)) FeralisTeamPanelController.Instance?.Hide();
                    else FeralisTeamPanelController.Instance?.ShowActiveFeralis();
                    break;
                case HudMenu.Map:
                    MinimapController.Instance?.RequestFullMap();
                    break;
                case HudMenu.Missions:
                    if (IsOpen(menu)) MissionHudController.HideMissionPanel();
                    else MissionHudController.ShowMissionPanel();
                    break;
            }
            // Refreshing right away updates the indicators and the tooltip text in the same frame
            // as the click or key press.
            RefreshButtons();
            if (_hovered != null) UpdateTooltipText();
        }

        void Update()
        {
            RefreshButtons();
            // The hover is dropped as soon as its menu becomes unusable or its button is hidden.
            if (_hovered == null || !CanUse(_hovered.menu) || !_hovered.gameObject.activeInHierarchy)
            {
                _hovered = null;
                HideTooltip();
                return;
            }
            if (Time.unscaledTime < _hoverAt)
                return;
            // Text is rebuilt on the first show and whenever the cached menu, open state or
            // language changes.
            if (!_tooltipOpen || _lastMenu != _hovered.menu || _lastOpen != IsOpen(_hovered.menu)
                || _lastSpanish != LocalizationService.IsSpanish)
                UpdateTooltipText();
            _tooltipOpen = true;
            if (tooltipGroup != null)
                tooltipGroup.alpha = Mathf.MoveTowards(tooltipGroup.alpha, 1f, Time.unscaledDeltaTime / Mathf.Max(.01f, fadeSeconds));
            if (tooltipRect != null && tooltipGroup != null)
                tooltipRect.localScale = Vector3.one * Mathf.Lerp(.96f, 1f, tooltipGroup.alpha);
        }

        /// <summary>
        /// Positioning runs after every Update this frame, so it uses the latest button layout.
        /// </summary>
        void LateUpdate() { if (_tooltipOpen) PositionTooltip(); }

        void RefreshButtons()
        {
            bool blocked = HasBlockingPanel();
            if (barGroup != null)
            {
                barGroup.alpha = blocked ? 0f : 1f;
                barGroup.blocksRaycasts = !blocked;
                barGroup.interactable = !blocked;
            }
            foreach (var shortcut in shortcuts)
            {
                if (shortcut == null)
                    continue;
                if (shortcut.button != null)
                    shortcut.button.interactable = CanUse(shortcut.menu);
                bool open = IsOpen(shortcut.menu);
                // SetActive is called only when the state differs, to avoid redundant activation
                // each frame.
                if (shortcut.selectedIndicator != null && shortcut.selectedIndicator.activeSelf != open)
                    shortcut.selectedIndicator.SetActive(open);
            }
        }

        public void BeginHover(MenuShortcutButton entry)
        {
            if (entry == null || !CanUse(entry.menu))
                return;
            // Hovering a new button hides the current tooltip and restarts the delay.
            HideTooltip();
            _hovered = entry;
            _hoverAt = Time.unscaledTime + hoverDelay;
        }

        public void EndHover(MenuShortcutButton entry)
        {
            // Exits from a button other than the current hover are ignored, for example a late
            // exit from the previous button after the next one was entered.
            if (_hovered != entry)
                return;
            _hovered = null;
            HideTooltip();
        }

        void HideTooltip()
        {
            _tooltipOpen = false;
            if (tooltipGroup != null) tooltipGroup.alpha = 0f;
            if (tooltipRect != null) tooltipRect.localScale = Vector3.one;
        }

        /// <summary>
        /// Any menu other than Inventory, Feralis or Map falls through to "J".
        /// </summary>
        public static string KeyLabel(HudMenu menu) => menu == HudMenu.Inventory ? "I"
            : menu == HudMenu.Feralis ? "C" : menu == HudMenu.Map ? "M" : "J";
        public static string Title(HudMenu menu) => menu == HudMenu.Inventory
            ? (LocalizationService.IsSpanish ? "Inventario" : "Inventory")
            : menu == HudMenu.Feralis ? "Feralis"
            : menu == HudMenu.Map ? (LocalizationService.IsSpanish ? "Mapa" : "Map")
            : LocalizationService.IsSpanish ? "Misiones" : "Quests";
        public string Description(HudMenu menu)
        {
            string key = KeyLabel(menu);
            // The English text flips its verbs depending on the current open state.
            if (!LocalizationService.IsSpanish)
                return $"Press <b>{key}</b> or click here to {(IsOpen(menu) ? "close" : "open")} this menu.\n" +
                       $"Use either one to {(IsOpen(menu) ? "open" : "close")} it again.";
            string target = menu == HudMenu.Inventory ? "el inventario" : menu == HudMenu.Feralis ? "tus Feralis"
                : menu == HudMenu.Map ? "el mapa" : "las misiones";
            return $"Para {(IsOpen(menu) ? "ocultar" : "mostrar")} {target}, presiona <b>{key}</b> o haz clic aqui.\n" +
                   "Usa lo mismo para abrir y cerrar este menu.";
        }
        void UpdateTooltipText()
        {
            if (_hovered == null)
                return;
            _lastMenu = _hovered.menu;
            _lastOpen = IsOpen(_lastMenu);
            _lastSpanish = LocalizationService.IsSpanish;
            if (tooltipTitle != null) tooltipTitle.text = Title(_lastMenu);
            if (tooltipKey != null) tooltipKey.text = KeyLabel(_lastMenu);
            if (tooltipBody != null) tooltipBody.text = Description(_lastMenu);
        }

        void PositionTooltip()
        {
            if (tooltipRect == null || _hovered == null || _canvasRect == null)
                return;
            var button = _hovered.hoverVisual != null ? _hovered.hoverVisual : _hovered.transform as RectTransform;
            // Anchors the tooltip 10 units above the top centre of the button's own rect.
            tooltipRect.position = button.TransformPoint(new Vector3(button.rect.center.x, button.rect.yMax + 10f, 0f));
            // If any child of the clearance rect is active, the tooltip is raised to at least 24
            // units above that rect's top, compared in root canvas space.
            if (tooltipClearance != null && tooltipClearance.gameObject.activeInHierarchy)
            {
                bool activeChild = false;
                for (int i = 0; i < tooltipClearance.childCount; i++)
                    activeChild |= tooltipClearance.GetChild(i).gameObject.activeInHierarchy;
                if (activeChild)
                {
                    Vector3 clear = _canvasRect.InverseTransformPoint(tooltipClearance.TransformPoint(new Vector3(
                        tooltipClearance.rect.center.x, tooltipClearance.rect.yMax + 24f, 0f)));
                    Vector3 local = _canvasRect.InverseTransformPoint(tooltipRect.position);
                    local.y = Mathf.Max(local.y, clear.y);
                    tooltipRect.position = _canvasRect.TransformPoint(local);
                }
            }
            // Clamps the tooltip with a 10-unit margin, checking left before right and top before
            // bottom. Example: with bounds.max.y at 545 and area.yMax at 540, correction.y is 540
            // - 10 - 545 = -15.
            var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(_canvasRect, tooltipRect);
            var area = _canvasRect.rect;
            Vector3 correction = Vector3.zero;
            if (bounds.min.x < area.xMin + 10f) correction.x = area.xMin + 10f - bounds.min.x;
            else if (bounds.max.x > area.xMax - 10f) correction.x = area.xMax - 10f - bounds.max.x;
            if (bounds.max.y > area.yMax - 10f) correction.y = area.yMax - 10f - bounds.max.y;
            else if (bounds.min.y < area.yMin + 10f) correction.y = area.yMin + 10f - bounds.min.y;
            // The correction is in canvas-local units, so it is converted to a world vector before
            // moving the tooltip.
            tooltipRect.position += _canvasRect.TransformVector(correction);
        }
    }

    [DisallowMultipleComponent]
    public sealed class MenuShortcutButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public HudMenu menu;
        public Button button;
        public GameObject selectedIndicator;
        public RectTransform hoverVisual;
        MenuShortcutBar _bar;

        /// <summary>
        /// Unbinding first means a repeated Bind does not add a second click listener.
        /// </summary>
        public void Bind(MenuShortcutBar bar)
        {
            Unbind();
            _bar = bar;
            if (menu == HudMenu.Missions)
                NotificationBadge.Attach(button, NotificationTopic.Missions);
            if (button != null)
                button.onClick.AddListener(Activate);
        }

        public void Unbind()
        {
            if (button != null)
                button.onClick.RemoveListener(Activate);
            // Ending the hover on unbind keeps the bar from holding a reference to a detached
            // button.
            if (_bar != null)
                _bar.EndHover(this);
            _bar = null;
        }

        void Activate()
        {
            if (_bar != null)
                _bar.Toggle(menu);
        }
        public void OnPointerEnter(PointerEventData eventData)
        {
            if (_bar != null)
                _bar.BeginHover(this);
        }
        public void OnPointerExit(PointerEventData eventData)
        {
            if (_bar != null)
                _bar.EndHover(this);
        }
        /// <summary>
        /// A hidden button ends its hover so the tooltip closes at once.
        /// </summary>
        void OnDisable()
        {
            if (_bar != null)
                _bar.EndHover(this);
        }
        void OnDestroy() => Unbind();
    }
}
