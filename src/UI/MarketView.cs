/*
 * Runs a barter-market panel tied to one NPC. Opening it binds the NPC and starts on the offers
 * tab. Every server exchange goes through Send, which tags the request with a rising counter, and
 * through Receive, which keeps only the reply that matches that counter and NPC. Tabs 0 and 1 show
 * server pages of offers (everyone's, or only the player's own), tab 2 is the publish form, and
 * tab 3 is a locally filtered item picker that writes its choice back into the form. Update polls
 * while idle, abandons stuck requests and closes the panel when the player leaves. Refresh redraws
 * everything from the shared state.
 */
using SelroFen.Inputs;
using SelroFen.Items;
using SelroFen.Localization;
using SelroFen.Progression;
using SelroFen.Trading;
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SelroFen.UI
{
    public sealed class MarketView : MonoBehaviour
    {
        /// <summary>
        /// One list slot. In the listing tabs it shows both sides of an offer; in the picker only
        /// give, giveIcon, seller (which holds the inventory count) and state are filled.
        /// </summary>
        [Serializable] public sealed class Row { public Button button; public Image giveIcon, wantIcon; public TMP_Text give, want, seller, state; }
        public static MarketView Instance { get; private set; }
        public GameObject panel, list, publish, confirmation;
        public CanvasGroup fade;
        public TMP_Text title, subtitle, wallet, empty, pageLabel, message, detail, actionLabel, confirmationText,
                        confirmLabel, backLabel, giveLabel, wantLabel, giveHeading, wantHeading, giveColumn, wantColumn;
        public TMP_Text[] quantityCaptions;
        public Image detailIcon, givePreview, wantPreview;
        public Button[] tabs; public TMP_Text[] tabLabels;
        public Row[] rows;
        public Button close, previous, next, action, givePick, wantPick, confirm, back;
        public TMP_InputField search, giveQuantity, wantQuantity;
        /// <summary>
        /// _snapshot is the last accepted reply, and its Rows, Gems and revisions feed drawing,
        /// ownership checks and the next request.
        /// </summary>
        MarketNpc _npc; MarketSnapshot _snapshot; WorldItemCatalog _catalog; MarketRules _rules;
        /// <summary>
        /// _tab is 0 for offers, 1 for own listings, 2 for the publish form and 3 for the picker.
        /// _request rises on every send and on Close. _selected indexes the current page and is -1
        /// when nothing is chosen.
        /// </summary>
        int _tab, _page, _request, _pickerPage, _selected = -1;
        bool _pending, _pickGive;
        /// <summary>
        /// These are unscaled timestamps: _sentAt drives the 8 s timeout, _refreshAt the next
        /// automatic browse, _searchAt the search debounce (0 means none queued) and _openedAt the
        /// fade-in.
        /// </summary>
        float _sentAt, _refreshAt, _searchAt, _openedAt;
        /// <summary>
        /// The publication token is sent as the id of a Publish and is renewed only on entering the
        /// publish tab or after a Done reply, so resending the same form reuses it.
        /// </summary>
        string _publicationToken, _selectedId;
        MarketAction _confirmedAction;
        string _confirmedId;
        /// <summary>
        /// The form's two sides. "$gems" is a pseudo-id for the wallet that Owned, Name and Icon
        /// handle apart from catalog items.
        /// </summary>
        string _give = "$gems", _want = "food_meat";
        string[] _choices = Array.Empty<string>();
        static string L(string es, string en) => LocalizationService.Select(es, en);
        public bool IsOpen => panel != null && panel.activeSelf;

        void Awake()
        {
            // In batch mode the panel stays hidden and the component disabled, so Update never
            // runs.
            if (Application.isBatchMode) { panel.SetActive(false); enabled = false; return; }
            Instance = this;
            // The badge goes on the second tab, the player's own listings.
            if (tabs.Length > 1) NotificationBadge.Attach(tabs[1], NotificationTopic.Market);
            _catalog = Resources.Load<WorldItemCatalog>("Items/WorldItemCatalog");
            _rules = Resources.Load<MarketRules>("Trading/MarketRules");
            panel.SetActive(false); confirmation.SetActive(false);
            close.onClick.AddListener(Close);
            // Copying the loop variable gives each lambda its own index instead of the final value
            // of i.
            for (int i = 0; i < tabs.Length; i++) { int index = i; tabs[i].onClick.AddListener(() => Tab(index)); }
            for (int i = 0; i < rows.Length; i++) { int index = i; rows[i].button.onClick.AddListener(() => Select(index)); }
            previous.onClick.AddListener(() => Page(-1)); next.onClick.AddListener(() => Page(1));
            givePick.onClick.AddListener(() => Picker(true)); wantPick.onClick.AddListener(() => Picker(false));
            action.onClick.AddListener(Ask); confirm.onClick.AddListener(Execute);
            back.onClick.AddListener(() => confirmation.SetActive(false));
            // Search is debounced: each keystroke pushes the deadline 0.45 s ahead, and Update
            // acts once typing pauses.
            search.onValueChanged.AddListener(_ => _searchAt = Time.unscaledTime + 0.45f);
            // Quantity edits only redraw, which rechecks the publish button; nothing is sent.
            giveQuantity.onValueChanged.AddListener(_ => Refresh());
            wantQuantity.onValueChanged.AddListener(_ => Refresh());
            PlayerShardController.MarketResponse += Receive;
            LocalizationService.LanguageChanged += Refresh;
        }
        void OnDestroy()
        { PlayerShardController.MarketResponse -= Receive; LocalizationService.LanguageChanged -= Refresh; if (Instance == this) Instance = null; }
        /// <summary>
        /// Closing here clears the NPC input context that Open set, which would otherwise stay set
        /// while the view is disabled.
        /// </summary>
        void OnDisable() { if (IsOpen) Close(); }
        public bool Open(MarketNpc npc)
        {
            // Returns false without showing the panel when the NPC or either loaded asset is
            // missing.
            if (npc == null || _catalog == null || _rules == null) return false;
            // Starts from an empty snapshot so nothing from a previous NPC is drawn before the
            // first reply.
            _npc = npc; _snapshot = default; _snapshot.Rows = Array.Empty<MarketRow>();
            _pending = false; _selectedId = null; panel.SetActive(true); _openedAt = Time.unscaledTime;
            GameInputContext.SetNpcInteractionOpen(true); Tab(0);
            return true;
        }
        /// <summary>
        /// Bumping _request makes Receive discard any reply still in flight for the closed session.
        /// </summary>
        public void Close() { panel.SetActive(false); confirmation.SetActive(false); _npc = null; _request++; _pending = false; GameInputContext.SetNpcInteractionOpen(false); }
        void Update()
        {
            if (!IsOpen) return;
            PlayerShardController player = PlayerShardController.LocalInstance;
            // Closes when the NPC is gone or disabled, the local player is missing or
            // uninitialised, the player is more than 0.5 beyond the NPC's interaction range, or
            // another menu is open.
            if (_npc == null || !_npc.isActiveAndEnabled || player == null || !player.IsClientInitialized || Vector3.Distance(player.transform.position, _npc.transform.position) > _npc.Target.InteractionRange + 0.5f || GameInputContext.HasOtherMenuOpen) { Close(); return; }
            if (UnityEngine.InputSystem.Keyboard.current?.escapeKey.wasPressedThisFrame == true)
            {
                // Escape unwinds one level at a time: the dialog first, then the picker back to
                // the form, then the whole panel.
                if (confirmation.activeSelf) confirmation.SetActive(false);
                else if (_tab == 3) { _tab = 2; search.SetTextWithoutNotify(""); Refresh(); }
                else Close();
                return;
            }
            // Fades in over 0.18 s; for example, 0.09 s after opening, SmoothStep of 0.5 gives
            // alpha 0.5.
            fade.alpha = Mathf.SmoothStep(0f, 1f, (Time.unscaledTime - _openedAt) / 0.18f);
            // A request with no reply after 8 s is abandoned, and zeroing _refreshAt lets the poll
            // below resend at once.
            if (_pending && Time.unscaledTime - _sentAt > 8f) { _pending = false; _refreshAt = 0f; message.text = L("Actualizando ofertas...", "Refreshing offers..."); }
            // When the debounce fires, the picker filters locally, while tabs 0 and 1 restart at
            // the first page and query the server. Tab 2 has no search box.
            if (_searchAt > 0f && Time.unscaledTime >= _searchAt)
            {
                _searchAt = 0f;
                if (_tab == 3) { _pickerPage = 0; Choices(); Refresh(); }
                else if (_tab < 2) { _page = 0; Send(MarketAction.Browse); }
            }
            // Each send sets _refreshAt 4 s ahead, so an open, idle panel browses about every 4 s.
            // Polling pauses while the confirmation dialog is up.
            if (!_pending && !confirmation.activeSelf && Time.unscaledTime >= _refreshAt) Send(MarketAction.Browse);
        }
        void Tab(int tab)
        {
            // Switching tabs is ignored while a reply is pending; Refresh also draws the tabs as
            // non-interactable then.
            if (_pending && tab != _tab) return;
            _tab = tab; _page = 0; _selected = -1; _selectedId = null;
            search.SetTextWithoutNotify(""); _searchAt = 0f; confirmation.SetActive(false); message.text = "";
            // Entering the publish form creates a fresh token and sets default quantities of 2 and
            // 3.
            if (tab == 2) { _publicationToken = Guid.NewGuid().ToString("N"); giveQuantity.SetTextWithoutNotify("2"); wantQuantity.SetTextWithoutNotify("3"); }
            // A browse is sent for every tab, the form included, so the snapshot's gems and
            // revisions are renewed.
            Refresh(); ResetDetail(); Send(MarketAction.Browse);
        }
        void Page(int step)
        {
            if (_pending) return;
            // Only the lower bound is clamped here; Refresh disables next once start + 6 reaches
            // the total.
            if (_tab == 3) { _pickerPage = Math.Max(0, _pickerPage + step); Refresh(); }
            else { _page = Math.Max(0, _page + step); Send(MarketAction.Browse); }
        }
        void Picker(bool give)
        {
            if (_pending) return;
            _pickGive = give; _tab = 3; _pickerPage = 0; search.SetTextWithoutNotify(""); _selected = -1;
            Choices(); Refresh(); ResetDetail();
        }
        /// <summary>
        /// Gems come from the last snapshot, and items from the first local inventory entry with
        /// that id.
        /// </summary>
        long Owned(string id) => id == "$gems" ? _snapshot.Gems : InventoryState.Entries.FirstOrDefault(e => e.ItemId == id).Quantity;
        void Choices()
        {
            // Lists the gems pseudo-id plus every tradable catalog id, without duplicates. On the
            // offer side it keeps only ids the player holds, then keeps case-insensitive name
            // matches of the search text (empty text matches all) and sorts by localized name.
            _choices = new[] { "$gems" }.Concat(_catalog.definitions
                .Where(d => d != null && _rules.Tradable(d.itemId, _catalog)).Select(d => d.itemId))
                .Distinct().Where(id => (!_pickGive || Owned(id) > 0) && Name(id).Contains(search.text, StringComparison.OrdinalIgnoreCase)).OrderBy(Name).ToArray();
        }
        string Name(string id)
        {
            if (id == "$gems") return L("Gemas", "Gems");
            return _catalog != null && _catalog.TryGet(id, out WorldItemDefinition d) ? d.LocalizedDisplayName : L("Objeto no disponible", "Unavailable item");
        }
        Sprite Icon(string id)
        {
            if (id == "$gems") return Resources.Load<RewardCatalog>("Progression/RewardCatalog").gemIcon;
            return _catalog != null && _catalog.TryGet(id, out WorldItemDefinition d) ? d.icon : null;
        }
        string Asset(string id, long quantity) => $"{Name(id)} x{quantity}";
        /// <summary>
        /// In the picker, a row maps to choice _pickerPage * 6 + index (page 2, row 3 gives choice
        /// 15), fills the side being picked and returns to the form. In the listing tabs, the row's
        /// Id is kept so Receive can find it again.
        /// </summary>
        void Select(int index)
        { if (_tab == 3) { int item = _pickerPage * 6 + index; if (item >= _choices.Length) return; if (_pickGive) _give = _choices[item]; else _want = _choices[item]; _tab = 2; search.SetTextWithoutNotify(""); Refresh(); ResetDetail(); } else { _selected = index; _selectedId = _snapshot.Rows[index].Id; Refresh(); ResetDetail(); } }
        void ResetDetail()
        {
            // Scrolls the detail text back to the top so new content isn't shown mid-scroll.
            ScrollRect scroll = detail.GetComponentInParent<ScrollRect>();
            if (scroll != null) { scroll.StopMovement(); scroll.verticalNormalizedPosition = 1f; }
        }
        bool Amounts(out long give, out long want)
        {
            // The non-short-circuit & runs both TryParse calls so both out values are assigned.
            // Each amount must be 1 to 1,000,000 and the sides must differ: 2 gems for 3 food_meat
            // passes, while 0 or equal ids fail.
            return long.TryParse(giveQuantity.text, out give) & long.TryParse(wantQuantity.text, out want) && give > 0 && want > 0 && give <= 1000000 && want <= 1000000 && _give != _want;
        }
        void Send(MarketAction operation, string id = null)
        {
            // At most one request is in flight at a time.
            if (_pending || _npc == null) return;
            _pending = true; _sentAt = Time.unscaledTime; _refreshAt = _sentAt + 4f;
            // Unparsable quantities are sent as 0.
            long.TryParse(giveQuantity.text, out long give); long.TryParse(wantQuantity.text, out long want);
            // Sends the last snapshot's inventory and wallet revisions, the page, an own-listings
            // flag that is true only on tab 1, and search text only from tabs 0 and 1.
            PlayerShardController.LocalInstance.RequestMarket(++_request, _npc.Target.NpcId, operation, id ?? "", _give, give,
                _want, want, _snapshot.InventoryRevision, _snapshot.WalletRevision, _page, _tab == 1, _tab < 2 ? search.text : "");
            Refresh();
        }
        void Receive(MarketSnapshot s)
        {
            // Discards replies to an older request, for another NPC or after closing.
            if (!IsOpen || _npc == null || s.Request != _request || s.NpcId != _npc.Target.NpcId) return;
            _pending = false;
            // Wait keeps the old snapshot, and the Update poll sends another browse 0.6 s later.
            if (s.Status == MarketStatus.Wait) { _refreshAt = Time.unscaledTime + 0.6f; Refresh(); return; }
            // The page is taken from the reply, so the server's page number replaces the one
            // requested.
            _snapshot = s; _page = s.Page;
            // Finds the previously selected offer by id among the new rows, giving -1 if it is
            // gone.
            _selected = Array.FindIndex(s.Rows ?? Array.Empty<MarketRow>(), r => r.Id == _selectedId);
            // After Done a new token is made, so a later publish carries a different one.
            if (s.Status == MarketStatus.Done) { message.text = L("Intercambio guardado.", "Trade saved."); _publicationToken = Guid.NewGuid().ToString("N"); }
            else if (s.Status != MarketStatus.None) message.text = s.Status switch
            {
                MarketStatus.Changed => L("La oferta o tu inventario cambio. Revisa los datos.", "The offer or inventory changed. Review the details."),
                MarketStatus.Insufficient => L("No tienes la cantidad necesaria.", "You do not have enough."),
                MarketStatus.Limit => L("Recoge o cancela tus anuncios antes de publicar mas.", "Collect or cancel listings before posting more."),
                MarketStatus.Invalid => L("Revisa los objetos y las cantidades.", "Check the items and quantities."),
                _ => L("No se pudo completar. Tus objetos siguen protegidos.", "Could not complete. Your items remain protected.")
            };
            Refresh();
        }
        void Ask()
        {
            if (_pending) return;
            if (_tab == 2)
            { if (!Amounts(out long give, out long want)) return; _confirmedAction = MarketAction.Publish; _confirmedId = _publicationToken; confirmationText.text = L("PUBLICAR OFERTA\n\nReservaras: ", "POST OFFER\n\nYou reserve: ") + Asset(_give, give) + L("\nRecibiras: ", "\nYou request: ") + Asset(_want, want) + L("\n\nPodras cancelar si nadie la ha comprado.", "\n\nYou can cancel before someone buys it."); }
            else
            {
                if (_selected < 0) return; MarketRow row = _snapshot.Rows[_selected]; _confirmedId = row.Id;
                // An own sold listing gives Collect, an own unsold one gives Cancel, and anyone
                // else's gives Buy. Storing the action and id means Execute sends what the dialog
                // describes, not the current selection.
                _confirmedAction = row.Mine ? (row.Sold ? MarketAction.Collect : MarketAction.Cancel) : MarketAction.Buy;
                confirmationText.text = _confirmedAction == MarketAction.Buy
                    ? L("COMPRAR OFERTA\n\nRecibes: ", "BUY OFFER\n\nYou receive: ") + Asset(row.GiveId, row.GiveQuantity) + L("\nEntregas: ", "\nYou pay: ") + Asset(row.WantId, row.WantQuantity)
                    : _confirmedAction == MarketAction.Cancel ? L("CANCELAR OFERTA\n\nRecuperaras: ", "CANCEL OFFER\n\nYou recover: ") + Asset(row.GiveId, row.GiveQuantity)
                    : L("RECOGER PAGO\n\nRecibiras: ", "COLLECT PAYMENT\n\nYou receive: ") + Asset(row.WantId, row.WantQuantity);
            }
            confirmLabel.text = L("Confirmar", "Confirm"); backLabel.text = L("Volver", "Back"); confirmation.SetActive(true);
        }
        /// <summary>
        /// Send still drops the action if another request is pending.
        /// </summary>
        void Execute() { confirmation.SetActive(false); Send(_confirmedAction, _confirmedId); }
        public void Refresh()
        {
            // Does nothing while closed, so the language and quantity events can call it at any
            // time.
            if (panel == null || !panel.activeSelf) return;
            title.text = L("CASA DE TRUEQUES", "TRADING HOUSE");
            subtitle.text = L("Un buen trato abre nuevos caminos.", "A good trade opens new paths.");
            wallet.text = L("Tus gemas: ", "Your gems: ") + _snapshot.Gems;
            string[] labels = { L("Ofertas", "Offers"), L("Mis anuncios", "My listings"), L("Publicar", "Post offer") };
            // The picker highlights the publish tab because it belongs to the form.
            for (int i = 0; i < tabs.Length; i++) { tabLabels[i].text = labels[i]; tabs[i].interactable = !_pending; tabs[i].image.color = i == (_tab == 3 ? 2 : _tab) ? new Color(.45f,1,1) : Color.white; }
            list.SetActive(_tab != 2); publish.SetActive(_tab == 2); search.gameObject.SetActive(_tab != 2);
            giveColumn.text = _tab == 3 ? L("Objeto", "Item") : _tab == 1 ? L("Ofreces", "You offer") : L("Recibes", "You receive");
            wantColumn.text = _tab == 3 ? "" : _tab == 1 ? L("Recibes", "You receive") : L("Entregas", "You pay");
            foreach (TMP_Text caption in quantityCaptions) caption.text = L("Cantidad", "Quantity");
            if (search.placeholder is TMP_Text placeholder) placeholder.text = L("Buscar objeto...", "Search item...");
            MarketRow[] shown = _snapshot.Rows ?? Array.Empty<MarketRow>();
            // The picker counts local choices and the list tabs use the server total, with six
            // rows per page either way.
            int total = _tab == 3 ? _choices.Length : _snapshot.Total;
            int start = (_tab == 3 ? _pickerPage : _page) * 6;
            for (int i = 0; i < rows.Length; i++)
            {
                // List rows index the page's reply rows at i; the picker indexes the full choice
                // array at start + i.
                Row row = rows[i]; int index = start + i; bool visible = _tab == 3 ? index < _choices.Length : i < shown.Length;
                row.button.gameObject.SetActive(visible); if (!visible) continue;
                row.button.interactable = !_pending; row.button.image.color = _selected == i ? new Color(.45f,1,1) : Color.white;
                if (_tab == 3) { string id = _choices[index]; row.give.text = Name(id); row.giveIcon.sprite = Icon(id); row.wantIcon.gameObject.SetActive(false); row.want.text = ""; row.seller.text = L("En tu inventario: ", "In your inventory: ") + Owned(id); row.state.text = L("Seleccionar", "Select"); }
                else { MarketRow data = shown[i]; row.give.text = Asset(data.GiveId, data.GiveQuantity); row.want.text = Asset(data.WantId, data.WantQuantity); row.giveIcon.sprite = Icon(data.GiveId); row.wantIcon.sprite = Icon(data.WantId); row.wantIcon.gameObject.SetActive(true); row.seller.text = data.Seller; row.state.text = data.Sold ? L("Para recoger", "Ready to collect") : data.Mine ? L("Tu oferta", "Your offer") : L("Disponible", "Available"); }
            }
            empty.gameObject.SetActive(_tab != 2 && total == 0);
            empty.text = L(_tab == 3 ? "No tienes objetos para ofrecer." : _tab == 1 ? "Aun no tienes anuncios.\nPublica tu primer trueque." : "Aun no hay ofertas.\nSe el primero en publicar.",
                _tab == 3 ? "No items to offer." : _tab == 1 ? "No listings yet.\nPost your first trade." : "No offers yet.\nBe the first to post.");
            previous.gameObject.SetActive(_tab != 2); next.gameObject.SetActive(_tab != 2);
            previous.interactable = !_pending && start > 0; next.interactable = !_pending && start + 6 < total;
            // Shows page n of ceil(total / 6), at least 1: a total of 13 gives (13 + 5) / 6 = 3
            // pages, and start 12 shows page 3.
            pageLabel.text = _tab == 2 ? L("Objetos reservados hasta vender o cancelar.", "Items reserved until sold or cancelled.") : $"{start / 6 + 1} / {Math.Max(1, (total + 5) / 6)}";
            action.gameObject.SetActive(_tab != 3); detailIcon.gameObject.SetActive(false);
            // Posting needs valid amounts and at least the offered quantity in hand.
            if (_tab == 2) { giveHeading.text = L("OFRECES", "YOU OFFER"); wantHeading.text = L("QUIERES RECIBIR", "YOU REQUEST"); giveLabel.text = Name(_give); wantLabel.text = Name(_want); givePreview.sprite = Icon(_give); wantPreview.sprite = Icon(_want); detail.text = L("TU TRUEQUE\n\nOfreces objetos de tu inventario a cambio de lo que necesitas.\n\nCuando se venda, vuelve para recoger tu pago.", "YOUR TRADE\n\nOffer items from your inventory in exchange for what you need.\n\nWhen it sells, return to collect your payment."); actionLabel.text = L("Publicar oferta", "Post offer"); action.interactable = !_pending && Amounts(out long give, out long want) && Owned(_give) >= give; }
            else if (_tab == 3) { detail.text = L("ELIGE UN OBJETO\n\n", "CHOOSE AN ITEM\n\n") + L(_pickGive ? "Selecciona lo que vas a ofrecer." : "Selecciona lo que quieres recibir.", _pickGive ? "Select what you will offer." : "Select what you want to receive."); }
            else if (_selected >= 0 && _selected < shown.Length)
            {
                MarketRow row = shown[_selected];
                detailIcon.gameObject.SetActive(true);
                detailIcon.sprite = Icon(row.GiveId);
                detail.text = L("OFERTA\n\nEntregado: ", "OFFER\n\nOffered: ") + Asset(row.GiveId, row.GiveQuantity) + L("\n\nA cambio de: ", "\n\nIn exchange for: ") + Asset(row.WantId, row.WantQuantity) +
                    (row.Sold ? "\n\n" + L("Comprador: ", "Buyer: ") + (row.Merchant ? L("Mercader viajero", "Wandering merchant") : row.Buyer) : "\n\n" + L("Vendedor: ", "Seller: ") + row.Seller);
                actionLabel.text = row.Mine ? (row.Sold ? L("Recoger pago", "Collect payment") : L("Cancelar oferta", "Cancel offer")) : L("Comprar", "Buy");
                // Own listings can always be cancelled or collected, while buying needs the
                // requested quantity in hand.
                action.interactable = !_pending && (row.Mine || Owned(row.WantId) >= row.WantQuantity);
            }
            else { detail.text = L("ENCUENTRA TU PROXIMO TRATO\n\nSelecciona una oferta para ver lo que recibes y lo que entregas.", "FIND YOUR NEXT TRADE\n\nSelect an offer to see what you receive and what you pay."); actionLabel.text = L("Selecciona una oferta", "Select an offer"); action.interactable = false; }
        }
    }
}
