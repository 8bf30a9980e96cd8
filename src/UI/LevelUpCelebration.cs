/*
 * Shows a timed level-up banner for the tamer and for individual roster creatures, queueing
 * notices so they play one at a time. Tamer level-ups arrive as event arguments. Creature
 * level-ups are found by comparing the roster against a dictionary snapshot taken on enable and
 * after each change. Enqueue merges repeat notices for the same id, and BeginNext moves the head
 * of the queue into the visible state. Advance runs the entrance, hold and exit animation on
 * unscaled time until duration elapses and the next notice starts. Hide drops everything; it runs
 * on disable, when the roster empties and when the inventory revision goes negative.
 */
using System.Collections.Generic;
using SelroFen.Feralis;
using SelroFen.Localization;
using SelroFen.Progression;
using TMPro;
using UnityEngine;

namespace SelroFen.UI {
    public sealed class LevelUpCelebration : MonoBehaviour {
        public RectTransform panel;
        public RectTransform halo;
        public CanvasGroup group;
        public TMP_Text heading;
        public TMP_Text level;
        public TMP_Text hint;
        [Tooltip("Root particle systems only; children play and clear with their root.")]
        public ParticleSystem[] effects;
        [Range(2.0f, 6.0f)]
        public float duration = 3.5f;
        /// <summary>
        /// Waiting notices, at most one per id and capped at eight by Enqueue.
        /// </summary>
        private readonly List<Notice> _pending = new List<Notice>();
        /// <summary>
        /// Last seen roster keyed by instance id. CheckRoster compares against it to detect level
        /// increases.
        /// </summary>
        private readonly Dictionary<string, MonbudRosterMemberSnapshot> _roster =
            new Dictionary<string, MonbudRosterMemberSnapshot>();
        private float _elapsed;
        /// <summary>
        /// _from and _to mirror the current notice's range, so the count-up and the reward check
        /// follow it even when the target grows during display.
        /// </summary>
        private int _from;
        private int _to;
        private bool _visible;
        private bool _rewardUnlocked;
        /// <summary>
        /// Resting panel position captured in Awake. Advance offsets from this value, not from the
        /// current position, so repeated frames do not accumulate drift.
        /// </summary>
        private Vector2 _position;
        private Notice _current;

        public void ConfigureSafeLayout() {
            if (panel == null) return;
            // Fixed layout with each text anchored at the panel's top-left. The y values are
            // distances down from the top edge, and Place negates them.
            panel.sizeDelta = new Vector2(660.0f, 208.0f);
            Place(heading, 80.0f, 12.0f, 500.0f, 28.0f, 19.0f);
            Place(level, 80.0f, 48.0f, 500.0f, 56.0f, 42.0f);
            Place(hint, 130.0f, 112.0f, 400.0f, 28.0f, 17.0f);
        }
        private static void Place(TMP_Text text, float x, float y, float w, float h, float size) {
            if (text == null) return;
            RectTransform rect = text.rectTransform;
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.0f, 1.0f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(w, h);
            text.alignment = TextAlignmentOptions.Center;
            // Auto sizing may shrink each text by at most two points, so the level line ranges
            // from 42 down to 40.
            text.fontSize = size; text.fontSizeMax = size; text.fontSizeMin = size - 2.0f;
            text.enableAutoSizing = true; text.textWrappingMode = TextWrappingModes.NoWrap;
            text.raycastTarget = false;
        }

        private void Awake() {
            // In batch mode the component disables itself and never subscribes or shows anything.
            if (Application.isBatchMode) { enabled = false; return; }
            ConfigureSafeLayout();
            // The resting position is read before Hide deactivates the panel.
            if (panel != null) _position = panel.anchoredPosition;
            Hide();
        }
        private void OnEnable() {
            if (Application.isBatchMode) return;
            TamerProgressState.LevelIncreased += Show;
            Items.InventoryState.Changed += CheckSession;
            // Seeding before subscribing means creatures already present at enable are never
            // reported as having levelled up.
            SeedRoster();
            FeralisRosterState.Changed += CheckRoster;
            LocalizationService.LanguageChanged += RefreshText;
        }
        private void OnDisable() {
            TamerProgressState.LevelIncreased -= Show;
            Items.InventoryState.Changed -= CheckSession;
            FeralisRosterState.Changed -= CheckRoster;
            LocalizationService.LanguageChanged -= RefreshText;
            Hide();
        }
        private void CheckSession() {
            // A negative revision is handled as the end of a session. The roster snapshot is
            // dropped so a later session's creatures are not compared with old levels.
            if (Items.InventoryState.Revision < 0) { _roster.Clear(); Hide(); }
        }
        private void SeedRoster() {
            _roster.Clear();
            foreach (MonbudRosterMemberSnapshot member in FeralisRosterState.Members)
                if (!string.IsNullOrEmpty(member.InstanceId)) _roster[member.InstanceId] = member;
        }
        private void CheckRoster() {
            foreach (MonbudRosterMemberSnapshot member in FeralisRosterState.Members) {
                if (string.IsNullOrEmpty(member.InstanceId)) continue;
                MonbudRosterMemberSnapshot previous;
                // A notice needs the same instance with the same definition at a higher level. A
                // new instance or a changed definition only refreshes the snapshot.
                if (_roster.TryGetValue(member.InstanceId, out previous)
                    && previous.DefinitionId == member.DefinitionId
                    && member.Level > previous.Level)
                    Enqueue(member.InstanceId, previous.Level, member.Level, true);
            }
            SeedRoster();
            if (FeralisRosterState.Members.Length == 0) Hide();
        }
        public void Show(int previous, int current) {
            Enqueue("tamer", previous, current, false);
        }
        private void Enqueue(string id, int previous, int current, bool feralis) {
            // Levels that do not increase are ignored, so Show(5, 5) does nothing.
            if (Application.isBatchMode || panel == null || group == null || current <= previous) return;
            // If the same id is already on screen, its target is raised in place without
            // restarting the timer. For example, a tamer banner counting 4 to 5 that receives 5 to
            // 6 keeps _from at 4 and now ends at 6.
            if (_visible && _current != null && _current.id == id) {
                _to = _current.to = Mathf.Max(_to, current); RefreshReward(); RefreshText(); return;
            }
            Notice waiting = _pending.Find(n => n.id == id);
            if (waiting != null) waiting.to = Mathf.Max(waiting.to, current);
            else if (_pending.Count < 8) _pending.Add(new Notice { id = id, from = previous, to = current, feralis = feralis });
            if (!_visible) BeginNext();
        }
        private void RefreshReward() {
            _rewardUnlocked = false;
            RewardCatalog catalog = Resources.Load<RewardCatalog>("Progression/RewardCatalog");
            if (catalog != null && _current != null && !_current.feralis)
                foreach (MilestoneReward reward in catalog.character)
                    if (reward.requiredLevel > _from && reward.requiredLevel <= _to)
                        _rewardUnlocked = true;
        }
        private void BeginNext() {
            if (_pending.Count == 0) return;
            _current = _pending[0]; _pending.RemoveAt(0);
            _from = _current.from; _to = _current.to; _elapsed = 0.0f;
            _visible = true; RefreshReward(); panel.gameObject.SetActive(true);
            // Each root effect is stopped and cleared before replaying, so particles from the
            // previous notice do not carry over.
            if (effects != null) foreach (ParticleSystem effect in effects) if (effect != null) { effect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); effect.Play(true); }
            // Advance(0) applies the first frame right away: alpha 0, a 20-unit offset and the
            // starting level number.
            group.blocksRaycasts = group.interactable = false; RefreshText(); Advance(0.0f);
        }
        private void RefreshText() {
            bool monbud = _current != null && _current.feralis;
            // Creature notices use a fixed heading. The tamer heading is chosen by language, and
            // this method runs again on language change.
            if (heading != null) heading.text = monbud ? "FERALIS" : LocalizationService.Select("DOMADOR DE FERALIS", "FERALIS TAMER");
            // The reward hint takes priority over both the creature hint and the tamer hint.
            if (hint != null) hint.text = _rewardUnlocked
                ? LocalizationService.Select("Nuevas recompensas disponibles", "New rewards available")
                : monbud ? LocalizationService.Select("Tu companero es mas fuerte", "Your companion grows stronger")
                : LocalizationService.Select("Tu aventura continua", "Your adventure continues");
        }
        private void Update() { if (_visible) Advance(Time.unscaledDeltaTime); }
        private void Advance(float delta) {
            _elapsed += delta;
            if (_elapsed >= duration) { ClearVisual(); BeginNext(); return; }
            // Ease-out cubic over the first 0.4 s. At 0.2 s the value is 1 - 0.5^3 = 0.875.
            float entrance = 1.0f - Mathf.Pow(1.0f - Mathf.Clamp01(_elapsed / 0.4f), 3.0f);
            // Exit ramps from 0 to 1 over the last 0.4 s. With the default 3.5 s duration it
            // begins at 3.1 s.
            float exit = Mathf.Clamp01((_elapsed - duration + 0.4f) / 0.4f);
            group.alpha = entrance * (1.0f - exit);
            // The panel starts 20 units above rest and settles down, then rises 8 units while
            // fading out.
            panel.anchoredPosition = _position + Vector2.up * (20.0f * (1.0f - entrance) + 8.0f * exit);
            // The sine bump peaks 3.5% larger midway through the entrance and is back to 1 once
            // the entrance completes.
            panel.localScale = Vector3.one * (1.0f + 0.035f * Mathf.Sin(entrance * Mathf.PI));
            if (halo != null) { halo.localEulerAngles = new Vector3(0.0f, 0.0f, _elapsed * 12.0f); halo.localScale = Vector3.one * (1.0f + 0.06f * Mathf.Sin(_elapsed * 3.0f)); }
            // The number counts from _from to _to over the first 0.65 s. For 4 to 6 it reads 5 at
            // 0.325 s.
            if (level != null) level.text = LocalizationService.Select("NIVEL ", "LEVEL ") + Mathf.RoundToInt(Mathf.Lerp(_from, _to, Mathf.Clamp01(_elapsed / 0.65f))).ToString();
        }
        /// <summary>
        /// Hide also empties the queue. ClearVisual alone, used when a notice ends, lets BeginNext
        /// continue with the next one.
        /// </summary>
        public void Hide() { _pending.Clear(); ClearVisual(); }
        private void ClearVisual() {
            _visible = false; _current = null;
            if (effects != null) foreach (ParticleSystem effect in effects) if (effect != null) effect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (group != null) { group.alpha = 0.0f; group.blocksRaycasts = group.interactable = false; }
            if (panel != null) panel.gameObject.SetActive(false);
        }
        private sealed class Notice { public string id; public int from; public int to; public bool feralis; }
    }
}
