/*
 * Drives the inventory panel. It filters InventoryState entries by tab and search text, sorts them
 * by rarity and name, and lays them out as a virtualized grid inside a ScrollRect: a small pool of
 * slot views is repositioned as the content scrolls, so there is not one view per item.
 * Initialize, run from Awake, must succeed before Refresh, RefreshVisible or LateUpdate do
 * anything. Refresh rebuilds _visible, resizes the content, binds the slots in view, then updates
 * the empty state and the detail preview. Selection, preview and the action menu all depend on
 * _visible, so each is rechecked after every refresh, and input-context flags follow panel
 * visibility and search focus.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SelroFen.Feralis;
using SelroFen.Inputs;
using SelroFen.Items;
using SelroFen.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace SelroFen.UI
{
    public sealed class InventoryPanelController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points here; stays null in batch
        /// mode because Awake returns early.
        /// </summary>
        public static InventoryPanelController Instance { get; private set; }
        /// <summary>
        /// An empty string means nothing is selected; Select raises SelectionChanged only when the
        /// id actually changes.
        /// </summary>
        public string SelectedItemId { get; private set; } = string.Empty;
        public event Action<string> SelectionChanged;

        [Header("Inventory browser")] public Button feralisTab;
        public TMPro.TMP_InputField searchField;
        public TMPro.TMP_Dropdown rarityOrder;
        public TMPro.TMP_Text[] tabLabels = Array.Empty<TMPro.TMP_Text>();
        public TMPro.TMP_Text emptyLabel, detailName, detailDescription, detailRarity;
        public Image detailIcon;
        public GameObject emptyStateRoot, detailRoot;
        public TMPro.TMP_Text emptyHint;
        public Image emptyIcon, detailRarityFrame;
        public Sprite emptyInventorySprite, emptySearchSprite;
        /// <summary>
        /// Item ids that filter 3 (the Feralis tab) accepts, taken from the data items of the
        /// acquisition recipes; compared ordinally.
        /// </summary>
        readonly HashSet<string> _feralisDataIds = new HashSet<string>(StringComparer.Ordinal);
        string _query = string.Empty;
        /// <summary>
        /// True only while this panel has switched text entry on, so ReleaseSearchFocus turns it
        /// off at most once per focus.
        /// </summary>
        bool _searchOwnsInput;
        /// <summary>
        /// Item shown in the detail area, set by hovering as well as by selection, so it can differ
        /// from SelectedItemId.
        /// </summary>
        string _previewItem = string.Empty;

        /// <summary>
        /// Recipes that are null or have no dataItem are skipped. The starting query is the field's
        /// trimmed text. _initialized is already true when Initialize calls this, so the closing
        /// RefreshBrowserLanguage performs a full Refresh.
        /// </summary>
        void InitializeBrowser()
        {
            var acquisition = Resources.Load<FeralisAcquisitionCatalog>("Feralis/FeralisAcquisition");
            if (acquisition != null)
                foreach (var recipe in acquisition.recipes)
                    if (recipe?.dataItem != null) _feralisDataIds.Add(recipe.dataItem.itemId);
            feralisTab?.onClick.AddListener(ShowFeralis);
            if (searchField != null) { _query = searchField.text.Trim(); searchField.onValueChanged.AddListener(SearchChanged); searchField.onSelect.AddListener(SearchSelected); searchField.onDeselect.AddListener(SearchDeselected); }
            rarityOrder?.onValueChanged.AddListener(OrderChanged);
            RefreshBrowserLanguage();
        }

        /// <summary>
        /// Removes exactly the listeners InitializeBrowser added; only reached from OnDestroy when
        /// initialization happened.
        /// </summary>
        void DisposeBrowser()
        {
            feralisTab?.onClick.RemoveListener(ShowFeralis);
            if (searchField != null) { searchField.onValueChanged.RemoveListener(SearchChanged); searchField.onSelect.RemoveListener(SearchSelected); searchField.onDeselect.RemoveListener(SearchDeselected); }
            rarityOrder?.onValueChanged.RemoveListener(OrderChanged);
        }
        /// <summary>
        /// Filter indices 0 to 3 also index tabFocus and the tab label texts.
        /// </summary>
        void ShowFeralis() => SetFilter(3);
        /// <summary>
        /// Reapplying the current filter closes the action menu, scrolls back to the top and reruns
        /// Refresh with the new query.
        /// </summary>
        void SearchChanged(string value) { _query = value.Trim(); SetFilter(_filter); }
        void OrderChanged(int _) => SetFilter(_filter);
        /// <summary>
        /// Marks text entry active in GameInputContext while the search field has focus;
        /// ReleaseSearchFocus clears it again.
        /// </summary>
        void SearchSelected(string _)
        {
            _searchOwnsInput = true;
            GameInputContext.SetTextEntryActive(true);
        }

        void SearchDeselected(string _) => ReleaseSearchFocus();

        /// <summary>
        /// Called on deselect, on disable and from Hide; the guard makes repeated calls harmless.
        /// </summary>
        void ReleaseSearchFocus()
        {
            if (!_searchOwnsInput)
                return;
            _searchOwnsInput = false;
            searchField?.DeactivateInputField();
            GameInputContext.SetTextEntryActive(false);
        }

        /// <summary>
        /// Filter 1 keeps consumables or items with a usable effect, 2 keeps quest items, 3 keeps
        /// Feralis data ids, 0 keeps all. Entries without a definition can match a search only when
        /// the query is empty. The search is a culture-aware substring test ignoring case and
        /// accents, so "pocion" finds "Poción".
        /// </summary>
        bool MatchesBrowser(InventoryEntrySnapshot entry, WorldItemDefinition definition)
        {
            if (_filter == 1 && (definition == null || (definition.category != ItemCategory.Consumable && !definition.HasUsableEffect))) return false;
            if (_filter == 2 && (definition == null || definition.category != ItemCategory.Quest)) return false;
            if (_filter == 3 && !_feralisDataIds.Contains(entry.ItemId)) return false;
            return string.IsNullOrEmpty(_query) || (definition != null && CultureInfo.CurrentCulture.CompareInfo.IndexOf(definition.LocalizedDisplayName, _query, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0);
        }

        /// <summary>
        /// Unknown items rank as rarity -1. When the dropdown is at option 0 ("highest") the rarity
        /// result is negated: rarities 3 and 1 give a positive CompareTo, negated so the rarity-3
        /// item comes first. Ties fall to the localized name, then to the ordinal id, so the order
        /// is always total.
        /// </summary>
        int CompareBrowser(InventoryEntrySnapshot a, InventoryEntrySnapshot b)
        {
            WorldItemDefinition da = null, db = null;
            if (catalog != null) { catalog.TryGet(a.ItemId, out da); catalog.TryGet(b.ItemId, out db); }
            var rarity = (da == null ? -1 : (int)da.rarity).CompareTo(db == null ? -1 : (int)db.rarity);
            if (rarity != 0) return rarityOrder != null && rarityOrder.value == 0 ? -rarity : rarity;
            var name = StringComparer.CurrentCultureIgnoreCase.Compare(da?.LocalizedDisplayName, db?.LocalizedDisplayName);
            return name == 0 ? StringComparer.Ordinal.Compare(a.ItemId, b.ItemId) : name;
        }

        void RefreshBrowserLanguage()
        {
            // The fourth label is the same in both languages; tab labels beyond four are left
            // untouched.
            var labels = new[] { LocalizationService.Select("Todos", "All"), LocalizationService.Select("Usables", "Usable"), LocalizationService.Select("Mision", "Quest"), "Feralis" };
            for (var i = 0; i < tabLabels.Length && i < labels.Length; i++) if (tabLabels[i] != null) tabLabels[i].text = labels[i];
            if (searchField != null && searchField.placeholder is TMPro.TMP_Text placeholder) placeholder.text = LocalizationService.Select("Buscar objeto...", "Search items...");
            if (rarityOrder != null)
            {
                // The chosen index is saved before the options are rebuilt and restored with
                // SetValueWithoutNotify, so a language change keeps the sort order without firing
                // OrderChanged.
                var selectedRarityOrder = rarityOrder.value;
                rarityOrder.ClearOptions();
                rarityOrder.AddOptions(new List<string>
                {
                    LocalizationService.Select("Rareza: mayor", "Rarity: highest"),
                    LocalizationService.Select("Rareza: menor", "Rarity: lowest")
                });
                rarityOrder.SetValueWithoutNotify(selectedRarityOrder);
                rarityOrder.RefreshShownValue();
            }
            // Localized names feed both the search and the sort, so the list is rebuilt after a
            // language change.
            Refresh();
        }

        /// <summary>
        /// The empty-state text picks in order: a non-empty query gives "no results", filter 0
        /// gives "inventory empty", any other tab gives "category empty".
        /// </summary>
        void UpdateBrowserPresentation()
        {
            var empty = _visible.Count == 0;
            if (emptyStateRoot != null) emptyStateRoot.SetActive(empty);
            if (emptyLabel != null)
            {
                emptyLabel.gameObject.SetActive(empty);
                emptyLabel.text = !string.IsNullOrEmpty(_query) ? LocalizationService.Select("Sin resultados", "No results") : _filter == 0 ? LocalizationService.Select("Tu inventario esta vacio", "Your inventory is empty") : LocalizationService.Select("No hay objetos en esta categoria", "No items in this category");
            }
            if (emptyHint != null) emptyHint.text = !string.IsNullOrEmpty(_query) ? LocalizationService.Select("Prueba otro nombre o borra la busqueda.", "Try another name or clear the search.") : _filter == 0 ? LocalizationService.Select("Los objetos que recojas apareceran aqui.", "Items you collect will appear here.") : LocalizationService.Select("Puedes revisar tus objetos en Todos.", "You can check your items in All.");
            if (emptyIcon != null) emptyIcon.sprite = !string.IsNullOrEmpty(_query) ? emptySearchSprite : emptyInventorySprite;
            if (detailRoot != null) detailRoot.SetActive(!empty);
            // The scrollbar shows only when there are items and it is either set to Permanent or
            // the content is taller than the viewport.
            if (scroll?.verticalScrollbar != null) scroll.verticalScrollbar.gameObject.SetActive(!empty && (scroll.verticalScrollbarVisibility == ScrollRect.ScrollbarVisibility.Permanent || scroll.content.rect.height > scroll.viewport.rect.height));
            if (empty) _actions?.Close();
            // If the previewed item has left the list, the preview moves to the first visible
            // entry, or to an empty id, which makes PreviewItem show placeholder texts.
            if (!_visible.Exists(entry => entry.ItemId == _previewItem)) _previewItem = _visible.Count > 0 ? _visible[0].ItemId : string.Empty;
            PreviewItem(_previewItem);
        }

        void PreviewItem(string id)
        {
            _previewItem = id;
            WorldItemDefinition definition = null;
            if (catalog != null && !string.IsNullOrEmpty(id)) catalog.TryGet(id, out definition);
            if (detailIcon != null) { detailIcon.sprite = definition?.icon; detailIcon.enabled = detailIcon.sprite != null; }
            if (detailName != null) detailName.text = definition != null ? definition.LocalizedDisplayName : LocalizationService.Select("Tu inventario", "Your inventory");
            if (detailDescription != null) detailDescription.text = definition != null ? definition.LocalizedDescription : LocalizationService.Select("Pasa el cursor sobre un objeto para ver sus detalles.", "Hover over an item to see its details.");
            // The Spanish name comes from a six-entry table indexed by the rarity value; English
            // uses the enum name.
            if (detailRarity != null) detailRarity.text = definition == null ? string.Empty : LocalizationService.Select(new[] { "Normal", "Comun", "Raro", "Especial", "Epico", "Legendario" }[(int)definition.rarity], definition.rarity.ToString());
            // The frame sprite changes only when the rarity has a matching entry in rarityFrames;
            // otherwise the previous sprite stays.
            if (detailRarityFrame != null) { detailRarityFrame.enabled = definition != null; if (definition != null && (int)definition.rarity < rarityFrames.Length) detailRarityFrame.sprite = rarityFrames[(int)definition.rarity]; }
        }
        public Sprite questFrame;
        public GameObject[] tabFocus = Array.Empty<GameObject>(), unusedTabs = Array.Empty<GameObject>();
        public Sprite[] rarityFrames = Array.Empty<Sprite>();
        public GameObject panel;
        public ScrollRect scroll;
        public InventorySlotView template;
        public Button allTab, consumableTab, questTab;
        public WorldItemCatalog catalog;
        /// <summary>
        /// Filtered and sorted entries; an entry's position in this list is its grid cell index.
        /// </summary>
        readonly List<InventoryEntrySnapshot> _visible = new List<InventoryEntrySnapshot>();
        /// <summary>
        /// Reusable slot views; the pool grows as needed and is never trimmed.
        /// </summary>
        readonly List<InventorySlotView> _pool = new List<InventorySlotView>();
        int _filter, _columns;
        GridLayoutGroup _grid;
        /// <summary>
        /// Cell size, spacing and padding copied from the GridLayoutGroup before it is disabled,
        /// then used for manual placement.
        /// </summary>
        Vector2 _cell, _spacing;
        RectOffset _padding;
        /// <summary>
        /// Viewport size at the last layout; LateUpdate compares against it to detect resizes.
        /// </summary>
        float _lastWidth, _lastHeight;
        bool _initialized;
        InventoryActionMenu _actions;

        /// <summary>
        /// In batch mode the component disables itself and never initializes.
        /// </summary>
        void Awake()
        {
            if (Application.isBatchMode)
            {
                enabled = false;
                return;
            }

            Instance = this;
            Initialize();
            if (panel != null) panel.SetActive(true);
        }

        /// <summary>
        /// Runs once, and only when scroll and template are assigned; otherwise _initialized stays
        /// false and every refresh path is a no-op. The grid and any ContentSizeFitter are disabled
        /// so they do not override manual cell positions. The content is anchored to the top with a
        /// top-left pivot, so anchoredPosition.y grows as the user scrolls down and cells sit at
        /// negative y.
        /// </summary>
        void Initialize()
        {
            if (_initialized || scroll == null || template == null) return;
            _initialized = true;
            _grid = scroll.content.GetComponent<GridLayoutGroup>();
            _cell = _grid.cellSize;
            _spacing = _grid.spacing;
            _padding = _grid.padding;
            _grid.enabled = false;
            var fitter = scroll.content.GetComponent<ContentSizeFitter>();
            if (fitter != null) fitter.enabled = false;
            scroll.content.pivot = new Vector2(0f, 1f);
            scroll.content.anchorMin = new Vector2(0f, 1f);
            scroll.content.anchorMax = new Vector2(1f, 1f);
            scroll.content.sizeDelta = new Vector2(0f, scroll.content.sizeDelta.y);
            template.gameObject.SetActive(false);
            // Hides every existing child, including the template, because only pooled views should
            // be shown.
            foreach (Transform child in scroll.content) child.gameObject.SetActive(false);
            foreach (var tab in unusedTabs) if (tab != null) tab.SetActive(false);
            allTab.onClick.AddListener(ShowAll); consumableTab.onClick.AddListener(ShowConsumables); questTab.onClick.AddListener(ShowQuest);
            InitializeBrowser();
            scroll.onValueChanged.AddListener(OnScroll);
            _actions = gameObject.AddComponent<InventoryActionMenu>();
            _actions.Build(this, template.count.font);
        }

        void OnEnable()
        {
            InventoryState.Changed += Refresh;
            LocalizationService.LanguageChanged += RefreshBrowserLanguage;
            // Reports the panel as open only when initialization succeeded and the panel is
            // actually visible.
            GameInputContext.SetInventoryPanelOpen(_initialized && panel != null && panel.activeInHierarchy);
            Refresh();
        }

        void OnDisable()
        {
            InventoryState.Changed -= Refresh;
            LocalizationService.LanguageChanged -= RefreshBrowserLanguage;
            ReleaseSearchFocus();
            GameInputContext.SetInventoryPanelOpen(false);
        }

        void OnDestroy()
        {
            if (_initialized)
            {
                allTab.onClick.RemoveListener(ShowAll); consumableTab.onClick.RemoveListener(ShowConsumables); questTab.onClick.RemoveListener(ShowQuest);
                DisposeBrowser();
                scroll.onValueChanged.RemoveListener(OnScroll);
            }

            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Does nothing while an NPC interaction is open; opening also reports the state and
        /// refreshes.
        /// </summary>
        public void Toggle()
        {
            if (panel == null || GameInputContext.IsNpcInteractionOpen) return;
            if (panel.activeSelf) Hide();
            else { panel.SetActive(true); GameInputContext.SetInventoryPanelOpen(true); Refresh(); }
        }

        public void Hide()
        {
            ReleaseSearchFocus();
            _actions?.Close();
            if (panel != null) panel.SetActive(false);
            GameInputContext.SetInventoryPanelOpen(false);
        }

        public void OnActionResult(long revision, bool success, string message) => _actions?.Receive(revision, success, message);
        void ShowAll() => SetFilter(0);
        void ShowConsumables() => SetFilter(1);
        void ShowQuest() => SetFilter(2);
        /// <summary>
        /// A normalized position of 1 is the top of the ScrollRect, so each tab change starts at
        /// the first row.
        /// </summary>
        void SetFilter(int value) { _actions?.Close(); _filter = value; scroll.verticalNormalizedPosition = 1f; Refresh(); }
        void OnScroll(Vector2 _) => RefreshVisible();

        /// <summary>
        /// Ascending rarity with unknown items at -1, then the raw displayName (or the id when
        /// there is no definition) ignoring case, then the ordinal id; unlike CompareBrowser it has
        /// no descending option and no localization.
        /// </summary>
        public static int Compare(InventoryEntrySnapshot a, InventoryEntrySnapshot b, WorldItemCatalog catalog)
        {
            WorldItemDefinition da = null, db = null;
            if (catalog != null)
            {
                catalog.TryGet(a.ItemId, out da);
                catalog.TryGet(b.ItemId, out db);
            }
            var rarity = (da == null ? -1 : (int)da.rarity).CompareTo(db == null ? -1 : (int)db.rarity);

            if (rarity != 0) return rarity;

            var name = StringComparer.OrdinalIgnoreCase.Compare(da != null ? da.displayName : a.ItemId, db != null ? db.displayName : b.ItemId);

            return name == 0 ? StringComparer.Ordinal.Compare(a.ItemId, b.ItemId) : name;
        }

        public void Refresh()
        {
            if (Application.isBatchMode) return;
            if (!_initialized) return;
            _visible.Clear();
            foreach (var e in InventoryState.Entries)
            {
                WorldItemDefinition d = null;
                if (catalog != null) catalog.TryGet(e.ItemId, out d);
                if (MatchesBrowser(e, d)) _visible.Add(e);
            }
            _visible.Sort(CompareBrowser);
            _actions?.OnInventoryChanged();
            // Clears a selection that the current filter hides; false skips a RefreshVisible
            // because one follows below.
            if (!_visible.Exists(entry => entry.ItemId == SelectedItemId)) Select(string.Empty, false);
            // Tab objects that contain text have their Image toggled as a highlight; others are
            // shown only for the active filter.
            for (var i = 0; i < tabFocus.Length; i++) if (tabFocus[i] != null)
            {
                if (tabFocus[i].GetComponentInChildren<TMPro.TMP_Text>(true) != null)
                {
                    var image = tabFocus[i].GetComponent<Image>();
                    if (image != null) image.enabled = i == _filter;
                }
                else tabFocus[i].SetActive(i == _filter);
            }
            ResizeContent();
            RefreshVisible();
            UpdateBrowserPresentation();
        }

        /// <summary>
        /// Re-lays out the grid when the viewport size changes, for example after a window resize.
        /// </summary>
        void LateUpdate()
        {
            if (!_initialized || panel == null || !panel.activeInHierarchy) return;
            if (!Mathf.Approximately(_lastWidth, scroll.viewport.rect.width) || !Mathf.Approximately(_lastHeight, scroll.viewport.rect.height)) { ResizeContent(); RefreshVisible(); }
        }

        /// <summary>
        /// Example: width 500, horizontal padding 20, spacing 10, cell 90 gives floor(490/100) = 4
        /// columns; 9 items make 3 rows and a height of 20 + 3 * 100 - 10 = 310 with 10 + 10
        /// vertical padding. The scroll offset is then clamped so the content never scrolls past
        /// its end.
        /// </summary>
        void ResizeContent()
        {
            _lastWidth = scroll.viewport.rect.width; _lastHeight = scroll.viewport.rect.height;
            _columns = Mathf.Max(1, Mathf.FloorToInt((_lastWidth - _padding.horizontal + _spacing.x) / (_cell.x + _spacing.x)));
            var rows = (_visible.Count + _columns - 1) / _columns;
            var height = _padding.vertical + rows * (_cell.y + _spacing.y) - (rows > 0 ? _spacing.y : 0f);
            scroll.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(0f, height));
            var p = scroll.content.anchoredPosition; p.y = Mathf.Clamp(p.y, 0f, Mathf.Max(0f, height - _lastHeight)); scroll.content.anchoredPosition = p;
        }

        /// <summary>
        /// With top padding 10 and a row pitch of 100, an offset of 250 gives first row
        /// floor(240/100) = 2. When items exist, the logical count is padded to at least one screen
        /// of cells, drawn with BindEmpty. Views cover the viewport's rows plus two more, so partly
        /// visible rows at both edges are filled.
        /// </summary>
        void RefreshVisible()
        {
            if (!_initialized || panel == null || !panel.activeInHierarchy || _columns < 1) return;
            var first = Mathf.Max(0, Mathf.FloorToInt((scroll.content.anchoredPosition.y - _padding.top) / (_cell.y + _spacing.y)));
            var visibleRows = Mathf.Max(1, Mathf.FloorToInt((_lastHeight - _padding.vertical + _spacing.y) / (_cell.y + _spacing.y)));
            var logical = _visible.Count == 0 ? 0 : Math.Max(_visible.Count, visibleRows * _columns);
            var start = Math.Min(logical, first * _columns);
            var count = Math.Min(logical - start, (Mathf.CeilToInt(scroll.viewport.rect.height / (_cell.y + _spacing.y)) + 2) * _columns);
            while (_pool.Count < count) _pool.Add(Instantiate(template, scroll.content));
            for (var i = 0; i < _pool.Count; i++)
            {
                var view = _pool[i]; view.gameObject.SetActive(i < count);
                if (i >= count) continue;
                var index = start + i;
                if (index < _visible.Count)
                {
                    var e = _visible[index]; WorldItemDefinition d = null; if (catalog != null) catalog.TryGet(e.ItemId, out d);
                    var rarityIndex = d != null ? (int)d.rarity : 0;
                    // Quest items always use questFrame; others use the frame for their rarity, or
                    // none if it is out of range.
                    var frame = d != null && d.category == ItemCategory.Quest ? questFrame : rarityIndex >= 0 && rarityIndex < rarityFrames.Length ? rarityFrames[rarityIndex] : null;
                    view.Bind(e, d, frame, e.ItemId == SelectedItemId, SelectItem, PreviewItem);
                }
                else view.BindEmpty();
                var t = (RectTransform)view.transform; t.pivot = t.anchorMin = t.anchorMax = new Vector2(0f, 1f); t.sizeDelta = _cell;
                // Column is index % _columns and row is index / _columns, offset by padding and
                // stepped by cell plus spacing.
                t.anchoredPosition = new Vector2(_padding.left + index % _columns * (_cell.x + _spacing.x), -_padding.top - index / _columns * (_cell.y + _spacing.y));
            }
        }

        /// <summary>
        /// Click handler given to each slot: it selects and previews the item, then opens the
        /// action menu with that entry's quantity.
        /// </summary>
        void SelectItem(string id)
        {
            Select(id, true);
            PreviewItem(id);
            var entry = _visible.Find(candidate => candidate.ItemId == id);
            WorldItemDefinition definition = null;
            if (catalog != null) catalog.TryGet(id, out definition);
            _actions?.Show(id, definition, entry.Quantity);
        }

        void Select(string id, bool refresh)
        {
            if (SelectedItemId != id) { SelectedItemId = id; SelectionChanged?.Invoke(id); }
            // The visible slots are rebound so the selection highlight follows the new id.
            if (refresh) RefreshVisible();
        }
    }
}
