/*
 * Drives the panel where the local player picks a trainer character and one of its outfits,
 * previews it, and saves it or unlocks it with gems through the player controller. Update polls
 * the controller until a first response marks the view ready, then opens the panel by itself when
 * no configured appearance is saved. Edits go to a draft copy of the saved appearance. Each
 * request carries an increasing number, and only the response with the current number is applied.
 * While a request is pending, most controls are disabled and selection changes are refused.
 */
using System;
using SelroFen.Audio;
using SelroFen.Inputs;
using SelroFen.Localization;
using SelroFen.Progression;
using SelroFen.Visuals;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SelroFen.UI
{
    public sealed class TamerSelectionView : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake unless running in batch mode, and cleared in OnDestroy only if it still
        /// points at this view.
        /// </summary>
        public static TamerSelectionView Instance { get; private set; }

        public GameObject window;
        public RectTransform frame;
        public CanvasGroup panelGroup;
        public TamerPreview preview;
        public Button entry, close, save, previous, next, outfitPrevious, outfitNext, headgear, expression, randomize, idle, walk, command;
        public Button[] rows;
        public TMP_Text[] rowLabels;
        public Image[] portraits;
        public TMP_Text title, subtitle, characterName, origin, pageLabel, outfitLabel, headgearLabel, expressionLabel, message, saveLabel;
        private TamerCatalog _catalog;
        private PlayerShardController _player;
        private TamerAppearance _saved, _draft;
        /// <summary>
        /// _initial means no configured appearance was saved, so the close button is hidden and
        /// Close only shows a prompt; _pending is true from Send until a matching response or the 8
        /// second timeout.
        /// </summary>
        private bool _ready, _pending, _initial = true;
        /// <summary>
        /// _request is the number of the latest request. Timeouts and ForceClose also increment it,
        /// so a reply that arrives late no longer matches and is dropped.
        /// </summary>
        private int _selected, _outfit, _page, _request;
        private float _sentAt, _nextPoll, _openedAt;
        private long _gems;
        private long _revision;
        private bool _purchaseConfirmed;
        private string[] _owned = Array.Empty<string>();
        /// <summary>
        /// A character with price 0 always counts as owned; otherwise its id must be in the owned
        /// list from the last applied response.
        /// </summary>
        private bool Owns(TamerDefinition c) => c.gemPrice == 0 || Array.IndexOf(_owned, c.id) >= 0;
        /// <summary>
        /// True while a local player exists and either no Ready or Saved response has arrived yet
        /// or the saved appearance is not configured.
        /// </summary>
        public bool WaitingForInitialChoice => PlayerShardController.LocalInstance != null && (!_ready || !_saved.configured);
        public bool IsOpen => window != null && window.activeSelf;

        private void Awake()
        {
            // Returns before Instance is assigned, so Instance stays null in batch mode.
            if (Application.isBatchMode) { gameObject.SetActive(false); return; }
            Instance = this;
            NotificationBadge.Attach(entry, NotificationTopic.Social);
            _catalog = Resources.Load<TamerCatalog>("Tamers/TamerCatalog");
            entry.onClick.AddListener(Open); close.onClick.AddListener(Close); save.onClick.AddListener(Save);
            previous.onClick.AddListener(() => Page(-1)); next.onClick.AddListener(() => Page(1));
            outfitPrevious.onClick.AddListener(() => Outfit(-1)); outfitNext.onClick.AddListener(() => Outfit(1));
            headgear.onClick.AddListener(() => { _draft.hideHeadgear = !_draft.hideHeadgear; preview.Apply(_draft); Render(); });
            // Cycles the smile value 0, 50, 100 and back to 0, since (100 + 50) % 150 = 0.
            expression.onClick.AddListener(() => { _draft.expression = (byte)((_draft.expression + 50) % 150); preview.Apply(_draft); Render(); });
            // Select resets the outfit to 0, so Outfit(r) computes (0 + r + count) % count = r and
            // lands exactly on the random outfit.
            randomize.onClick.AddListener(() => { Select(UnityEngine.Random.Range(0, _catalog.characters.Length)); Outfit(UnityEngine.Random.Range(0, _catalog.characters[_selected].outfits.Length)); });
            idle.onClick.AddListener(() => preview.Play("Idle")); walk.onClick.AddListener(() => preview.Play("Walk")); command.onClick.AddListener(() => preview.Play("Command"));
            // Copies i into index so each listener keeps its own row; row 2 on page 1 with 5 rows
            // selects character 7.
            for (int i = 0; i < rows.Length; i++) { int index = i; rows[i].onClick.AddListener(() => Select(_page * rows.Length + index)); }
            window.SetActive(false);
        }
        private void OnEnable() { PlayerShardController.TamerResponseReceived += Receive; LocalizationService.LanguageChanged += Render; }
        /// <summary>
        /// Closing here also clears the panel-open flag in GameInputContext, so a disabled view
        /// does not leave that flag set.
        /// </summary>
        private void OnDisable() { PlayerShardController.TamerResponseReceived -= Receive; LocalizationService.LanguageChanged -= Render; ForceClose(); }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        private void Update()
        {
            PlayerShardController current = PlayerShardController.LocalInstance;
            // When the local player changes, the old state belongs to another player, so it is
            // discarded and the first poll is scheduled half a second later.
            if (!ReferenceEquals(_player, current)) { ForceClose(); _player = current; _ready = false; _saved = default; _initial = true; _nextPoll = Time.unscaledTime + 0.5f; }
            entry.interactable = current != null && _ready && !GameInputContext.BlocksGameplay;
            if (current == null) return;
            // After 8 unscaled seconds with no reply the request is abandoned and its number
            // retired, re-enabling the controls.
            if (_pending && Time.unscaledTime - _sentAt > 8f) { _pending = false; _request++; if (IsOpen) message.text = L("No llego respuesta. Intenta de nuevo.", "No response. Please try again."); RenderControls(); }
            // Polls with a non-save request every 2 seconds until a Ready or Saved response
            // arrives.
            if (!_ready && !_pending && Time.unscaledTime >= _nextPoll) { _nextPoll = Time.unscaledTime + 2f; Send(false); }
            // Forces the first choice open once data is ready, but waits while input is blocked or
            // a loading screen is showing.
            if (_ready && !_saved.configured && !IsOpen && !GameInputContext.BlocksGameplay && LoadingScreenController.Instance?.IsLoading != true) OpenSelection();
        }

        private void LateUpdate()
        {
            if (!IsOpen) return;
            // Fits the frame into the window minus a 72 unit margin, with 64 units of padding
            // around the frame; a 1000 wide area and a 1136 wide frame give 1000 / 1200 ≈ 0.83,
            // capped at 1 and floored at 0.1.
            Vector2 available = ((RectTransform)window.transform).rect.size - new Vector2(72f, 72f);
            float fit = Mathf.Min(1f, available.x / (frame.sizeDelta.x + 64f), available.y / (frame.sizeDelta.y + 64f));
            // Cubic ease-out over 0.28 seconds: halfway, t = 0.5 gives eased = 0.875, so scale is
            // near 0.995 of fit and alpha 0.875.
            float t = Mathf.Clamp01((Time.unscaledTime - _openedAt) / 0.28f), eased = 1f - Mathf.Pow(1f - t, 3f);
            frame.localScale = Vector3.one * Mathf.Max(.1f, fit) * Mathf.Lerp(.96f, 1f, eased);
            panelGroup.alpha = eased;
        }

        /// <summary>
        /// Opening also sends a non-save request so gems, revision and owned list are refreshed.
        /// </summary>
        public void Open() { if (_ready && !GameInputContext.BlocksGameplay && _player != null) { OpenSelection(); Send(false); } }
        private void OpenSelection()
        {
            if (_catalog == null || _catalog.characters.Length == 0) return;
            _initial = !_saved.configured;
            _draft = _saved; _purchaseConfirmed = false;
            // If the saved ids are missing from the catalog, the first character and first outfit
            // are used.
            _selected = Array.FindIndex(_catalog.characters, c => c.id == _draft.characterId); if (_selected < 0) _selected = 0;
            TamerDefinition character = _catalog.characters[_selected];
            _outfit = Array.FindIndex(character.outfits, o => o.id == _draft.outfitId); if (_outfit < 0) _outfit = 0;
            // Integer division picks the page holding the selection, for example character 7 with
            // 5 rows is page 1.
            _page = _selected / rows.Length;
            window.SetActive(true); window.transform.SetAsLastSibling(); GameInputContext.SetTamerPanelOpen(true); _openedAt = Time.unscaledTime;
            message.text = L("Tu apariencia no cambia tus atributos.", "Your appearance does not change your stats.");
            RefreshModel(); Render();
        }
        /// <summary>
        /// Refused while a request is pending; during the first choice the panel stays open and
        /// only a prompt is shown.
        /// </summary>
        public void Close() { if (_pending) return; if (_initial) message.text = L("Elige tu Domador de Feralis y confirma para comenzar.", "Choose your Feralis Trainer and confirm to begin."); else ForceClose(); }
        public void ForceClose() { if (window != null) window.SetActive(false); _pending = false; _request++; GameInputContext.SetTamerPanelOpen(false); }
        /// <summary>
        /// The last page index is (count - 1) / rows, so 11 characters with 5 rows allow pages 0 to
        /// 2.
        /// </summary>
        private void Page(int direction) { _page = Math.Clamp(_page + direction, 0, (_catalog.characters.Length - 1) / rows.Length); Render(); }
        /// <summary>
        /// Ignores indexes past the catalog end, which empty rows on a partial page could otherwise
        /// produce; any armed purchase is cancelled.
        /// </summary>
        private void Select(int index) { if (_pending || index >= _catalog.characters.Length) return; _purchaseConfirmed = false; _selected = index; _outfit = 0; _page = index / rows.Length; _draft.hideHeadgear = false; _draft.expression = 0; message.text = L("Todos los estilos del domador estan incluidos.", "All of this Trainer's outfits are included."); RefreshModel(); Render(); FeralisAudioService.Play("UI_Click"); }
        private void Outfit(int direction)
        {
            if (_pending) return;
            int count = _catalog.characters[_selected].outfits.Length;
            // Adding count before the modulo keeps the result non-negative: with 3 outfits, going
            // back from 0 gives (0 - 1 + 3) % 3 = 2.
            _outfit = (_outfit + direction + count) % count; _draft.hideHeadgear = false; _draft.expression = 0;
            RefreshModel(); Render();
        }
        private void RefreshModel()
        {
            TamerDefinition character = _catalog.characters[_selected]; TamerOutfit outfit = character.outfits[_outfit];
            // Clears draft options the chosen outfit does not support and any smile above 100,
            // then marks the draft configured before showing it.
            if (!outfit.hasHeadgear) _draft.hideHeadgear = false;
            if (!outfit.hasExpression || _draft.expression > 100) _draft.expression = 0;
            _draft.characterId = character.id; _draft.outfitId = outfit.id; _draft.configured = true;
            preview.Show(outfit, _draft);
        }
        private void Save()
        {
            if (_pending) return;
            TamerDefinition selected = _catalog.characters[_selected];
            // Unlocking takes two presses: the first checks the last known gem balance and arms
            // the purchase, the second sends it.
            if (!Owns(selected) && !_purchaseConfirmed)
            {
                if (_gems < selected.gemPrice) { message.text = L("No tienes suficientes gemas.", "Not enough gems."); return; }
                _purchaseConfirmed = true;
                message.text = L($"Desbloquear por {selected.gemPrice} gemas para este personaje y mundo. Confirma para comprar.", $"Unlock for {selected.gemPrice} gems for this character and world. Confirm to purchase.");
                Render();
                return;
            }
            Send(true);
        }
        private void Send(bool saveAppearance)
        {
            if (_player == null) return;
            _pending = true; _sentAt = Time.unscaledTime;
            if (saveAppearance) message.text = L("Guardando tu Domador de Feralis...", "Saving your Feralis Trainer...");
            RenderControls();
            // Sends the draft with the purchase flag, the last received revision and the price
            // shown for the selected character.
            _player.RequestTamer(++_request, saveAppearance, _draft, _purchaseConfirmed, _revision, _catalog.characters[_selected].gemPrice);
        }
        private void Receive(TamerResponse response)
        {
            // Responses to abandoned or older requests are ignored.
            if (response.request != _request) return;
            _pending = false;
            // None and Busy leave gems, ownership and the armed purchase untouched.
            if (response.status == TamerSaveStatus.None || response.status == TamerSaveStatus.Busy) { message.text = L("Espera un momento e intenta de nuevo.", "Please wait a moment and try again."); RenderControls(); return; }
            // Any other status replaces balance, revision and owned list and disarms the purchase,
            // so a failed unlock must be confirmed again.
            _gems = response.gems; _revision = response.revision; _owned = response.owned ?? Array.Empty<string>(); _purchaseConfirmed = false;
            if (response.status == TamerSaveStatus.Ready || response.status == TamerSaveStatus.Saved)
            {
                _saved = response.appearance; _ready = true;
                // Saved closes the panel; Ready only stores the appearance and marks the view
                // ready.
                if (response.status == TamerSaveStatus.Saved) { FeralisAudioService.Play("UI_Confirm"); ForceClose(); }
            }
            else message.text = response.status == TamerSaveStatus.NotEnoughGems ? L("No tienes suficientes gemas.", "Not enough gems.") : response.status == TamerSaveStatus.Stale ? L("Tu saldo cambio. Revisa el precio y confirma de nuevo.", "Your balance changed. Check the price and confirm again.") : L("No se pudo guardar. Tu Domador anterior sigue intacto.", "Could not save. Your previous Trainer is unchanged.");
            Render();
        }
        private void Render()
        {
            if (!IsOpen || _catalog == null) return;
            title.text = L(_initial ? "ELIGE TU DOMADOR DE FERALIS" : "PERSONALIZA TU DOMADOR DE FERALIS", _initial ? "CHOOSE YOUR FERALIS TRAINER" : "CUSTOMIZE YOUR FERALIS TRAINER");
            subtitle.text = L($"Tus gemas: {_gems:N0}", $"Your gems: {_gems:N0}");
            TamerDefinition selected = _catalog.characters[_selected]; characterName.text = L(selected.spanishName, selected.englishName); origin.text = L(selected.spanishOrigin, selected.englishOrigin);
            // For 11 characters with 5 rows, the first page reads "1 / 3".
            pageLabel.text = ((_page + 1).ToString() + " / " + ((_catalog.characters.Length - 1) / rows.Length + 1));
            for (int i = 0; i < rows.Length; i++)
            {
                // Rows past the end of the catalog on the last page are hidden.
                int index = _page * rows.Length + i; bool visible = index < _catalog.characters.Length; rows[i].gameObject.SetActive(visible);
                if (!visible) continue;
                TamerDefinition character = _catalog.characters[index]; rowLabels[i].text = L(character.spanishName, character.englishName) + "\n<size=70%><color=#72D9EF>" + (character.gemPrice == 0 ? L("Gratis", "Free") : Owns(character) ? L("Desbloqueado", "Unlocked") : character.gemPrice.ToString() + L(" gemas", " gems")) + "</color></size>";
                rows[i].GetComponent<Image>().color = index == _selected ? new Color(.35f, .95f, 1f) : new Color(.50f, .65f, .80f);
                portraits[i].sprite = character.portrait; portraits[i].enabled = character.portrait != null;
            }
            outfitLabel.text = (L("Estilo ", "Style ") + (_outfit + 1) + " / " + selected.outfits.Length); headgearLabel.text = L(_draft.hideHeadgear ? "Accesorio: oculto" : "Accesorio: visible", _draft.hideHeadgear ? "Headgear: hidden" : "Headgear: visible"); expressionLabel.text = L("Sonrisa: ", "Smile: ") + _draft.expression + "%";
            saveLabel.text = L(_initial ? "Comenzar aventura" : "Guardar estilo", _initial ? "Begin adventure" : "Save appearance");
            // For an unowned character the save button shows the unlock price, or the confirm text
            // once the purchase is armed.
            if (!Owns(selected)) saveLabel.text = _purchaseConfirmed ? L("Confirmar compra", "Confirm purchase") : L($"Desbloquear: {selected.gemPrice} gemas", $"Unlock: {selected.gemPrice} gems");
            RenderControls();
        }
        private void RenderControls()
        {
            // Runs on its own after send, timeout and busy replies, so buttons follow _pending
            // without redrawing the rest, and its outfit checks replace the headgear and smile
            // labels.
            if (!IsOpen || _catalog == null) return;
            TamerOutfit outfit = _catalog.characters[_selected].outfits[_outfit];
            if (!outfit.hasHeadgear) headgearLabel.text = L("Sin accesorio", "No headgear");
            if (!outfit.hasExpression) expressionLabel.text = L("Expresion original", "Original expression");
            save.interactable = !_pending;
            close.gameObject.SetActive(!_initial); close.interactable = !_pending;
            // Next stays enabled only while a later page has at least one character.
            previous.interactable = !_pending && _page > 0; next.interactable = !_pending && ((_page + 1) * rows.Length < _catalog.characters.Length);
            foreach (Button row in rows) row.interactable = !_pending;
            outfitPrevious.interactable = outfitNext.interactable = !_pending && _catalog.characters[_selected].outfits.Length > 1;
            headgear.interactable = !_pending && outfit.hasHeadgear; expression.interactable = !_pending && outfit.hasExpression; randomize.interactable = !_pending;
        }
        private static string L(string es, string en) => LocalizationService.Select(es, en);
    }
}
