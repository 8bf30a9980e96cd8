/*
 * Shows the account's achievements in a paged panel, six rows per page, and sends browse, claim,
 * equip and claim-all requests to the server through the local player controller. Open resets the
 * view and sends a Browse. Send allows one request at a time and stamps it with an id from
 * _request. Transmit spaces transmissions at least 0.4 seconds apart. Receive keeps only replies
 * whose id still matches, indexes their entries into _states, and Render redraws everything from
 * the catalog, those states and the last snapshot. Update retries after an 8 second silence and
 * re-polls five seconds after each reply; two plain glossary holder classes follow.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SelroFen.Audio;
using SelroFen.Inputs;
using SelroFen.Items;
using SelroFen.Localization;
using SelroFen.Progression;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SelroFen.UI
{
    /// <summary>
    /// Batch-mode instances deactivate themselves in Awake before registering, so Instance stays
    /// unset in that mode.
    /// </summary>
    public sealed class AchievementView : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only when it still points at this object, so a
        /// newer instance is not unregistered by an older one.
        /// </summary>
        public static AchievementView Instance { get; private set; }

        [Header("Chrome")]
        public GameObject window;
        public RectTransform frame;
        public CanvasGroup group;
        public Button close;
        public Button previous;
        public Button next;
        public Button filter;
        public Button claim;
        public Button equip;
        public Button claimAll;
        public Button clearTitle;
        public Button[] tabs;
        public TMP_InputField search;
        public TMP_Text title;
        public TMP_Text summary;
        public TMP_Text pages;
        public TMP_Text empty;
        public TMP_Text selectedTitle;
        public TMP_Text body;
        public TMP_Text progress;
        public TMP_Text rewards;
        public TMP_Text message;
        public TMP_Text previewLabel;
        public Image selectedIcon;
        public Image detailFill;
        public Image[] rewardIcons;
        public TMP_Text[] rewardLabels;
        public ScrollRect descriptionScroll;
        public AchievementNameplate preview;

        /// <summary>
        /// One visible list slot; slot i on page p shows filtered entry p * 6 + i, since the page
        /// size is fixed at six in code.
        /// </summary>
        [Serializable] public sealed class Row
        {
            public Button button;
            public Image icon;
            public Image fill;
            public TMP_Text title;
            public TMP_Text status;
        }

        public Row[] rows;

        // The account's unclaimed-reward count, taken from the server's Available
        // count; never recomputed client-side.
        private NotificationBadge _claimBadge;

        private AchievementCatalog _catalog;
        /// <summary>
        /// Rebuilt from each non-Invalid snapshot and keyed by achievement id with ordinal
        /// comparison; ids absent from the snapshot read as the type's default through State.
        /// </summary>
        private readonly Dictionary<string, AchievementEntrySnapshot> _states = new Dictionary<string, AchievementEntrySnapshot>(StringComparer.Ordinal);
        /// <summary>
        /// Last non-Invalid reply; its Revision goes out with every request and its Available count
        /// feeds the badge and the claim-all label.
        /// </summary>
        private AchievementSnapshot _snapshot;
        /// <summary>
        /// 0 means every category; tab n selects definitions whose category value is n - 1.
        /// </summary>
        private int _category;
        /// <summary>
        /// Cycles 0 to 3: all states, ready to claim, claimed, has prestige ornament.
        /// </summary>
        private int _filter;
        private int _page;
        /// <summary>
        /// Incremented on every send, close and timeout, so a reply carrying any earlier id is
        /// dropped in Receive.
        /// </summary>
        private int _request;
        private string _selected;
        /// <summary>
        /// While true, Send ignores new actions; cleared by a matching reply, by Close or by the 8
        /// second timeout.
        /// </summary>
        private bool _pending;
        private bool _ready;
        /// <summary>
        /// Request time; Transmit resets it after the throttle wait so that waiting does not count
        /// toward the timeout.
        /// </summary>
        private float _sent;
        /// <summary>
        /// Time of the next automatic Browse: five seconds after a reply, one second after a
        /// timeout.
        /// </summary>
        private float _poll;
        /// <summary>
        /// Starts ten seconds in the past so the first Transmit does not wait.
        /// </summary>
        private float _lastSend = -10f;
        private float _noticeUntil;
        private Coroutine _send;
        private Coroutine _animation;

        /// <summary>
        /// Returns the Spanish or English text according to the current language.
        /// </summary>
        private static string L(string es, string en) => LocalizationService.Select(es, en);

        private void Awake()
        {
            if (Application.isBatchMode) { gameObject.SetActive(false); return; }
            Instance = this;
            // The badge hangs on the claim-all button and shows the server's Available count once
            // data has arrived.
            _claimBadge = NotificationBadge.Attach(claimAll, NotificationTopic.Manual);
            _catalog = Resources.Load<AchievementCatalog>("Progression/AchievementCatalog");
            close.onClick.AddListener(Close);
            previous.onClick.AddListener(() => Page(-1));
            next.onClick.AddListener(() => Page(1));
            // Cycling the filter also resets the page and selection, because the old page may not
            // exist in the new result set.
            filter.onClick.AddListener(() => { _filter = (_filter + 1) % 4; _page = 0; _selected = null; Render(); });
            search.onValueChanged.AddListener(_ => { _page = 0; _selected = null; Render(); });
            claim.onClick.AddListener(() => Send(AchievementAction.Claim, _selected));
            equip.onClick.AddListener(() => Send(AchievementAction.Equip, _selected));
            clearTitle.onClick.AddListener(() => Send(AchievementAction.Equip, ""));
            claimAll.onClick.AddListener(() => Send(AchievementAction.ClaimAll));
            // Each lambda captures its own copy n; capturing the shared loop variable i would
            // leave every listener seeing its final value.
            for (int i = 0; i < tabs.Length; i++) { int n = i; tabs[i].onClick.AddListener(() => { _category = n; _page = 0; _selected = null; Render(); }); }
            for (int i = 0; i < rows.Length; i++) { int n = i; rows[i].button.onClick.AddListener(() => Select(n)); }
            // The panel starts hidden; only Open shows it.
            window.SetActive(false);
        }

        private void OnEnable()
        {
            // Handlers are attached only while the component is enabled and removed in OnDisable.
            PlayerShardController.AchievementsResponse += Receive;
            LocalizationService.LanguageChanged += Render;
            GameInputContext.Changed += Context;
        }

        private void OnDisable()
        {
            PlayerShardController.AchievementsResponse -= Receive;
            LocalizationService.LanguageChanged -= Render;
            GameInputContext.Changed -= Context;
            // Closing here also releases the achievements input context, which would otherwise
            // stay claimed by a disabled panel.
            Close();
        }

        private void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>
        /// Any switch to another input profile closes the open panel.
        /// </summary>
        private void Context(GameInputProfile p) { if (window != null && window.activeSelf && p != GameInputProfile.AchievementsPanel) Close(); }

        public void Open()
        {
            // Opening is refused without a local player, while gameplay input is blocked, or when
            // the catalog failed to load.
            if (Application.isBatchMode || PlayerShardController.LocalInstance == null || GameInputContext.BlocksGameplay || _catalog == null) return;
            window.SetActive(true);
            window.transform.SetAsLastSibling();
            GameInputContext.SetAchievementsPanelOpen(true);
            _page = _category = _filter = 0;
            _selected = null;
            search.SetTextWithoutNotify("");
            // Until the first reply arrives, Render shows loading text and hides rows and details.
            _ready = false;
            message.text = "";
            Send(AchievementAction.Browse);
            _animation = StartCoroutine(Entrance());
        }

        public void Close()
        {
            if (window != null) window.SetActive(false);
            // Bumping the id makes any reply still in flight stale, so it cannot repopulate a
            // closed or reopened panel.
            _request++;
            _pending = false;
            if (_send != null) StopCoroutine(_send);
            if (_animation != null) StopCoroutine(_animation);
            _send = _animation = null;
            GameInputContext.SetAchievementsPanelOpen(false);
        }

        private IEnumerator Entrance()
        {
            // Fades in over 0.22 s using unscaled time, so the animation ignores the time scale.
            for (float t = 0f; t < 0.22f; t += Time.unscaledDeltaTime)
            {
                group.alpha = t / 0.22f;
                // Scale eases from 97% to 100% of the fitted size; at t = 0.11 alpha is 0.5 and
                // scale is Fit() * 0.985.
                frame.localScale = Vector3.one * (Fit() * Mathf.Lerp(0.97f, 1f, t / 0.22f));
                yield return null;
            }
            group.alpha = 1f;
            _animation = null;
        }

        private float Fit()
        {
            var r = ((RectTransform)window.transform).rect;
            // Fits a 1472 by 920 layout with 16 px of margin per side; a 1200 by 800 window gives
            // min(1168/1472, 768/920) ≈ 0.79, clamped to 0.25 to 1.
            return Mathf.Clamp(Mathf.Min((r.width - 32f) / 1472f, (r.height - 32f) / 920f), 0.25f, 1f);
        }

        private void Update()
        {
            if (window == null || !window.activeSelf) return;
            // The entrance animation owns the scale while it runs; afterwards the fit is reapplied
            // every frame so window resizes are followed.
            if (_animation == null) frame.localScale = Vector3.one * Fit();
            if (PlayerShardController.LocalInstance == null) { Close(); return; }
            // After 8 s without a reply the request id is abandoned, a retry notice shows for 4 s,
            // and a Browse is scheduled one second later.
            if (_pending && Time.unscaledTime - _sent > 8f)
            {
                _pending = false; _request++;
                message.text = L("Sin respuesta. Reintentando...", "No response. Retrying...");
                _noticeUntil = Time.unscaledTime + 4f; _poll = Time.unscaledTime + 1f; Render();
            }
            // With nothing in flight, a Browse is sent once the poll time passes, which keeps the
            // view refreshed every five seconds.
            if (!_pending && Time.unscaledTime >= _poll) Send(AchievementAction.Browse);
            // Clears the notice once its four seconds are over.
            if (Time.unscaledTime > _noticeUntil) message.text = "";
        }

        private void Send(AchievementAction action, string id = "")
        {
            if (_pending || PlayerShardController.LocalInstance == null) return;
            // The id is assigned before the coroutine starts, so Receive can match the reply even
            // while Transmit is still waiting.
            _pending = true; _sent = Time.unscaledTime; int request = ++_request;
            _send = StartCoroutine(Transmit(request, action, id ?? ""));
            // Rendering at once disables the claim, equip and claim-all buttons, because their
            // interactable state checks _pending.
            Render();
        }

        private IEnumerator Transmit(int request, AchievementAction action, string id)
        {
            while (Time.unscaledTime < _lastSend + 0.4f) yield return null;
            _lastSend = _sent = Time.unscaledTime;
            // The null-conditional skips sending if the local player went away during the wait.
            PlayerShardController.LocalInstance?.RequestAchievements(request, action, id, _snapshot.Revision);
            _send = null;
        }

        private void Receive(AchievementSnapshot snapshot)
        {
            // Replies are ignored while the window is closed or when they answer an older request.
            if (!window.activeSelf || snapshot.RequestId != _request) return;
            _pending = false; _poll = Time.unscaledTime + 5f;
            // An Invalid reply keeps the previous snapshot and ready state, so only its message is
            // shown.
            if (snapshot.Status != RewardStatus.Invalid)
            {
                _snapshot = snapshot;
                Index();
                _ready = true;
            }
            // Accepted shows no notice; each other listed status maps to its own notice, and any
            // unlisted status reads as achievements unavailable.
            if (snapshot.Status != RewardStatus.Accepted)
            {
                message.text = snapshot.Status switch
                {
                    RewardStatus.Claimed => L("Recompensas recibidas!", "Rewards received!"),
                    RewardStatus.Unlocked => L("Apariencia guardada.", "Appearance saved."),
                    RewardStatus.SaveFailed => L("No se pudo guardar. Tus premios siguen disponibles.", "Could not save. Your rewards are still available."),
                    RewardStatus.Locked => L("Aun no cumples este objetivo.", "This objective is not complete yet."),
                    RewardStatus.Stale => L("Tu progreso se ha actualizado.", "Your progress has been updated."),
                    RewardStatus.AlreadyClaimed => L("Premio ya recibido.", "Reward already received."),
                    RewardStatus.NothingAvailable => L("No hay premios pendientes.", "No rewards pending."),
                    _ => L("Logros no disponibles.", "Achievements unavailable.")
                };
                _noticeUntil = Time.unscaledTime + 4f;
                if (snapshot.Status == RewardStatus.Claimed) FeralisAudioService.Play("Game_RareLoot");
            }
            Render();
        }

        private void Index()
        {
            _states.Clear();
            // A null entry list empties the index; if an id repeats, the later entry wins.
            foreach (var entry in _snapshot.Entries ?? Array.Empty<AchievementEntrySnapshot>()) _states[entry.Id] = entry;
        }

        private AchievementEntrySnapshot State(string id) => _states.TryGetValue(id, out var state) ? state : default;

        private AchievementDefinition[] Filtered()
        {
            string q = search.text.Trim();
            // Keeps definitions matching the tab, a case-insensitive substring of name or body,
            // and the state filter; ready-to-claim entries sort first, then by category, and
            // catalog order holds within ties because LINQ ordering is stable.
            return _catalog.entries.Where(d =>
                (_category == 0 || (int)d.category == _category - 1)
                && (q.Length == 0 || d.Name.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0 || d.Body.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0)
                && (_filter == 0
                    || (_filter == 1 && !State(d.id).Claimed && State(d.id).Progress >= d.target)
                    || (_filter == 2 && State(d.id).Claimed)
                    || (_filter == 3 && d.prestige > 0)))
                .OrderByDescending(d => !State(d.id).Claimed && State(d.id).Progress >= d.target).ThenBy(d => (int)d.category).ToArray();
        }

        /// <summary>
        /// Only the lower bound is enforced here; Render clamps the page against the filtered
        /// count.
        /// </summary>
        private void Page(int delta) { _page = Math.Max(0, _page + delta); _selected = null; descriptionScroll.verticalNormalizedPosition = 1f; Render(); }
        private void Select(int index)
        {
            var ordered = Filtered();
            // Maps a row slot to its filtered index; tapping a slot beyond the last entry does
            // nothing.
            int actual = _page * 6 + index;
            if (actual >= ordered.Length) return;
            _selected = ordered[actual].id;
            descriptionScroll.verticalNormalizedPosition = 1f;
            Render();
        }

        private static void Label(Button b, string text) => b.GetComponentInChildren<TMP_Text>(true).text = text;

        private void Render()
        {
            // The badge updates even while the window is closed and reads 0 until data has
            // arrived.
            if (_claimBadge != null) _claimBadge.SetCount(_ready ? _snapshot.Available : 0);
            if (window == null || !window.activeSelf) return;
            if (_catalog is null) _catalog = Resources.Load<AchievementCatalog>("Progression/AchievementCatalog");
            if (_catalog == null) return;
            title.text = L("LEGADO DEL DOMADOR", "TAMER LEGACY");
            summary.text = _ready ? $"{_snapshot.Completed} / {_catalog.entries.Length} " + L("LOGROS", "ACHIEVEMENTS") : L("Consultando tu legado...", "Loading your legacy...");
            string[] tabNames = { "Todos", "Aventura", "Coleccion", "Calidad", "Prismaticos", "Maestria" };
            string[] tabEn = { "All", "Journey", "Collection", "Quality", "Prismatic", "Mastery" };
            // The active tab is tinted white and the others blue; names come from two parallel
            // six-entry arrays.
            for (int i = 0; i < tabs.Length; i++) { Label(tabs[i], L(tabNames[i], tabEn[i])); tabs[i].image.color = i == _category ? Color.white : new Color(0.45f, 0.65f, 0.8f); }
            search.placeholder.GetComponent<TMP_Text>().text = L("Buscar logro o Feralis...", "Search achievement or Feralis...");
            Label(filter, L(new[] { "Todos los estados", "Por reclamar", "Reclamados", "Con adorno" }[_filter], new[] { "All states", "Ready to claim", "Claimed", "With ornament" }[_filter]));
            var ordered = Filtered();
            // Clamps to the last page: 13 entries give a maximum page index of 12 / 6 = 2, and no
            // entries give 0.
            _page = Math.Clamp(_page, 0, Math.Max(0, (ordered.Length - 1) / 6));
            // A selection that the current filters no longer contain falls back to the first entry
            // on the current page, or null when the page is empty, and the description scrolls
            // back to the top.
            if (_selected == null || !ordered.Any(x => x.id == _selected)) { _selected = ordered.Skip(_page * 6).FirstOrDefault()?.id; descriptionScroll.verticalNormalizedPosition = 1f; }
            empty.text = _ready ? L("No hay logros con estos filtros.", "No achievements match these filters.") : L("Consultando progreso...", "Loading progress...");
            // The empty label shows while loading or when nothing matches the filters.
            empty.gameObject.SetActive(!_ready || ordered.Length == 0);
            for (int i = 0; i < rows.Length; i++)
            {
                int index = _page * 6 + i;
                bool used = _ready && index < ordered.Length;
                rows[i].button.gameObject.SetActive(used);
                if (!used) continue;
                var d = ordered[index]; var s = State(d.id);
                rows[i].title.text = d.Name; rows[i].icon.sprite = d.icon;
                // Progress above the target overfills the ratio, and Unity clamps fillAmount to
                // the 0 to 1 range.
                rows[i].fill.fillAmount = s.Progress / (float)d.target;
                rows[i].status.text = s.Claimed ? L("Reclamado", "Claimed") : (s.Progress >= d.target ? L("Listo para reclamar", "Ready to claim") : ProgressText(d, s.Progress));
                rows[i].button.image.color = d.id == _selected ? new Color(0.30f, 0.8f, 1f) : new Color(0.12f, 0.27f, 0.4f);
            }
            // 13 entries on page index 0 read "1 / 3"; no entries read "0 / 1".
            pages.text = $"{(ordered.Length == 0 ? 0 : _page + 1)} / {Math.Max(1, (ordered.Length + 5) / 6)}";
            // Next is enabled while entries remain after the current page.
            previous.interactable = _page > 0; next.interactable = (_page + 1) * 6 < ordered.Length;
            claimAll.interactable = _ready && !_pending && _snapshot.Available > 0;
            Label(claimAll, L("Reclamar todo", "Claim all") + (_ready ? " (" + _snapshot.Available + ")" : ""));
            clearTitle.interactable = _ready && !_pending && !string.IsNullOrEmpty(_snapshot.Equipped);
            Label(clearTitle, L("Sin adorno", "No ornament"));
            var selected = _catalog.Find(_selected); bool detail = _ready && selected != null;
            // The equip button appears only for achievements with a prestige ornament.
            descriptionScroll.gameObject.SetActive(detail); selectedIcon.gameObject.SetActive(detail); preview.gameObject.SetActive(detail); claim.gameObject.SetActive(detail); equip.gameObject.SetActive(detail && selected.prestige > 0);
            if (!detail)
            {
                selectedTitle.text = L("Tu proxima hazana", "Your next achievement");
                body.text = progress.text = rewards.text = previewLabel.text = "";
                detailFill.fillAmount = 0f;
                foreach (var icon in rewardIcons) icon.gameObject.SetActive(false);
                foreach (var label in rewardLabels) label.text = "";
                return;
            }
            var state = State(selected.id);
            selectedTitle.text = selected.Name; selectedIcon.sprite = selected.icon; body.text = selected.Body;
            // The scrollbar shows only when the description's preferred height exceeds the
            // viewport by more than one pixel.
            if (descriptionScroll.verticalScrollbar != null) descriptionScroll.verticalScrollbar.gameObject.SetActive(body.GetPreferredValues(selected.Body, body.rectTransform.rect.width, 10000f).y > descriptionScroll.viewport.rect.height + 1f);
            progress.text = ProgressText(selected, state.Progress);
            detailFill.fillAmount = state.Progress / (float)selected.target;
            rewards.text = L("RECOMPENSAS", "REWARDS") + "   +" + selected.gems + L(" gemas", " gems");
            for (int i = 0; i < rewardIcons.Length; i++)
            {
                // Reward slots beyond the definition's item count are hidden and their labels
                // cleared.
                bool used = i < selected.items.Length;
                rewardIcons[i].gameObject.SetActive(used);
                rewardLabels[i].text = used ? selected.items[i].item.LocalizedDisplayName + " x" + selected.items[i].quantity : "";
                if (used) rewardIcons[i].sprite = selected.items[i].item.icon;
            }
            preview.Present(string.IsNullOrEmpty(_snapshot.Username) ? "Domador" : _snapshot.Username, selected.id, false);
            previewLabel.text = selected.prestige > 0 ? L("ADORNO DE NOMBRE", "NAME ORNAMENT") + (state.Claimed ? "" : L(" - Por desbloquear", " - Locked")) : L("NOMBRE DEL DOMADOR", "TAMER NAME");
            // A claim needs a completed, unclaimed entry and no request in flight.
            claim.interactable = !_pending && !state.Claimed && state.Progress >= selected.target;
            Label(claim, state.Claimed ? L("Reclamado", "Claimed") : L("Reclamar premio", "Claim reward"));
            // Equipping needs a claimed entry that is not the currently equipped one.
            equip.interactable = !_pending && state.Claimed && _snapshot.Equipped != selected.id;
            Label(equip, _snapshot.Equipped == selected.id ? L("Equipado", "Equipped") : L("Usar adorno", "Equip ornament"));
        }

        /// <summary>
        /// Quality progress is shown in quarter steps, so a value of 10 reads 2.5 with the target
        /// also divided by 4; other kinds show grouped whole numbers.
        /// </summary>
        private static string ProgressText(AchievementDefinition d, long value)
            => d.kind == AchievementKind.Quality ? L("Calidad ", "Quality ") + $"{value / 4f:0.##} / {d.target / 4}" : $"{value:N0} / {d.target:N0}";
    }

    // One lookup entry for either an item or a Feralis.
    public sealed class GlossaryEntry
    {
        public WorldItemDefinition Item;
        public FeralisDefinition Feralis;
        /// <summary>
        /// Item takes precedence when both are set; with no Item, Feralis must be present for the
        /// key, name and icon to resolve.
        /// </summary>
        public string Key => Item != null ? "item:" + Item.itemId : "feralis:" + Feralis.id;
        /// <summary>
        /// The same display name is passed for both languages, so Feralis names read the same in
        /// either language.
        /// </summary>
        public string Name => Item != null ? Item.LocalizedDisplayName : LocalizationService.Select(Feralis.displayName, Feralis.displayName);
        public Sprite Icon => Item != null ? Item.icon : Feralis.portraitSprite;
    }

    public sealed class GlossaryDetails
    {
        public string Meta;
        public string Description;
        public string FirstTitle;
        public string FirstBody;
        public string SecondTitle;
        public string SecondBody;
        public string ThirdTitle;
        public string ThirdBody;
        /// <summary>
        /// Starts as an empty array, so an unfilled details object has no stats rather than a null
        /// list.
        /// </summary>
        public string[] Stats = Array.Empty<string>();
        public string RelatedKey;
        public string RelatedLabel;
    }
}
