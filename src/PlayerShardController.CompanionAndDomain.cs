/*
 * Runs the server-side behaviour of a player's companion creature and keeps observers in sync with
 * it. The server moves a separate GameObject that holds its own NavMeshAgent. Each tick,
 * TickServerCompanion picks one branch in priority order: domain fight, duel, defeated pose,
 * attack command, feeding, then follow. Each branch reports what it did through
 * SetServerCompanionMotion, which sends a throttled or forced snapshot RPC. An attack command
 * chases until the target is in range, then starts a coroutine timed to the attack animation that
 * checks everything again before damage lands. Other parts handle the grief walk after the tamer's
 * defeat, and keep the player and the companion out of a reserved domain arena while binding them
 * to a DomainRun.
 */
using System;
using System.Collections;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.AI;
using SelroFen.Auth;
using SelroFen.Enemies;
using SelroFen.Feralis;
using SelroFen.Gameplay;
using SelroFen.Interest;
using SelroFen.Localization;
using SelroFen.Progression;
using SelroFen.Skills;

namespace SelroFen
{
    public sealed partial class PlayerShardController : NetworkBehaviour, IShardEntity
    {
        /// <summary>
        /// Returns true when an attack command controls the companion this tick, so the caller
        /// skips feeding and follow. Returns false when there is no command, when the agent cannot
        /// act yet, or when the command has just been cancelled.
        /// </summary>
        private bool TickServerAttackCommand()
        {
            // A negative target id means no attack command is active; CancelServerAttackCommand
            // stores -1.
            if (_serverAttackCommandTargetId < 0)
            {
                return false;
            }

            // If the agent is missing or off the NavMesh, the command is kept rather than
            // cancelled, so it can resume on a later tick.
            NavMeshAgent companionAgent = EnsureServerCompanionAgent();
            if (companionAgent == null || !companionAgent.enabled || !companionAgent.isOnNavMesh)
            {
                return false;
            }

            PlayerProgressionService progression = PlayerProgressionService.Instance;
            NetworkEnemyController target = NetworkEnemyController.FindByObjectId(
                _serverAttackCommandTargetId,
                Shard);
            // The command is dropped when the target is gone, when there is no progression service
            // or active combatant, or when the companion has no health left.
            if (target == null
                || progression == null
                || !progression.TryGetActiveCombatant(
                    Owner,
                    out FeralisDefinition definition,
                    out FeralisInstanceData feralis,
                    out FeralisStats stats)
                || feralis.currentHealth <= 0)
            {
                CancelServerAttackCommand();
                return false;
            }

            // While a resolving attack coroutine is still waiting, the companion holds still and
            // keeps turning toward the target. No new attack starts until the coroutine clears
            // _pendingCompanionAttack.
            if (_pendingCompanionAttack != null)
            {
                StopCompanionAgent(companionAgent);
                Vector3 anticipatedDelta = target.transform.position - companionAgent.transform.position;
                SetServerCompanionMotion(FeralisCompanionOrder.Attack, false, anticipatedDelta);
                FaceServerCompanionTarget(companionAgent, anticipatedDelta);
                return true;
            }

            FeralisSkillDefinition queuedSkill = ResolveSkillForSlot(
                definition,
                feralis,
                _serverQueuedSkillSlot);
            // Only slot 0 can resolve to a skill, so any other queued slot is cleared here instead
            // of being retried every tick.
            if (_serverQueuedSkillSlot >= 0 && queuedSkill == null)
            {
                _serverQueuedSkillSlot = -1;
            }
            // With an attack profile, the contact distance comes from both combat radii; without
            // one it is basicAttackRange minus 0.3, never below 0.2. For example, 1.5 gives 1.2
            // and 0.4 gives 0.2.
            float contactDistance = definition.attackProfile != null
                ? FeralisCombatGeometry.ContactDistance(
                    FeralisCombatGeometry.Radius(definition, 1f),
                    target.CombatRadius)
                : Mathf.Max(0.2f, basicAttackRange - 0.3f);
            // A basic attack reaches 0.3 beyond contact. A skill reaches its own range if that is
            // longer: contact 1.2 with skill range 4 gives 4, while skill range 1 gives 1.5.
            float maximumSkillDistance = queuedSkill != null
                ? Mathf.Max(contactDistance + 0.3f, queuedSkill.range)
                : contactDistance + 0.3f;
            // The chase aims at 80% of the skill reach so the companion ends up inside range. With
            // reach 4 and contact 1.2 the stand-off is max(1.2, 3.2) = 3.2.
            float targetDistance = queuedSkill != null
                ? Mathf.Max(contactDistance, maximumSkillDistance * 0.8f)
                : contactDistance;
            Vector3 delta = target.transform.position - companionAgent.transform.position;
            float sqrDistance = delta.sqrMagnitude;
            // Combat spacing takes precedence over chasing and striking. While it is
            // repositioning, the companion is shown moving in its own velocity direction, or
            // facing away from the target if it has no velocity.
            if (_combatSpacing.TryAdjust(
                companionAgent,
                target.transform.position,
                contactDistance,
                companionWalkSpeed * ServerCompanionSpeedMultiplier,
                Time.time))
            {
                SetServerCompanionMotion(
                    FeralisCompanionOrder.Attack,
                    true,
                    ResolveCompanionVisualDirection(companionAgent, -delta));
                return true;
            }
            bool hasApproach = FeralisCombatGeometry.HasClearApproach(companionAgent, target.transform.position);
            // The distances are compared squared to avoid a square root. The companion chases when
            // it is out of reach or when the straight approach to the target is not clear.
            if (sqrDistance > maximumSkillDistance * maximumSkillDistance || !hasApproach)
            {
                companionAgent.speed = companionAttackChaseSpeed * ServerCompanionSpeedMultiplier;
                // If the delta is purely vertical or zero, the flattened direction normalizes to
                // zero and the requested position becomes the target's own position.
                Vector3 toward = Vector3.ProjectOnPlane(delta, Vector3.up).normalized;
                Vector3 requestedPosition = target.transform.position - toward * targetDistance;
                _companionNavigation.Move(
                    companionAgent,
                    target.transform.position,
                    requestedPosition,
                    maximumSkillDistance,
                    0.1f,
                    true,
                    Time.time,
                    0.1f);
                // Six seconds of blocked navigation abandons the command instead of pushing
                // against an obstacle forever.
                if (_companionNavigation.BlockedSeconds >= 6f)
                {
                    CancelServerAttackCommand();
                    return false;
                }

                // 0.0064 is 0.08 squared, so the companion only counts as moving above 0.08 units
                // per second.
                SetServerCompanionMotion(FeralisCompanionOrder.Chase, companionAgent.velocity.sqrMagnitude > 0.0064f, ResolveCompanionVisualDirection(companionAgent, delta));
                return true;
            }

            StopCompanionAgent(companionAgent);
            // Navigation state is reset on arrival so its blocked timer does not carry over into a
            // later chase.
            _companionNavigation.Reset();
            SetServerCompanionMotion(FeralisCompanionOrder.Attack, false, delta);
            FaceServerCompanionTarget(companionAgent, delta);

            // A second lookup confirms the target can still be attacked from the companion's
            // position within reach. If it cannot, the command stays active and the companion
            // waits in place.
            NetworkEnemyController attackableTarget = NetworkEnemyController.FindAttackableByObjectId(
                _serverAttackCommandTargetId,
                companionAgent.transform.position,
                Shard,
                maximumSkillDistance);
            if (attackableTarget == null)
            {
                return true;
            }

            // The attack duration depends on the companion's Speed stat. It is both the animation
            // length sent to observers and the delay before damage resolves.
            float attackDuration = FeralisCombatCalculator.CalculateAttackDuration(stats.Speed);
            // The basic attack timer gates skills as well, so a queued skill waits for it to pass.
            if (Time.time < _nextServerBasicAttackTime)
            {
                return true;
            }

            // The queued skill fires only once its own cooldown has elapsed; otherwise a basic
            // attack is used this turn.
            if (queuedSkill != null
                && _serverQueuedSkillSlot >= 0
                && Time.time >= _nextServerSkillTimes[_serverQueuedSkillSlot])
            {
                // The slot is captured and the queue cleared before anything is scheduled, so each
                // queued skill fires at most once.
                int queuedSlot = _serverQueuedSkillSlot;
                _serverQueuedSkillSlot = -1;
                _nextServerSkillTimes[queuedSlot] =
                    Time.time + FeralisCombatCalculator.CalculateSkillCooldown(queuedSkill.cooldownSeconds);
                // A skill pushes the next basic attack at least one attack cycle out and never
                // pulls an existing later time earlier.
                _nextServerBasicAttackTime = Mathf.Max(
                    _nextServerBasicAttackTime,
                    Time.time + FeralisCombatCalculator.AttackCycleSeconds);

                Vector3 impactPoint = SkillVfxTargeting.ResolveImpactPoint(attackableTarget.transform);
                PlaySkillAttackObserversRpc(
                    definition.id,
                    feralis.level,
                    definition.evolutionStage,
                    attackableTarget.NetworkObject,
                    impactPoint,
                    attackDuration);
                // The target's life generation is passed in, so the coroutine can drop the hit if
                // the enemy died and respawned under the same object.
                _pendingCompanionAttack = StartCoroutine(ResolveCompanionAttackAtEnd(
                    attackableTarget,
                    attackableTarget.ServerLifeGeneration,
                    feralis.instanceId,
                    definition,
                    stats,
                    FeralisCombatCalculator.CalculateSkillPowerMultiplier(queuedSkill.power),
                    maximumSkillDistance,
                    queuedSkill,
                    attackDuration));
                return true;
            }

            // The basic attack cooldown is derived from basicAttackCooldown scaled by the Speed
            // stat.
            _nextServerBasicAttackTime = Time.time + FeralisCombatCalculator.CalculateAttackCooldown(
                basicAttackCooldown,
                stats.Speed);
            PlayBasicAttackObserversRpc(
                attackDuration,
                attackableTarget.NetworkObject,
                attackableTarget.CombatImpactPoint);

            // A basic hit uses basicAttackPower and passes a null skill, which the report later
            // shows as a plain attack.
            _pendingCompanionAttack = StartCoroutine(ResolveCompanionAttackAtEnd(
                attackableTarget,
                attackableTarget.ServerLifeGeneration,
                feralis.instanceId,
                definition,
                stats,
                basicAttackPower,
                maximumSkillDistance,
                null,
                attackDuration));
            return true;
        }

        /// <summary>
        /// Waits out the attack animation, then applies damage only if the whole situation still
        /// matches the moment the attack started; any mismatch silently drops the hit.
        /// </summary>
        private IEnumerator ResolveCompanionAttackAtEnd(
            NetworkEnemyController target,
            uint lifeGeneration,
            string animalId,
            FeralisDefinition definition,
            FeralisStats stats,
            float power,
            float range,
            FeralisSkillDefinition skill,
            float duration)
        {
            yield return new WaitForSeconds(duration);
            // The handle is cleared before validation, so an aborted hit still frees the companion
            // to start its next attack.
            _pendingCompanionAttack = null;

            FeralisDefinition currentDefinition = default;
            FeralisInstanceData feralis = default;
            // The hit still applies only if all of these hold: the server is running; the target
            // is alive in the same life; the command still points at it; the agent is usable; the
            // same companion instance and definition are active with health; the approach is
            // clear; and the target is attackable from ServerCombatPosition within range.
            if (!IsServerInitialized
                || target == null
                || target.ServerLifeGeneration != lifeGeneration
                || target.NetworkObject == null
                || _serverAttackCommandTargetId != target.NetworkObject.ObjectId
                || _serverCompanionAgent == null
                || !_serverCompanionAgent.enabled
                || !_serverCompanionAgent.isOnNavMesh
                || PlayerProgressionService.Instance?.TryGetActiveCombatant(
                    Owner,
                    out currentDefinition,
                    out feralis,
                    out FeralisStats _) != true
                || feralis.currentHealth <= 0
                || feralis.instanceId != animalId
                || currentDefinition != definition
                || !FeralisCombatGeometry.HasClearApproach(_serverCompanionAgent, target.transform.position)
                || NetworkEnemyController.FindAttackableByObjectId(
                    _serverAttackCommandTargetId,
                    ServerCombatPosition,
                    Shard,
                    range) != target)
            {
                yield break;
            }

            // Damage is resolved by the enemy controller, and its result is forwarded to the
            // owning client.
            PlayerAttackResult result = target.ServerReceivePlayerAttack(this, definition, stats, power);
            ReportPlayerAttackResult(feralis, target, result, skill);
        }

        /// <summary>
        /// Stopping the coroutine before its wait ends means that attack never deals damage.
        /// </summary>
        private void CancelPendingCompanionAttack()
        {
            if (_pendingCompanionAttack != null)
            {
                StopCoroutine(_pendingCompanionAttack);
            }
            _pendingCompanionAttack = null;
        }

        /// <summary>
        /// Sends one attack report to the owning client only. Hits with no positive damage are not
        /// reported.
        /// </summary>
        private void ReportPlayerAttackResult(
            FeralisInstanceData feralis,
            NetworkEnemyController enemy,
            PlayerAttackResult result,
            FeralisSkillDefinition skill)
        {
            if (result.Damage <= 0)
            {
                return;
            }

            // An enemy without a network object is reported with id -1, and basic attacks send
            // empty skill names.
            TargetReportPlayerAttack(
                Owner,
                enemy.NetworkObject != null ? enemy.NetworkObject.ObjectId : -1,
                feralis.nickname,
                enemy.CombatDisplayName,
                result.Damage,
                skill != null,
                skill != null ? skill.displayNameSpanish : string.Empty,
                skill != null ? skill.displayNameEnglish : string.Empty,
                result.Defeated,
                result.ExperienceReward,
                result.ExperienceBlockedByLevelGap,
                result.ExperienceLevelGap);
        }

        /// <summary>
        /// Only slot index 0 maps to a skill: the catalog entry for the species id, level and
        /// evolution stage. Every other index returns null.
        /// </summary>
        private static FeralisSkillDefinition ResolveSkillForSlot(
            FeralisDefinition definition,
            FeralisInstanceData feralis,
            int slotIndex)
        {
            if (slotIndex != 0)
            {
                return null;
            }

            return FeralisSkillCatalog.FindSkill(definition.id, feralis.level, definition.evolutionStage);
        }

        private void CancelServerAttackCommand()
        {
            CancelPendingCompanionAttack();
            // This is read before the id is cleared, so a snapshot can be forced when an attack
            // was actually in progress.
            bool wasCommandingAttack = _serverAttackCommandTargetId >= 0;
            _serverAttackCommandTargetId = -1;
            _serverQueuedSkillSlot = -1;
            _companionNavigation.Reset();
            // The path reset and stopping distance change are applied only while the agent sits on
            // a NavMesh, where those calls are valid; the follow stopping distance is restored for
            // the follow branch.
            if (_serverCompanionAgent != null
                && _serverCompanionAgent.enabled
                && _serverCompanionAgent.isOnNavMesh)
            {
                _serverCompanionAgent.ResetPath();
                _serverCompanionAgent.stoppingDistance = companionFollowDistance;
                _serverCompanionAgent.velocity = Vector3.zero;
            }
            // A snapshot is forced only when observers could be showing an attack or movement that
            // just ended.
            if (wasCommandingAttack || _serverAttackCommandVisualMoving)
            {
                SendCompanionSnapshot(true);
            }
        }

        /// <summary>
        /// Runs once per server tick to pick a single behaviour for the companion. Each branch that
        /// handles the tick returns early, so lower-priority behaviours never override it.
        /// </summary>
        private void TickServerCompanion()
        {
            NavMeshAgent companionAgent = EnsureServerCompanionAgent();
            if (companionAgent == null || !companionAgent.enabled || !companionAgent.isOnNavMesh)
            {
                return;
            }

            // Domain and duel combat take priority over follow, feeding and grief.
            if (TickServerDomainCompanion(companionAgent))
            {
                return;
            }

            if (TickServerDuelCompanion(companionAgent))
            {
                return;
            }

            PlayerProgressionService progression = PlayerProgressionService.Instance;
            // A defeated companion stays in place in its Defeated pose and keeps its last facing.
            if (progression?.IsActiveFeralisDefeated(Owner) == true)
            {
                StopCompanionAgent(companionAgent);
                SetServerCompanionMotion(FeralisCompanionOrder.Defeated, false, _lastCompanionDirection);
                return;
            }

            if (TickServerAttackCommand())
            {
                // An active attack command suspends feeding rather than letting both run.
                SuspendServerFeeding();
                return;
            }

            if (TickServerFeeding(companionAgent))
            {
                return;
            }

            Vector3 followPosition = ResolveCompanionFollowPosition();
            FeralisCompanionOrder order = _serverRunOrder
                ? FeralisCompanionOrder.Run
                : FeralisCompanionOrder.Follow;
            Vector3 followDelta = followPosition - companionAgent.transform.position;

            // The run order switches between run speed and walk speed; both are scaled by the
            // server speed multiplier.
            companionAgent.speed = (_serverRunOrder ? companionRunSpeed : companionWalkSpeed)
                * ServerCompanionSpeedMultiplier;
            // The follow move is anchored on the player. It returns whether the companion has
            // arrived at the follow point.
            bool arrived = _companionNavigation.Move(
                companionAgent,
                transform.position,
                followPosition,
                companionFollowOffset.magnitude,
                companionFollowDistance,
                false,
                Time.time,
                0.6f);
            // The companion is recalled by warping when it has been blocked for six seconds or has
            // drifted beyond companionRecallDistance from the player.
            if (_companionNavigation.BlockedSeconds >= 6f
                || Vector3.Distance(companionAgent.transform.position, transform.position) > companionRecallDistance)
            {
                // State is only reset and broadcast when the warp succeeds; a failed warp leaves
                // normal following in place.
                if (companionAgent.Warp(followPosition))
                {
                    StopCompanionAgent(companionAgent);
                    _companionNavigation.Reset();
                    arrived = true;
                    SendCompanionSnapshot(true);
                }
            }

            // An arrived companion keeps its last direction, so it does not snap to face the
            // follow point once it stops.
            SetServerCompanionMotion(
                order,
                !arrived && companionAgent.velocity.sqrMagnitude > 0.0064f,
                arrived ? _lastCompanionDirection : ResolveCompanionVisualDirection(companionAgent, followDelta));
        }

        /// <summary>
        /// Picks a flat facing for observers. It uses velocity above 0.05 units per second, then
        /// the fallback direction, then Vector3.forward. For example, velocity (0.03, 0, 0.03) is
        /// too slow, so the fallback decides.
        /// </summary>
        private static Vector3 ResolveCompanionVisualDirection(
            NavMeshAgent companionAgent,
            Vector3 fallbackDirection)
        {
            Vector3 direction = Vector3.ProjectOnPlane(companionAgent.velocity, Vector3.up);
            if (direction.sqrMagnitude <= 0.0025f)
            {
                direction = Vector3.ProjectOnPlane(fallbackDirection, Vector3.up);
            }
            return direction.sqrMagnitude > 0.0025f ? direction.normalized : Vector3.forward;
        }

        private void SetServerCompanionMotion(
            FeralisCompanionOrder order,
            bool moving,
            Vector3 movementDirection)
        {
            // Retain the previous visual vector rather than sending a zero-facing snapshot.
            Vector3 stableDirection = Vector3.ProjectOnPlane(movementDirection, Vector3.up);
            // Only horizontal directions longer than 0.05 replace the stored direction; shorter
            // ones keep the previous one.
            _lastCompanionDirection = stableDirection.sqrMagnitude > 0.0025f
                ? stableDirection.normalized
                : _lastCompanionDirection;

            // A change of order or of moving state is sent at once; otherwise the snapshot waits
            // for the throttle interval.
            bool immediate = _lastCompanionOrder != order || _serverAttackCommandVisualMoving != moving;
            // This field tracks the moving flag for every order, not only attacks, and
            // CancelServerAttackCommand reads it.
            _serverAttackCommandVisualMoving = moving;
            _lastCompanionOrder = order;
            _lastCompanionMoving = moving;
            SendCompanionSnapshot(immediate);
        }

        /// <summary>
        /// Broadcasts the companion's position, facing, order, moving flag, tamer-defeated flag and
        /// meal progress. Unless forced, it sends at most once per companionSnapshotInterval.
        /// </summary>
        private void SendCompanionSnapshot(bool force)
        {
            if ( _serverCompanionAgent == null )
                return;

            if ( !force && Time.time < _nextCompanionSnapshotTime )
                return;

            _nextCompanionSnapshotTime = Time.time + companionSnapshotInterval;
            ApplyCompanionSnapshotObserversRpc(
                _serverCompanionAgent.transform.position,
                _lastCompanionDirection,
                _lastCompanionOrder,
                _lastCompanionMoving,
                _serverTamerDefeated,
                _meal?.Progress.Elapsed ?? 0f,
                _meal?.Progress.Duration ?? 0f);
        }

        /// <summary>
        /// Turns the companion toward an offset on the horizontal plane only. Offsets shorter than
        /// about 0.03 are ignored, and each call turns at most rotationSpeed times the tick delta
        /// in degrees.
        /// </summary>
        private void FaceServerCompanionTarget(NavMeshAgent companionAgent, Vector3 offset)
        {
            offset.y = 0f;
            if (offset.sqrMagnitude <= 0.001f)
            {
                return;
            }

            Quaternion target = Quaternion.LookRotation(offset.normalized, Vector3.up);
            companionAgent.transform.rotation = Quaternion.RotateTowards(
                companionAgent.transform.rotation,
                target,
                rotationSpeed * (float)TimeManager.TickDelta);
        }

        /// <summary>
        /// Starts the player's walk toward the companion after the tamer's defeat. Feeding is
        /// cancelled on every call, even when grief is already running or finished.
        /// </summary>
        private void BeginServerGrief()
        {
            CancelServerFeeding(true);
            if (_serverGriefApproaching || _serverTamerDefeated)
            {
                return;
            }

            NavMeshAgent companionAgent = EnsureServerCompanionAgent();
            if (companionAgent == null)
            {
                return;
            }

            StopCompanionAgent(companionAgent);
            SetServerCompanionMotion(
                FeralisCompanionOrder.Defeated,
                false,
                _lastCompanionDirection);

            // The target point lies 1.25 units from the companion toward the player. If the two
            // overlap, the direction falls back to behind the player.
            Vector3 away = Vector3.ProjectOnPlane(transform.position - companionAgent.transform.position, Vector3.up);
            if (away.sqrMagnitude < 0.01f)
            {
                away = -transform.forward;
            }

            Vector3 approach = companionAgent.transform.position + away.normalized * 1.25f;
            NavMeshPath path = new NavMeshPath();
            // The walk starts only if the point snaps to the NavMesh within 2 units, a complete
            // path exists, and the point is farther than AgentRadius from the player. Otherwise
            // grief finishes on the spot.
            if (_navMeshAgent != null
                && _navMeshAgent.isOnNavMesh
                && NavMesh.SamplePosition(approach, out NavMeshHit hit, 2f, _navMeshAgent.areaMask)
                && _navMeshAgent.CalculatePath(hit.position, path)
                && path.status == NavMeshPathStatus.PathComplete
                && Vector3.Distance(transform.position, hit.position) > AgentRadius)
            {
                _serverGriefApproaching = true;
                // The 20-second deadline ends the walk even if the player never arrives.
                _serverGriefDeadline = Time.time + 20f;
                _navMeshAgent.speed = moveSpeed;
                _navMeshAgent.stoppingDistance = 0.15f;
                _navMeshAgent.isStopped = false;
                _navMeshAgent.SetPath(path);
            }
            else
            {
                FinishServerGrief();
            }
        }

        /// <summary>
        /// Restarts grief when it is neither approaching nor finished, and finishes it on the
        /// deadline or on arrival.
        /// </summary>
        private void TickServerGrief()
        {
            if (!_serverGriefApproaching && !_serverTamerDefeated)
            {
                BeginServerGrief();
            }
            // Arrival means no path is being computed and either no path remains or the remaining
            // distance is within stopping distance plus 0.1.
            if (_serverGriefApproaching
                && (Time.time >= _serverGriefDeadline
                    || !_navMeshAgent.pathPending
                        && (!_navMeshAgent.hasPath
                            || _navMeshAgent.remainingDistance <= _navMeshAgent.stoppingDistance + 0.1f)))
            {
                FinishServerGrief();
            }
        }

        /// <summary>
        /// Marks the tamer as defeated, stops the player and turns it toward the companion's combat
        /// position. The forced snapshot carries the new defeated flag to observers.
        /// </summary>
        private void FinishServerGrief()
        {
            _serverGriefApproaching = false;
            _serverTamerDefeated = true;
            if (_navMeshAgent != null && _navMeshAgent.isOnNavMesh)
            {
                _navMeshAgent.ResetPath();
                _navMeshAgent.velocity = Vector3.zero;
                Vector3 toAnimal = Vector3.ProjectOnPlane(ServerCombatPosition - transform.position, Vector3.up);
                if (toAnimal.sqrMagnitude > 0.01f)
                {
                    transform.rotation = Quaternion.LookRotation(toAnimal);
                }
            }
            SendCompanionSnapshot(true);
        }

        /// <summary>
        /// Returns null on clients. On the server it lazily builds the companion motor, keeps it in
        /// the player's scene, rebinds it when it falls off the NavMesh, and warps it when
        /// repositioning is forced.
        /// </summary>
        private NavMeshAgent EnsureServerCompanionAgent(bool forceReposition = false)
        {
            if (!IsServerInitialized)
            {
                return null;
            }

            // The follow point is used when creating or forcing a reposition; otherwise the
            // player's position is held as a placeholder that only those branches consume.
            Vector3 spawnPosition = _serverCompanionAgent == null || forceReposition
                ? ResolveCompanionFollowPosition()
                : transform.position;

            if (_serverCompanionAgent == null)
            {
                _serverCompanionMotor = new GameObject($"ServerCompanion_{OwnerId}");
                _serverCompanionMotor.transform.position = spawnPosition;
                if (_serverCompanionMotor.scene != gameObject.scene)
                {
                    UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(
                        _serverCompanionMotor,
                        gameObject.scene);
                }

                _serverCompanionAgent = _serverCompanionMotor.AddComponent<NavMeshAgent>();
                // The agent type is copied from the player's agent, so the companion walks on the
                // same NavMesh.
                _serverCompanionAgent.agentTypeID = _navMeshAgent.agentTypeID;
                _serverCompanionAgent.radius = 0.4f;
                _serverCompanionAgent.height = 1.2f;
                _serverCompanionAgent.baseOffset = 0f;
                _serverCompanionAgent.acceleration = 12f;
                _serverCompanionAgent.angularSpeed = rotationSpeed;
                _serverCompanionAgent.autoBraking = true;
                _serverCompanionAgent.autoRepath = true;
                _serverCompanionAgent.autoTraverseOffMeshLink = false;
                _serverCompanionAgent.obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
                // Avoidance priority spreads companions over 30 to 69 by owner id; for example,
                // OwnerId 45 gives 30 + 5 = 35.
                _serverCompanionAgent.avoidancePriority = 30 + Mathf.Abs(OwnerId % 40);
                _serverCompanionAgent.areaMask = _navMeshAgent != null ? _navMeshAgent.areaMask : NavMesh.AllAreas;
                // A freshly created agent is always placed and broadcast through the reposition
                // branch below.
                forceReposition = true;
            }

            if (_serverCompanionMotor.scene != gameObject.scene)
            {
                // A PlayerShardController can move between scenes without despawning, so
                // its separate server NavMesh motor must move with it.
                UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(
                    _serverCompanionMotor,
                    gameObject.scene);
            }

            // An agent that has fallen off the NavMesh is rebound at most once per second, and
            // only while the player itself stands on a NavMesh.
            if (!forceReposition && _serverCompanionAgent.enabled
                && !_serverCompanionAgent.isOnNavMesh
                && Time.time >= _nextCompanionRebindTime
                && _navMeshAgent != null && _navMeshAgent.isOnNavMesh)
            {
                _nextCompanionRebindTime = Time.time + 1f;
                CancelServerAttackCommand();
                spawnPosition = ResolveCompanionFollowPosition();
                forceReposition = true;
            }

            if (forceReposition && _serverCompanionAgent.enabled)
            {
                _companionNavigation.Reset();
                // A warp needs an agent on a NavMesh. Otherwise, toggling the agent off and on
                // after moving it lets it bind at the new position.
                if (_serverCompanionAgent.isOnNavMesh)
                {
                    _serverCompanionAgent.Warp(spawnPosition);
                }
                else
                {
                    _serverCompanionAgent.enabled = false;
                    _serverCompanionAgent.transform.position = spawnPosition;
                    _serverCompanionAgent.enabled = true;
                }
                // After repositioning, the visual state resets to a stationary follow or run
                // facing the player's forward direction.
                _lastCompanionDirection = transform.forward;
                _lastCompanionOrder = _serverRunOrder
                    ? FeralisCompanionOrder.Run
                    : FeralisCompanionOrder.Follow;
                _lastCompanionMoving = false;
                SendCompanionSnapshot(true);
            }

            return _serverCompanionAgent;
        }

        /// <summary>
        /// Places the follow offset in the player's local space and snaps it to a safe NavMesh
        /// point near the player. The player's own position is used instead when it has no agent or
        /// when the domain boundary blocks the way to that point.
        /// </summary>
        private Vector3 ResolveCompanionFollowPosition()
        {
            Vector3 desired = transform.TransformPoint(companionFollowOffset);
            Vector3 anchored = _navMeshAgent != null
                ? CompanionNavigation.SafeFollowPoint(_navMeshAgent, desired)
                : transform.position;
            bool blockedByDomain = DomainArenaBoundary.Blocks(this, transform.position, anchored, true);
            return blockedByDomain ? transform.position : anchored;
        }

        /// <summary>
        /// Does nothing unless the agent is enabled and on a NavMesh, since Unity only allows these
        /// path and stop calls on such an agent.
        /// </summary>
        private static void StopCompanionAgent(NavMeshAgent companionAgent)
        {
            if (!companionAgent.enabled || !companionAgent.isOnNavMesh)
            {
                return;
            }

            companionAgent.ResetPath();
            companionAgent.isStopped = true;
            companionAgent.velocity = Vector3.zero;
        }

        private void DestroyServerCompanionAgent()
        {
            if (_serverCompanionMotor != null)
            {
                Destroy(_serverCompanionMotor);
            }

            _serverCompanionMotor = null;
            _serverCompanionAgent = null;
            _companionNavigation.Reset();
        }

        private static bool IsLocalActiveFeralisDefeated()
        {
            // Reads the client's local roster. An empty roster counts as not defeated.
            MonbudRosterMemberSnapshot[] members = FeralisRosterState.Members;
            if (members.Length == 0)
            {
                return false;
            }

            // The active index is clamped into range: ActiveIndex 5 with three members reads
            // member 2.
            int index = Mathf.Clamp(FeralisRosterState.ActiveIndex, 0, members.Length - 1);
            return members[index].CurrentHealth <= 0;
        }

        /// <summary>
        /// Shows the arena-reserved notice at most once every 4 unscaled seconds. The server sends
        /// it through SendDomainNotice, while a client shows it locally for 4 seconds.
        /// </summary>
        public void NotifyDomainBoundary()
        {
            if (Time.unscaledTime < _domainBoundaryNoticeAt)
            {
                return;
            }

            _domainBoundaryNoticeAt = Time.unscaledTime + 4f;
            if (IsServerInitialized)
            {
                SendDomainNotice(
                    "Pista reservada. Espera tu turno en la entrada.",
                    "Arena reserved. Wait for your turn at the entrance.");
                return;
            }

            DomainNotice = LocalizationService.Select(
                "Pista reservada. Espera tu turno en la entrada.",
                "Arena reserved. Wait for your turn at the entrance.");
            DomainNoticeUntil = Time.unscaledTime + 4f;
        }

        /// <summary>
        /// Runs on the server for an active owner, and only when DomainArenaBoundary.ReservedFor
        /// returns true for this player.
        /// </summary>
        public void EnforceDomainBoundary(DomainArena arena)
        {
            if (!IsServerInitialized
                || Owner == null
                || !Owner.IsActive
                || !DomainArenaBoundary.ReservedFor(arena, this, true))
            {
                return;
            }

            // A player inside the arena is placed at its exit. A player whose click-move path
            // crosses the boundary is stopped instead, and the owner is told the move ended at its
            // current position.
            if (DomainArenaBoundary.Contains(arena, transform.position))
            {
                CancelServerAttackCommand();
                ServerPlaceInShard(Shard, arena.exit.position);
                NotifyDomainBoundary();
            }
            else if (
                _serverClickMoveActive
                && _navMeshAgent != null
                && _navMeshAgent.isOnNavMesh
                && DomainArenaBoundary.BlocksPath(this, _navMeshAgent.path.corners, true))
            {
                StopServerMovement(false);
                TargetConfirmClickMovement(Owner, false, transform.position);
                NotifyDomainBoundary();
            }

            // A companion inside the arena is pulled back onto the player, and its attack and
            // feeding are cancelled before it returns to a stationary follow.
            NavMeshAgent companion = _serverCompanionAgent;
            if (companion != null
                && companion.enabled
                && companion.isOnNavMesh
                && DomainArenaBoundary.Contains(arena, companion.transform.position))
            {
                CancelServerAttackCommand();
                CancelServerFeeding(true);
                companion.Warp(transform.position);
                StopCompanionAgent(companion);
                _companionNavigation.Reset();
                SetServerCompanionMotion(
                    FeralisCompanionOrder.Follow,
                    false,
                    _lastCompanionDirection);
                SendCompanionSnapshot(true);
            }
        }

        #region AUTHORITATIVE DOMAINS
        /// <summary>
        /// The last domain snapshot received by this client and when it arrived; ClientInDomain
        /// compares it to the current shard.
        /// </summary>
        public DomainSnapshot ClientDomain { get; private set; }
        public float DomainReceivedAt { get; private set; }
        public string DomainNotice { get; private set; }
        public float DomainNoticeUntil { get; private set; }
        public bool ServerInDomain => IsServerInitialized && _domain != null;
        /// <summary>
        /// Reports the domain exit as the saved position while the player is in its domain's area
        /// and channel, so a save never records a spot inside the arena.
        /// </summary>
        public Vector3 ServerSavedPosition
        {
            get
            {
                if (_domain == null || Shard.Area != _domain.Arena.rules.area || Shard.Channel != _domain.Channel) return transform.position;
                return _domain.Arena.exit.position;
            }
        }
        /// <summary>
        /// True when the snapshot's area and channel match the current shard and the role is a
        /// fighting one.
        /// </summary>
        public bool ClientInDomain => ClientDomain.Area == Shard.Area && ClientDomain.Channel == Shard.Channel
            && (ClientDomain.Role == DomainRole.Defender || ClientDomain.Role == DomainRole.Challenger);
        /// <summary>
        /// A player can enter a domain only when it is in no domain and no duel and the duel checks
        /// pass.
        /// </summary>
        public bool DomainReady => _domain == null && _serverDuel == null && DuelReady();
        public string DomainName { get { return _session?.Username ?? ""; } }
        /// <summary>
        /// Valid only while a domain fighter exists and the active companion is the same instance
        /// recorded in _duelAnimalId with health left.
        /// </summary>
        public bool DomainIdentityValid
        {
            get
            {
                FeralisInstanceData feralis = default;
                if (_domainFighter != null
                    && (PlayerProgressionService.Instance?.TryGetActiveCombatant(
                        Owner,
                        out _,
                        out feralis,
                        out _) ?? false))
                {
                    return feralis.instanceId == _duelAnimalId && feralis.currentHealth > 0;
                }
                return false;
            }
        }
        /// <summary>
        /// Only the owning, initialized client can send a domain request.
        /// </summary>
        public void RequestDomain(string id, bool leave) { if (IsOwner && IsClientInitialized) DomainServerRpc(id, leave); }

        /// <summary>
        /// Binds the player to a DomainRun. It places the trainer, then force-repositions the
        /// companion and pins it, stopped, at the animal spot.
        /// </summary>
        public DomainRun.Fighter PrepareDomain(DomainRun run, Vector3 trainer, Vector3 animal)
        {
            PrepareDuelFeralis(this);
            ServerPlaceInShard(Shard, trainer);
            _domain = run;
            NavMeshAgent companion = EnsureServerCompanionAgent(true);
            if (companion != null && companion.isOnNavMesh) { companion.Warp(animal); companion.ResetPath(); companion.isStopped = true; }
            PlayerProgressionService.Instance.TryGetActiveCombatant(Owner, out _, out SelroFen.Feralis.FeralisInstanceData activeFeralis, out _);
            PlayerProgressionService.Instance.TryGetProfile(Owner, out PlayerProgressProfile profile);
            // Without a progress profile, the fighter gets a null character id and trainer level
            // 1.
            _domainFighter = new DomainRun.Fighter { Player = this, Definition = _duelDefinition, Stats = _duelStats, Health = _duelHealth, Level = activeFeralis.level, Agent = companion, CharacterId = profile != null ? profile.tamer.characterId : null, TrainerLevel = profile != null ? profile.rewards.characterLevel : 1 };
            ResetDomainVisualObserversRpc();
            SendCompanionSnapshot(true);
            return _domainFighter;
        }
        public void ReleaseDomain(Vector3 exit)
        {
            // This is computed before _domain is cleared, because clearing it loses the area and
            // channel that decide whether the player must be moved out.
            bool ejectOwner = _domain != null && Shard.Area == _domain.Arena.rules.area && Shard.Channel == _domain.Channel;
            _domain = null;
            _domainFighter = null;
            _companionNavigation.Reset();
            _nextPublicInfo = 0f;
            if (IsServerInitialized)
            {
                ResetDomainVisualObserversRpc();
            }
            // An active owner is placed through the normal shard placement. Otherwise the player
            // is warped on its agent, or moved by transform when the agent cannot warp.
            if (ejectOwner && IsServerInitialized && Owner != null && Owner.IsActive)
            {
                ServerPlaceInShard(Shard, exit);
            }
            else if (ejectOwner)
            {
                if (_navMeshAgent != null && _navMeshAgent.enabled && _navMeshAgent.isOnNavMesh)
                {
                    _navMeshAgent.Warp(exit);
                }
                else
                {
                    transform.position = exit;
                }
            }
        }

        /// <summary>
        /// While a domain run is bound, it drives the companion every tick, and returning true
        /// stops every other companion behaviour.
        /// </summary>
        private bool TickServerDomainCompanion(NavMeshAgent agent)
        {
            if (_domain == null)
            {
                return false;
            }
            _domain.TickFighter(_domainFighter, agent);
            return true;
        }
        #endregion
    }
}
