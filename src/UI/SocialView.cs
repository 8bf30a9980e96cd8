/*
 * Shows the local player's friends, party members and pending invitations from a SocialSnapshot
 * raised by PlayerShardController, and lets the player search by a 5-digit ID and act on a
 * selected entry. Outgoing calls go through Send, which allows one outstanding request at a time,
 * tagged with an increasing id. Receive clears that id when its reply arrives, stores the snapshot
 * in State and calls Render. Render rebuilds the tabs, the paged rows, the detail pane and the
 * action buttons. Update polls with Read requests, gives up on a pending reply after 8 seconds,
 * resets everything when the local player changes and animates the open window.
 */
using System;
using System.Linq;
using SelroFen.Localization;
using SelroFen.Social;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SelroFen.UI
{
    public sealed class SocialView : MonoBehaviour
    {
        public static SocialView Instance { get; private set; }
        /// <summary>
        /// Holds the last snapshot that carried a SelfCode above 0. It stays default until the
        /// first one arrives, and Render shows that as "Connecting...".
        /// </summary>
        public SocialSnapshot State { get; private set; }
        bool IsOpen => window != null && window.activeSelf;
        static string L(string es, string en) { return LocalizationService.Select(es, en); }
        [Serializable] public sealed class Row { public Button button; public TMP_Text name, info; public Image status; public CanvasGroup group; }
        public GameObject window;
        public RectTransform frame;
        public CanvasGroup entrance;
        public Button entry, close, back, copy, find, previous, next, partyAction, partyChat;
        public Button[] tabs, actions;
        public TMP_Text title, identity, page, empty, detailName, detailInfo, notice, partyLabel, requestsLabel, chatRequestsLabel;
        public TMP_InputField codeInput;
        public Row[] rows;
        public Slider invitationTime;
        /// <summary>
        /// Holds the rows of the current tab and is reassigned on each Render. The row click
        /// listeners index into it with _page * rows.Length + slot.
        /// </summary>
        SocialRow[] _visible = Array.Empty<SocialRow>();
        SocialRow _selected;
        /// <summary>
        /// _tab is 0 for friends, 1 for party and anything else for invitations. _pending is the id
        /// of the request in flight, or 0. _lookup is the searched code, or 0. _request only
        /// increments.
        /// </summary>
        int _tab, _page, _request, _pending, _lookup;
        PlayerShardController _player;
        /// <summary>
        /// All are unscaled seconds. _poll is when the next Read is due, _sent is when the pending
        /// request left, _opened and _rowsAt start the fade-ins, and _received is when State
        /// arrived.
        /// </summary>
        float _poll, _sent, _opened, _rowsAt, _received;
        /// <summary>
        /// _stamp is a signature of the rendered list, so the row fade restarts only when the list
        /// changes. _confirm holds "action:target" for a destructive action awaiting its second
        /// press.
        /// </summary>
        string _stamp = "", _confirm = "";
        /// <summary>
        /// Render fills these from slot 0 upward, one per shown action button. Each action button's
        /// listener invokes the callback in its own slot.
        /// </summary>
        Action[] _callbacks = new Action[4];

        void Awake()
        {
            // In batch mode the view disables itself and leaves Instance unset.
            if (Application.isBatchMode) { gameObject.SetActive(false); return; }
            Instance = this;
            NotificationBadge.Attach(entry, NotificationTopic.Social);
            if (tabs.Length > 2) NotificationBadge.Attach(tabs[2], NotificationTopic.Social);
            if (tabs.Length > 1) NotificationBadge.Attach(tabs[1], NotificationTopic.Party);
            if (chatRequestsLabel != null)
                NotificationBadge.Attach(chatRequestsLabel.GetComponentInParent<Button>(), NotificationTopic.Social);
            window.SetActive(false);
            entry.onClick.AddListener(FromTrainer);
            close.onClick.AddListener(Close);
            back.onClick.AddListener(() => { Close(); TamerSelectionView.Instance?.Open(); });
            // D5 zero-pads to five digits, so 4213 is copied as "04213". Nothing is copied until
            // the server has supplied SelfCode.
            copy.onClick.AddListener(() => { if (State.SelfCode > 0) { GUIUtility.systemCopyBuffer = State.SelfCode.ToString("D5"); notice.text = L("ID copiado", "ID copied"); } });
            find.onClick.AddListener(Search); codeInput.onSubmit.AddListener(_ => Search());
            previous.onClick.AddListener(() => { _page--; Render(); }); next.onClick.AddListener(() => { _page++; Render(); });
            // A LeaderCode of 0 means the player has no party, so the button creates one.
            // Otherwise it leaves, which Act holds for a confirming second press.
            partyAction.onClick.AddListener(() => Act(State.LeaderCode == 0 ? SocialAction.CreateParty : SocialAction.LeaveParty, 0));
            partyChat.onClick.AddListener(() => { Close(); ChatService.Instance?.OpenPartyChat(); });
            // Copying i into index gives each lambda its own value. Switching tabs clears the
            // page, the search, the selection and any pending confirmation.
            for (int i = 0; i < tabs.Length; i++) { int index = i; tabs[i].onClick.AddListener(() => { _tab = index; _page = 0; _lookup = 0; _selected = default; _confirm = ""; Render(); }); }
            // A slot maps to an absolute index: with 6 rows on page 2, slot 1 is entry 13.
            // Clearing _lookup lets Receive refresh the selection from the lists.
            for (int i = 0; i < rows.Length; i++) { int index = i; rows[i].button.onClick.AddListener(() => { int r = _page * rows.Length + index; if (r < _visible.Length) { _lookup = 0; _selected = _visible[r]; _confirm = ""; Render(); } }); }
            for (int i = 0; i < actions.Length; i++) { int index = i; actions[i].onClick.AddListener(() => _callbacks[index]?.Invoke()); }
        }

        void OnEnable() { PlayerShardController.SocialReceived += Receive; LocalizationService.LanguageChanged += Render; }
        /// <summary>
        /// Closing here also clears the social-panel input flag when the component is disabled.
        /// </summary>
        void OnDisable() { PlayerShardController.SocialReceived -= Receive; LocalizationService.LanguageChanged -= Render; Close(); }
        void OnDestroy() { if (Instance == this) Instance = null; }
        /// <summary>
        /// Does nothing while the tamer selection still awaits the initial choice. Otherwise it
        /// force-closes that view first.
        /// </summary>
        void FromTrainer() { if (TamerSelectionView.Instance?.WaitingForInitialChoice == true) return; TamerSelectionView.Instance?.ForceClose(); Open(); }

        public void Open()
        {
            // Opens only with a local player, and only when gameplay input is not blocked or the
            // block comes from the text-entry profile.
            if (PlayerShardController.LocalInstance == null || (Inputs.GameInputContext.BlocksGameplay && Inputs.GameInputContext.Current != Inputs.GameInputProfile.TextEntry)) return;
            EventSystem.current?.SetSelectedGameObject(null);
            window.SetActive(true);
            window.transform.SetAsLastSibling();
            Inputs.GameInputContext.SetSocialPanelOpen(true);
            // The Read sent here is dropped by Send if a request is already pending.
            _opened = Time.unscaledTime; _rowsAt = _opened; _stamp = ""; _confirm = ""; notice.text = "";
            Render(); Send(SocialAction.Read, _lookup);
        }

        public void Close()
        {
            if (window != null) window.SetActive(false);
            // Clears the UI selection only when it lies inside this view, so focus in other panels
            // is kept.
            if (EventSystem.current?.currentSelectedGameObject?.transform.IsChildOf(transform) == true) EventSystem.current.SetSelectedGameObject(null);
            Inputs.GameInputContext.SetSocialPanelOpen(false);
        }
        /// <summary>
        /// Tab 2 is invitations. Invoking its click runs the tab-switch listener, which resets page
        /// and selection.
        /// </summary>
        public void OpenInvitations() { Open(); if (IsOpen) tabs[2].onClick.Invoke(); }

        void Update()
        {
            var player = PlayerShardController.LocalInstance;
            // The object cast makes this a plain reference comparison. Only a change of the
            // LocalInstance reference itself triggers the reset.
            if ((object)player != _player)
            {
                Close();
                _player = player;
                // With _pending at 0, late replies carrying a positive id no longer match and
                // Receive drops them.
                State = default; _selected = default; _lookup = 0; _pending = 0; _poll = 0; _request++;
                ChatService.Instance?.RefreshSocialRecipients(false);
                Render();
            }
            if (entry != null)
                entry.interactable = player != null && TamerSelectionView.Instance?.WaitingForInitialChoice != true;
            if (player == null) return;
            // A reply that has not arrived after 8 seconds is abandoned, which unblocks Send and
            // the action buttons.
            if (_pending != 0 && Time.unscaledTime - _sent > 8f) { _pending = 0; notice.text = L("Sin respuesta. Intenta de nuevo.", "No response. Please try again."); Render(); }
            // Polling runs even while the window is closed, so invitation counts stay current.
            // Send schedules the next poll 3 s out when open and 5 s when closed.
            if (_pending == 0 && Time.unscaledTime >= _poll) Send(SocialAction.Read, _lookup);
            if (!IsOpen) return;
            // Cubic ease-out over 0.24 s, t = 1 - (1 - p)^3. At 0.12 s, p = 0.5 and t = 0.875.
            float t = 1f - Mathf.Pow(1f - Mathf.Clamp01((Time.unscaledTime - _opened) / .24f), 3f);
            var screen = ((RectTransform)window.transform).rect.size - new Vector2(48, 48);
            // Fits the frame inside the window minus a 48 px margin and never exceeds 1, then
            // applies a 0.975 to 1 grow-in. A 1000-wide window and a 1200-wide frame give 952/1200
            // ≈ 0.79.
            frame.localScale = Vector3.one * Mathf.Min(1f, screen.x / frame.sizeDelta.x, screen.y / frame.sizeDelta.y) * Mathf.Lerp(.975f, 1f, t);
            entrance.alpha = t;
            // Rows fade in over 0.18 s, each starting 0.035 s after the one above. Row 2 starts at
            // _rowsAt + 0.07 s.
            for (int i = 0; i < rows.Length; i++) rows[i].group.alpha = Mathf.Clamp01((Time.unscaledTime - _rowsAt - i * .035f) / .18f);
            invitationTime.gameObject.SetActive((_selected.Relation & SocialRelation.PartyInvite) != 0);
            // The remaining time is the server's SecondsLeft minus the time elapsed since receipt,
            // scaled over 60 s. For example, 45 s left and 15 s elapsed gives 0.5.
            if (invitationTime.gameObject.activeSelf) invitationTime.value = Mathf.Clamp01((_selected.SecondsLeft - (Time.unscaledTime - _received)) / 60f);
        }

        void Search()
        {
            // Accepts 10000 to 99999 only. "01234" parses but falls below 10000, and "-1234" is
            // five characters but negative.
            if (codeInput.text.Length != 5 || !int.TryParse(codeInput.text, out int n) || n < 10000) { notice.text = L("Escribe un ID de 5 digitos.", "Enter a 5-digit ID."); return; }
            // _lookup is set even if Send drops this call, so the next poll carries the search.
            _lookup = n; Send(SocialAction.Read, n);
        }
        void Send(SocialAction action, int target)
        {
            if (_pending != 0 || _player == null) return;
            // The id is pre-incremented, so a fresh request never uses 0, which means "nothing
            // pending". The reply is matched against _pending in Receive.
            _pending = ++_request; _sent = Time.unscaledTime; _poll = _sent + (IsOpen ? 3 : 5); _player.RequestSocial(_pending, action, target);
        }
        void Act(SocialAction action, int target)
        {
            if (_pending != 0) return;
            // Removing a friend, kicking or leaving needs two presses with the same action and
            // target. A different key just rearms the confirmation.
            if (action == SocialAction.RemoveFriend || action == SocialAction.Kick || action == SocialAction.LeaveParty)
            {
                string key = action + ":" + target;
                if (_confirm != key) { _confirm = key; notice.text = L("Pulsa de nuevo para confirmar.", "Press again to confirm."); return; }
            }
            _confirm = ""; Send(action, target);
        }
        void Receive(SocialSnapshot snapshot)
        {
            // Request -1 is an unsolicited status message. It goes to chat and leaves State
            // untouched.
            if (snapshot.Request == -1) { ChatService.Instance?.ReportSocialNotice(StatusText(snapshot.Status)); return; }
            // A positive id that is not the pending one is a stale reply and is ignored. Id 0
            // pushes always pass through.
            if (snapshot.Request > 0 && snapshot.Request != _pending) return;
            if (snapshot.Request == _pending) _pending = 0;
            // Snapshots without a SelfCode only update the notice and re-render.
            if (snapshot.SelfCode > 0)
            {
                // Counts incoming friend requests and party invites before State is replaced, so
                // growth can be detected.
                int previous = State.Requests?.Count(r => (r.Relation & (SocialRelation.Incoming | SocialRelation.PartyInvite)) != 0) ?? 0;
                bool hadState = State.SelfCode != 0;
                State = snapshot; _received = Time.unscaledTime;
                int current = State.Requests.Count(r => (r.Relation & (SocialRelation.Incoming | SocialRelation.PartyInvite)) != 0);
                // Announces only when a prior state existed, so the first snapshot after
                // connecting is silent.
                if (hadState && current > previous) { Audio.FeralisAudioService.Play("UI_ChatMessage"); ChatService.ReportSystemNotice(L("Tienes una nueva invitacion en Social.", "You have a new invitation in Social.")); }
                // A search hit takes priority. Otherwise the selected row is refreshed from the
                // new lists. It is cleared if gone, unless a search is active, in which case the
                // old row is kept.
                if (snapshot.Found.Code == _lookup && _lookup > 0) _selected = snapshot.Found;
                else if (_selected.Code > 0)
                {
                    var updated = State.Requests.Concat(State.Members).Concat(State.Friends).FirstOrDefault(r => r.Code == _selected.Code);
                    if (updated.Code > 0 || _lookup == 0) _selected = updated;
                }
                // A reply to a lookup that found nothing and carries no status shows the not-found
                // message.
                if (_lookup > 0 && snapshot.Request > 0 && snapshot.Found.Code == 0 && snapshot.Status == SocialStatus.None) notice.text = L("No se encontro ese ID en este mundo.", "That ID was not found in this world.");
            }
            // A server status overrides any notice set above.
            if (snapshot.Status != SocialStatus.None) notice.text = StatusText(snapshot.Status);
            ChatService.Instance?.RefreshSocialRecipients(State.LeaderCode > 0);
            Render();
        }
        /// <summary>
        /// Any status not listed maps to the generic "no longer available" text.
        /// </summary>
        public static string StatusText(SocialStatus s)
        {
            switch (s)
            {
                case SocialStatus.Done: return L("Listo", "Done");
                case SocialStatus.Pending: return L("La invitacion ya esta pendiente.", "The invitation is already pending.");
                case SocialStatus.NotFound: return L("Jugador no encontrado.", "Player not found.");
                case SocialStatus.Full: return L("No hay espacio disponible.", "No space available.");
                case SocialStatus.Offline: return L("El jugador esta desconectado.", "The player is offline.");
                case SocialStatus.NotLeader: return L("Solo el lider puede hacerlo.", "Only the leader can do that.");
                case SocialStatus.Expired: return L("La invitacion expiro.", "The invitation expired.");
                case SocialStatus.NotFriend: return L("Primero deben aceptar la amistad.", "Become friends first.");
                case SocialStatus.Wait: return L("Espera un momento.", "Please wait a moment.");
                case SocialStatus.Unavailable: return L("Social no esta disponible. Intenta de nuevo.", "Social is unavailable. Please try again.");
                default: return L("Esta accion ya no esta disponible.", "This action is no longer available.");
            }
        }

        void Render()
        {
            if (title == null) return;
            title.text = L("TU CIRCULO FERALIS", "YOUR FERALIS CIRCLE");
            identity.text = State.SelfCode == 0 ? L("Conectando...", "Connecting...") : L("Tu ID: ", "Your ID: ") + State.SelfCode.ToString("D5");
            copy.interactable = State.SelfCode > 0;
            foreach (var text in new[] { requestsLabel, chatRequestsLabel }) if (text != null) text.gameObject.SetActive(false);
            tabs[0].GetComponentInChildren<TMP_Text>(true).text = L("Amigos", "Friends") + "  " + (State.Friends?.Length ?? 0);
            tabs[1].GetComponentInChildren<TMP_Text>(true).text = "Party  " + (State.Members?.Length ?? 0) + " / 4";
            tabs[2].GetComponentInChildren<TMP_Text>(true).text = L("Invitaciones", "Invitations") + "  " + (State.Requests?.Length ?? 0);
            for (int i = 0; i < tabs.Length; i++) tabs[i].image.color = i == _tab ? new Color(.35f, .9f, 1f) : Color.white;

            // Any tab index other than 0 or 1 shows Requests.
            SocialRow[] source = _tab == 0 ? State.Friends : _tab == 1 ? State.Members : State.Requests;
            _visible = source ?? Array.Empty<SocialRow>();
            // Clamps to the last page. With 13 rows and 6 slots, the limit is 12/6 = 2. An empty
            // list gives page 0.
            _page = Math.Clamp(_page, 0, Math.Max(0, (_visible.Length - 1) / rows.Length));
            // The signature covers tab, page, codes and relations, so online or level changes do
            // not restart the row fade.
            string stamp = _tab + ":" + _page + ":" + string.Join(",", _visible.Select(r => r.Code + "/" + r.Relation));
            if (stamp != _stamp) { _stamp = stamp; _rowsAt = Time.unscaledTime; }
            for (int i = 0; i < rows.Length; i++)
            {
                int index = _page * rows.Length + i; var row = rows[i];
                row.button.gameObject.SetActive(index < _visible.Length);
                if (index >= _visible.Length) continue;
                var r = _visible[index];
                row.name.text = r.Name + "  #" + r.Code;
                row.info.text = Info(r);
                row.status.color = r.Online ? new Color(.25f, 1f, .55f) : new Color(.5f, .58f, .65f);
                row.button.image.color = r.Code == _selected.Code ? new Color(.35f, .85f, 1f) : new Color(.55f, .7f, .9f);
            }
            empty.gameObject.SetActive(_visible.Length == 0);
            empty.text = _tab == 0 ? L("Tu aventura merece compania.\nBusca a un amigo por su ID.", "Adventure is better together.\nFind a friend by their ID.") : _tab == 1 ? L("Aun no tienes party.\nCrea una o acepta una invitacion.", "No party yet.\nCreate one or accept an invitation.") : L("No tienes invitaciones pendientes.", "No pending invitations.");
            // Ceiling division: 13 rows and 6 slots give 3 pages. An empty list still shows "1 /
            // 1".
            page.text = (_page + 1) + " / " + Math.Max(1, (_visible.Length + rows.Length - 1) / rows.Length);
            previous.interactable = _page > 0; next.interactable = (_page + 1) * rows.Length < _visible.Length;
            partyLabel.text = State.LeaderCode == 0 ? L("Crear party", "Create party") : L("Salir de party", "Leave party");
            partyChat.interactable = State.LeaderCode > 0;
            detailName.text = _selected.Code == 0 ? L("CONECTA Y EXPLORA", "CONNECT AND EXPLORE") : _selected.Name;
            detailInfo.text = _selected.Code == 0 ? L("Amigos y aventuras en tu mundo.\n\nComparte tu ID e invita a otros domadores.", "Friends and adventures in your world.\n\nShare your ID and invite other trainers.") : "#" + _selected.Code + "\n" + Info(_selected);

            // Every button is hidden and its callback cleared first, so no stale action can fire.
            for (int i = 0; i < actions.Length; i++) { actions[i].gameObject.SetActive(false); _callbacks[i] = null; }
            // No actions are offered with no selection or when the selection is the player.
            if (_selected.Code == 0 || _selected.Code == State.SelfCode) return;
            // code is captured by value, so callbacks target the row selected at render time.
            int slot = 0; int code = _selected.Code;
            // Fills the next free slot and stops once all buttons are used. Buttons are disabled
            // while a reply is pending.
            void Add(string es, string en, Action callback, bool enabled = true)
            {
                if (slot >= actions.Length) return;
                var b = actions[slot]; b.gameObject.SetActive(true); b.interactable = enabled && _pending == 0;
                b.GetComponentInChildren<TMP_Text>(true).text = L(es, en); _callbacks[slot++] = callback;
            }
            var relation = _selected.Relation;
            // Invitations offer only accept and decline, and nothing else.
            if ((relation & SocialRelation.PartyInvite) != 0) { Add("Aceptar party", "Accept party", () => Act(SocialAction.AcceptParty, code)); Add("Rechazar", "Decline", () => Act(SocialAction.DeclineParty, code)); return; }
            if ((relation & SocialRelation.Incoming) != 0) { Add("Aceptar amistad", "Accept friendship", () => Act(SocialAction.AcceptFriend, code)); Add("Rechazar", "Decline", () => Act(SocialAction.DeclineFriend, code)); return; }
            // Only the party leader, viewing the party tab, can promote or remove members.
            if (_tab == 1 && State.LeaderCode == State.SelfCode)
            {
                Add("Dar liderazgo", "Make leader", () => Act(SocialAction.Promote, code));
                Add("Sacar de party", "Remove from party", () => Act(SocialAction.Kick, code));
            }
            // The callback reads _selected.Name when clicked, while the target code is the one
            // captured at render time.
            if ((relation & SocialRelation.Friend) != 0) Add("Mensaje privado", "Private message", () => { Close(); ChatService.Instance?.OpenFriendChat(code, _selected.Name); }, _selected.Online);
            else if ((relation & SocialRelation.Outgoing) != 0) Add("Cancelar solicitud", "Cancel request", () => Act(SocialAction.DeclineFriend, code));
            else Add("Agregar amigo", "Add friend", () => Act(SocialAction.AddFriend, code));
            // Invitations are offered only to non-members. The button is enabled only if the
            // target is online, the player has no party or leads it, and the party has fewer than
            // 4 members.
            if (!(State.Members ?? Array.Empty<SocialRow>()).Any(r => r.Code == code)) Add("Invitar a party", "Invite to party", () => Act(SocialAction.InviteParty, code), _selected.Online && (State.LeaderCode == 0 || State.LeaderCode == State.SelfCode) && (State.Members?.Length ?? 0) < 4);
            if ((relation & SocialRelation.Friend) != 0) Add("Quitar amigo", "Remove friend", () => Act(SocialAction.RemoveFriend, code));
        }

        static string Info(SocialRow row)
        {
            if ((row.Relation & SocialRelation.PartyInvite) != 0) return L("Te invita a su party", "Invites you to their party");
            if ((row.Relation & SocialRelation.Incoming) != 0) return L("Quiere ser tu amigo", "Wants to be your friend");
            if ((row.Relation & SocialRelation.Outgoing) != 0) return L("Solicitud enviada", "Request sent");
            // Looks up the area's display name in the World/WorldAtlas resource on each call. It
            // falls back to the raw Area value when there is no atlas or no match.
            string area = Resources.Load<Gameplay.WorldAtlasCatalog>("World/WorldAtlas")?.Find(row.Area)?.Name ?? row.Area;
            return row.Online ? (row.Leader ? L("Lider  |  ", "Leader  |  ") : "") + L("Nv. ", "Lv. ") + row.Level + "  |  " + area : L("Desconectado", "Offline");
        }
    }
}
