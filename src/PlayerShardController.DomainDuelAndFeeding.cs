/*
 * Server-side player duels, feralis feeding and domain forwarding for the player controller, with
 * thin client wrappers that only forward owner input to server RPCs. A duel starts as a pending
 * Duel shared by both players through _serverDuel. The inviter's per-frame
 * UpdateServerPlayerInteraction then drives it: expiry, validity checks and 0.25 s state
 * snapshots. TickServerDuelCompanion moves each companion into contact and starts strike
 * coroutines, and ResolveDuelStrike applies damage to _duelHealth; FinishDuel is the single
 * teardown for both players. Feeding keeps one Meal per player, created by ServerOfferFood and
 * advanced by TickServerFeeding from approach through alignment to eating and completion.
 */
using System;
using System.Collections.Generic;
using FishNet;
using FishNet.Object;
using UnityEngine;
using UnityEngine.AI;
using SelroFen.Core;
using SelroFen.Interest;
using SelroFen.Items;
using SelroFen.Feralis;
using SelroFen.Skills;
using SelroFen.Challenges;
using SelroFen.Progression;
using SelroFen.Gameplay;

namespace SelroFen
{
    public sealed partial class PlayerShardController : NetworkBehaviour, IShardEntity
    {
        public PlayerPublicInfo PublicInfo { get; private set; }
        public PlayerDuelSnapshot ClientDuel { get; private set; }
        /// <summary>
        /// True for an accepted duel or an active domain fight; a pending, unanswered invitation
        /// does not count, which is why the invite checks also test _serverDuel directly.
        /// </summary>
        public bool ServerInDuel =>
            IsServerInitialized && (_serverDuel?.Accepted == true || _domain != null);
        public static event Action<PlayerDuelSnapshot> DuelChanged;
        public static IReadOnlyCollection<PlayerShardController> ClientPlayers => ObservedPlayers;

        /// <summary>
        /// Domain fights reuse the duel companion pipeline: the companion is animated under the
        /// Attack order in the given direction and turned to face it when a server agent exists.
        /// </summary>
        public void DomainMotion(Vector3 direction, bool moving)
        {
            SetServerCompanionMotion(FeralisCompanionOrder.Attack, moving, direction);
            if (_serverCompanionAgent != null) FaceServerCompanionTarget(_serverCompanionAgent, direction);
        }
        /// <summary>
        /// Zeroing _nextPublicInfo makes the next UpdateServerPlayerInteraction rebuild PublicInfo
        /// at once, so observers see the new health without waiting for the 1 s refresh.
        /// </summary>
        public void DomainHit(int health)
        {
            _duelHealth = health;
            PlayCompanionHitObserversRpc();
            _nextPublicInfo = 0f;
        }
        public void DomainVictory() => PlayTamerGestureObserversRpc(true, transform.position);
        public void DomainKnockout() => DomainKnockoutObserversRpc();
        /// <summary>
        /// A null opponent is sent as a null NetworkObject; the level comes from _domainFighter
        /// rather than from the progression service.
        /// </summary>
        public void DomainAttack(PlayerShardController other, Vector3 position, float duration, bool skill) =>
            DomainAttackObserversRpc(other != null ? other.NetworkObject : null, position, duration, skill,
                _duelDefinition.id, _domainFighter.Level, _duelDefinition.evolutionStage);
        /// <summary>
        /// Only the owning, still-active connection receives domain snapshots; on a client instance
        /// or after disconnect the call does nothing.
        /// </summary>
        public void SendDomain(DomainSnapshot snapshot)
        {
            if (IsServerInitialized && Owner != null && Owner.IsActive) TargetDomain(Owner, snapshot);
        }
        public void SendDomainNotice(string spanish, string english)
        {
            if (IsServerInitialized && Owner != null && Owner.IsActive)
                TargetDomainNotice(Owner, spanish, english);
        }

        /// <summary>
        /// These four wrappers only send from the owning, initialized client; calls on other
        /// instances are silently ignored.
        /// </summary>
        public void RequestDuel(int opponentObjectId)
        {
            if (IsOwner && IsClientInitialized) InviteDuelServerRpc(opponentObjectId);
        }
        public void AnswerDuel(string invitationId, bool accept)
        {
            if (IsOwner && IsClientInitialized) AnswerDuelServerRpc(invitationId, accept);
        }
        public void CancelDuel()
        {
            if (IsOwner && IsClientInitialized) CancelDuelServerRpc();
        }
        public void RequestDuelSkill(int slot)
        {
            if (IsOwner && IsClientInitialized) DuelSkillServerRpc(slot);
        }

        [ServerRpc]
        private void InviteDuelServerRpc(int opponentObjectId)
        {
            // Both players must pass DuelReady, have no duel or domain of their own, share a shard
            // and stand within 20 units.
            if (!TryGetComponent(out FishNet.Object.NetworkObject networkObject)) return;
            if (!DuelReady() || ServerInDuel || _serverDuel != null) return;

            if (!InstanceFinder.ServerManager.Objects.Spawned.TryGetValue(opponentObjectId, out FishNet.Object.NetworkObject targetObject) ||
                targetObject == null || targetObject == networkObject ||
                !targetObject.TryGetComponent(out PlayerShardController target) || !target.DuelReady() ||
                target.ServerInDuel || target._serverDuel != null ||
                !Shard.Equals(target.Shard) ||
                Vector3.Distance(transform.position, target.transform.position) > 20f)
                return;

            // The pending duel is created under a new invitation id; the invitee answers it with
            // AnswerDuelServerRpc.
            new Func<string, bool>(id =>
            {
                // The conditions are checked again right before the duel is built; if any fails,
                // nothing is created and the invite is dropped without a reply.
                if (this == null || target == null || !DuelReady() || !target.DuelReady() ||
                    ServerInDuel || target.ServerInDuel || _serverDuel != null || target._serverDuel != null ||
                    !Shard.Equals(target.Shard) || Vector3.Distance(transform.position, target.transform.position) > 20f)
                    return false;
                // Accepted stays false, so the invitee has 15 unscaled seconds to answer before
                // the update loop expires the duel. Both players reference the same Duel object,
                // and FinishDuel relies on that identity.
                _serverDuel = new Duel { Id = id, A = this, B = target, Deadline = Time.unscaledTime + 15f };
                target._serverDuel = _serverDuel;
                _duelSkillSlot = -1;
                _nextDuelSkill = Time.time;
                return true;
            })(Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// Gate for taking part in a duel: an authenticated, active owner, no challenge session, a
        /// placed world position, no pending portal, an undefeated tamer, no queued companion
        /// attack, the post-feeding combat window elapsed and an active combatant with health above
        /// zero.
        /// </summary>
        private bool DuelReady()
        {
            SelroFen.Feralis.FeralisInstanceData animal = default;
            return IsServerInitialized && Owner != null && Owner.IsActive && Owner.IsAuthenticated &&
                _challengeSession == null && _session != null && _session.WorldPositionReady &&
                !ServerPortalPending && !_serverTamerDefeated &&
                _serverAttackCommandTargetId < 0 && _pendingCompanionAttack == null &&
                Time.time >= _feedingCombatUntil &&
                PlayerProgressionService.Instance?.TryGetActiveCombatant(Owner, out _, out animal, out _) == true &&
                animal.currentHealth > 0;
        }

        private bool CanInviteDuel(PlayerShardController other) =>
            other != null && other != this && other._serverDuel == null &&
            DuelReady() && other.DuelReady() &&
            Shard.Equals(other.Shard) &&
            Vector3.Distance(transform.position, other.transform.position) <= 20f;

        /// <summary>
        /// Snapshots the active combatant's definition, stats and instance id for the whole duel.
        /// Duel health starts at the stat maximum whatever the animal's current health, and strikes
        /// in this file lower only _duelHealth. Any pending attack command, feeding and movement
        /// are stopped first.
        /// </summary>
        private static void PrepareDuelFeralis(PlayerShardController p)
        {
            PlayerProgressionService.Instance.TryGetActiveCombatant(p.Owner, out p._duelDefinition, out SelroFen.Feralis.FeralisInstanceData animal, out p._duelStats);
            p._duelAnimalId = animal.instanceId;
            p._duelHealth = p._duelStats.MaximumHealth;
            p.CancelServerAttackCommand();
            p.CancelServerFeeding(true);
            p.StopServerMovement(false);
            p._nextDuelAttack = 0f;
            p._nextDuelSkill = 0f;
            p._duelSkillSlot = -1;
        }

        [ServerRpc]
        private void CancelDuelServerRpc()
        {
            // Cancelling before acceptance gives both players the Cancelled result. After
            // acceptance the opponent is passed as winner, so the canceller gets Lost and the
            // other player Won.
            if (_serverDuel != null && (_serverDuel.A == this || _serverDuel.B == this))
                FinishDuel(_serverDuel,
                    _serverDuel.Accepted ? Opponent(_serverDuel, this) : null,
                    PlayerDuelResult.Cancelled);
        }

        private static PlayerShardController Opponent(Duel duel, PlayerShardController p) => duel.A == p ? duel.B : duel.A;

        private void UpdateServerPlayerInteraction()
        {
            // Public info is rebuilt at most once per unscaled second and broadcast to observers
            // only when it differs from the last sent value.
            if (!IsServerInitialized) return;
            UpdateNotificationSummary();
            if (Time.unscaledTime >= _nextPublicInfo)
            {
                _nextPublicInfo = Time.unscaledTime + 1f;
                FeralisDefinition active = default;
                FeralisInstanceData animal = default;
                SelroFen.Feralis.FeralisStats stats = default;
                if (_session != null && PlayerProgressionService.Instance?.TryGetActiveCombatant(Owner, out active, out animal, out stats) == true &&
                    PlayerProgressionService.Instance.TryGetProfile(Owner, out SelroFen.Progression.PlayerProgressProfile profile))
                {
                    var info = new PlayerPublicInfo
                    {
                        Username = _session.Username,
                        CharacterId = profile.tamer.characterId,
                        Area = Shard.Area,
                        Channel = Shard.Channel,
                        AchievementTitle = profile.achievements?.equipped ?? "",
                        Level = profile.rewards.characterLevel,
                        DefinitionId = active.id,
                        FeralisLevel = animal.level,
                        Health = ServerInDuel ? _duelHealth : PlayerProgressionService.Instance.GetEffectiveHealth(Owner, animal),
                        MaximumHealth = ServerInDuel ? _duelStats.MaximumHealth : stats.MaximumHealth,
                        Duelling = ServerInDuel
                    };
                    if (!info.Equals(PublicInfo))
                    {
                        PublicInfo = info;
                        PublicInfoObserversRpc(info);
                    }
                }
            }
            Duel d = _serverDuel;
            // Only the inviter (A) drives the duel, so each duel is checked and snapshotted once
            // per frame rather than twice.
            if (d == null || d.A != this) return;
            PlayerShardController other = d.B;
            // A vanished or inactive opponent, a shard change or a pending portal on either side
            // cancels with no winner.
            if (other == null || !other.IsServerInitialized || !other.Owner.IsActive || !Shard.Equals(other.Shard) || ServerPortalPending || other.ServerPortalPending)
                FinishDuel(d, null, PlayerDuelResult.Cancelled);
            else if (Time.unscaledTime >= d.Deadline)
                FinishDuel(d, null, d.Accepted ? PlayerDuelResult.Draw : PlayerDuelResult.Expired);
            else
            {
                if (d.Accepted)
                {
                    // When a participant becomes invalid, the other one is passed as winner. For
                    // example, if A drifts more than 35 units from Center, B gets Won and A gets
                    // Lost.
                    if (!DuelParticipantValid(this, d)) { FinishDuel(d, other, PlayerDuelResult.Cancelled); return; }
                    if (!DuelParticipantValid(other, d)) { FinishDuel(d, this, PlayerDuelResult.Cancelled); return; }
                }
                // Snapshots go to both players every 0.25 unscaled seconds in every phase,
                // including the pending invite.
                if (Time.unscaledTime >= d.NextSnapshot)
                {
                    d.NextSnapshot = Time.unscaledTime + .25f;
                    SendDuelState(d);
                }
            }
        }

        /// <summary>
        /// Valid means still bound to this exact duel, within 35 units of the duel center, and
        /// still fielding the same living animal instance that PrepareDuelFeralis recorded.
        /// </summary>
        private static bool DuelParticipantValid(PlayerShardController player, Duel duel)
        {
            SelroFen.Feralis.FeralisInstanceData animal = default;
            return player != null && player.IsServerInitialized && player._serverDuel == duel &&
                Vector3.Distance(player.transform.position, duel.Center) <= 35f &&
                PlayerProgressionService.Instance?.TryGetActiveCombatant(player.Owner, out _, out animal, out _) == true &&
                animal.instanceId == player._duelAnimalId && animal.currentHealth > 0;
        }

        /// <summary>
        /// Returns false when there is no accepted duel, so the caller can run other companion
        /// behaviour. Returns true whenever the duel has taken control of the companion for this
        /// tick, even if it only held it still.
        /// </summary>
        private bool TickServerDuelCompanion(NavMeshAgent agent)
        {
            Duel duel = _serverDuel; if (duel == null || !duel.Accepted) return false;
            PlayerShardController other = Opponent(duel, this); if (other == null) return true;
            Vector3 direction = other.ServerCombatPosition - agent.transform.position;
            // During the countdown, or while a strike coroutine is pending, the companion stands
            // still facing the opponent, so only one strike can be in flight at a time.
            if (Time.unscaledTime < duel.StartsAt || _duelStrike != null) { StopCompanionAgent(agent); SetServerCompanionMotion(FeralisCompanionOrder.Attack, false, direction); FaceServerCompanionTarget(agent, direction); return true; }
            float contactDistance = SelroFen.Feralis.FeralisCombatGeometry.ContactDistance(ServerCombatRadius, other.ServerCombatRadius);
            // Squared lengths avoid a square root; the contact range is the combined combat
            // contact distance plus this agent's radius.
            float contactSquared = (contactDistance + AgentRadius) * (contactDistance + AgentRadius);
            if (direction.sqrMagnitude > contactSquared ||
                !SelroFen.Feralis.FeralisCombatGeometry.HasClearApproach(agent, other.ServerCombatPosition))
            {
                agent.speed = companionAttackChaseSpeed * ServerCompanionSpeedMultiplier;
                Vector3 chaseDestination = other.ServerCombatPosition;
                Vector3 planarDirection = Vector3.ProjectOnPlane(direction, Vector3.up);
                // The chase goal sits contactDistance short of the opponent on the horizontal
                // plane. An opponent 5 units east with contactDistance 1.2 gives a point 3.8 units
                // east of the companion.
                Vector3 chaseApproach = chaseDestination - planarDirection.normalized * contactDistance;
                _companionNavigation.Move(agent, other.ServerCombatPosition, chaseApproach, contactDistance + AgentRadius,
                    .1f, true, Time.time, .1f);
                // A companion that cannot make progress for 6 seconds ends the duel for both
                // players with no winner.
                if (_companionNavigation.BlockedSeconds >= 6f)
                {
                    FinishDuel(duel, null, PlayerDuelResult.Cancelled);
                    return true;
                }
                SetServerCompanionMotion(FeralisCompanionOrder.Chase,
                    agent.velocity.sqrMagnitude > .0064f,
                    ResolveCompanionVisualDirection(agent, direction));
                return true;
            }
            StopCompanionAgent(agent);
            _companionNavigation.Reset();
            SetServerCompanionMotion(FeralisCompanionOrder.Attack, false, direction);
            FaceServerCompanionTarget(agent, direction);
            // Attacks start at most once per AttackCycleSeconds. The companion still holds
            // position and faces the opponent between swings.
            if (Time.time < _nextDuelAttack) return true;
            PlayerProgressionService.Instance.TryGetActiveCombatant(Owner, out _, out SelroFen.Feralis.FeralisInstanceData animal, out _);
            // A skill is used only when its cooldown has passed and _duelSkillSlot resolves to
            // one. The slot is cleared after every attack, so each request affects at most one
            // swing and falls back to a basic attack otherwise.
            SelroFen.Skills.FeralisSkillDefinition skill = Time.time >= _nextDuelSkill
                ? ResolveSkillForSlot(_duelDefinition, animal, _duelSkillSlot) : null;
            _duelSkillSlot = -1;
            if (skill != null) _nextDuelSkill = Time.time + SelroFen.Feralis.FeralisCombatCalculator.CalculateSkillCooldown(skill.cooldownSeconds);
            float duration = SelroFen.Feralis.FeralisCombatCalculator.CalculateAttackDuration(_duelStats.Speed);
            _nextDuelAttack = Time.time + SelroFen.Feralis.FeralisCombatCalculator.AttackCycleSeconds;
            DuelAttackObserversRpc(other.NetworkObject, duration, skill != null,
                _duelDefinition.id, animal.level, _duelDefinition.evolutionStage);
            // Damage is applied later by the coroutine, after the attack duration; _duelStrike
            // stays set until then and blocks new attacks.
            _duelStrike = StartCoroutine(ResolveDuelStrike(duel, other, contactDistance + AgentRadius,
                skill == null ? basicAttackPower : SelroFen.Feralis.FeralisCombatCalculator.CalculateSkillPowerMultiplier(skill.power), duration));
            return true;
        }

        private System.Collections.IEnumerator ResolveDuelStrike(Duel duel, PlayerShardController other, float range, float power, float duration)
        {
            // _duelStrike is cleared before validation, so an aborted strike still frees the
            // companion to attack again.
            yield return new WaitForSeconds(duration); _duelStrike = null;
            // Everything is checked again after the wait because the duel may have ended, moved
            // out of range or become blocked meanwhile; any failure drops the strike without
            // damage.
            if (_serverDuel != duel || !duel.Accepted || !DuelParticipantValid(this, duel) ||
                !DuelParticipantValid(other, duel) || _duelHealth <= 0 || other._duelHealth <= 0 ||
                !Shard.Equals(other.Shard) || Vector3.Distance(ServerCombatPosition, other.ServerCombatPosition) > range ||
                _serverCompanionAgent == null || !SelroFen.Feralis.FeralisCombatGeometry.HasClearApproach(_serverCompanionAgent, other.ServerCombatPosition)) yield break;
            float elementDamage = SelroFen.Feralis.FeralisElementChart.GetDamageMultiplier(_duelDefinition.elementType, other._duelDefinition.elementType);
            // Damage is max(1, Attack - Defense × 0.5) × power × element multiplier, rounded half
            // away from zero, with a floor of 1. For example, Attack 20, Defense 10, power 1 and
            // element 1.5 give 15 × 1.5 = 22.5, which rounds to 23.
            int damage = Math.Max(1, (int)Math.Round(Math.Max(1f, _duelStats.Attack - other._duelStats.Defense * .5f) * power * elementDamage, MidpointRounding.AwayFromZero));
            other._duelHealth = Math.Max(0, other._duelHealth - damage);
            other.PlayCompanionHitObserversRpc(); SendDuelState(duel);
            // None is only a placeholder here; with a non-null winner, FinishDuel reports Won and
            // Lost instead of the reason.
            if (other._duelHealth == 0) FinishDuel(duel, this, PlayerDuelResult.None);
        }

        private static void SendDuelState(Duel duel)
        {
            // Each participant gets its own view: its own health as Health and the other side as
            // Opponent values.
            foreach (PlayerShardController viewer in new[] { duel.A, duel.B })
            {
                PlayerShardController other = Opponent(duel, viewer);
                if (viewer == null || other == null || viewer.Owner == null || !viewer.Owner.IsActive) continue;
                // Before acceptance, A sees Outgoing and B sees Incoming. After acceptance the
                // phase is Countdown until StartsAt and Fighting after it, and RemainingSeconds
                // counts toward the matching timestamp.
                var phase = !duel.Accepted ? viewer == duel.A ? PlayerDuelPhase.Outgoing : PlayerDuelPhase.Incoming : Time.unscaledTime < duel.StartsAt ? PlayerDuelPhase.Countdown : PlayerDuelPhase.Fighting;
                viewer.TargetDuel(viewer.Owner, new PlayerDuelSnapshot
                {
                    InvitationId = duel.Id, OpponentObjectId = other.NetworkObject.ObjectId, OpponentName = other._session.Username,
                    Phase = phase, RemainingSeconds = Mathf.Max(0, (phase == PlayerDuelPhase.Countdown ? duel.StartsAt : duel.Deadline) - Time.unscaledTime),
                    SkillCooldown = Mathf.Max(0, viewer._nextDuelSkill - Time.time),
                    Health = viewer._duelHealth,
                    MaximumHealth = viewer._duelStats.MaximumHealth,
                    OpponentHealth = other._duelHealth,
                    OpponentMaximumHealth = other._duelStats.MaximumHealth
                });
            }
        }

        /// <summary>
        /// Idempotent teardown for both players. A player who already left this duel, or joined
        /// another one, is skipped, so calling it twice or for a stale duel does nothing to them.
        /// </summary>
        private static void FinishDuel(Duel duel, PlayerShardController winner, PlayerDuelResult reason)
        {
            if (duel == null) return;
            foreach (PlayerShardController p in new[] { duel.A, duel.B })
            {
                if (p == null || p._serverDuel != duel) continue;
                p._serverDuel = null;
                // Any pending strike coroutine is stopped so no damage lands after the duel ends;
                // the field is cleared whether or not a coroutine was running.
                if (p._duelStrike != null) p.StopCoroutine(p._duelStrike); p._duelStrike = null;
                p._duelSkillSlot = -1;
                p._companionNavigation.Reset();
                p._nextPublicInfo = 0f;
                if (p._serverCompanionAgent != null && p._serverCompanionAgent.isOnNavMesh) StopCompanionAgent(p._serverCompanionAgent);
                // With no winner, both players get the given reason. Otherwise the winner gets Won
                // and the other player Lost, along with the opponent's name and object id, or -1
                // when the opponent is gone.
                if (p.Owner != null && p.Owner.IsActive && p.IsServerInitialized) p.TargetDuel(p.Owner, new PlayerDuelSnapshot { Phase = PlayerDuelPhase.Result, Result = winner == null ? reason : winner == p ? PlayerDuelResult.Won : PlayerDuelResult.Lost, OpponentName = Opponent(duel, p)?._session?.Username ?? string.Empty, OpponentObjectId = Opponent(duel, p) != null ? Opponent(duel, p).NetworkObject.ObjectId : -1 });
                if (winner == p && p.IsServerInitialized) p.PlayTamerGestureObserversRpc(true, p.transform.position);
            }
        }

        /// <summary>
        /// SubsystemRegistration runs before scene load on each play session, clearing static
        /// subscribers and the observed-player set when Unity skips domain reloads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetDuelEvents()
        {
            DuelChanged = null;
            ObservedPlayers.Clear();
        }

        public bool HasReservedFood(string itemId) => _meal != null && _meal.ItemId == itemId;

        /// <summary>
        /// Finishing needs the same item, the same animal, the very same food instance by
        /// reference, and a meal that is eating with complete progress.
        /// </summary>
        internal bool CanFinishFood(string itemId, string animalId, IFeralisFood food) =>
            _meal != null && _meal.ItemId == itemId && _meal.AnimalId == animalId &&
            ReferenceEquals(_meal.Food, food) && _meal.Eating && _meal.Progress.Complete;

        /// <summary>
        /// Accepts an item drop only when the toss target resolves directly to
        /// walkable NavMesh on the current floor.
        /// </summary>
        public bool ServerOfferFood(string itemId, string animalId, IFeralisFood food, out string message)
        {
            // The default failure message is returned by every early exit except the pending-meal
            // case, which overwrites it.
            message = "No se puede soltar comida aqui.";
            if (!IsServerInitialized || ServerInDuel || food == null || !food.IsValid ||
                _navMeshAgent == null || !_navMeshAgent.enabled || !_navMeshAgent.isOnNavMesh) return false;
            if (_meal != null) { message = "Tu Feralis ya tiene comida pendiente."; return false; }
            NavMeshAgent agent = EnsureServerCompanionAgent(false);
            if (agent == null || !agent.enabled || !agent.isOnNavMesh) return false;

            // The food lands 1.4 units from the player toward the companion on the horizontal
            // plane. If the companion is within 0.1 units horizontally, the player's forward
            // direction is used instead.
            Vector3 drop = Vector3.ProjectOnPlane(agent.transform.position - transform.position, Vector3.up);
            if (drop.sqrMagnitude < .01f) drop = transform.forward;
            drop = transform.position + drop.normalized * 1.4f;
            var filter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask };
            // The drop must sample onto the companion's NavMesh within 0.65 units, within 1 unit
            // of the player's height, and with no NavMesh edge between the player's agent and it.
            if (!NavMesh.SamplePosition(drop, out NavMeshHit hit, .65f, filter) ||
                Mathf.Abs(hit.position.y - transform.position.y) > 1f ||
                _navMeshAgent.Raycast(hit.position, out _)) return false;
            NavMeshPath path = new();
            // A partial or invalid companion path rejects the drop, so the companion is never sent
            // to food it cannot reach.
            if (!agent.CalculatePath(hit.position, path) || path.status != NavMeshPathStatus.PathComplete) return false;

            // The meal is bound to the animal currently active; an offer for another instance id
            // fails.
            if (PlayerProgressionService.Instance == null ||
                !PlayerProgressionService.Instance.TryGetActiveCombatant(Owner, out FeralisDefinition active,
                    out FeralisInstanceData animal, out _) ||
                animal.instanceId != animalId || !TryFindFeedingApproach(agent, active, hit.position,
                    out Vector3 approach, out Vector3 facing)) return false;

            // Origin is one unit above the player's feet, and progress timing comes from the
            // food's own eating duration and bite fraction.
            _meal = new Meal
            {
                ItemId = itemId, AnimalId = animalId, Food = food, Position = hit.position,
                Approach = approach, Facing = facing, Origin = transform.position + Vector3.up,
                OfferedAt = Time.time, Progress = new CompanionMealProgress(food.EatingSeconds, food.BiteFraction)
            };
            // Clearing navigation state drops any stuck timer left over from an earlier chase or
            // approach before the companion heads to the food.
            _companionNavigation.Reset();
            SendFoodSnapshot();
            PlayTamerGestureObserversRpc(false, hit.position);
            message = string.Empty;
            return true;
        }

        private void SuspendServerFeeding()
        {
            // Every call opens a 3 second combat window, which blocks DuelReady and makes
            // TickServerFeeding yield to combat. The meal itself is kept and resumes from the
            // approach once the window passes.
            _feedingCombatUntil = Time.time + 3f;
            // A meal still walking toward the food has nothing to undo; only eating, arrived or
            // rotation-locked meals are reset.
            if (_meal == null || !_meal.Eating && !_meal.Arrived && !_meal.RotationLocked) return;
            bool wasEating = _meal.Eating;
            _meal.Eating = false; ReleaseFeedingAlignment(); _companionNavigation.Reset();
            if (wasEating) SetServerCompanionMotion(FeralisCompanionOrder.Follow, false, _lastCompanionDirection);
        }

        private void ReleaseFeedingAlignment()
        {
            if (_meal == null) return;
            // Restores the agent's own rotation setting captured when the companion arrived, and
            // only if this meal locked it.
            if (_meal.RotationLocked && _serverCompanionAgent != null) _serverCompanionAgent.updateRotation = _meal.PreviousUpdateRotation;
            _meal.RotationLocked = false; _meal.Arrived = false; _meal.AlignedAt = -1f;
        }

        /// <summary>
        /// Returns false when the companion is not busy with the meal this tick, so the caller can
        /// run other behaviour, and true while it is approaching, aligning or eating.
        /// </summary>
        private bool TickServerFeeding(NavMeshAgent agent)
        {
            if (_meal == null) return false;
            PlayerProgressionService progression = PlayerProgressionService.Instance;
            bool alive = progression != null && progression.TryGetActiveCombatant(Owner, out _,
                out FeralisInstanceData animal, out _) && animal.currentHealth > 0 && animal.instanceId == _meal.AnimalId;
            // The player walking more than FoodOwnerLeash units from the food cancels the meal.
            bool interrupted = (transform.position - _meal.Position).sqrMagnitude > FoodOwnerLeash * FoodOwnerLeash;
            // A dead or swapped animal, a leash break or a meal older than FoodLifetimeSeconds
            // cancels the meal outright.
            if (!alive || interrupted || Time.time - _meal.OfferedAt >= FoodLifetimeSeconds)
            {
                CancelServerFeeding(true); return false;
            }
            CompanionActivity activity = CompanionActivityPolicy.Resolve(false,
                _serverAttackCommandTargetId >= 0 || _pendingCompanionAttack != null || Time.time < _feedingCombatUntil,
                interrupted, true, false);
            if (activity != CompanionActivity.Eat) return false;
            // After the offer, the companion waits FoodTossSeconds before starting toward the
            // food.
            if (Time.time - _meal.OfferedAt < FoodTossSeconds) return false;
            Vector3 direction = _meal.Facing;

            if (!_meal.Eating)
            {
                agent.speed = companionWalkSpeed * ServerCompanionSpeedMultiplier;
                // Arrival means within 0.15 units of the approach point horizontally and within
                // 0.25 units vertically.
                bool arrived = Vector3.ProjectOnPlane(agent.transform.position - _meal.Approach, Vector3.up).sqrMagnitude <= .15f * .15f &&
                    Mathf.Abs(agent.transform.position.y - _meal.Approach.y) <= .25f;
                // An arrived companion that drifts off the spot, or loses a clear NavMesh line to
                // the food, drops its alignment and navigates again.
                if (_meal.Arrived && (!arrived || agent.Raycast(_meal.Position, out _))) { ReleaseFeedingAlignment(); _companionNavigation.Reset(); }
                // Once arrived, navigation is skipped and movement counts as done; otherwise Move
                // walks toward the approach point.
                bool moving = _meal.Arrived || _companionNavigation.Move(agent,
                    _meal.Approach, _meal.Approach, .04f, .02f, true, Time.time, .08f);
                // A companion stuck for 6 seconds cancels the meal and tells the owner; the item
                // is not consumed, because TryFinishFeeding was never reached.
                if (_companionNavigation.BlockedSeconds >= 6f)
                {
                    CancelServerFeeding(true);
                    if (Owner.IsActive) TargetFeedingNotice(Owner, "Tu Feralis no pudo llegar a la comida. No se consumio el item.");
                    return false;
                }
                if (!moving || !arrived || agent.Raycast(_meal.Position, out _))
                {
                    _meal.AlignedAt = -1f;
                    SetServerCompanionMotion(FeralisCompanionOrder.Follow,
                        agent.velocity.sqrMagnitude > .0064f,
                        ResolveCompanionVisualDirection(agent, direction));
                    return true;
                }
                if (!_meal.Arrived)
                {
                    // On first arrival, the agent's rotation updates are turned off so manual
                    // facing holds; the old setting is saved for ReleaseFeedingAlignment.
                    _meal.Arrived = true; _meal.PreviousUpdateRotation = agent.updateRotation;
                    _meal.RotationLocked = true; agent.updateRotation = false;
                }
                StopCompanionAgent(agent); FaceServerCompanionTarget(agent, direction);
                SetServerCompanionMotion(FeralisCompanionOrder.Follow, false, direction);
                // Eating waits until the companion faces within 3 degrees of the meal direction;
                // any larger error restarts the alignment timer.
                if (Vector3.Angle(agent.transform.forward, direction) > 3f) { _meal.AlignedAt = -1f; return true; }
                if (_meal.AlignedAt < 0f) _meal.AlignedAt = Time.time;
                // Alignment must hold for max(0.2, 2 × companionSnapshotInterval) seconds. A 0.15
                // s interval gives 0.3 s, and a 0.05 s interval gives the 0.2 s floor.
                if (Time.time - _meal.AlignedAt < Mathf.Max(.2f, companionSnapshotInterval * 2f)) return true;
                _meal.Eating = true; _companionNavigation.Reset();
            }

            StopCompanionAgent(agent); FaceServerCompanionTarget(agent, direction);
            bool wasBitten = _meal.Progress.Bitten;
            // Progress advances by the network tick delta, and clients get a food snapshot only
            // when the bitten state changes.
            _meal.Progress.Advance((float)TimeManager.TickDelta, activity);
            SetServerCompanionMotion(FeralisCompanionOrder.Eat, false, direction);
            if (wasBitten != _meal.Progress.Bitten) SendFoodSnapshot();
            if (_meal.Progress.Complete)
            {
                // The final companion snapshot goes out before the meal is finished, and the meal
                // is cleared whether or not TryFinishFeeding succeeds; its error goes to the owner
                // only on failure.
                SendCompanionSnapshot(true);
                bool finished = progression.TryFinishFeeding(Owner, _meal.ItemId, _meal.AnimalId,
                    _meal.Food, out string error);
                CancelServerFeeding(true);
                if (!finished && Owner.IsActive) TargetFeedingNotice(Owner, error);
            }
            return true;
        }
    }
}
