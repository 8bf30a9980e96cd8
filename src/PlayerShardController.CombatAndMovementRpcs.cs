/*
 * Server RPCs validate owner requests for companion attacks, skill attacks, click-to-move and the
 * companion run order, then update the server-side attack command, nav agent and click-move state.
 * Accepted attack requests start a command and tick it right away. Click-move requests are
 * answered to the owner only through TargetConfirmClickMovement, with the snapped destination or a
 * rejection. The combat flow also sends results back to the owning client, which reports damage,
 * victory and experience in chat and updates combat audio. Observer RPCs replay gestures, attacks
 * and skill visuals on every non-headless client through the companion view.
 */
using SelroFen.Audio;
using SelroFen.Core;
using SelroFen.Enemies;
using SelroFen.Feralis;
using SelroFen.Gameplay;
using SelroFen.UI;
using SelroFen.Interest;
using SelroFen.Localization;
using SelroFen.Progression;
using SelroFen.Skills;
using SelroFen.Visuals;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using FishNet.Transporting;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

namespace SelroFen
{
    public sealed partial class PlayerShardController : NetworkBehaviour, IShardEntity
    {
        [ServerRpc]
        private void RequestCompanionRunOrderServerRpc()
        {
            // Each call flips the order, so two quick requests cancel out; the snapshot is then
            // pushed so clients see the new state.
            _serverRunOrder = !_serverRunOrder;
            SendCompanionSnapshot(true);
        }

        [ServerRpc]
        private void RequestBasicAttackServerRpc(int targetObjectId)
        {
            // Requests made while a portal transfer is pending or during a duel are dropped with
            // no reply to the client.
            if (ServerPortalPending || ServerInDuel)
            {
                return;
            }

            PlayerProgressionService progression = PlayerProgressionService.Instance;
            // The owner must have an active combatant with health above zero; a defeated companion
            // cannot start attacks.
            if (progression == null
                || !progression.TryGetActiveCombatant(
                    Owner,
                    out FeralisDefinition feralis,
                    out FeralisInstanceData instance,
                    out FeralisStats _)
                || instance.currentHealth <= 0)
            {
                return;
            }

            // The target is looked up only within this player's Shard, so ids of enemies in other
            // shards or already despawned are ignored.
            if (NetworkEnemyController.FindByObjectId(targetObjectId, Shard) == null)
            {
                return;
            }

            // Slot -1 marks a basic attack, and the immediate tick lets the command act in this
            // same call rather than waiting for the next update.
            BeginServerAttackCommand(targetObjectId, -1);
            TickServerAttackCommand();
        }

        [ServerRpc]
        private void RequestSkillAttackServerRpc(int targetObjectId, int slotIndex)
        {
            if (ServerPortalPending || ServerInDuel)
            {
                return;
            }

            // Bounds check before _nextServerSkillTimes is indexed below; negative or too-large
            // slots are rejected.
            if (slotIndex < 0 || slotIndex >= _nextServerSkillTimes.Length)
            {
                return;
            }

            PlayerProgressionService progression = PlayerProgressionService.Instance;
            if (progression == null
                || !progression.TryGetActiveCombatant(
                    Owner,
                    out FeralisDefinition feralis,
                    out FeralisInstanceData instance,
                    out FeralisStats _)
                || instance.currentHealth <= 0
                || ResolveSkillForSlot(feralis, instance, slotIndex) == null)
            {
                // The slot must resolve to a skill for this combatant's definition and instance;
                // empty slots are rejected.
                return;
            }

            if (NetworkEnemyController.FindByObjectId(targetObjectId, Shard) == null)
            {
                return;
            }

            // A skill still on cooldown is not refused but downgraded to a basic attack: with the
            // next allowed time at 12.5 and Time.time at 10, pendingSlotIndex becomes -1.
            int pendingSlotIndex = Time.time >= _nextServerSkillTimes[slotIndex]
                ? slotIndex
                : -1;
            BeginServerAttackCommand(targetObjectId, pendingSlotIndex);
            TickServerAttackCommand();
        }

        [ObserversRpc(BufferLast = false)]
        private void PlayTamerGestureObserversRpc(bool victory, Vector3 target)
        {
            // Headless builds and players without a tamer view skip the presentation.
            if (Application.isBatchMode || _tamerView == null)
            {
                return;
            }

            if (victory)
            {
                _tamerView.PlayVictory();
            }
            else
            {
                _tamerView.PlayCommand(target);
            }
        }

        [ServerRpc]
        private void CancelAutomatedMovementServerRpc()
        {
            // Both automated behaviours stop together, so a cancel from the client clears a
            // pending attack chase as well as a click path.
            CancelServerAttackCommand();
            CancelServerClickMovement(true);
        }

        [ServerRpc]
        private void RequestClickMovementServerRpc(Vector3 requestedDestination)
        {
            if (ServerInDomain)
            {
                // Inside a domain, click movement is refused and the owner gets its current
                // position so the client clears its marker.
                TargetConfirmClickMovement(Owner, false, transform.position);
                return;
            }

            // Unlike the other rejections, a pending portal sends no reply, so the client's marker
            // is left as it was.
            if (ServerPortalPending)
            {
                return;
            }

            // Rejects while waiting for neutral move input, when the agent is missing, disabled or
            // off the mesh, or when the active companion is defeated.
            if (_serverAwaitingNeutralMoveInput
                || _navMeshAgent == null
                || !_navMeshAgent.enabled
                || !_navMeshAgent.isOnNavMesh
                || PlayerProgressionService.Instance?.IsActiveFeralisDefeated(Owner) == true)
            {
                TargetConfirmClickMovement(Owner, false, transform.position);
                return;
            }

            int areaMask = _navMeshAgent.areaMask;
            // Snaps the clicked point to the nearest mesh point within navMeshSampleRadius, using
            // the agent's own area mask so the point is reachable by that agent.
            if (!NavMesh.SamplePosition(
                    requestedDestination,
                    out NavMeshHit hit,
                    navMeshSampleRadius,
                    areaMask))
            {
                TargetConfirmClickMovement(Owner, false, transform.position);
                return;
            }

            NavMeshPath path = new NavMeshPath();
            // Only complete paths whose corners do not cross the domain arena boundary are
            // accepted; partial paths to unreachable spots are refused.
            if (!_navMeshAgent.CalculatePath(hit.position, path)
                || path.status != NavMeshPathStatus.PathComplete
                || DomainArenaBoundary.BlocksPath(this, path.corners, true))
            {
                TargetConfirmClickMovement(Owner, false, transform.position);
                return;
            }

            // Zeroing direct input and stamping its time keeps stale movement input from competing
            // with the click path.
            _serverMoveInput = Vector2.zero;
            _lastServerMoveInputTime = Time.time;
            _serverClickMoveActive = true;
            _serverClickMoveDestination = hit.position;
            _navMeshAgent.speed = ServerMoveSpeed;
            _navMeshAgent.stoppingDistance = clickMoveStoppingDistance;
            _navMeshAgent.isStopped = false;
            // The path already checked above is applied as-is, so the agent follows exactly the
            // route that passed the boundary test.
            _navMeshAgent.SetPath(path);
            // The owner is told the snapped hit.position, which can differ from the requested
            // point by up to the sample radius.
            TargetConfirmClickMovement(Owner, true, hit.position);
        }

        [TargetRpc]
        private void TargetConfirmClickMovement(
            NetworkConnection connection,
            bool accepted,
            Vector3 destination)
        {
            // The RPC goes to the owning connection, and only the local player's instance reacts.
            if (!_isLocalPlayer)
            {
                return;
            }

            if (accepted)
            {
                ShowClickDestinationMarker(destination);
            }
            else
            {
                ClearClickDestinationMarker();
            }
        }

        [TargetRpc]
        private void TargetClickMovementEnded(NetworkConnection connection)
        {
            if (_isLocalPlayer)
            {
                ClearClickDestinationMarker();
            }
        }

        [TargetRpc]
        private void TargetSelectAttackerIfEmpty(
            NetworkConnection connection,
            int attackerObjectId)
        {
            // Lets the client auto-select the enemy that attacked it when nothing is selected yet.
            EnemyTargetController.SelectAttackerIfEmpty(attackerObjectId);
        }

        [TargetRpc]
        private void TargetReportDamageReceived(
            NetworkConnection connection,
            int enemyObjectId,
            string monbudName,
            string enemyName,
            int damage)
        {
            ChatService.ReportDamageReceived(enemyObjectId, monbudName, enemyName, damage);
            // Damage received updates combat audio with usedSkill false.
            UpdateCombatAudio(enemyObjectId, false);
        }

        [TargetRpc]
        private void TargetReportPlayerAttack(
            NetworkConnection connection,
            int enemyObjectId,
            string monbudName,
            string enemyName,
            int damage,
            bool usedSkill,
            string skillNameSpanish,
            string skillNameEnglish,
            bool defeated,
            long experienceReward,
            bool experienceBlockedByLevelGap,
            int experienceLevelGap)
        {
            // The skill name is picked from the Spanish and English pair by the current language;
            // basic attacks report an empty name.
            string skillName = usedSkill
                ? LocalizationService.Select(skillNameSpanish, skillNameEnglish)
                : string.Empty;
            ChatService.ReportDamageDealt(
                monbudName,
                enemyName,
                damage,
                skillName);
            UpdateCombatAudio(enemyObjectId, usedSkill);
            if (defeated)
            {
                ChatService.ReportVictory(enemyObjectId, monbudName, enemyName);
                FeralisAudioService.Play("Game_Victory");
            }

            // Positive experience is reported; otherwise a blocked reward is reported only for a
            // defeat flagged as blocked by level gap, with that gap.
            if (experienceReward > 0L)
            {
                ChatService.ReportExperience(monbudName, experienceReward);
            }
            else if (defeated && experienceBlockedByLevelGap)
            {
                ChatService.ReportExperienceBlocked(monbudName, experienceLevelGap);
            }
        }

        [ObserversRpc(BufferLast = false)]
        private void PlayBasicAttackObserversRpc(
            float attackDurationSeconds,
            NetworkObject targetObject,
            Vector3 impactPoint)
        {
            if (Application.isBatchMode)
            {
                return;
            }

            FeralisCompanionView companionView = EnsureCompanionView();
            // A missing target object passes a null transform, so the attack plays toward
            // impactPoint alone.
            companionView.PlayAttack(
                attackDurationSeconds,
                targetObject != null ? targetObject.transform : null,
                impactPoint);
        }

        [ObserversRpc(BufferLast = false)]
        private void PlayCompanionHitObserversRpc()
        {
            EnsureCompanionView().PlayHit();
        }

        [ObserversRpc(BufferLast = false)]
        private void PlaySkillAttackObserversRpc(
            int definitionId,
            int level,
            int evolutionStage,
            NetworkObject targetObject,
            Vector3 impactWorldPoint,
            float attackDurationSeconds)
        {
            if (Application.isBatchMode)
            {
                return;
            }

            FeralisCompanionView companionView = EnsureCompanionView();
            companionView.PlayAttack(
                attackDurationSeconds,
                targetObject != null ? targetObject.transform : null,
                impactWorldPoint);
            // The skill effect starts from the companion's presentation transform, reusing the
            // same target, impact point and duration as the attack animation so both stay in sync.
            FeralisSkillVisualPlayer.Play(
                definitionId,
                level,
                evolutionStage,
                companionView.PresentationTransform,
                targetObject != null ? targetObject.transform : null,
                impactWorldPoint,
                attackDurationSeconds,
                false);
        }
    }
}
