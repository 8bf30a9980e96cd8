/*
 * Collects newly acquired inventory entries into a pending queue, merging repeats of the same
 * item, and once no new entries have arrived for a short pause, shows them in a panel, up to
 * visibleRows at a time. An empty-chest notification shows the same panel with an empty message
 * instead of rows. When the panel is hidden, Update takes items from the front of the queue and
 * calls Show. Show fills reused rows from the item catalog and sizes the panel inside its parent
 * through FitPanel. AdvancePresentation then runs each frame: staggered entrance, a hold with a
 * draining lifetime bar, a fade-out, and finally Dismiss. Anything still queued appears in a later
 * panel.
 */
using SelroFen.Localization;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SelroFen.Items;
using System;
using System.Collections.Generic;

namespace SelroFen.UI
{
    [DisallowMultipleComponent]
    public sealed class ChestRewardTooltip : MonoBehaviour
    {
        /// <summary>
        /// Cached references into one cloned rowTemplate, plus the entry it currently shows; Show
        /// reuses these so clones are only ever added, never destroyed.
        /// </summary>
        private sealed class Row
        {
            public RectTransform Slot, Visual;
            public CanvasGroup Group;
            public Image Icon, Accent, Frame;
            public TMP_Text Name, Quantity, Fallback;
            public InventoryEntrySnapshot Entry;
        }
        [Min(0.01f)]
        public float entranceSeconds = 0.22f, rowSeconds = 0.30f, rowInterval = 0.09f;
        [Min(0f)]
        public float riseDistance = 22f;
        [Min(160f)]
        public float maximumHeight = 430f;
        [Range(1, 5)]
        public int visibleRows = 4;
        public RectTransform panel;
        public CanvasGroup panelGroup;
        public TMP_Text title, subtitle, footer, emptyMessage;
        public Button closeButton;
        public ScrollRect scroll;
        public RectTransform rowTemplate;
        public Image lifetimeFill;
        const float HoldAfterEntranceSeconds = 2f, ExitSeconds = 0.25f;
        /// <summary>
        /// Items waiting to be shown; one entry per ItemId, because Enqueue adds quantities
        /// together instead of appending duplicates.
        /// </summary>
        readonly List<InventoryEntrySnapshot> _pending = new List<InventoryEntrySnapshot>();
        readonly List<Row> _rows = new List<Row>();
        readonly Vector3[] _corners = new Vector3[4];
        /// <summary>
        /// Unscaled time before which Update will not open a batch; each Enqueue or empty chest
        /// pushes it 0.12 s ahead, so bursts of acquisitions end up in one panel.
        /// </summary>
        float _batchReady;
        bool _emptyChest;
        WorldItemCatalog _catalog;
        /// <summary>
        /// Number of active rows in the current panel; zero means the empty-chest layout.
        /// </summary>
        int _count;
        float _elapsed;
        bool _animating;
        RectTransform _host;
        Vector2 _authoredPosition;
        Vector2 _lastHostSize;
        float _authoredWidth;
        public bool IsVisible => panel != null && panel.gameObject.activeSelf;
        void Awake()
        {
            if (Application.isBatchMode) { enabled = false; return; }
            _host = panel != null ? panel.parent as RectTransform : null;
            // The authored position and width are captured before Dismiss or any fitting runs, so
            // FitPanel always starts from the layout as designed rather than from an earlier
            // correction.
            if (panel != null) { _authoredPosition = panel.anchoredPosition; _authoredWidth = panel.rect.width; }
            // Hiding the template means its clones start inactive until Show turns on the ones it
            // needs.
            if (rowTemplate != null) rowTemplate.gameObject.SetActive(false);
            Dismiss();
        }
        void OnEnable()
        {
            if (Application.isBatchMode) return;
            ChestLootNotifications.Received += OnChest;
            InventoryState.Acquired += Enqueue;
            InventoryState.Changed += OnInventoryChanged;
            LocalizationService.LanguageChanged += RefreshLanguage;
            if (closeButton != null) closeButton.onClick.AddListener(Dismiss);
        }
        void OnDisable()
        {
            ChestLootNotifications.Received -= OnChest;
            InventoryState.Acquired -= Enqueue;
            InventoryState.Changed -= OnInventoryChanged;
            LocalizationService.LanguageChanged -= RefreshLanguage;
            if (closeButton != null) closeButton.onClick.RemoveListener(Dismiss);
            Dismiss();
            _pending.Clear();
            _emptyChest = false;
        }
        void OnInventoryChanged()
        {
            // Only a negative Revision clears the queue and closes the panel; every other change
            // is ignored here.
            if (InventoryState.Revision >= 0) return;
            _pending.Clear();
            _emptyChest = false;
            Dismiss();
        }
        void OnChest(ChestLootResult result)
        {
            // Only an empty chest is recorded; chests with items arrive through
            // InventoryState.Acquired instead.
            if (result.Entries == null || result.Entries.Length != 0) return;
            _emptyChest = true; _batchReady = Time.unscaledTime + 0.12f;
        }
        void Enqueue(InventoryEntrySnapshot[] entries)
        {
            foreach (var entry in entries)
            {
                int existing = _pending.FindIndex(e => e.ItemId == entry.ItemId);
                if (existing < 0) { _pending.Add(entry); continue; }
                var combined = _pending[existing];
                // Saturating add: if the sum would exceed long.MaxValue, the quantity is clamped
                // to long.MaxValue instead of wrapping to a negative value.
                combined.Quantity = combined.Quantity > long.MaxValue - entry.Quantity ? long.MaxValue : combined.Quantity + entry.Quantity;
                _pending[existing] = combined;
            }
            _batchReady = Time.unscaledTime + 0.12f;
        }
        void Show(ChestLootResult result)
        {
            if (Application.isBatchMode || panel == null || rowTemplate == null || scroll == null || result.Entries == null) return;
            if (_catalog == null) _catalog = Resources.Load<WorldItemCatalog>("Items/WorldItemCatalog");
            _count = result.Entries.Length;
            for (int index = 0; index < _count; index++)
            {
                // The pool grows one row at a time, only when the index reaches its end, so
                // earlier clones are reused across panels.
                if (index == _rows.Count) _rows.Add(CreateRow());
                var row = _rows[index];
                row.Entry = result.Entries[index];
                // Each row starts transparent and riseDistance below its resting place;
                // AdvancePresentation later brings it up and fades it in.
                row.Slot.gameObject.SetActive(true); row.Group.alpha = 0f; row.Visual.anchoredPosition = Vector2.down * riseDistance;
                WorldItemDefinition definition = null;
                _catalog?.TryGet(row.Entry.ItemId, out definition);
                row.Icon.sprite = definition != null ? definition.icon : null;
                // The fallback text stands in wherever the catalog gives no icon, including
                // unknown items.
                row.Icon.enabled = row.Icon.sprite != null; row.Fallback.gameObject.SetActive(!row.Icon.enabled);
                row.Quantity.text = "x" + row.Entry.Quantity.ToString(CultureInfo.InvariantCulture);
                var color = RarityColor(definition != null ? definition.rarity : ItemRarity.Normal);
                // The frame is the rarity colour darkened to 28 % with full opacity, so (1, 0.8,
                // 0.3) becomes about (0.28, 0.22, 0.08).
                if (row.Accent != null) row.Accent.color = color; if (row.Frame != null) row.Frame.color = new Color(color.r * .28f, color.g * .28f, color.b * .28f, 1f); row.Quantity.color = color;
            }
            for (int index = _count; index < _rows.Count; index++) _rows[index].Slot.gameObject.SetActive(false);
            RefreshLanguage(); panel.gameObject.SetActive(true); panelGroup.blocksRaycasts = false; panelGroup.interactable = false;
            _elapsed = 0f; _animating = true;
            // The layout is rebuilt right away so the scroll content has its final size before the
            // scroll is reset to the top.
            FitPanel(); LayoutRebuilder.ForceRebuildLayoutImmediate(scroll.content); scroll.StopMovement(); scroll.verticalNormalizedPosition = 1f;
            // Applying the zero-time frame now keeps the panel from showing its final state for
            // one frame before the animation starts.
            AdvancePresentation(0f);
        }
        Row CreateRow()
        {
            var slot = Instantiate(rowTemplate, scroll.content); slot.name = "Reward";
            var visual = (RectTransform)slot.Find("Visual");
            return new Row { Slot = slot, Visual = visual, Group = visual.GetComponent<CanvasGroup>(), Icon = visual.Find("IconFrame/Icon").GetComponent<Image>(), Frame = visual.Find("IconFrame").GetComponent<Image>(), Accent = visual.Find("RarityAccent")?.GetComponent<Image>(), Fallback = visual.Find("IconFrame/Fallback").GetComponent<TMP_Text>(), Name = visual.Find("Name").GetComponent<TMP_Text>(), Quantity = visual.Find("Quantity").GetComponent<TMP_Text>() };
        }
        void RefreshLanguage()
        {
            // The title depends on _count, so this must run after _count is set in Show.
            if (title != null) title.text = _count == 0 ? LocalizationService.Get("common.chest") : LocalizationService.Select("OBJETOS OBTENIDOS", "ITEMS ACQUIRED");
            if (subtitle != null) subtitle.text = LocalizationService.Get("chest.rewards");
            if (footer != null) footer.text = LocalizationService.Select("Guardados en tu inventario", "Added to your inventory");
            if (emptyMessage != null) { emptyMessage.text = LocalizationService.Get("chest.empty"); emptyMessage.gameObject.SetActive(_count == 0); }
            // Names are filled here rather than in Show so that a language change can retranslate
            // rows that are already visible.
            for (int index = 0; index < _count; index++)
            {
                WorldItemDefinition definition = null;
                _catalog?.TryGet(_rows[index].Entry.ItemId, out definition);
                _rows[index].Name.text = definition != null ? definition.LocalizedDisplayName : LocalizationService.Get("item.unknown");
            }
        }
        void Update()
        {
            if (!IsVisible)
            {
                // The batch waits until the debounce time has passed and there is either something
                // queued or an empty chest to report.
                if (Time.unscaledTime < _batchReady || (_pending.Count == 0 && !_emptyChest)) return;
                // With no items pending but an empty chest flagged, count is 0, so Show receives
                // an empty array and displays the empty message.
                int count = Mathf.Min(Mathf.Clamp(visibleRows, 1, 5), _pending.Count);
                var entries = _pending.GetRange(0, count).ToArray(); _pending.RemoveRange(0, count); _emptyChest = false;
                Show(new ChestLootResult { Entries = entries });
                return;
            }
            // The panel is refitted only when the parent's size actually changes, such as on a
            // resolution change.
            if (_host != null && _lastHostSize != _host.rect.size) FitPanel();
            AdvancePresentation(Time.unscaledDeltaTime);
        }
        void AdvancePresentation(float delta)
        {
            if (!IsVisible) return;
            _elapsed += delta;
            // The entrance lasts until the last row finishes; for 4 rows with the defaults that is
            // 3 × 0.09 + 0.30 = 0.57 s, which is longer than entranceSeconds (0.22). The hold then
            // runs to 2.57 s and the exit to 2.82 s.
            float entrance = Mathf.Max(.01f, entranceSeconds, _count == 0 ? 0f : (_count - 1) * rowInterval + Mathf.Max(.01f, rowSeconds));
            float exit = Mathf.Clamp01((_elapsed - entrance - HoldAfterEntranceSeconds) / ExitSeconds);
            if (lifetimeFill != null) lifetimeFill.fillAmount = 1f - Mathf.Clamp01((_elapsed - entrance) / HoldAfterEntranceSeconds);
            if (exit >= 1f) { Dismiss(); return; }
            // The exit fade runs on its own, whether or not _animating is set, so a panel that has
            // finished its entrance still fades out and is dismissed.
            if (exit > 0f) { panelGroup.alpha = 1f - exit; panel.localScale = Vector3.one * Mathf.Lerp(1f, .98f, exit); return; }
            if (!_animating) return;
            float progress = Ease(_elapsed / Mathf.Max(.01f, entranceSeconds));
            panelGroup.alpha = Mathf.Lerp(.35f, 1f, progress); panel.localScale = Vector3.one * Mathf.Lerp(.97f, 1f, progress);
            for (int index = 0; index < _count; index++)
            {
                // Row i starts i × rowInterval after the panel opens, so the rows appear one after
                // another from top to bottom.
                float rowProgress = Ease((_elapsed - index * rowInterval) / Mathf.Max(.01f, rowSeconds));
                _rows[index].Group.alpha = rowProgress; _rows[index].Visual.anchoredPosition = Vector2.down * (riseDistance * (1f - rowProgress));
            }
            _animating = _elapsed < entrance;
        }
        /// <summary>
        /// Cubic ease-out of a value clamped to 0..1: an input of 0.5 gives 1 − 0.125 = 0.875, so
        /// motion is fast at first and slows near the end.
        /// </summary>
        static float Ease(float t) { t = Mathf.Clamp01(t); return 1f - Mathf.Pow(1f - t, 3f); }
        void FitPanel()
        {
            // Scale and position are reset first, so the world corners measured below are not
            // affected by the animation or by earlier corrections.
            panel.localScale = Vector3.one; panel.anchoredPosition = _authoredPosition;
            // A 70-unit header plus 66 per row, with room for at least one row: 4 rows give 334,
            // which is then capped by maximumHeight and by the parent's height minus 32.
            float desired = 70 + Mathf.Max(1, _count) * 66;
            float hostHeight = _host != null ? Mathf.Max(160f, _host.rect.height - 32f) : maximumHeight;
            panel.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Min(desired, maximumHeight, hostHeight));
            if (_host == null) return;
            _lastHostSize = _host.rect.size;
            panel.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Min(_authoredWidth, Mathf.Max(160f, _host.rect.width - 32f)));
            panel.GetWorldCorners(_corners);
            var bounds = new Bounds(_host.InverseTransformPoint(_corners[0]), Vector3.zero);
            for (int index = 1; index < _corners.Length; index++) bounds.Encapsulate(_host.InverseTransformPoint(_corners[index]));
            var viewport = _host.rect;
            var correction = Vector3.zero;
            const float margin = 16f;
            if (bounds.max.y > viewport.yMax - margin) correction.y = viewport.yMax - margin - bounds.max.y;
            // The bottom check runs after the top shift and adds to it, so if the panel is taller
            // than the viewport, keeping the bottom inside takes priority; the same holds for the
            // left edge below.
            if (bounds.min.y + correction.y < viewport.yMin + margin) correction.y += viewport.yMin + margin - (bounds.min.y + correction.y);
            if (bounds.max.x > viewport.xMax - margin) correction.x = viewport.xMax - margin - bounds.max.x;
            if (bounds.min.x + correction.x < viewport.xMin + margin) correction.x += viewport.xMin + margin - (bounds.min.x + correction.x);
            // The correction is computed in the parent's local space, so it is converted with
            // TransformVector before being added to the world position.
            panel.position += _host.TransformVector(correction);
        }
        public void Dismiss()
        {
            _animating = false;
            if (panelGroup != null) { panelGroup.alpha = 0f; panelGroup.blocksRaycasts = false; panelGroup.interactable = false; }
            if (panel != null) { panel.localScale = Vector3.one; panel.gameObject.SetActive(false); }
        }
        public static Color RarityColor(ItemRarity rarity)
        {
            switch (rarity)
            {
                case ItemRarity.Common: return new Color(0.40f, 1.00f, 0.66f);
                case ItemRarity.Rare: return new Color(0.27f, 0.78f, 1.00f);
                case ItemRarity.Special: return new Color(0.70f, 0.56f, 1.00f);
                case ItemRarity.Epic: return new Color(0.92f, 0.40f, 1.00f);
                case ItemRarity.Legendary: return new Color(1.00f, 0.80f, 0.30f);
                // Normal rarity and any value not listed above get a pale blue.
                default: return new Color(0.78f, 0.90f, 1.00f);
            }
        }
    }
}
