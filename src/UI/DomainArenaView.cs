/*
 * Runs the domain arena panel for the local player. Each frame, Update finds the active arena
 * whose area matches the player's shard area and resets its per-arena state when that arena or the
 * channel changes. It then decides whether to show the full panel or only the entry prompt, and
 * hides the ordinary HUD while the panel is up. Present fills the labels from a DomainSnapshot at
 * most ten times a second, while PresentTime runs every frame and moves the clocks forward by the
 * snapshot's age. DomainRewardCard forwards hover and selection to InspectReward, which picks the
 * reward to preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelroFen.Gameplay;
using SelroFen.Feralis;
using SelroFen.Visuals;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SelroFen.UI
{
    /// <summary>
    /// The panel appears when the player opens it near an active arena, and it is forced open while
    /// the local player is one of the two duelists.
    /// </summary>
    public sealed class DomainArenaView : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake except in batch mode. Cleared in OnDestroy only if it still points at this
        /// view.
        /// </summary>
        public static DomainArenaView Instance { get; private set; }

        /// <summary>
        /// Overwritten by Update with the rules of the arena matching the player's area. When it is
        /// null or invalid, the panel, the prompt and the HUD hiding are all turned off.
        /// </summary>
        public DomainDefinition rules;
        public GameObject panel, entryPrompt;
        public CanvasGroup ordinaryHud;
        public TMP_Text title, timer, stats, phase, duelNames, duelHp, queue, nextNpc, hint;
        public TMP_Text actionLabel, closeLabel, rewardHeading, skillLabel, opponentName, opponentHp;
        public Slider phaseProgress, rewardProgress, skillProgress;
        public TMP_Text phaseCaption, phaseTime, rewardTime;
        public Image phaseFill, rewardFill;
        /// <summary>
        /// Full cooldown of the local combatant's skill, cached until species or level changes. A
        /// value of 0 hides the skill progress bar.
        /// </summary>
        float _skillDuration;
        public CombatantCard defenderCard, challengerCard;
        TamerCatalog _tamers;
        FeralisCatalog _feralis;

        [Serializable]
        public sealed class CombatantCard
        {
            public Image trainerPortrait, feralisPortrait;
            public TMP_Text role, species, attributes;
        }

        public bool IsVisible => panel != null && panel.activeInHierarchy;
        /// <summary>
        /// Index is an offset from the snapshot's current RewardStep, and -1 clears the preview.
        /// Zeroing _refreshAt makes the next Update call Present at once instead of waiting up to
        /// 0.1 s.
        /// </summary>
        public void InspectReward(int index) { _hoverReward = index; _refreshAt = 0; }

        /// <summary>
        /// Returns the Spanish or English text, as chosen by LocalizationService.
        /// </summary>
        static string L(string es, string en) =>
            Localization.LocalizationService.Select(es, en);

        public Button enter, action, close, skill;
        public Image ownLife, otherLife;
        public Image[] rewardIcons;
        public TMP_Text[] rewardNames, rewardAmounts;
        public RectTransform[] rewardCards;

        /// <summary>
        /// _open is the player's wish to see the panel. _hidHud records whether SetHudHidden
        /// currently holds the HUD's saved state.
        /// </summary>
        bool _open, _hidHud;
        /// <summary>
        /// All times here are unscaled seconds: the next Present, the end of the leave-confirmation
        /// window, the fade start and the reward pulse start.
        /// </summary>
        float _refreshAt, _leaveConfirmUntil, _showAt, _rewardAt;
        int _lastReward = 0;
        float _oldAlpha;
        bool _oldInteractable, _oldRaycasts;
        CanvasGroup _panelGroup;
        TMP_Text _entryLabel;
        /// <summary>
        /// The -1 values force the skill clock cache to recompute, and a _hoverReward of -1 means
        /// no preview.
        /// </summary>
        int _clockSpecies = -1, _clockLevel = -1, _hoverReward = -1;
        /// <summary>
        /// Channel the current rules were bound on. A change resets the view just as an arena
        /// change does.
        /// </summary>
        int _boundChannel = -1;
        static readonly Color TimeBlue = new Color(0.20f, 0.80f, 1.00f);
        static readonly Color TimeGold = new Color(1.00f, 0.76f, 0.25f);
        static readonly Color TimeRed = new Color(1.00f, 0.34f, 0.28f);

        void Awake()
        {
            // In batch mode the component disables itself and never sets Instance or wires the
            // buttons.
            if (Application.isBatchMode) { panel.SetActive(false); entryPrompt.SetActive(false); enabled = false; return; }
            Instance = this;
            _panelGroup = panel.GetComponent<CanvasGroup>();
            _entryLabel = entryPrompt.GetComponentInChildren<TMP_Text>(true);
            enter.onClick.AddListener(() => { _open = true; _showAt = Time.unscaledTime; });
            close.onClick.AddListener(() => _open = false);
            action.onClick.AddListener(Act);
            // Asks for the duel skill in slot 0. Whether the button is clickable is decided in
            // Present.
            skill.onClick.AddListener(() => PlayerShardController.LocalInstance?.RequestDuelSkill(0));
            panel.SetActive(false); entryPrompt.SetActive(false);
        }

        /// <summary>
        /// Restores the HUD so disabling the view never leaves it hidden.
        /// </summary>
        void OnDisable() { SetHudHidden(false); }
        void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>
        /// Sends a join or leave request, with a two-press confirmation for duelists.
        /// </summary>
        void Act()
        {
            var player = PlayerShardController.LocalInstance;
            if (player == null || rules == null || player.Shard.Area != rules.area) return;
            var role = player.ClientDomain.Role;
            bool leaving = role == DomainRole.Defender || role == DomainRole.Challenger || role == DomainRole.Queued;
            // Defenders and challengers must press twice within 4 seconds. For example, a press at
            // t=10 opens a window until 14, a second press at 12 sends the leave request, and a
            // press at 15 only reopens the window. Queued players leave on the first press, and
            // role None sends leaving=false to claim or join.
            if (leaving && role != DomainRole.Queued && Time.unscaledTime > _leaveConfirmUntil)
            {
                // Zeroing _refreshAt lets the label switch to the confirm text on the next frame.
                _leaveConfirmUntil = Time.unscaledTime + 4; _refreshAt = 0;
                return;
            }
            player.RequestDomain(rules.id, leaving);
            // Resetting the window means a later leave needs a fresh confirmation.
            _leaveConfirmUntil = 0;
        }

        void Update()
        {
            var player = PlayerShardController.LocalInstance;
            // Picks the first active arena whose rules area equals the player's shard area. The
            // result is null when there is no local player.
            var active = player == null ? null :
                System.Linq.Enumerable.FirstOrDefault(
                    DomainArena.Active.Values,
                    a => a != null && a.rules != null && a.rules.area == player.Shard.Area);
            var activeRules = active != null ? active.rules : null;
            int activeChannel = player != null ? player.Shard.Channel : -1;
            // Per-arena state is cleared here so that open state, reward preview, pulse step,
            // clock cache and confirmation do not carry over to another arena or channel.
            if (rules != activeRules || _boundChannel != activeChannel)
            {
                rules = activeRules;
                _boundChannel = activeChannel;
                _open = false;
                _hoverReward = -1;
                _lastReward = 0;
                _clockSpecies = _clockLevel = -1;
                _skillDuration = 0f;
                _refreshAt = _leaveConfirmUntil = 0f;
                _showAt = Time.unscaledTime;
                SetHudHidden(false);
            }
            if (rules == null || !rules.IsValid)
            { panel.SetActive(false); entryPrompt.SetActive(false); SetHudHidden(false); return; }

            var snapshot = active != null
                ? player.ClientDomain
                : default(DomainSnapshot);
            // The snapshot is used only if its id, area and channel match and it arrived within
            // the last 3 seconds. Otherwise a default snapshot is shown and the action button is
            // disabled.
            bool hasSnapshot = active != null && snapshot.Id == rules.id
                && snapshot.Area == rules.area && snapshot.Channel == activeChannel &&
                Time.unscaledTime - player.DomainReceivedAt <= 3f;
            var effective = hasSnapshot ? snapshot : default(DomainSnapshot);
            bool myDuel = effective.Role == DomainRole.Defender || effective.Role == DomainRole.Challenger;
            bool chatting = global::SelroFen.Inputs.GameInputContext.BlocksGameplay || ChatService.IsTyping;
            // The player counts as near within 12 units of the arena entrance.
            bool near = active != null && Vector3.Distance(player.transform.position,
                DomainArena.Active[rules.id].entrance.position) <= 12f;
            if (active == null) _open = false;
            // The E key toggles the panel only when near and not typing. Toggling also restarts
            // the fade.
            if (near && !chatting && (Keyboard.current?.eKey.wasPressedThisFrame ?? false))
            { _open = !_open; _showAt = Time.unscaledTime; }
            // A duelist's panel is shown even if _open is false. For that reason the close button
            // is hidden during the player's own duel, since closing would have no effect.
            bool show = (active != null && _open) || (myDuel && !chatting);
            panel.SetActive(show);
            // The prompt appears only while the panel is hidden. Queued players see their position
            // from anywhere, while others need to be near.
            entryPrompt.SetActive(active != null && !show && !chatting &&
                (near || effective.Role == DomainRole.Queued));
            if (_entryLabel != null && entryPrompt.activeSelf)
                _entryLabel.text = effective.Role == DomainRole.Queued
                    ? L("Tu turno: ", "Your turn: ") + effective.QueuePosition
                    : effective.Phase != DomainPhase.Vacant && !string.IsNullOrEmpty(effective.Defender)
                        ? L("Ver combate", "Watch battle")
                        : L("Zona de dominio", "Domain Arena");
            SetHudHidden(show);
            close.gameObject.SetActive(!myDuel);
            if (!show) return;
            // Fades in over 0.2 s from _showAt. For example, alpha is 0.5 at 0.1 s.
            _panelGroup.alpha = Mathf.SmoothStep(0, 1, (Time.unscaledTime - _showAt) / 0.20f);
            // A new RewardStep restarts the reward card pulse.
            if (effective.RewardStep != _lastReward)
            {
                _lastReward = effective.RewardStep;
                _rewardAt = Time.unscaledTime;
            }
            // Scale is 1 + 0.045·sin(π·p), with p running over 0.5 s. The cards peak at 1.045 at
            // 0.25 s and sit back at 1 from 0.5 s on.
            for (int i = 0; i < rewardCards.Length; i++)
                rewardCards[i].localScale = Vector3.one * (1 + 0.045f *
                    Mathf.Sin(Mathf.Clamp01((Time.unscaledTime - _rewardAt) / 0.50f) * Mathf.PI));
            // Present is limited to ten calls a second. PresentTime below runs every frame using
            // the real snapshot age.
            if (Time.unscaledTime >= _refreshAt) { _refreshAt = Time.unscaledTime + 0.1f; Present(effective); }
            action.interactable = hasSnapshot;
            PresentTime(effective, Time.unscaledTime - player.DomainReceivedAt);
        }

        /// <summary>
        /// Fills every text and card from the snapshot. It needs rules to be non-null, which Update
        /// guarantees before calling it.
        /// </summary>
        public void Present(DomainSnapshot s)
        {
            title.text = L("ZONA DE DOMINIO", "DOMAIN ARENA") + "\n" + L(rules.spanishName, rules.englishName);
            stats.text = L("Victorias: ", "Wins: ") + s.Wins + "     " +
                L("Premios x", "Rewards x") + rules.Multiplier(s.RewardStep);
            // For Result, the winner is read from DefenderHealth > 0. Any phase not listed shows
            // the 1 vs 1 heading.
            phase.text =
                s.Phase == DomainPhase.Vacant ? L("EL DOMINIO TE ESPERA", "THE DOMAIN AWAITS") :
                s.Phase == DomainPhase.Rest ? L("PROXIMO RETO", "NEXT CHALLENGE") :
                s.Phase == DomainPhase.Countdown ? L("PREPARADOS", "GET READY") :
                s.Phase == DomainPhase.Result ? s.DefenderHealth > 0
                    ? L("EL DEFENSOR VENCE", "DEFENDER WINS")
                    : L("EL RETADOR VENCE", "CHALLENGER WINS") : L("COMBATE 1 VS 1", "1 VS 1 BATTLE");
            duelNames.text = string.IsNullOrEmpty(s.Defender) ? L("Sin defensor", "No defender") : s.Defender;
            opponentName.text = string.IsNullOrEmpty(s.Opponent)
                ? L("Proximo retador", "Next challenger") : s.Opponent;
            // Health reads "--" when the maximum is 0, and the life bars below drop to 0 rather
            // than dividing by zero.
            duelHp.text = s.DefenderMax > 0 ? $"{s.DefenderHealth} / {s.DefenderMax}" : "--";
            opponentHp.text = s.OpponentMax > 0 ? $"{s.OpponentHealth} / {s.OpponentMax}" : "--";
            // The defender card is never treated as an NPC. The challenger card uses HasNpc and
            // the NPC round.
            PresentCombatant(defenderCard, s.DefenderInfo, false, false, s.NpcRound);
            PresentCombatant(challengerCard, s.OpponentInfo, true, s.HasNpc, s.NpcRound);
            ownLife.fillAmount = s.DefenderMax > 0 ? s.DefenderHealth / (float)s.DefenderMax : 0;
            otherLife.fillAmount = s.OpponentMax > 0 ? s.OpponentHealth / (float)s.OpponentMax : 0;
            nextNpc.text = s.Phase == DomainPhase.Vacant
                ? L("DOMINIO DISPONIBLE", "DOMAIN AVAILABLE")
                : L("NIVEL DEL RETO  ", "CHALLENGE LEVEL  ") + Math.Max(1, s.NpcLevel);
            // A null queue counts as empty. Only three names are listed. For example, five names
            // give "1. a", "2. b", "3. c" and "+ 2".
            var waiting = s.Queue ?? Array.Empty<string>();
            queue.text = waiting.Length == 0 ? L("Sin retadores en espera", "No challengers waiting") :
                string.Join("\n", waiting.Take(3).Select((n, i) => $"{i + 1}.  {n}")) +
                (waiting.Length > 3 ? $"\n+ {waiting.Length - 3}" : "");
            if (s.Role == DomainRole.Queued)
                queue.text += "\n" + L("Tu lugar: ", "Your position: ") + s.QueuePosition;
            // Queued shows Leave queue. Any other non-None role shows Leave or Confirm, depending
            // on the confirmation window. With no role, Claim appears when the arena is vacant and
            // Join otherwise.
            string label = s.Role == DomainRole.Queued ? L("Salir de la cola", "Leave queue") :
                s.Role != DomainRole.None ? Time.unscaledTime < _leaveConfirmUntil ?
                    L("Confirmar salida", "Confirm departure") :
                    L("Abandonar dominio", "Leave domain") :
                s.Phase == DomainPhase.Vacant ? L("Ocupar dominio", "Claim domain") :
                    L("Unirme a la cola", "Join queue");
            actionLabel.text = label;
            closeLabel.text = L("Volver", "Back");
            hint.text = "";
            var localPlayer = PlayerShardController.LocalInstance;
            // A server notice shows until DomainNoticeUntil, but a reward preview below replaces
            // it.
            if (localPlayer != null && Time.unscaledTime < localPlayer.DomainNoticeUntil)
                hint.text = localPlayer.DomainNotice;
            // Previews the reward at RewardStep plus the hovered offset, scaled by that step's
            // multiplier. For example, quantity 3 with multiplier 2 shows x6.
            if (_hoverReward >= 0)
            {
                var preview = rules.Reward(s.RewardStep + _hoverReward);
                long mult = rules.Multiplier(s.RewardStep + _hoverReward);
                hint.text = string.Join("\n", preview.items.Select(i =>
                    i.item.LocalizedDisplayName + " x" + (i.quantity * mult)));
                if (preview.gems > 0) hint.text += (hint.text.Length > 0 ? "\n" : "") +
                    L("Gemas x", "Gems x") + (preview.gems * mult);
            }
            // The skill is usable only while fighting as a duelist with no cooldown left. It also
            // needs a skill for the local player's species at its level and evolution stage.
            skill.interactable = s.Phase == DomainPhase.Fighting &&
                (s.Role == DomainRole.Defender || s.Role == DomainRole.Challenger) &&
                s.SkillCooldown <= 0f;
            if (localPlayer != null)
            {
                var localSpecies = FeralisCatalog.LoadDefault().LoadById(
                    localPlayer.PublicInfo.DefinitionId);
                skill.interactable = skill.interactable &&
                    localSpecies != null && Skills.FeralisSkillCatalog.FindSkill(localSpecies.id,
                        localPlayer.PublicInfo.FeralisLevel,
                        localSpecies.evolutionStage) != null;
            }
            rewardHeading.text = L("SIGUIENTES RECOMPENSAS", "UPCOMING REWARDS");
            // Called with age 0 here. Update calls it again in the same frame with the real age.
            PresentTime(s);
            // Slot i shows step RewardStep+i. A lone item without gems shows its quantity times
            // the multiplier, a reward with gems shows gems times the multiplier, and anything
            // else shows the bundle multiplier.
            for (int i = 0; i < rewardIcons.Length; i++)
            {
                int step = s.RewardStep + i;
                var reward = rules.Reward(step);
                long mult = rules.Multiplier(step);
                rewardIcons[i].sprite = reward.icon;
                rewardNames[i].text = L(reward.spanishName, reward.englishName);
                rewardAmounts[i].text = reward.items.Length == 1 && reward.gems == 0
                    ? "x" + (reward.items[0].quantity * mult)
                    : reward.gems > 0 ? "x" + (reward.gems * mult)
                    : L("Lote x", "Bundle x") + mult;
            }
        }

        /// <summary>
        /// Rounds up to whole seconds and clamps negatives to 0. Hours are shown only from one hour
        /// up. For example, 59.2 gives "01:00" and 3725 gives "1:02:05".
        /// </summary>
        static string Clock(float seconds)
        {
            var t = TimeSpan.FromSeconds(Math.Max(0, Math.Ceiling(seconds)));
            return (t.TotalHours >= 1 ? ((int)t.TotalHours) + ":" : "") + t.Minutes.ToString("00") + ":" + t.Seconds.ToString("00");
        }

        public void PresentTime(DomainSnapshot s, float snapshotAge = 0)
        {
            // Extrapolation is capped at 0.5 s, so an old snapshot never moves the clocks further
            // than that.
            float age = Mathf.Clamp(snapshotAge, 0, 0.50f);
            bool active = s.Phase != DomainPhase.Vacant;
            float held = active ? s.HeldSeconds + age : 0f;
            // The hold time is floored so it counts up in whole seconds, while the countdowns
            // below are rounded up by Clock.
            timer.text = L("Dominio  ", "Hold  ") + Clock(Mathf.Floor(held));
            if (phaseProgress != null)
            {
                // The countdown and result lengths are the fixed ones every domain shares, not taken
                // from the rules.
                float total = s.Phase switch
                {
                    DomainPhase.Rest => rules.intermissionSeconds,
                    DomainPhase.Countdown => DomainDefinition.PreparationSeconds,
                    DomainPhase.Fighting => rules.roundSeconds,
                    DomainPhase.Result => DomainDefinition.ResultSeconds,
                    _ => 0
                };
                // Remaining phase time is shrunk by the snapshot age, and the bar shows
                // left/total. A zero total gives an empty bar.
                float left = Mathf.Max(0, s.PhaseSeconds - age);
                phaseProgress.SetValueWithoutNotify(total > 0 ? Mathf.Clamp01(left / total) : 0);
                phaseCaption.text = s.Phase switch
                {
                    DomainPhase.Rest => L("Proximo reto", "Next challenge"),
                    DomainPhase.Countdown => L("El combate comienza", "Battle starts"),
                    DomainPhase.Fighting => L("Tiempo de ronda", "Round time"),
                    DomainPhase.Result => L("Resultado", "Result"),
                    _ => L("En espera", "Waiting")
                };
                phaseTime.text = active ? Clock(left) : "";
                // Red when 15 s or less remain in a fight, gold during the countdown, and blue
                // otherwise.
                phaseFill.color = s.Phase == DomainPhase.Fighting && left <= 15 ? TimeRed :
                    s.Phase == DomainPhase.Countdown ? TimeGold : TimeBlue;
            }
            if (rewardProgress != null)
            {
                // Progress toward the next reward. For example, with rewardSeconds 60, step 2 and
                // held 150, toward is 30, the bar is 0.5 and the label reads Next 00:30. Max(1,
                // ...) keeps the division defined.
                double toward = active ? held - (double)s.RewardStep * rules.rewardSeconds : 0;
                rewardProgress.SetValueWithoutNotify(Mathf.Clamp01((float)(toward / Math.Max(1f, rules.rewardSeconds))));
                bool due = toward >= rules.rewardSeconds;
                rewardFill.color = due ? TimeGold : TimeBlue;
                // Once due, the label reads Victory pending while Wins is at most RewardStep, and
                // Delivering reward otherwise.
                rewardTime.text = !active ? L("Sin iniciar", "Not started") :
                    due ? s.Wins <= s.RewardStep
                        ? L("Victoria pendiente", "Victory pending")
                        : L("Entregando premio", "Delivering reward") :
                    L("Proxima  ", "Next  ") + Clock((float)(rules.rewardSeconds - toward));
            }
            // Cooldown left, extrapolated by the snapshot age.
            float remaining = Mathf.Max(0f, s.SkillCooldown - age);
            skillLabel.text = remaining > 0f
                ? L("Recargando  ", "Recharging  ") + Clock(remaining)
                : L("Habilidad [1]", "Skill [1]");
            if (skillProgress != null)
            {
                // The defender uses DefenderInfo and anyone else uses OpponentInfo. Outside a
                // duel, species is 0, so no skill is found and the bar stays hidden.
                bool inDuel = s.Role == DomainRole.Defender || s.Role == DomainRole.Challenger;
                var combatant = s.Role == DomainRole.Defender ? s.DefenderInfo : s.OpponentInfo;
                int species = inDuel ? combatant.Species : 0;
                if (_clockSpecies != species || _clockLevel != combatant.Level)
                {
                    _clockSpecies = species;
                    _clockLevel = combatant.Level;
                    _feralis ??= FeralisCatalog.LoadDefault();
                    var entry = species > 0 ? _feralis?.LoadById(species) : null;
                    var skillEntry = entry != null
                        ? Skills.FeralisSkillCatalog.FindSkill(entry.id, combatant.Level, entry.evolutionStage)
                        : null;
                    _skillDuration = skillEntry != null
                        ? Feralis.FeralisCombatCalculator.CalculateSkillCooldown(skillEntry.cooldownSeconds)
                        : 0f;
                }
                skillProgress.gameObject.SetActive(_skillDuration > 0f &&
                    s.Phase == DomainPhase.Fighting);
                // The bar fills as the cooldown elapses. For example, with a 10 s duration and 4 s
                // left it shows 0.6.
                skillProgress.SetValueWithoutNotify(_skillDuration > 0f
                    ? 1f - Mathf.Clamp01(remaining / _skillDuration) : 0f);
            }
        }

        /// <summary>
        /// A slot with Species 0 counts as empty. Images are disabled whenever their sprite is
        /// null.
        /// </summary>
        void PresentCombatant(CombatantCard card, DomainCombatantInfo info,
            bool challenger, bool npc, int round)
        {
            // Cards without a role label are skipped entirely.
            if (card == null || card.role == null) return;
            _tamers ??= Resources.Load<TamerCatalog>("Tamers/TamerCatalog");
            _feralis ??= FeralisCatalog.LoadDefault();
            bool occupied = info.Species > 0;
            var species = occupied ? _feralis?.LoadById(info.Species) : null;
            TamerDefinition tamer = null;
            // NPC tamers cycle through the catalog by round: index max(0, round-1) mod count, so
            // round 4 with 3 tamers gives index 0. Players get the tamer matching CharacterId, or
            // else the first one.
            if (occupied && _tamers != null && _tamers.characters.Length > 0)
                tamer = npc ? _tamers.characters[Math.Max(0, round - 1) % _tamers.characters.Length] :
                    _tamers.characters.FirstOrDefault(c => c.id == info.CharacterId) ?? _tamers.characters[0];
            card.trainerPortrait.sprite = tamer != null ? tamer.portrait : null;
            card.trainerPortrait.enabled = card.trainerPortrait.sprite != null;
            card.feralisPortrait.sprite = species != null ? species.portraitSprite : null;
            card.feralisPortrait.enabled = card.feralisPortrait.sprite != null;
            card.role.text = (challenger ? L("RETADOR", "CHALLENGER") : L("DEFENSOR", "DEFENDER")) +
                (occupied ? npc ? L("  /  DOMADOR", "  /  TRAINER") :
                L("  /  NV. ", "  /  LV. ") + info.TrainerLevel : "");
            card.species.text = species != null ? species.displayName + L("  /  Nv. ", "  /  Lv. ") + info.Level :
                L("Esperando combatiente", "Waiting for a fighter");
            card.attributes.text = occupied
                ? L("ATQ ", "ATK ") + info.Attack + "    DEF " + info.Defense + L("    VEL ", "    SPD ") + info.Speed
                : "--";
        }

        /// <summary>
        /// Does nothing when already in the requested state. This keeps the per-frame calls from
        /// overwriting the saved HUD values with the hidden ones. Hiding saves alpha, interactable
        /// and raycasts, and showing restores them.
        /// </summary>
        void SetHudHidden(bool hidden)
        {
            if (ordinaryHud == null || hidden == _hidHud) return;
            if (hidden)
            {
                _oldAlpha = ordinaryHud.alpha;
                _oldInteractable = ordinaryHud.interactable;
                _oldRaycasts = ordinaryHud.blocksRaycasts;
                ordinaryHud.alpha = 0;
                ordinaryHud.interactable = false;
                ordinaryHud.blocksRaycasts = false;
            }
            else
            {
                ordinaryHud.alpha = _oldAlpha;
                ordinaryHud.interactable = _oldInteractable;
                ordinaryHud.blocksRaycasts = _oldRaycasts;
            }
            _hidHud = hidden;
        }
    }

    /// <summary>
    /// Lets mouse hover and controller selection both drive the reward preview. Index is the offset
    /// from the current reward step.
    /// </summary>
    public sealed class DomainRewardCard : MonoBehaviour,
        UnityEngine.EventSystems.IPointerEnterHandler,
        UnityEngine.EventSystems.IPointerExitHandler,
        UnityEngine.EventSystems.ISelectHandler,
        UnityEngine.EventSystems.IDeselectHandler
    {
        public DomainArenaView view;
        public int index;
        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData data) => view.InspectReward(index);
        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData data) => view.InspectReward(-1);
        public void OnSelect(UnityEngine.EventSystems.BaseEventData data) => view.InspectReward(index);
        public void OnDeselect(UnityEngine.EventSystems.BaseEventData data) => view.InspectReward(-1);
        /// <summary>
        /// Clears the preview so a card disabled while hovered does not leave it showing.
        /// </summary>
        void OnDisable()
        {
            if (view != null) view.InspectReward(-1);
        }
    }
}
