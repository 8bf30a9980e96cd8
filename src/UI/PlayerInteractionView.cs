/*
 * Drives three pieces of UI for other players on the local player's shard: nameplates that follow
 * each avatar on screen, a target card for one selected player with a duel challenge button, and a
 * duel modal plus battle HUD. Buttons wired in Awake forward requests to
 * PlayerShardController.LocalInstance, and the DuelChanged event pushes each new duel snapshot
 * into ShowDuel. Update reruns RefreshTarget and RefreshDuel ten times per second and animates the
 * modal fade. LateUpdate creates, places and removes the nameplates. The fields _selected, _duel,
 * _dismissed and _modalOwned are shared by all of these, and ResetView returns every one of them
 * and every panel to the hidden state.
 */
using System;
using System.Collections.Generic;
using SelroFen.Gameplay;
using SelroFen.Inputs;
using SelroFen.Localization;
using SelroFen.Skills;
using SelroFen.Visuals;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SelroFen.UI
{
    /// <summary>Streaming nameplates, target card and adventure-duel panels.</summary>
    public sealed class PlayerInteractionView : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this component, so a
        /// newer instance is not unset by an older one being destroyed.
        /// </summary>
        public static PlayerInteractionView Instance { get; private set; }
        public GameObject target, dropdown, modal, battle;
        public RectTransform modalFrame, plateRoot;
        public TMP_Text playerName, level, health, companion, actionsLabel, challengeLabel;
        public Image portrait, modalPortrait;
        public Slider healthSlider;
        public Button actions, challenge, accept, decline, surrender, skill;
        public TMP_Text modalTitle, modalBody, acceptLabel, declineLabel;
        public TMP_Text battleTitle, battleHealth, skillLabel, surrenderLabel;
        public Image ownLife, rivalLife;
        public GameObject nameplateTemplate;

        PlayerShardController _selected;
        PlayerDuelSnapshot _duel;
        TamerCatalog _tamers;
        /// <summary>
        /// One nameplate per player controller; LateUpdate adds entries and prunes stale ones, and
        /// ResetView destroys and clears them all.
        /// </summary>
        readonly Dictionary<PlayerShardController, Plate> _plates = new();
        /// <summary>
        /// Reused buffer of keys to remove, because _plates cannot be modified while it is being
        /// enumerated.
        /// </summary>
        readonly List<PlayerShardController> _remove = new();
        /// <summary>
        /// Shared buffer for PointerOverUi, cleared at the start of every call.
        /// </summary>
        readonly static List<RaycastResult> UiHits = new();
        static readonly Color Cyan = new(.30f, .88f, 1), Gold = new(1, .8f, .35f);
        /// <summary>
        /// _dismissed hides the modal for the current phase and invitation until either changes;
        /// _modalOwned is true while this view holds an unmatched SetDuelPanelOpen(true).
        /// </summary>
        bool _dismissed, _modalOwned;
        /// <summary>
        /// _refreshAt is the unscaled time of the next throttled refresh; _modalShownAt is when the
        /// current modal fade-in began.
        /// </summary>
        float _refreshAt, _modalShownAt;
        CanvasGroup _modalGroup;

        /// <summary>
        /// Passes the Spanish and English text to LocalizationService.Select, which picks the one
        /// to display.
        /// </summary>
        static string L(string es, string en) => LocalizationService.Select(es, en);

        void Awake()
        {
            Instance = this;
            // The catalog may fail to load; Portrait returns null in that case.
            _tamers = Resources.Load<TamerCatalog>("Tamers/TamerCatalog");
            _feralis = FeralisCatalog.LoadDefault();
            // The CanvasGroup supplies the alpha for the modal fade and is added when the frame
            // lacks one.
            _modalGroup = modalFrame.GetComponent<CanvasGroup>();
            if (_modalGroup == null) _modalGroup = modalFrame.gameObject.AddComponent<CanvasGroup>();
            actions.gameObject.SetActive(false);
            actions.onClick.AddListener(() => dropdown.SetActive(!dropdown.activeSelf));
            challenge.onClick.AddListener(() =>
            {
                dropdown.SetActive(false);
                // Sends the request only when a player is selected, identified by its network
                // object id.
                if (_selected) PlayerShardController.LocalInstance?.RequestDuel(_selected.NetworkObject.ObjectId);
            });
            // Accept does double duty: for an incoming invitation it answers yes; in every other
            // phase, such as the Result modal where it reads Continue, it just dismisses.
            accept.onClick.AddListener(() => { if (_duel.Phase == PlayerDuelPhase.Incoming) PlayerShardController.LocalInstance?.AnswerDuel(_duel.InvitationId, true); else Dismiss(); });
            decline.onClick.AddListener(Dismiss);
            surrender.onClick.AddListener(() => PlayerShardController.LocalInstance?.CancelDuel());
            skill.onClick.AddListener(() => PlayerShardController.LocalInstance?.RequestDuelSkill(0));
            // The template stays hidden; LateUpdate clones it and toggles each clone's active
            // state by visibility.
            nameplateTemplate.SetActive(false);
            // Rich text is turned off on fields that show player names, so markup typed into a
            // username is shown literally rather than interpreted.
            playerName.richText = modalBody.richText = battleTitle.richText = false;
            ResetView();
        }

        void OnEnable()
        {
            PlayerShardController.DuelChanged += ShowDuel;
            // Catches up on the current duel state, since DuelChanged events raised while this was
            // disabled were missed.
            if (PlayerShardController.LocalInstance != null) ShowDuel(PlayerShardController.LocalInstance.ClientDuel);
        }

        void OnDisable()
        {
            PlayerShardController.DuelChanged -= ShowDuel;
            ResetView();
        }

        void OnDestroy() { if (Instance == this) Instance = null; }

        public void ResetView()
        {
            _selected = null;
            _duel = default;
            _dismissed = false;
            if (target != null) target.SetActive(false);
            if (dropdown != null) dropdown.SetActive(false);
            if (modal != null) modal.SetActive(false);
            if (battle != null) battle.SetActive(false);
            // Releases the duel panel claim only if this view holds it, keeping open and close
            // calls paired.
            if (_modalOwned) GameInputContext.SetDuelPanelOpen(false);
            _modalOwned = false;
            foreach (Plate plate in _plates.Values)
                if (plate.Rect != null) Destroy(plate.Rect.gameObject);
            _plates.Clear();
        }

        public void Dismiss()
        {
            // The server is told about a decline or cancellation before the modal closes; in the
            // Result phase closing is local only.
            if (_duel.Phase == PlayerDuelPhase.Incoming) PlayerShardController.LocalInstance?.AnswerDuel(_duel.InvitationId, false);
            else if (_duel.Phase == PlayerDuelPhase.Outgoing) PlayerShardController.LocalInstance?.CancelDuel();
            // Keeps the modal hidden until ShowDuel sees a different phase or invitation.
            _dismissed = true;
            RefreshDuel();
        }

        public void ShowDuel(PlayerDuelSnapshot snapshot)
        {
            // Any change of phase or invitation id re-enables the modal; for example dismissing a
            // Result and then receiving an invitation changes the phase, so the invitation is
            // shown.
            if (snapshot.Phase != _duel.Phase || snapshot.InvitationId != _duel.InvitationId) _dismissed = false;
            _duel = snapshot;
            if (snapshot.Phase == PlayerDuelPhase.Countdown || snapshot.Phase == PlayerDuelPhase.Fighting)
            {
                // Once the duel starts, enemy targeting and the actions dropdown are cleared so
                // the battle HUD owns the screen.
                EnemyTargetController.ClearForPlayerSelection();
                dropdown.SetActive(false);
            }
            RefreshDuel();
        }

        public void SelectPlayer(PlayerShardController player)
        {
            // The local player cannot target itself; null is accepted and clears the selection.
            if (player == PlayerShardController.LocalInstance) return;
            _selected = player;
            dropdown.SetActive(false);
            if (player != null) EnemyTargetController.ClearForPlayerSelection();
            RefreshTarget();
        }

        /// <summary>Includes tall avatars and the tiny avatar of a distant camera.</summary>
        public bool SelectAt(Camera camera, Vector2 pointer)
        {
            PlayerShardController picked = null;
            float depth = float.PositiveInfinity;
            PlayerShardController local = PlayerShardController.LocalInstance;
            foreach (PlayerShardController player in PlayerShardController.ClientPlayers)
            {
                // Skips all candidates when there is no local player, and any player that is
                // uninitialized, on another shard or more than 60 units away (squared 3600).
                if (player == null || player == local || local == null || !player.Shard.Equals(local.Shard) ||
                    !player.IsClientInitialized || (player.transform.position - local.transform.position).sqrMagnitude > 60 * 60)
                    continue;
                TamerAvatarView visual = player.GetComponent<TamerAvatarView>();
                if (visual == null || !visual.TryGetVisualBounds(out Bounds bounds)) continue;
                Vector3 center = camera.WorldToScreenPoint(bounds.center);
                // Centres behind the camera (z at or below 0) or farther than the current pick are
                // skipped, so among overlapping avatars the closest wins.
                if (center.z <= 0 || center.z >= depth) continue;
                Vector2 min = new (float.PositiveInfinity, float.PositiveInfinity), max = new (float.NegativeInfinity, float.NegativeInfinity);
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i choose the sign on x, y and z; for example i = 5
                    // (binary 101) gives the corner (+x, -y, +z), so the loop covers all 8 box
                    // corners.
                    Vector3 point = bounds.center + Vector3.Scale(bounds.extents, new Vector3(((i & 1) == 0) ? -1 : 1, ((i & 2) == 0) ? -1 : 1, ((i & 4) == 0) ? -1 : 1));
                    Vector2 screen = camera.WorldToScreenPoint(point);
                    min = Vector2.Min(min, screen); max = Vector2.Max(max, screen);
                }
                // The 4 pixel padding on each side gives very small projected avatars a clickable
                // area.
                if (Rect.MinMaxRect(min.x - 4, min.y - 4, max.x + 4, max.y + 4).Contains(pointer)) { picked = player; depth = center.z; }
            }
            if (picked == null) return false;
            SelectPlayer(picked);
            return true;
        }

        /// <summary>
        /// Returns true only when a hit comes from a GraphicRaycaster, so physics raycaster hits on
        /// world objects do not count as UI; without an EventSystem it returns false.
        /// </summary>
        public static bool PointerOverUi(Vector2 pointer)
        {
            if (EventSystem.current == null) return false;
            UiHits.Clear();
            EventSystem.current.RaycastAll(new PointerEventData(EventSystem.current) { position = pointer }, UiHits);
            foreach (RaycastResult hit in UiHits)
                if (hit.module is GraphicRaycaster) return true;
            return false;
        }

        /// <summary>
        /// Returns the matching character's portrait, falls back to the first character's portrait
        /// for an unknown id, and returns null when the catalog is missing or empty.
        /// </summary>
        Sprite Portrait(string id)
        {
            if (_tamers == null || _tamers.characters.Length == 0) return null;
            foreach (TamerDefinition tamer in _tamers.characters) if (tamer.id == id) return tamer.portrait;
            return _tamers.characters[0].portrait;
        }

        void Update()
        {
            if (Application.isBatchMode) return;
            if (Time.unscaledTime >= _refreshAt)
            {
                // Throttles refreshes to every 0.1 s of unscaled time, so they keep running while
                // Time.timeScale is 0.
                _refreshAt = Time.unscaledTime + .1f;
                RefreshTarget();
                RefreshDuel();
            }
            if (modal.activeSelf)
            {
                // Mathf.SmoothStep clamps its input, so the fade runs over 0.18 s and then holds
                // at 1; at 0.09 s the input is 0.5, giving alpha 0.5 and scale 0.985.
                float t = Mathf.SmoothStep(0, 1, (Time.unscaledTime - _modalShownAt) / .18f);
                _modalGroup.alpha = t;
                modalFrame.localScale = Vector3.one * Mathf.Lerp(.97f, 1, t);
            }
        }

        void RefreshTarget()
        {
            PlayerShardController player = PlayerShardController.LocalInstance;
            // A selection stays valid only while it is initialized, on the local player's shard
            // and within 60 units; otherwise it is dropped.
            bool valid = _selected != null && _selected.IsClientInitialized && player != null && _selected.Shard.Equals(player.Shard) &&
                         (_selected.transform.position - player.transform.position).sqrMagnitude <= 60 * 60;
            if (!valid) { _selected = null; dropdown.SetActive(false); }
            if (GameInputContext.BlocksGameplay) dropdown.SetActive(false);
            bool duelInterface = _duel.Phase == PlayerDuelPhase.Countdown || _duel.Phase == PlayerDuelPhase.Fighting;
            // The card is hidden during countdown and fighting, and whenever input is blocked.
            target.SetActive(valid && !duelInterface && !GameInputContext.BlocksGameplay);
            if (!valid) return;
            PlayerPublicInfo info = _selected.PublicInfo;
            playerName.text = info.Username ?? "";
            level.text = info.Level.ToString();
            health.text = info.Health + "/" + info.MaximumHealth;
            // SetValueWithoutNotify avoids firing the slider's change callbacks; a zero maximum
            // shows an empty bar instead of dividing by zero.
            healthSlider.SetValueWithoutNotify(info.MaximumHealth > 0 ? (float)info.Health / info.MaximumHealth : 0);
            portrait.sprite = Portrait(info.CharacterId); portrait.enabled = portrait.sprite != null;
            FeralisDefinition companionDefinition = _feralis?.LoadById(info.DefinitionId);
            // An unknown companion definition falls back to the generic label Feralis.
            companion.text = (companionDefinition != null ? companionDefinition.displayName : "Feralis") + "  /  " + L("Nv. ", "Lv. ") + info.FeralisLevel;
            actionsLabel.text = L("Acciones  +", "Actions  +"); challengeLabel.text = L("Retar a combate", "Challenge to duel");
            // The challenge needs a target that is not duelling, a local duel state of Idle or
            // Result, and a distance within 20 units (squared 400), tighter than the 60 unit
            // selection range.
            challenge.interactable = !info.Duelling && (_duel.Phase == PlayerDuelPhase.Idle || _duel.Phase == PlayerDuelPhase.Result) &&
                                     (_selected.transform.position - player.transform.position).sqrMagnitude <= 20 * 20;
        }

        void RefreshDuel()
        {
            // Inside a domain both duel panels are forced off and any panel claim is released; the
            // second statement on that line clears _modalOwned unconditionally.
            if (PlayerShardController.LocalInstance?.ClientInDomain == true)
            {
                modal.SetActive(false); battle.SetActive(false);
                if (_modalOwned) GameInputContext.SetDuelPanelOpen(false); _modalOwned = false;
                return;
            }
            bool phaseVisible = _duel.Phase == PlayerDuelPhase.Countdown || _duel.Phase == PlayerDuelPhase.Fighting;
            // The _modalOwned term keeps an already open modal visible when the gameplay input
            // profile is no longer allowed.
            bool modalVisible = !_dismissed && (_duel.Phase == PlayerDuelPhase.Incoming || _duel.Phase == PlayerDuelPhase.Outgoing ||
                                                _duel.Phase == PlayerDuelPhase.Result) && (GameInputContext.Allows(GameInputProfile.Gameplay) || _modalOwned);
            // Acts only on transitions, so the fade restarts and SetDuelPanelOpen is called once
            // per open or close.
            if (modalVisible != _modalOwned)
            {
                if (modalVisible) { _modalShownAt = Time.unscaledTime; _modalGroup.alpha = 0; }
                _modalOwned = modalVisible;
                GameInputContext.SetDuelPanelOpen(modalVisible);
            }
            modal.SetActive(modalVisible);
            battle.SetActive(phaseVisible && !GameInputContext.BlocksGameplay);
            if (phaseVisible)
            {
                // Countdown seconds are rounded up, so 2.3 remaining shows 3.
                battleTitle.text = _duel.Phase == PlayerDuelPhase.Countdown ? L("PREPARADOS EN ", "READY IN ") + Mathf.CeilToInt(_duel.RemainingSeconds) : L("DUELO CON ", "DUEL WITH ") + _duel.OpponentName;
                battleHealth.text = _duel.Health + "/" + _duel.MaximumHealth + "             VS             " + _duel.OpponentHealth + "/" + _duel.OpponentMaximumHealth;
                ownLife.fillAmount = _duel.MaximumHealth > 0 ? (float)_duel.Health / _duel.MaximumHealth : 0;
                rivalLife.fillAmount = _duel.OpponentMaximumHealth > 0 ? (float)_duel.OpponentHealth / _duel.OpponentMaximumHealth : 0;
                skillLabel.text = _duel.SkillCooldown > 0 ? L("Recarga: ", "Cooldown: ") + Mathf.CeilToInt(_duel.SkillCooldown) + " s" : L("Habilidad [1]", "Skill [1]");
                surrenderLabel.text = L("Rendirse", "Surrender");
                PlayerShardController player = PlayerShardController.LocalInstance;
                FeralisDefinition definition = player != null ? _feralis?.LoadById(player.PublicInfo.DefinitionId) : null;
                // The skill button needs the Fighting phase, no cooldown, a known companion
                // definition and a skill found for its id, level and evolution stage.
                skill.interactable = _duel.Phase == PlayerDuelPhase.Fighting && _duel.SkillCooldown <= 0 && definition != null &&
                                     FeralisSkillCatalog.FindSkill(definition.id, player.PublicInfo.FeralisLevel, definition.evolutionStage) != null;
            }
            if (!modalVisible) return;
            modalPortrait.sprite = null;
            // The opponent's portrait is found by matching object ids among client players; with
            // no match the image is hidden.
            foreach (PlayerShardController player in PlayerShardController.ClientPlayers)
                if (player != null && player.NetworkObject.ObjectId == _duel.OpponentObjectId) modalPortrait.sprite = Portrait(player.PublicInfo.CharacterId);
            modalPortrait.enabled = modalPortrait.sprite != null;
            bool incoming = _duel.Phase == PlayerDuelPhase.Incoming, outgoing = _duel.Phase == PlayerDuelPhase.Outgoing;
            // Incoming shows both buttons, Outgoing shows only decline (labelled cancel), and
            // Result shows only accept (labelled Continue).
            accept.gameObject.SetActive(!outgoing);
            decline.gameObject.SetActive(incoming || outgoing);
            acceptLabel.text = incoming ? L("Aceptar reto", "Accept challenge") : L("Continuar", "Continue"); declineLabel.text = incoming ? L("Ahora no", "Not now") : L("Cancelar reto", "Cancel challenge");
            if (incoming || outgoing)
            {
                modalTitle.text = incoming ? L("UN NUEVO RETO", "A NEW CHALLENGE") : L("RETO ENVIADO", "CHALLENGE SENT");
                modalBody.text = incoming ? _duel.OpponentName + L(" te reta a un duelo Feralis.\nCombate amistoso, sin perder vida ni items.", " challenges you to a Feralis duel.\nFriendly battle, no health or items lost.") : L("Esperando a ", "Waiting for ") + _duel.OpponentName + "...\n" + Mathf.CeilToInt(_duel.RemainingSeconds) + L(" s para responder", " s to respond");
            }
            else
            {
                modalTitle.text = _duel.Result == PlayerDuelResult.Won ? L("VICTORIA", "VICTORY") : _duel.Result == PlayerDuelResult.Lost ? L("BUEN COMBATE", "WELL FOUGHT") : L("DUELO FERALIS", "FERALIS DUEL");
                modalBody.text = _duel.Result switch
                {
                    PlayerDuelResult.Won => L("Tu companero ha ganado el duelo.\nSigamos la aventura!", "Your companion won the duel.\nOn with the adventure!"),
                    PlayerDuelResult.Lost => L("Esta vez gano tu rival.\nTu Feralis esta listo para seguir la aventura.", "Your rival won this time.\nYour Feralis is ready to continue the adventure."), PlayerDuelResult.Declined => L("El reto fue rechazado.", "The challenge was declined."),
                    PlayerDuelResult.Expired => L("El reto expiro sin respuesta.", "The challenge expired without a reply."), PlayerDuelResult.Draw => L("Se acabo el tiempo. Empate!", "Time is up. A draw!"),
                    PlayerDuelResult.Unavailable => L("Acercate a tu rival en una zona accesible.\nAmbos necesitan un Feralis con vida y estar fuera de combate.", "Approach your rival in a reachable area.\nBoth need a living Feralis and must be out of combat."), _ => L("El duelo se cancelo.\nNo perdiste vida ni items.", "The duel was cancelled.\nNo health or items lost.")
                };
            }
            // For an incoming invitation the two buttons sit side by side at plus and minus 136;
            // otherwise the single visible button is centred.
            accept.transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(incoming ? 136 : 0, -130);
            decline.transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(incoming ? -136 : 0, -130);
        }

        void LateUpdate()
        {
            PlayerShardController local = PlayerShardController.LocalInstance;
            Camera camera = Camera.main;
            // Without a local player or main camera, ResetView runs when plates exist, which also
            // clears the selection and duel panels.
            if (local == null || camera == null) { if (_plates.Count > 0) ResetView(); return; }
            foreach (PlayerShardController player in PlayerShardController.ClientPlayers)
            {
                // Players without a username get no plate until one arrives.
                if (player == null || !player.Shard.Equals(local.Shard) || string.IsNullOrEmpty(player.PublicInfo.Username)) continue;
                if (!_plates.TryGetValue(player, out Plate plate))
                {
                    GameObject instance = Instantiate(nameplateTemplate, plateRoot);
                    instance.name = "PlayerNameplate";
                    plate = new Plate { Rect = (RectTransform)instance.transform, Name = instance.GetComponentInChildren<TMP_Text>(true), Avatar = player.GetComponent<TamerAvatarView>(), Decoration = instance.GetComponent<AchievementNameplate>() };
                    plate.Name.richText = false;
                    _plates.Add(player, plate);
                }
                // The local player's plate sits higher above its avatar (1.4 against 0.35).
                float yOffset = player == local ? 1.4f : .35f;
                Vector3 top = player.transform.position + Vector3.up * (TamerCatalog.VisualHeight + yOffset);
                // Measured visual bounds take priority over the fixed catalog height.
                if (plate.Avatar != null && plate.Avatar.TryGetVisualBounds(out Bounds bounds)) top = new Vector3(bounds.center.x, bounds.max.y + yOffset, bounds.center.z);
                Vector3 screen = camera.WorldToScreenPoint(top);
                // A plate shows only when its anchor is in front of the camera and inside the
                // screen, the player is within 60 units, and input is not blocked.
                bool visible = screen.z > 0 && screen.x > 0 && screen.x < Screen.width && screen.y > 0 && screen.y < Screen.height &&
                               (player.transform.position - local.transform.position).sqrMagnitude < 60 * 60 && !GameInputContext.BlocksGameplay;
                plate.Rect.gameObject.SetActive(visible);
                if (!visible) continue;
                Canvas rootCanvas = plateRoot.GetComponentInParent<Canvas>().rootCanvas;
                // A screen space overlay canvas requires a null camera for this conversion; other
                // render modes use the canvas camera.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(plateRoot, screen, rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : rootCanvas.worldCamera, out Vector2 pivot);
                plate.Rect.anchoredPosition = pivot + Vector2.up * 8;
                // An AchievementNameplate handles its own selection highlight; plain plates turn
                // gold for the selected player.
                if (plate.Decoration != null) plate.Decoration.Present(player.PublicInfo.Username, player.PublicInfo.AchievementTitle, _selected == player);
                else
                {
                    plate.Name.text = player.PublicInfo.Username;
                    plate.Name.color = _selected == player ? Gold : Color.white;
                }
            }
            _remove.Clear();
            foreach (var item in _plates)
                if (item.Key == null || !item.Key.IsClientInitialized || !item.Key.Shard.Equals(local.Shard)) _remove.Add(item.Key);
            foreach (PlayerShardController player in _remove) { Destroy(_plates[player].Rect.gameObject); _plates.Remove(player); }
        }

        /// <summary>
        /// Loaded in Awake and always used through null-conditional access, so a missing catalog
        /// only degrades labels and the skill button.
        /// </summary>
        FeralisCatalog _feralis;

        /// <summary>
        /// Per-player cached references, so GetComponent lookups happen once when the plate is
        /// created.
        /// </summary>
        sealed class Plate { public RectTransform Rect; public TMP_Text Name; public TamerAvatarView Avatar; public AchievementNameplate Decoration; }
    }
}
