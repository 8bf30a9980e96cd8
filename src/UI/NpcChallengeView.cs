/*
 * Shows one NPC challenge at a time (a memory card grid, an Rps board or a puzzle board) and draws
 * it from snapshots that the host sends back. Open stores the NPC and its definition, then Show
 * resets the session and sends a Browse request. Send issues each request through the local
 * PlayerShardController with a fresh id, and Receive accepts only the snapshot whose Request
 * equals the latest id, so late replies are dropped. Render rebuilds all text, reward rows and
 * boards from the definition and the last snapshot. Update keeps the frame scaled, estimates the
 * timer between snapshots, polls the host, and closes the panel when the player moves out of
 * range.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SelroFen.Audio;
using SelroFen.Challenges;
using SelroFen.Inputs;
using SelroFen.Localization;
using SelroFen.Progression;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SelroFen.UI
{
    /// <summary>Authoritative token-based UI for recoverable-save Feralis challenges.</summary>
    public sealed class NpcChallengeView : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, and cleared in OnDestroy only while it still points at this view, so a
        /// newer instance is not cleared.
        /// </summary>
        public static NpcChallengeView Instance { get; private set; }
        public GameObject window;
        public GameObject cover;
        public RectTransform frame;
        public RectTransform board;
        public CanvasGroup frameGroup;
        public TMP_Text title, npcName, instructions, rules, rewardLabel, rewardSummary;
        public TMP_Text counters, timer, message, resultTitle, actionLabel, footer;
        public Image npcPortrait, timerFill;
        public Button action, close;
        public MemoryCardView[] cards;
        public GameObject[] rewardRows;
        public Image[] rewardIcons;
        public TMP_Text[] rewardNames;
        public Sprite gemIcon;
        public ScrollRect rewardScroll;
        public ParticleSystem burst;
        public RpsBoardView rpsBoard;
        public PuzzleBoardView puzzleBoard;
        private ChallengeNpc _npc;
        private ChallengeDefinition _definition;
        private ChallengeSnapshot _snapshot;
        /// <summary>
        /// Rises on every Show, Send and ForceClose. Receive drops any snapshot whose Request
        /// differs, so replies to earlier requests or earlier sessions are ignored.
        /// </summary>
        private int _request;
        /// <summary>
        /// _pending means a request is waiting for a reply, and _foreground means that request is a
        /// player action rather than a Browse. _ready turns true after the first snapshot of the
        /// session, and _exitConfirm means the leave prompt is showing.
        /// </summary>
        private bool _pending, _foreground, _ready, _exitConfirm;
        private float _sentAt, _receivedAt, _pollAt, _winRevealUntil;
        private Coroutine _entrance;

        /// <summary>
        /// Picks the Spanish or English text through LocalizationService.Select.
        /// </summary>
        private static string L(string es, string en) { return LocalizationService.Select(es, en); }
        private void Awake()
        {
            // In batch mode the object switches itself off before Instance is set or any listener
            // is added.
            if (Application.isBatchMode) { gameObject.SetActive(false); return; }
            Instance = this; window.SetActive(false);
            close.onClick.AddListener(RequestClose);
            action.onClick.AddListener(Submit);
            if (rpsBoard != null) rpsBoard.Choose = choice => Send(ChallengeAction.Choose, choice);
            if (puzzleBoard != null) puzzleBoard.Choose = choice => Send(ChallengeAction.Choose, choice);
            // Each lambda needs its own copy of the index, because the for variable is shared by
            // all iterations and every card would otherwise send the final value.
            for (int i = 0; i < cards.Length; i++) { int index = i; cards[i].button.onClick.AddListener(() => Send(ChallengeAction.Flip, index)); }
        }
        private void OnEnable()
        {
            PlayerShardController.ChallengeResponse += Receive;
            LocalizationService.LanguageChanged += Render;
            GameInputContext.Changed += InputChanged;
        }
        private void OnDisable()
        {
            PlayerShardController.ChallengeResponse -= Receive;
            LocalizationService.LanguageChanged -= Render;
            GameInputContext.Changed -= InputChanged;
            // Disabling the view also closes it, which may send a Cancel to the host.
            ForceClose();
        }
        private void OnDestroy() { if (Instance == this) Instance = null; }
        /// <summary>
        /// Any input profile other than ChallengePanel closes the window right away.
        /// </summary>
        private void InputChanged(GameInputProfile profile) { if (window.activeSelf && profile != GameInputProfile.ChallengePanel) ForceClose(); }
        public bool Open(ChallengeNpc npc)
        {
            // Refuses when the NPC or its challenge is missing or invalid, when gameplay input is
            // blocked, or when there is no local player, and changes nothing in that case.
            if (npc == null || npc.challenge == null || !npc.challenge.IsValid || GameInputContext.BlocksGameplay || PlayerShardController.LocalInstance == null) return false;
            _npc = npc; _definition = npc.challenge; Show(); return true;
        }
        private void Show()
        {
            // Raising _request makes any reply still due from an earlier session stale. The
            // default snapshot has no token, so the first Browse sends an empty token and revision
            // zero.
            _request++; _pending = _ready = _exitConfirm = false; _snapshot = default;
            _winRevealUntil = 0f;
            if (burst != null) { burst.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); burst.gameObject.SetActive(false); }
            rewardScroll.verticalNormalizedPosition = 1f;
            window.SetActive(true); window.transform.SetAsLastSibling(); GameInputContext.SetChallengePanelOpen(true);
            // This first Render finds _ready false and so shows the loading text until the Browse
            // reply arrives.
            Render(); Send(ChallengeAction.Browse);
            if (_entrance != null) StopCoroutine(_entrance);
            _entrance = StartCoroutine(Entrance());
        }
        private IEnumerator Entrance()
        {
            // Runs a 0.24 s cubic ease-out on unscaled time, so it also plays while timeScale is
            // 0. For example, at t = 0.12 the value a = 1 − 0.5³ = 0.875, the alpha is 0.875 and
            // the scale is 0.995 × FitScale.
            for (float t = 0f; t < 0.24f; t += Time.unscaledDeltaTime)
            {
                float a = 1f - Mathf.Pow(1f - t / 0.24f, 3f);
                frameGroup.alpha = a; frame.localScale = Vector3.one * (Mathf.Lerp(0.96f, 1f, a) * FitScale());
                yield return null;
            }
            frameGroup.alpha = 1f; frame.localScale = Vector3.one * FitScale(); _entrance = null;
        }
        /// <summary>
        /// Returns a scale that fits the frame inside the window with a 24 px margin on each side,
        /// limited to 0.1–1 so the frame never grows. For example, a viewport 1000 wide with a
        /// frame 1200 wide gives (1000 − 48) / 1200 ≈ 0.79 if the height fits.
        /// </summary>
        private float FitScale()
        {
            var viewport = ((RectTransform)window.transform).rect;
            return Mathf.Clamp(Mathf.Min((viewport.width - 48f) / frame.rect.width, (viewport.height - 48f) / frame.rect.height), .1f, 1f);
        }
        private void Update()
        {
            if (!window.activeSelf) return;
            // After the entrance ends the scale is recalculated each frame, so the frame follows
            // changes in window size.
            if (_entrance == null) frame.localScale = Vector3.one * FitScale();
            // Receive sets this 0.65 s after a move into Claimed. Until then showResult stays
            // false and the board stays visible; then the cover, burst and sound appear together.
            if (_winRevealUntil > 0f && Time.unscaledTime >= _winRevealUntil)
            {
                _winRevealUntil = 0f;
                Render();
                if (burst != null) { burst.gameObject.SetActive(true); burst.Play(true); }
                FeralisAudioService.Play("Game_ChestLoot");
            }
            var player = PlayerShardController.LocalInstance;
            // Closes when the player or NPC is gone, the NPC is disabled, or the player is more
            // than 0.15 beyond the NPC's interaction range.
            if (player == null || _npc == null || !_npc.isActiveAndEnabled ||
                Vector3.Distance(player.transform.position, _npc.transform.position) > _npc.Target.InteractionRange + 0.15f) { ForceClose(); return; }
            // A request with no reply after 6 s is dropped and a poll is due at once.
            if (_pending && Time.unscaledTime - _sentAt > 6f) { _pending = false; _pollAt = Time.unscaledTime; }
            // Polls with Browse while no snapshot has arrived, while a round runs, or after
            // SaveFailed. Send moves _pollAt to 0.45 s after each send, and SaveFailed moves it to
            // 4 s after the reply.
            if (!_pending && Time.unscaledTime >= _pollAt && (!_ready || IsRunning || _snapshot.Status == ChallengeStatus.SaveFailed)) Send(ChallengeAction.Browse);
            // Estimates the remaining time as SecondsLeft minus the time since the snapshot
            // arrived. For example, 30 s received 2.5 s ago shows 00:27 and fills 27.5 / seconds
            // of the bar, which turns red at 20 s or less.
            float left = Mathf.Max(0f, _snapshot.SecondsLeft - (Time.unscaledTime - _receivedAt));
            timer.text = IsRunning ? System.TimeSpan.FromSeconds(left).ToString(@"mm\:ss") : _definition.seconds + " s";
            timerFill.fillAmount = IsRunning ? left / _definition.seconds : 1f;
            timerFill.color = IsRunning && left <= 20f ? new Color(1, .40f, .30f) : new Color(.15f, .85f, 1);
        }
        /// <summary>
        /// True only after a snapshot has arrived and its status is Playing or Revealing.
        /// </summary>
        private bool IsRunning { get => _ready && (_snapshot.Status == ChallengeStatus.Playing || _snapshot.Status == ChallengeStatus.Revealing); }
        public void RequestClose()
        {
            if (!window.activeSelf) return;
            // While a round runs, the first close press only shows the leave prompt, and a second
            // press closes.
            if (IsRunning && !_exitConfirm) { _exitConfirm = true; Render(); return; }
            ForceClose();
        }
        public void ForceClose(bool notifyHost = true)
        {
            // A Cancel carrying the current token and revision is sent only when notifyHost is
            // set, the window is open and the host has issued a token. It uses its own new request
            // id.
            if (notifyHost && window != null && window.activeSelf && _npc != null && !string.IsNullOrEmpty(_snapshot.Token))
            {
                var player = PlayerShardController.LocalInstance;
                if (player != null) player.RequestChallenge(++_request, _npc.Target.NpcId, ChallengeAction.Cancel, _snapshot.Token, _snapshot.Revision);
            }
            if (burst != null) burst.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (window != null) window.SetActive(false);
            if (_entrance != null) StopCoroutine(_entrance);
            // The extra _request increase, together with the hidden window, makes Receive ignore
            // the reply to that Cancel and to any pending request.
            _entrance = null; _npc = null; _pending = false; _ready = false; _request++;
            GameInputContext.SetChallengePanelOpen(false);
        }
        private void Submit()
        {
            // On the leave prompt the button means keep playing: it clears the prompt and changes
            // nothing else.
            if (_exitConfirm) { _exitConfirm = false; Render(); return; }
            // Ignored before the first snapshot and while a player action is waiting for its
            // reply.
            if (!_ready || (_pending && _foreground)) return;
            // Ready and Lost begin a round, and SaveFailed retries the reward save through
            // Collect. Any other status (Claimed, AlreadyClaimed, Invalid, Unavailable) closes the
            // panel.
            if (_snapshot.Status == ChallengeStatus.Ready || _snapshot.Status == ChallengeStatus.Lost) Send(ChallengeAction.Begin);
            else if (_snapshot.Status == ChallengeStatus.SaveFailed) Send(ChallengeAction.Collect);
            else ForceClose();
        }
        private void Send(ChallengeAction intent, int card = -1)
        {
            // While a player action is waiting, every send is dropped. While a Browse is waiting,
            // only further Browses are dropped, so a player action can replace it and its new id
            // makes the Browse reply stale.
            if (!window.activeSelf || (_pending && (_foreground || intent == ChallengeAction.Browse))) return;
            _pending = true; _foreground = intent != ChallengeAction.Browse; _sentAt = Time.unscaledTime; _pollAt = _sentAt + .45f;
            int id = ++_request; Render();
            // The card slot defaults to −1; board choices travel in this slot too. With no local
            // player nothing is sent, and _pending clears only after the 6 s timeout in Update.
            PlayerShardController.LocalInstance?.RequestChallenge(id, _npc.Target.NpcId, intent, _snapshot.Token ?? "", _snapshot.Revision, card);
        }
        private void Receive(ChallengeSnapshot snapshot)
        {
            if (!window.activeSelf || snapshot.Request != _request) return;
            // Both flags compare against the previous snapshot before it is replaced. won is set
            // only on the move into Claimed, and matched whenever Found rises, which for Rps is
            // the player's score in the counters.
            bool won = snapshot.Status == ChallengeStatus.Claimed && _snapshot.Status != ChallengeStatus.Claimed;
            bool matched = snapshot.Found > _snapshot.Found;
            _snapshot = snapshot; _pending = false; _ready = true; _receivedAt = Time.unscaledTime;
            if (snapshot.Status == ChallengeStatus.SaveFailed) _pollAt = Time.unscaledTime + 4f;
            if (won) _winRevealUntil = Time.unscaledTime + .65f;
            else if (matched) FeralisAudioService.Play("Game_ItemPickup");
            Render();
        }
        private void Render()
        {
            // Does nothing once the window is hidden, so a language change while closed has no
            // effect.
            if (_definition == null || !window.activeSelf) return;
            title.text = _definition.title.Localized.ToUpperInvariant();
            // Falls back to a fixed name chosen by the definition type when no NPC is set.
            npcName.text = _npc != null ? _npc.Target.LocalizedDisplayName : _definition is RpsChallengeDefinition ? L("Roco, maestro de las tres senales", "Roco, master of the three signs") : _definition is PuzzleChallengeDefinition ? L("Guardian de ingenio", "Puzzle keeper") : L("Lumo, guardian de recuerdos", "Lumo, keeper of memories");
            // With no NPC, the definition's preview portrait is used; any null along the catalog
            // lookup leaves the sprite null.
            npcPortrait.sprite = _npc != null ? FeralisCatalog.LoadDefault()?.LoadById(_npc.Target.MonsterDefinitionId)?.portraitSprite : _definition.PreviewPortrait;
            instructions.text = _definition.instructions.Localized;
            rules.text = _definition.Rules;
            rewardLabel.text = L("TU RECOMPENSA", "YOUR REWARD");
            rewardSummary.text = (_definition.gems > 0 ? _definition.gems + L(" gemas", " gems") : "") +
                string.Concat(_definition.items.Select(i => "\n" + i.item.LocalizedDisplayName + " x" + i.quantity));
            for (int i = 0; i < rewardRows.Length; i++)
            {
                // When gems are awarded, row 0 holds them and items shift down one row. For
                // example, 50 gems and 2 items across 4 rows gives gems, item 0, item 1, then a
                // hidden row; items beyond the row count appear only in rewardSummary.
                int itemIndex = i - (_definition.gems > 0 ? 1 : 0);
                var gem = i == 0 && _definition.gems > 0;
                var visible = gem || (itemIndex >= 0 && itemIndex < _definition.items.Length);
                rewardRows[i].SetActive(visible);
                if (visible)
                {
                    rewardIcons[i].sprite = gem ? gemIcon : _definition.items[itemIndex].item.icon;
                    rewardNames[i].text = gem ? _definition.gems + L(" gemas", " gems") : _definition.items[itemIndex].item.LocalizedDisplayName + " x" + _definition.items[itemIndex].quantity;
                }
            }
            footer.text = _definition is RpsChallengeDefinition ? L("Cada senal tiene su momento. Confia en tu instinto.", "Every sign has its moment. Trust your instincts.") : L("Cada Feralis deja una huella. Observa y recuerda.", "Every Feralis leaves a trace. Watch and remember.");
            // Puzzle definitions overwrite the memory footer set above with their own line.
            if (_definition is PuzzleChallengeDefinition) footer.text = L("Un buen Domador tambien confia en su ingenio.", "A good Tamer also trusts their wits.");
            // The snapshot fields change meaning by type. For Rps, Found and OpponentScore are the
            // two scores and Turns is the round. Treasure and Beacons puzzles count Turns against
            // moves, other puzzles count Found rounds and OpponentScore mistakes, and anything
            // else is treated as memory pairs and turns.
            counters.text = _definition is RpsChallengeDefinition ? L($"TU  {_snapshot.Found}  :  {_snapshot.OpponentScore}  GUARDIAN     RONDA {_snapshot.Turns}/{(_definition as RpsChallengeDefinition).maximumRounds}", $"YOU  {_snapshot.Found}  :  {_snapshot.OpponentScore}  KEEPER     ROUND {_snapshot.Turns}/{(_definition as RpsChallengeDefinition).maximumRounds}") : _definition is PuzzleChallengeDefinition puzzle
                ? (puzzle.kind == PuzzleKind.Treasure || puzzle.kind == PuzzleKind.Beacons
                    ? L($"MOVIMIENTOS  {_snapshot.Turns}/{puzzle.moves}", $"MOVES  {_snapshot.Turns}/{puzzle.moves}")
                    : L($"RONDAS  {_snapshot.Found}/{puzzle.rounds}    ERRORES  {_snapshot.OpponentScore}/{puzzle.mistakes}", $"ROUNDS  {_snapshot.Found}/{puzzle.rounds}    MISTAKES  {_snapshot.OpponentScore}/{puzzle.mistakes}"))
                : L($"PAREJAS  {_snapshot.Found}/{(_definition as MemoryChallengeDefinition).pairs}       TURNOS  {_snapshot.Turns}/{(_definition as MemoryChallengeDefinition).turns}", $"PAIRS  {_snapshot.Found}/{(_definition as MemoryChallengeDefinition).pairs}       TURNS  {_snapshot.Turns}/{(_definition as MemoryChallengeDefinition).turns}");
            // The cover and button show when no round runs and no win reveal is waiting, or while
            // the leave prompt is open. The button works after the first snapshot unless a player
            // action is waiting, and always on the leave prompt.
            bool showResult = (!IsRunning && _winRevealUntil <= 0f) || _exitConfirm; cover.SetActive(showResult); action.gameObject.SetActive(showResult); action.interactable = _ready && (!_pending || !_foreground || _exitConfirm);
            // These invitation texts remain for statuses the switch does not handle, such as
            // Ready.
            resultTitle.text = L("EL RETO DEL GUARDIAN", "THE KEEPER'S CHALLENGE"); message.text = _definition.invitation.Localized; actionLabel.text = L("Estoy listo", "I am ready");
            if (!_ready) { message.text = L("Consultando el reto...", "Loading challenge..."); actionLabel.text = L("Un momento...", "Please wait..."); }
            else switch (_snapshot.Status)
            {
                case ChallengeStatus.Claimed: resultTitle.text = L("RETO SUPERADO", "CHALLENGE COMPLETE"); message.text = _definition.victory.Localized; actionLabel.text = L("Continuar aventura", "Continue adventure"); break;
                case ChallengeStatus.AlreadyClaimed: resultTitle.text = L("UN VIEJO AMIGO", "A FAMILIAR FRIEND"); message.text = _definition.completed.Localized; actionLabel.text = L("Hasta pronto", "See you soon"); break;
                case ChallengeStatus.Lost: resultTitle.text = L("UN NUEVO INTENTO", "ANOTHER TRY"); message.text = _definition.defeat.Localized; actionLabel.text = L("Otra ronda", "Try again"); break;
                case ChallengeStatus.SaveFailed: resultTitle.text = L("RETO SUPERADO", "CHALLENGE COMPLETE"); message.text = L("Ganaste, pero no se pudo guardar el premio. Reintenta sin repetir la partida. No se ha consumido tu recompensa.", "You won, but the reward could not be saved. Retry without playing again. Your reward has not been consumed."); actionLabel.text = L("Reintentar guardado", "Retry saving"); break;
                case ChallengeStatus.Invalid: case ChallengeStatus.Unavailable: resultTitle.text = L("RETO NO DISPONIBLE", "CHALLENGE UNAVAILABLE"); message.text = L("Acercate al guardian con tu Feralis recuperado y fuera de combate. Si no puedes comenzar, vuelve a intentarlo en un momento.", "Approach the keeper with your Feralis recovered and outside combat. If you cannot begin, try again in a moment."); actionLabel.text = L("Volver", "Back"); break;
            }
            // The leave prompt replaces whatever the status switch wrote.
            if (_exitConfirm) { resultTitle.text = L("SALIR DEL RETO?", "LEAVE THE CHALLENGE?"); message.text = L("La ronda sigue contando. Puedes continuar con el boton de abajo, o pulsar X / ESC otra vez para salir. Podras comenzar una nueva ronda despues.", "The clock is still running. Continue below, or press X / ESC again to leave. You can start a new round later."); actionLabel.text = L("Seguir jugando", "Keep playing"); }
            bool rps = _definition is RpsChallengeDefinition;
            // Uses the same estimate as Update, so the timer is correct straight after a render.
            float left = Mathf.Max(0f, _snapshot.SecondsLeft - (Time.unscaledTime - _receivedAt));
            timer.text = IsRunning ? System.TimeSpan.FromSeconds(left).ToString(@"mm\:ss") : _definition.seconds + " s";
            timerFill.fillAmount = IsRunning ? left / _definition.seconds : 1f;
            // A board takes input only after the first snapshot, with no player action waiting and
            // no leave prompt.
            if (rpsBoard != null) { rpsBoard.gameObject.SetActive(rps && !showResult); if (rps) rpsBoard.Render(_definition as RpsChallengeDefinition, _snapshot, (!_pending || !_foreground) && !_exitConfirm && _ready); }
            if (puzzleBoard != null) { puzzleBoard.gameObject.SetActive(_definition is PuzzleChallengeDefinition && !showResult); if (_definition is PuzzleChallengeDefinition puzzleDefinition) puzzleBoard.Render(puzzleDefinition, _snapshot, (!_pending || !_foreground) && !_exitConfirm && _ready); }
            // The memory card grid is not used by Rps or puzzle challenges, so all cards are
            // hidden and the method stops here.
            if (rps || _definition is PuzzleChallengeDefinition) { foreach (var card in cards) card.gameObject.SetActive(false); return; }
            // Cards sit in four columns, with rows = ceil(cards / 4); for example, 6 pairs gives
            // 12 cards in 3 rows.
            var memory = _definition as MemoryChallengeDefinition; int cardCount = memory.pairs * 2; int rows = Mathf.CeilToInt(cardCount / 4f);
            for (int i = 0; i < cards.Length; i++)
            {
                var card = cards[i]; card.gameObject.SetActive(i < cardCount);
                // Extra cards stay hidden. Column x is −285, −95, 95 or 285, and y centres the
                // rows: with 3 rows they sit at 138, 0 and −138.
                if (i >= cardCount) continue;
                ((RectTransform)card.transform).anchoredPosition = new Vector2(-285 + (i % 4) * 190, (rows - 1) * .5f * 138 - (i / 4) * 138);
                // A missing Visible entry reads as id 0 and a missing Matched entry reads as
                // false.
                int id = _snapshot.Visible != null && i < _snapshot.Visible.Length ? _snapshot.Visible[i] : 0; bool matched = _snapshot.Matched != null && i < _snapshot.Matched.Length && _snapshot.Matched[i];
                var species = memory.species.FirstOrDefault(s => s.id == id);
                // A card can be clicked only while Playing, when its Visible id is 0, no player
                // action is waiting and the leave prompt is closed. An id with no species entry
                // gets a null sprite.
                card.Render(id, species != null ? species.portraitSprite : null, matched, (!_pending || !_foreground) && !_exitConfirm && _snapshot.Status == ChallengeStatus.Playing && id == 0, _ready);
            }
        }
    }
}
