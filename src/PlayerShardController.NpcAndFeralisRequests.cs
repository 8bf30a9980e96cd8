/*
 * Tuning fields for movement, click movement, combat, the companion and the camera sit here beside
 * server-side movement helpers and client-to-server request wrappers. Client wrappers send a
 * server RPC only from the local player and only with non-blank ids. The server side checks NPC
 * range before an interaction and rate-limits achievement requests, answering through a target RPC
 * that raises AchievementsResponse on the owning client. The movement helpers reset the NavMesh
 * agent so that its path, velocity and simulated position agree with the transform.
 */
using FishNet.Connection;
using FishNet.Object;
using FishNet.Transporting;
using SelroFen.Gameplay;
using SelroFen.Interest;
using SelroFen.Audio;
using SelroFen.Feralis;
using SelroFen.Progression;
using SelroFen.Missions;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace SelroFen
{
    public sealed partial class PlayerShardController : NetworkBehaviour, IShardEntity
    {
        [Header("Movement")]
        [SerializeField] private float moveSpeed = 1.25f;
        [SerializeField, Min(0f)] private float rotationSpeed = 720f;
        [SerializeField, Min(0.1f)] private float navMeshSampleRadius = 3f;
        [SerializeField, Min(0.05f)] private float movementInputRefreshSeconds = 0.1f;
        [SerializeField, Min(0.2f)] private float movementInputTimeoutSeconds = 0.75f;

        [Header("Click Movement")]
        [SerializeField] private LayerMask clickMoveSurfaceLayers = ~0;
        [SerializeField, Min(0.1f)] private float clickMoveRayDistance = 2000f;
        [SerializeField, Min(0.05f)] private float clickMoveStoppingDistance = 0.2f;
        [SerializeField, Min(0f)] private float destinationMarkerHeightOffset = 0.045f;

        [Header("Combat")]
        [SerializeField, Min(0.1f)] private float basicAttackRange = 2.4f;
        [SerializeField, Min(0.1f)] private float basicAttackCooldown = 0.8f;
        [SerializeField, Min(0.01f)] private float basicAttackPower = 1f;
        [Header("Feralis Companion")]
        [SerializeField] private Vector3 companionFollowOffset = new Vector3(-1.35f, 0f, -1.65f);
        [SerializeField, Min(0.1f)] private float companionFollowDistance = 1.1f;
        [SerializeField, Min(0.1f)] private float companionWalkSpeed = 4.5f;
        [SerializeField, Min(0.1f)] private float companionRunSpeed = 7.5f;
        [SerializeField, Min(0.1f)] private float companionAttackChaseSpeed = 6.5f;
        [SerializeField, Min(2f)] private float companionRecallDistance = 22f;
        [SerializeField, Min(0.05f)] private float companionSnapshotInterval = 0.1f;
        private float _domainCameraDistance = 48f;
        private readonly FeralisCombatSpacing _combatSpacing = new FeralisCombatSpacing();
        private int _duelSkillSlot = -1;

        [Header("Camera Orbit")]
        [SerializeField, Min(1f)] private float cameraDistance = 18f;
        [SerializeField, Min(0.1f)] private float cameraZoomStep = 2f;
        [SerializeField, Min(1f)] private float minimumCameraZoomDistance = 4f;
        [SerializeField, Min(1f)] private float maximumCameraZoomDistance = 36f;
        [SerializeField] private float cameraPivotHeight = 1.5f;
        [SerializeField, Range(20f, 100f)] private float cameraFieldOfView = 60f;
        [SerializeField, Range(10f, 80f)] private float cameraPitch = 42f;
        [SerializeField, Min(0.01f)] private float cameraSensitivity = 0.12f;
        [SerializeField, Range(0f, 80f)] private float minimumCameraPitch = 20f;
        [SerializeField, Range(10f, 89f)] private float maximumCameraPitch = 70f;
        [SerializeField, Min(0f)] private float cameraCollisionRadius = 0.25f;
        [SerializeField, Min(0.1f)] private float minimumCameraDistance = 2f;
        [SerializeField] private LayerMask cameraCollisionLayers = ~0;

        /// <summary>
        /// Both arrays have four entries, so any slot index used with them must be in the range 0
        /// to 3.
        /// </summary>
        private readonly InputAction[] _skillActions = new InputAction[4];
        private readonly float[] _nextServerSkillTimes = new float[4];

        /// <summary>
        /// These sets are static, so every controller in the process shares them.
        /// </summary>
        private static readonly HashSet<PlayerShardController> ObservedPlayers = new HashSet<PlayerShardController>();
        private static readonly HashSet<PlayerShardController> ServerPlayerSet = new HashSet<PlayerShardController>();
        /// <summary>
        /// The value -1 is the starting value, held until something assigns a target id or a queued
        /// slot.
        /// </summary>
        private int _serverAttackCommandTargetId = -1;
        private int _serverQueuedSkillSlot = -1;
        private readonly CompanionNavigation _companionNavigation = new CompanionNavigation();
        private Vector3 _lastCompanionDirection = Vector3.forward;

        /// <summary>
        /// Clears all server-driven motion: stick input, optionally the companion attack command,
        /// then click movement. Passing false keeps a companion attack running while the player
        /// stops.
        /// </summary>
        private void StopServerMovement(bool cancelCompanionAttack = true)
        {
            _serverMoveInput = Vector2.zero;
            // The timestamp is set together with the zero input, so the cleared input counts as
            // just received.
            _lastServerMoveInputTime = Time.time;
            if (cancelCompanionAttack)
            {
                CancelServerAttackCommand();
            }
            CancelServerClickMovement(true);

            // ResetPath and nextPosition are only valid on an enabled agent that is placed on a
            // NavMesh. Without this guard the input and command state is still cleared, but the
            // agent is left as it was.
            if (_navMeshAgent == null || !_navMeshAgent.enabled || !_navMeshAgent.isOnNavMesh)
            {
                return;
            }

            _navMeshAgent.ResetPath();
            _navMeshAgent.velocity = Vector3.zero;
            // Setting nextPosition to the transform snaps the agent's simulated position back to
            // the body, so it does not drift toward a stale target.
            _navMeshAgent.nextPosition = transform.position;
        }

        /// <summary>
        /// Run after the transform has been moved directly. It removes the agent's old path and
        /// momentum, sets a tight stopping distance, unpauses the agent, and sets the click
        /// destination to the current spot so that no earlier target stays pending.
        /// </summary>
        private void SynchronizeAgentAfterPlacement()
        {
            if (_navMeshAgent == null || !_navMeshAgent.enabled || !_navMeshAgent.isOnNavMesh)
            {
                return;
            }

            _navMeshAgent.ResetPath();
            _navMeshAgent.velocity = Vector3.zero;
            _navMeshAgent.nextPosition = transform.position;
            _navMeshAgent.stoppingDistance = 0.05f;
            _navMeshAgent.isStopped = false;
            _serverClickMoveDestination = transform.position;
        }

        /// <summary>
        /// Snaps a point onto the NavMesh within navMeshSampleRadius, using the agent's area mask
        /// when there is an agent. For example, a point 1 m above a walkable floor returns the
        /// nearest floor point. If nothing lies within the default 3 m radius, the requested point
        /// comes back unchanged, so callers may get an off-mesh position.
        /// </summary>
        private Vector3 ResolveNavMeshPosition(Vector3 requestedPosition)
        {
            return NavMesh.SamplePosition(
                requestedPosition,
                out NavMeshHit hit,
                navMeshSampleRadius,
                _navMeshAgent != null ? _navMeshAgent.areaMask : NavMesh.AllAreas)
                ? hit.position
                : requestedPosition;
        }

        /// <summary>
        /// Blank ids are dropped on the client, and non-local instances never send.
        /// </summary>
        public void RequestNpcTalk(string npcId)
        {
            if (_isLocalPlayer && !string.IsNullOrWhiteSpace(npcId))
            {
                RequestNpcTalkServerRpc(npcId);
            }
        }

        public void RequestNpcMissionAccept(string npcId, string missionId)
        {
            if (_isLocalPlayer && !string.IsNullOrWhiteSpace(npcId) && !string.IsNullOrWhiteSpace(missionId))
            {
                RequestNpcMissionAcceptServerRpc(npcId, missionId);
            }
        }

        public void RequestNpcMissionCompletion(string npcId, string missionId)
        {
            if (_isLocalPlayer && !string.IsNullOrWhiteSpace(npcId) && !string.IsNullOrWhiteSpace(missionId))
            {
                RequestNpcMissionCompletionServerRpc(npcId, missionId);
            }
        }

        /// <summary>
        /// Server-side check before any NPC action. It fails during a duel, when the id is unknown,
        /// or when the player is too far away, and npc stays null on failure.
        /// </summary>
        private bool TryResolveNpcInteraction(string npcId, out MissionNpcTarget npc)
        {
            npc = null;
            if (ServerInDuel)
            {
                return false;
            }

            if (!MissionNpcTarget.TryGetById(npcId, out var foundNpc) || foundNpc == null)
            {
                return false;
            }

            // The range is clamped to at least 0.25, so an NPC with range 0 still allows 0.25 m.
            // Squared distances avoid a square root: with range 3 and an NPC 4 m away, 16 > 9, so
            // the request is rejected and logged.
            float interactionRange = Mathf.Max(0.25f, foundNpc.InteractionRange);
            if ((foundNpc.transform.position - transform.position).sqrMagnitude > interactionRange * interactionRange)
            {
                Debug.LogWarning($"Client {Owner.ClientId} tried to interact with distant NPC '{npcId}'.");
                return false;
            }

            npc = foundNpc;
            return true;
        }

        /// <summary>
        /// The roster index is passed on without any range check on this side.
        /// </summary>
        public void RequestActiveFeralis(int rosterIndex)
        {
            if (_isLocalPlayer)
            {
                RequestActiveMonbudServerRpc(rosterIndex);
            }
        }

        /// <summary>
        /// Only the instance id is checked; the nickname is sent as given, including empty or null.
        /// </summary>
        public void RequestFeralisNickname(string instanceId, string nickname)
        {
            if (_isLocalPlayer && !string.IsNullOrWhiteSpace(instanceId))
            {
                RequestMonbudNicknameServerRpc(instanceId, nickname);
            }
        }

        /// <summary>
        /// Feeding is cancelled first, and only then is the new active companion broadcast to
        /// observers.
        /// </summary>
        public void ServerSetActiveFeralis(int definitionId, int rosterIndex, FeralisAppearanceData appearance)
        {
            CancelServerFeeding();
            ApplyActiveMonbudObserversRpc(definitionId, rosterIndex, appearance);
        }

        [ServerRpc]
        private void AchievementsServerRpc(int request, AchievementAction action, string id, long revision)
        {
            // Unscaled time keeps the 0.3 s window independent of Time.timeScale. A request at
            // 10.0 s sets the next allowed time to 10.3 s, so a request at 10.2 s is dropped
            // without any reply.
            if (Time.unscaledTime < _nextAchievementRequest)
            {
                return;
            }

            _nextAchievementRequest = Time.unscaledTime + 0.3f;
            // If validation fails below, this Invalid response with no entries is what the client
            // receives.
            var response = new AchievementSnapshot
            {
                Status = RewardStatus.Invalid,
                Entries = Array.Empty<AchievementEntrySnapshot>()
            };

            // The progression service is only consulted for an id of up to 64 characters, an
            // action that is a defined enum value, and a live service instance.
            if (id != null && id.Length <= 64 &&
                Enum.IsDefined(typeof(AchievementAction), action) &&
                PlayerProgressionService.Instance != null)
            {
                response = PlayerProgressionService.Instance.AchievementRequest(Owner, action, id, revision);
            }

            // The caller's request id is echoed back so the client can match this reply to its
            // request.
            response.RequestId = request;
            TargetAchievements(Owner, response);
            if (response.Status == RewardStatus.Unlocked)
            {
                _nextPublicInfo = 0f;
            }
        }

        [TargetRpc]
        private void TargetAchievements(NetworkConnection connection, AchievementSnapshot response)
        {
            // Headless batch-mode processes and non-local instances ignore the reply.
            if (!Application.isBatchMode && _isLocalPlayer)
            {
                AchievementsResponse?.Invoke(response);
            }
        }
    }
}
