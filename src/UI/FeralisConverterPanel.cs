/*
 * Drives the Feralis exchange window for a converter NPC. SetNpc checks the NPC, hides the
 * dialogue objects and queries the offered exchanges. OnResponse accepts only the reply matching
 * the current NPC and request id, narrows the catalog to the offered definitions, and Refresh
 * redraws the paged rows and detail pane. Submit reuses the same Send path, which spaces requests
 * a quarter second apart and gives each a new id. Update expires a pending request after eight
 * seconds, and SetNpc(null) closes the panel and restores the dialogue objects.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SelroFen.Feralis;
using SelroFen.Items;
using SelroFen.Localization;
using SelroFen.Missions;
using SelroFen.Progression;

namespace SelroFen.UI
{
    public sealed class FeralisConverterPanel : MonoBehaviour
    {
        public GameObject content;
        public TMP_Text title;
        public TMP_Text subtitle;
        public TMP_Text pageLabel;
        public TMP_Text statusText;
        public TMP_Text detailName;
        public TMP_Text detailBody;
        public TMP_Text actionLabel;
        public TMP_Text closeLabel;
        public Image detailPortrait;
        public Image dataIcon;
        public Button previous;
        public Button next;
        public Button action;
        public Button close;
        public FeralisExchangeDefinition defaultPresentation;
        public Image headerIcon;
        public TMP_Text ownedLabel;
        public TMP_Text ownedQuantity;
        public GameObject backdrop;
        public GameObject[] dialogueObjects = Array.Empty<GameObject>();
        public FeralisConverterRow[] rows = Array.Empty<FeralisConverterRow>();
        /// <summary>
        /// Starting at -10 puts the last send far in the past, so the first request is not delayed.
        /// </summary>
        private float _lastSend = -10f;
        private FeralisExchangeDefinition _presentation; private FeralisAcquisitionCatalog _catalog; private FeralisReservePage _snapshot;
        /// <summary>
        /// Only a reply carrying the current _requestId is accepted. _waiting blocks sends and
        /// input until a reply or the timeout. _ready means the last reply carried a definition
        /// list.
        /// </summary>
        private MissionNpcTarget _npc; private bool _waiting, _ready; private int _recipePage, _selected, _requestId; private float _sentAt;
        private FeralisDataRecipe[] _recipes = Array.Empty<FeralisDataRecipe>();
        /// <summary>
        /// Holds the original activeSelf of each dialogue object hidden while the converter is
        /// open, so closing restores exactly what was shown.
        /// </summary>
        private readonly Dictionary<GameObject, bool> _dialogueStates = new();
        public bool IsConverterOpen => _npc != null && content != null && content.activeSelf;

        private void Awake()
        {
            // In batch mode the panel stays disabled, and OnEnable also skips the event
            // subscriptions.
            if (Application.isBatchMode) { enabled = false; return; }
            _catalog = Resources.Load<FeralisAcquisitionCatalog>("Feralis/FeralisAcquisition");
            previous.onClick.AddListener(Previous); next.onClick.AddListener(Next); action.onClick.AddListener(Submit);
            if (close != null) close.onClick.AddListener(Close);
            BindAuthoredRows();
            // The copied index gives each listener its own row number; capturing i directly would
            // make every row select rows.Length.
            for (int i = 0; i < rows.Length; i++) { int index = i; rows[i].button.onClick.AddListener(() => { _selected = index; Refresh(); }); }
        }
        private void BindAuthoredRows()
        {
            // Rows under a "SpeciesList" child of content take priority, inactive ones included;
            // otherwise the inspector array is kept without duplicates or nulls.
            var root = content != null ? content.transform.Find("SpeciesList") : null;
            rows = root != null ? root.GetComponentsInChildren<FeralisConverterRow>(true) : rows.Distinct().Where(row => row != null).ToArray();
        }
        private void OnEnable() { if (!Application.isBatchMode) { PlayerShardController.ConverterResponse += OnResponse; InventoryState.Changed += Refresh; LocalizationService.LanguageChanged += Refresh; } }
        /// <summary>
        /// Disabling always runs SetNpc(null), so the dialogue objects come back and the content
        /// hides.
        /// </summary>
        private void OnDisable() { PlayerShardController.ConverterResponse -= OnResponse; InventoryState.Changed -= Refresh; LocalizationService.LanguageChanged -= Refresh; SetNpc(null); }

        public void SetNpc(MissionNpcTarget npc)
        {
            // A target counts only if it has an enabled FeralisConverterNpc; anything else, null
            // included, takes the closing path.
            bool valid = npc != null && npc.TryGetComponent<FeralisConverterNpc>(out var converter) && converter.enabled;
            _npc = valid ? npc : null;
            if (backdrop != null) backdrop.SetActive(valid);
            if (!valid)
            {
                foreach (var item in _dialogueStates)
                    if (item.Key != null) item.Key.SetActive(item.Value);
                _dialogueStates.Clear();
                if (content != null) content.SetActive(false);
                _waiting = _ready = false;
                return;
            }
            // The out variable from the condition above is not definitely assigned here, so it is
            // fetched again.
            converter = npc.GetComponent<FeralisConverterNpc>();
            _presentation = converter.exchange != null ? converter.exchange : defaultPresentation;
            _catalog = converter.RecipeCatalog != null ? converter.RecipeCatalog : Resources.Load<FeralisAcquisitionCatalog>("Feralis/FeralisAcquisition");
            // ContainsKey keeps the first recorded state, so moving straight between converter
            // NPCs never saves the already hidden state as the original.
            foreach (var item in dialogueObjects)
                if (item != null && !_dialogueStates.ContainsKey(item)) { _dialogueStates.Add(item, item.activeSelf); item.SetActive(false); }
            // Bumping _requestId here invalidates any reply still in flight for an earlier
            // opening.
            content.SetActive(true); _selected = _recipePage = 0; _snapshot = default; _waiting = _ready = false; _requestId++; _recipes = Array.Empty<FeralisDataRecipe>();
            statusText.text = L("Consultando intercambios disponibles...", "Loading available exchanges...");
            Refresh(); Send();
        }
        /// <summary>
        /// Unscaled time keeps the eight-second timeout running under a zero time scale; clearing
        /// _ready leaves exchange and paging disabled until the converter is reopened.
        /// </summary>
        private void Update() { if (_waiting && Time.unscaledTime - _sentAt > 8f) { _waiting = false; statusText.text = L("La respuesta tardo demasiado. Vuelve a abrir el conversor para actualizar.", "The response timed out. Reopen the converter to refresh."); _ready = false; Refresh(); } }
        private void OnResponse(FeralisReservePage snapshot)
        {
            // Drops replies for another NPC or an older request, e.g. a list reply with id 3
            // arriving after Submit sent id 4.
            if (_npc == null || snapshot.NpcId != _npc.NpcId || snapshot.RequestId != _requestId) return;
            _waiting = false;
            if (snapshot.Status == FeralisConversionStatus.OutOfRange) { Close(); return; }
            _snapshot = snapshot; _ready = snapshot.AvailableDefinitions != null;
            // Keeps valid catalog recipes whose definitionId appears in the reply, sorted by id;
            // available {7, 2} against catalog ids 2, 5, 7 yields 2 then 7.
            _recipes = _catalog == null ? Array.Empty<FeralisDataRecipe>() : _catalog.recipes.Where(r => r != null && r.IsValid && Array.IndexOf(snapshot.AvailableDefinitions ?? Array.Empty<int>(), r.definitionId) >= 0).OrderBy(r => r.definitionId).ToArray();
            statusText.text = StatusMessage(snapshot.Status);
            // A created result replaces the status line with the nickname, uses gold for a shiny
            // appearance and cyan otherwise, and posts the text to chat.
            if (snapshot.Status == FeralisConversionStatus.Created)
            {
                statusText.text = snapshot.Created.Nickname + (snapshot.Created.Appearance.isShiny ? L(" obtenido: PRISMATICO - +5% de atributos.", " obtained: PRISMATIC - +5% stats.") : L(" obtenido correctamente.", " obtained successfully."));
                statusText.color = snapshot.Created.Appearance.isShiny ? new Color(1f, .83f, .35f) : new Color(.5f, 1f, .9f);
                ChatService.ReportSystemNotice(statusText.text);
            }
            else statusText.color = new Color(.7f, .85f, .95f);
            Refresh();
        }
        private void Send(int definitionId = 0)
        {
            // Only one request may be outstanding. The revision from the last accepted reply
            // travels with it.
            if (_npc == null || _waiting || PlayerShardController.LocalInstance == null) return;
            _waiting = true; _sentAt = Time.unscaledTime; _requestId++;
            StartCoroutine(SendWhenReady(_npc.NpcId, _requestId, definitionId, _snapshot.Revision));
            Refresh();
        }
        private IEnumerator SendWhenReady(string npcId, int requestId, int definitionId, long revision)
        {
            const float cadence = .25f;
            // Spaces requests at least 0.25 s apart: if the last went out at 10.00 and this runs
            // at 10.10, it first waits 0.15 s.
            float wait = cadence - (Time.unscaledTime - _lastSend);
            if (wait > 0f) yield return new WaitForSecondsRealtime(wait);
            // After the wait, the send is abandoned if the panel closed, the NPC changed or a
            // newer request id was issued.
            if (_npc == null || _npc.NpcId != npcId || requestId != _requestId) yield break;
            _lastSend = Time.unscaledTime;
            PlayerShardController.LocalInstance?.RequestConverter(npcId, requestId, 0, definitionId, string.Empty, revision);
        }
        /// <summary>
        /// Paging resets the selection to the first row; Next may overshoot because Refresh clamps
        /// the page.
        /// </summary>
        private void Previous() { if (_waiting) return; _selected = 0; _recipePage = Math.Max(0, _recipePage - 1); Refresh(); }
        private void Next() { if (_waiting) return; _selected = 0; _recipePage++; Refresh(); }
        /// <summary>
        /// Checking action.interactable makes the ownership and capacity tests from Refresh also
        /// gate the click.
        /// </summary>
        private void Submit() { if (!_ready || _waiting || !action.interactable) return; var recipe = RecipeAt(_selected); if (recipe != null) Send(recipe.definitionId); }
        private void Close() { NpcInteractionController.Instance?.CloseInteraction(); }
        /// <summary>
        /// With 4 rows, page 2 row 1 maps to recipe index 9; an index past the end gives null.
        /// </summary>
        private FeralisDataRecipe RecipeAt(int row) { int index = _recipePage * rows.Length + row; return index >= 0 && index < _recipes.Length ? _recipes[index] : null; }
        /// <summary>
        /// Returns the quantity of the first inventory entry with that id, or 0 if none matches.
        /// </summary>
        private static long Quantity(string id) { foreach (var e in InventoryState.Entries) if (e.ItemId == id) return e.Quantity; return 0; }
        private void Refresh()
        {
            if (!IsConverterOpen) return;
            title.text = _presentation != null ? _presentation.Title : L("INTERCAMBIO FERALIS", "FERALIS EXCHANGE");
            string currency = _presentation != null ? _presentation.Currency : "Data";
            if (headerIcon != null)
            {
                headerIcon.sprite = _presentation != null ? _presentation.headerIcon : defaultPresentation?.headerIcon;
                headerIcon.enabled = headerIcon.sprite != null;
            }
            if (ownedLabel != null) ownedLabel.text = _presentation != null ? _presentation.OwnedLabel : L("Data actuales:", "Current Data:");
            if (subtitle != null) subtitle.text = L("Reune su Data. Dale vida a un nuevo companero.", "Collect its Data. Bring a new companion to life.");
            if (closeLabel != null) closeLabel.text = L("Cerrar - T", "Close - T");
            // pageSize is at least 1, so empty rows cannot divide by zero. With 10 recipes and 4
            // rows, pages = 13 / 4 = 3; no recipes still yields one page.
            int pageSize = Math.Max(1, rows.Length), pages = Math.Max(1, (_recipes.Length + pageSize - 1) / pageSize);
            // On page index 2 of that example, visible = min(4, 10 - 8) = 2, so two rows show and
            // _selected is clamped to 0..1.
            _recipePage = Mathf.Clamp(_recipePage, 0, pages - 1); int visible = Math.Max(0, Math.Min(rows.Length, _recipes.Length - _recipePage * pageSize));
            _selected = Mathf.Clamp(_selected, 0, Math.Max(0, visible - 1)); pageLabel.text = $"{_recipePage + 1} / {pages}";
            previous.interactable = _ready && !_waiting && _recipePage > 0; next.interactable = _ready && !_waiting && _recipePage + 1 < pages;
            for (int i = 0; i < rows.Length; i++)
            {
                var row = rows[i]; row.gameObject.SetActive(i < visible); if (i >= visible) continue;
                row.button.interactable = !_waiting; row.selected.SetActive(i == _selected);
                // A row subtitle reads like "#007 - 12 / 20 Data": padded id, owned count, cost
                // and currency.
                var d = RecipeAt(i); row.portrait.sprite = d.portrait; row.title.text = d.speciesName; row.subtitle.text = $"#{d.definitionId:000} - {Quantity(d.dataItem.itemId)} / {d.requiredData} {currency}";
                row.portrait.enabled = row.portrait.sprite != null;
            }
            detailPortrait.enabled = visible > 0; dataIcon.gameObject.SetActive(visible > 0); action.interactable = false;
            // With no visible rows, _ready tells a loaded empty list apart from one still loading.
            if (visible == 0) { if (ownedQuantity != null) ownedQuantity.text = "-"; detailName.text = L("Tu proxima aventura comienza aqui", "Your next adventure begins here"); detailBody.text = _ready ? L("No hay especies disponibles para convertir.", "No species are available for conversion.") : L("Cargando especies disponibles...", "Loading available species..."); actionLabel.text = L("Selecciona un Feralis", "Select a Feralis"); return; }
            var recipe = RecipeAt(_selected); detailPortrait.sprite = recipe.portrait; detailName.text = recipe.speciesName; detailPortrait.enabled = detailPortrait.sprite != null;
            dataIcon.sprite = recipe.dataItem.icon; dataIcon.enabled = dataIcon.sprite != null;
            long owned = Quantity(recipe.dataItem.itemId); if (ownedQuantity != null) { ownedQuantity.text = $"{ItemQuantityFormatter.Exact(owned)} / {recipe.requiredData}"; ownedQuantity.color = owned >= recipe.requiredData ? new Color(.48f, 1f, .82f) : Color.white; }
            detailBody.text = (_presentation != null ? _presentation.Description : L("Reune la Data necesaria para obtener este Feralis.", "Collect the required Data to obtain this Feralis.")) + "\n\n" + recipe.dataItem.LocalizedDisplayName;
            actionLabel.text = _waiting ? L("Procesando...", "Processing...") : L("Canjear por ", "Exchange for ") + recipe.requiredData + " " + currency;
            // Besides enough Data, the reserve from the last reply must have room: TotalCount
            // below Capacity.
            action.interactable = _ready && !_waiting && owned >= recipe.requiredData && _snapshot.TotalCount < _snapshot.Capacity;
        }
        /// <summary>
        /// Statuses not listed fall through to a generic failure message.
        /// </summary>
        private static string StatusMessage(FeralisConversionStatus status) => status switch { FeralisConversionStatus.Ready => L("Los objetos se consumen al confirmar el canje.", "Items are consumed when you confirm the exchange."), FeralisConversionStatus.Busy => L("Termina el combate y ten un Feralis activo con vida.", "Finish combat and have a living active Feralis."), FeralisConversionStatus.Stale => L("Tu inventario cambio. Revisa el coste y selecciona de nuevo.", "Your inventory changed. Check the cost and select again."), FeralisConversionStatus.InsufficientData => L("No tienes suficientes objetos para este canje.", "You don't have enough items for this exchange."), FeralisConversionStatus.ReserveFull => L("Has alcanzado el limite de Feralis que puedes tener.", "You have reached the limit of Feralis you can own."), FeralisConversionStatus.SaveFailed => L("No se pudo guardar. No se consumieron objetos.", "Could not save. No items were consumed."), _ => L("No se pudo completar la operacion.", "The operation could not be completed.") };
        private static string L(string es, string en) => LocalizationService.Select(es, en);
    }
}
