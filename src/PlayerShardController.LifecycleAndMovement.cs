/*
 * Runs the player object's network lifecycle and its movement, on both the owning client and the
 * server. When the client starts, the owner enables its input actions and subscribes to roster,
 * chat and input-profile events; Update then reads the stick each frame and sends it through
 * SubmitMoveInput. Click and guided moves snap the target onto the NavMesh, check a complete path
 * on the client and then ask the server to walk it. On the server, manual input drives
 * NavMeshAgent.Move from Update, and click paths advance on the network tick. The flag
 * _serverClickMoveActive decides which of the two owns the agent. After a respawn or a shard
 * placement, the neutral-input flags block movement until the stick is released.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SelroFen.Core;
using SelroFen.Enemies;
using SelroFen.Gameplay;
using SelroFen.Interest;
using SelroFen.Networking;
using SelroFen.Audio;
using SelroFen.Feralis;
using SelroFen.Inputs;
using SelroFen.Progression;
using SelroFen.Social;
using SelroFen.UI;
using SelroFen.Visuals;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Component.Transforming;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace SelroFen {
    public sealed partial class PlayerShardController : NetworkBehaviour, IShardEntity
    {
        /// <summary>
        /// Radius of the active combatant's shape at scale 1. When there is no progression service
        /// or no active combatant, ServerCombatDefinition passes null to the geometry helper.
        /// </summary>
        public float ServerCombatRadius
        {
            get
            {
                return FeralisCombatGeometry.Radius(
                    ServerCombatDefinition,
                    1f);
            }
        }
        /// <summary>
        /// Hit point sits 70% of the combatant's height above ServerCombatPosition; for example, a
        /// height of 2 places it 1.4 units up.
        /// </summary>
        public Vector3 ServerCombatImpactPoint
        {
            get
            {
                return ServerCombatPosition + Vector3.up * (
                    FeralisCombatGeometry.Height(
                        ServerCombatDefinition,
                        1f) * 0.7f);
            }
        }

        /// <summary>
        /// Looks up the active combatant for Owner through the progression service and keeps only
        /// the definition, discarding the instance and stats. Gives null if the service is missing
        /// or the lookup fails.
        /// </summary>
        private FeralisDefinition ServerCombatDefinition
        {
            get
            {
                FeralisDefinition definition;
                FeralisInstanceData instance;
                FeralisStats stats;
                return (PlayerProgressionService.Instance
                    && PlayerProgressionService.Instance
                        .TryGetActiveCombatant(
                        Owner,
                        out definition,
                        out instance,
                        out stats))
                    ? definition
                    : null;
            }
        }


        /// <summary>
        /// Order matters on a host, which runs both sides in one process. Local input is submitted
        /// first, then server interaction, and manual movement runs only where the server is
        /// initialized.
        /// </summary>
        private void Update()
        {
            UpdateLocalInput();
            UpdateServerPlayerInteraction();
            if (IsServerInitialized)
            {
                UpdateServerManualMovement(Time.deltaTime);
            }
        }

        /// <summary>
        /// Only the owning client reads input. The attack command route is updated before the
        /// gameplay/chat gate, so it keeps running while the player is typing or in another input
        /// profile.
        /// </summary>
        private void UpdateLocalInput()
        {
            if (!_isLocalPlayer) { return; }
            UpdateAttackCommandRoute();
            if (!SelroFen.Inputs.GameInputContext.Allows(
                    SelroFen.Inputs.GameInputProfile.Gameplay)
                || ChatService.IsTyping) { return; }
            UpdateCameraOrbitInput();
            Vector2 input = _moveAction?.ReadValue<Vector2>() ?? Vector2.zero;
            // After a life-state reset, input stays blocked until the stick returns near zero
            // (sqrMagnitude ≤ 0.001, magnitude about 0.03). A forced zero is then submitted to
            // clear the server's stale input.
            if (_awaitingNeutralMoveInput && input.sqrMagnitude <= 0.001f)
            {
                _awaitingNeutralMoveInput = false;
                SubmitMoveInput(Vector2.zero, true);
            }
            // A defeated active Feralis, being in a domain, or a still-pending neutral release
            // each send zero instead of the real stick.
            Vector2 sentInput = IsLocalActiveFeralisDefeated() || ClientInDomain ||
                _awaitingNeutralMoveInput
                ? Vector2.zero : input;
            // The refresh flag is set only for non-zero input once _nextMovementInputRefreshTime
            // has passed; zero input never asks for a refresh here.
            bool refresh = sentInput.sqrMagnitude > 0.001f && Time.unscaledTime >=
                _nextMovementInputRefreshTime;
            SubmitMoveInput(sentInput, refresh);
        }

        /// <summary>
        /// Every client copy joins ObservedPlayers, and copies that are not also the server disable
        /// their NavMeshAgent so only the server moves the agent. The rest runs only for the owner.
        /// Each event is removed before it is added, so a repeated start leaves one handler, not
        /// two.
        /// </summary>
        public override void OnStartClient()
        {
            base.OnStartClient();
            ObservedPlayers.Add(this);
            _isLocalPlayer = base.IsOwner;
            if (!base.IsServerInitialized && _navMeshAgent != null) { _navMeshAgent.enabled = false; }
            if (!_isLocalPlayer) { return; }
            LocalInstance = this;
            _playerCamera = ResolvePlayerCamera();
            ChannelSwitchService.Instance?.RegisterLocalPlayer(this);
            CurrentShardHud.Instance?.SetShard(Shard);
            FeralisRosterState.Changed -= ApplyLocalActiveFeralis;
            FeralisRosterState.Changed += ApplyLocalActiveFeralis;
            ChatService.TypingChanged -= OnChatTypingChanged;
            ChatService.TypingChanged += OnChatTypingChanged;
            SelroFen.Inputs.GameInputContext.Changed -= OnInputProfileChanged;
            SelroFen.Inputs.GameInputContext.Changed += OnInputProfileChanged;
            _moveAction?.Enable(); _attackAction?.Enable(); _runAction?.Enable();
            SetSkillActionsEnabled(true);
            // An initial forced zero is sent before the Feralis, indicators and world sync are set
            // up, so the server starts from no movement.
            SubmitMoveInput(Vector2.zero, true);
            ApplyLocalActiveFeralis();
            _localIndicators = LocalPlayerIndicatorController.CreateFor(this);
            StartCoroutine(RequestInitialWorldSyncWhenReady());
            LoadingScreenController.Instance?.NotifyAreaReady();
        }

        /// <summary>
        /// Waits 0.25 s of real time, which timeScale does not affect, then checks again that this
        /// is still the initialized local player. It gathers the distinct ObjectIds of spawned
        /// enemies, inactive ones included, and sends them for reconciliation;
        /// TargetConfirmInitialWorldSync logs the server's reply.
        /// </summary>
        private IEnumerator RequestInitialWorldSyncWhenReady()
        {
            yield return new WaitForSecondsRealtime(0.25f);
            if (!_isLocalPlayer || !base.IsClientInitialized) { yield break; }
            var knownEnemyObjectIds = UnityEngine.Object.FindObjectsByType<NetworkEnemyController>(
                    FindObjectsInactive.Include)
                .Where(enemy => enemy != null &&
                    enemy.NetworkObject != null &&
                    enemy.NetworkObject.IsSpawned)
                .Select(enemy => enemy.NetworkObject.ObjectId)
                .Distinct()
                .ToArray();
            Debug.Log(
                $"[EnemySync][Client] Requesting reconciliation with " +
                $"{knownEnemyObjectIds.Length} known enemies.", this);
            RequestInitialWorldSyncServerRpc(knownEnemyObjectIds);
        }
        /// <summary>
        /// The agent preset is applied before EnableAgentAtCurrentPosition so that sampling already
        /// uses the mask without the Jump area. Only then is the companion agent created, the
        /// player added to ServerPlayerSet and the tick subscribed.
        /// </summary>
        public override void OnStartServer()
        {
            base.OnStartServer();
            _notificationsSent = false; _nextNotifications = 0f;
            ResetChallengeSession();
            ApplyTownAgentPreset();
            if (_navMeshAgent != null) { _navMeshAgent.updatePosition = true; _navMeshAgent.updateRotation = true; }
            EnableAgentAtCurrentPosition("server");
            EnsureServerCompanionAgent(true);
            ServerPlayerSet.Add(this); base.TimeManager.OnTick += TimeManager_OnTick;
        }

        /// <summary>
        /// Teardown cancels the duel, flushes the saved location and clears pending feeding and
        /// companion actions before unsubscribing the tick. Queued attack target and skill slot go
        /// back to -1, meaning none. base.OnStopServer runs last.
        /// </summary>
        public override void OnStopServer()
        {
            FinishDuel(_serverDuel, null, PlayerDuelResult.Cancelled);
            PlayerProgressionService.Instance?.FlushPlayerLocation(this);
            ResetChallengeSession();
            CancelServerFeeding(false);
            CancelPendingCompanionAttack();
            base.TimeManager.OnTick -= TimeManager_OnTick;
            _serverMoveInput = Vector2.zero; _serverAttackCommandTargetId = -1; _serverQueuedSkillSlot = -1;
            _serverClickMoveActive = false;
            DestroyServerCompanionAgent(); ServerPlayerSet.Remove(this);
            base.OnStopServer();
        }

        /// <summary>
        /// Every copy clears notifications, its observed-player entry, the food view and the
        /// indicators. Only the owner also sends a final zero move before disabling its actions,
        /// closes its UI and unsubscribes. It releases LocalInstance only if that still points
        /// here.
        /// </summary>
        public override void OnStopClient()
        {
            Notifications = default; ObservedPlayers.Remove(this);
            if (_foodView != null) { _foodView.Clear(); }
            ClearLocalIndicators();
            if (_isLocalPlayer)
            {
                ClientDuel = default; DuelChanged?.Invoke(default);
                NpcChallengeView.Instance?.ForceClose(false);
                SelroFen.Inputs.GameInputContext.SetAreaTransferOpen(false);
                LoadingScreenController.Instance?.CancelLoading();
                SubmitMoveInput(Vector2.zero, true); _moveAction?.Disable(); _attackAction?.Disable(); _runAction?.Disable();
                SetSkillActionsEnabled(false);
                ChatService.TypingChanged -= OnChatTypingChanged;
                SelroFen.Inputs.GameInputContext.Changed -= OnInputProfileChanged;
                _companionView?.Avatar.ClearMovementInput();
                ChannelSwitchService.Instance?.UnregisterLocalPlayer(this);
                FeralisRosterState.Changed -= ApplyLocalActiveFeralis;
                ClearClickDestinationMarker();
                ClearAttackCommandRoute();
                ReleaseCameraCursor(); if (LocalInstance == this) { LocalInstance = null; }
            }
            _isLocalPlayer = false; _playerCamera = null; base.OnStopClient();
        }

        /// <summary>
        /// Unsubscribing again is harmless, since removing a handler that is not attached does
        /// nothing on a C# event. Each input action, including every skill action, is disposed here
        /// rather than only disabled.
        /// </summary>
        private void OnDestroy()
        {
            ClearLocalIndicators();
            ChatService.TypingChanged -= OnChatTypingChanged;
            SelroFen.Inputs.GameInputContext.Changed -= OnInputProfileChanged;
            _moveAction?.Dispose(); _attackAction?.Dispose(); _runAction?.Dispose();
            for (int i = 0; i < _skillActions.Length; i++) { _skillActions[i]?.Dispose(); }
            ClearClickDestinationMarker();
            ClearAttackCommandRoute();
        }

        /// <summary>
        /// Stores the server, session and shard as given, with no checks.
        /// </summary>
        public void ServerInitialize(ServerBootstrap server, PlayerSession session, ShardId shard)
        {
            _server = server; _session = session; Shard = shard;
        }

        /// <summary>
        /// Tunes the agent for town movement: a 0.05 stopping distance, high-quality avoidance, and
        /// off-mesh links that are not crossed automatically. GetAreaFromName returns -1 when there
        /// is no "Jump" area, so the mask is changed only when one exists. For example, area index
        /// 3 clears bit 8.
        /// </summary>
        private void ApplyTownAgentPreset()
        {
            if (_navMeshAgent == null) { return; }
            _navMeshAgent.radius = AgentRadius; _navMeshAgent.height = AgentHeight; _navMeshAgent.baseOffset = 0f;
            _navMeshAgent.speed = moveSpeed; _navMeshAgent.acceleration = 20f; _navMeshAgent.angularSpeed = rotationSpeed;
            _navMeshAgent.stoppingDistance = 0.05f; _navMeshAgent.autoBraking = true; _navMeshAgent.autoRepath = true;
            _navMeshAgent.autoTraverseOffMeshLink = false;
            _navMeshAgent.obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
            int jumpArea = NavMesh.GetAreaFromName("Jump");
            if (jumpArea >= 0) { _navMeshAgent.areaMask &= ~(1 << jumpArea); }
        }

        /// <summary>
        /// Returns true at once if the agent is already attached. Otherwise it samples within
        /// navMeshSampleRadius using the agent's own mask. It disables the agent, moves the
        /// transform to the hit and re-enables it so the agent binds at that spot. The context
        /// string only labels the error logs.
        /// </summary>
        private bool EnableAgentAtCurrentPosition(string context)
        {
            if (_navMeshAgent == null) { return false; }
            if (_navMeshAgent.enabled && _navMeshAgent.isOnNavMesh) { return true; }
            int mask = _navMeshAgent.areaMask;
            if (!NavMesh.SamplePosition(transform.position, out NavMeshHit hit, navMeshSampleRadius, mask))
            {
                Debug.LogError($"[Movement] Cannot place the {context} player on NavMesh at {transform.position}.", this);
                return false;
            }
            _navMeshAgent.enabled = false; transform.position = hit.position; _navMeshAgent.enabled = true;
            if (!_navMeshAgent.isOnNavMesh)
            {
                Debug.LogError($"[Movement] NavMeshAgent failed to attach for the {context} player at {hit.position}.", this);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The null-conditional check `!= true` also plays the gesture when the progression service
        /// is absent, because a null result is not true.
        /// </summary>
        public void ServerCelebrateMission()
        {
            if (!IsServerInitialized) { return; }
            if (PlayerProgressionService.Instance?
                .IsActiveFeralisDefeated(Owner) != true)
            {
                PlayTamerGestureObserversRpc(
                    true,
                    transform.position);
            }
        }

        /// <summary>
        /// Clears the local marker and route before asking the server to stop, so the client view
        /// does not wait on the round trip.
        /// </summary>
        public void CancelAutomatedMovement()
        {
            if (!_isLocalPlayer || !base.IsClientInitialized) { return; }
            ClearClickDestinationMarker();
            ClearAttackCommandRoute();
            CancelAutomatedMovementServerRpc();
        }

        /// <summary>
        /// Applies the same gates as keyboard movement. Hits are sorted by distance because the
        /// order from RaycastAll is not guaranteed. If the nearest hit yields no usable path, the
        /// next farther hit is tried.
        /// </summary>
        public bool TryStartClickMovement(Camera targetCamera, Vector2 screenPosition)
        {
            if (!_isLocalPlayer || !base.IsClientInitialized || targetCamera == null
                || ChatService.IsTyping
                || !SelroFen.Inputs.GameInputContext.Allows(
                    SelroFen.Inputs.GameInputProfile.Gameplay)
                || IsLocalActiveFeralisDefeated()
                || ClientInDomain || _awaitingNeutralMoveInput) { return false; }
            Ray pointerRay = targetCamera.ScreenPointToRay(screenPosition);
            RaycastHit[] hits = Physics.RaycastAll(
                pointerRay,
                clickMoveRayDistance,
                clickMoveSurfaceLayers,
                QueryTriggerInteraction.Ignore);
            if (hits.Length == 0) { return false; }
            foreach (RaycastHit hit in hits.OrderBy(candidate => candidate.distance))
            {
                if (TryStartAutomatedMovement(hit.point)) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Same gates as a click, minus the camera, for a position already in world space.
        /// </summary>
        public bool TryStartGuidedMovement(Vector3 worldPosition)
        {
            if (!_isLocalPlayer || !base.IsClientInitialized || ChatService.IsTyping
                || !SelroFen.Inputs.GameInputContext.Allows(
                    SelroFen.Inputs.GameInputProfile.Gameplay)
                || IsLocalActiveFeralisDefeated() || ClientInDomain ||
                _awaitingNeutralMoveInput) { return false; }
            return TryStartAutomatedMovement(worldPosition);
        }

        /// <summary>
        /// Snaps the request to the NavMesh, then plans from the attached agent, or from the
        /// transform when the agent is not attached. Partial or invalid paths, or paths whose
        /// corners cross the domain boundary, are rejected before the marker is shown and the
        /// server RPC is sent.
        /// </summary>
        private bool TryStartAutomatedMovement(Vector3 requestedPosition)
        {
            int mask = _navMeshAgent != null ? _navMeshAgent.areaMask : NavMesh.AllAreas;
            if (!NavMesh.SamplePosition(requestedPosition, out NavMeshHit hit, navMeshSampleRadius, mask))
            {
                return false;
            }
            NavMeshPath path = new NavMeshPath();
            bool calculated = _navMeshAgent != null && _navMeshAgent.enabled && _navMeshAgent.isOnNavMesh
                ? _navMeshAgent.CalculatePath(hit.position, path)
                : NavMesh.CalculatePath(transform.position, hit.position, mask, path);
            if (!calculated || path.status != NavMeshPathStatus.PathComplete) { return false; }
            if (DomainArenaBoundary.BlocksPath(this, path.corners, false)) { NotifyDomainBoundary(); return false; }
            ShowClickDestinationMarker(hit.position);
            RequestClickMovementServerRpc(hit.position);
            return true;
        }

        /// <summary>
        /// Skipped in batch mode and on remote copies. The enemy's avatar counts only when the
        /// enemy is in this player's shard, and avatars taller than 4 choose the other combat cue.
        /// The magic impact sound plays at 70% of the enemy's combat height.
        /// </summary>
        private void UpdateCombatAudio(
            int enemyObjectId,
            bool magicalImpact)
        {
            if (Application.isBatchMode || !_isLocalPlayer)
            {
                return;
            }

            NetworkEnemyController enemy =
                EnemyRegistry.Client.Find(enemyObjectId);
            FeralisAvatarView enemyAvatar =
                enemy != null && enemy.Shard.Equals(Shard)
                    ? enemy.GetComponent<FeralisAvatarView>()
                    : null;
            FeralisAudioDirector.Combat(
                enemyAvatar != null &&
                enemyAvatar.CombatHeight > 4f);
            if (magicalImpact && enemyAvatar != null)
            {
                FeralisAudioService.At(
                    "Combat_MagicImpact_Medium",
                    enemy.transform.position +
                        Vector3.up * (enemyAvatar.CombatHeight * 0.7f),
                    0.7f);
            }
        }

        /// <summary>
        /// The agent speed is refreshed from ServerMoveSpeed on every tick. A defeated active
        /// Feralis runs only the grief tick, which skips companion and click movement. A pending
        /// portal or an unattached agent skips everything.
        /// </summary>
        private void TimeManager_OnTick()
        {
            if (ServerPortalPending) { return; }
            if (_navMeshAgent == null || !_navMeshAgent.enabled || !_navMeshAgent.isOnNavMesh) { return; }
            _navMeshAgent.speed = ServerMoveSpeed;
            if (PlayerProgressionService.Instance?.IsActiveFeralisDefeated(Owner) == true)
            {
                TickServerGrief();
                return;
            }
            TickServerCompanion();
            TickServerClickMovement();
        }

        /// <summary>
        /// Skipped while a click path owns the agent. Non-zero input older than
        /// movementInputTimeoutSeconds stops movement. Delta is clamped to 0.1 s: at speed 5, a 0.5
        /// s hitch moves 0.5 units instead of 2.5. The boundary is checked before Move, and
        /// rotation turns at most rotationSpeed degrees per second.
        /// </summary>
        private void UpdateServerManualMovement(float delta)
        {
            if (ServerPortalPending || _serverClickMoveActive || _navMeshAgent == null || !_navMeshAgent.enabled
                || !_navMeshAgent.isOnNavMesh || PlayerProgressionService.Instance?.IsActiveFeralisDefeated(Owner) == true) { return; }
            if (_serverMoveInput.sqrMagnitude > 0.001f && Time.time - _lastServerMoveInputTime > movementInputTimeoutSeconds)
            {
                StopServerMovement(false);
                return;
            }
            Vector3 movement = new Vector3(_serverMoveInput.x, 0f, _serverMoveInput.y);
            float actualDelta = Mathf.Clamp(delta, 0f, 0.1f);
            Vector3 displacement = movement * (ServerMoveSpeed * actualDelta);
            if (DomainArenaBoundary.Blocks(this, transform.position,
                transform.position + displacement, true))
            {
                NotifyDomainBoundary();
                return;
            }
            _navMeshAgent.Move(displacement);
            if (movement.sqrMagnitude > 0.001f)
            {
                Quaternion target = Quaternion.LookRotation(movement, Vector3.up);
                transform.rotation = Quaternion.RotateTowards(transform.rotation, target, rotationSpeed * actualDelta);
            }
        }

        /// <summary>
        /// Returns true while a click move is still in progress, including while the path is being
        /// computed. Arrival uses the larger stopping distance plus 0.05; for example, 0.3 and 0.05
        /// give 0.35. When the agent has no path, the flat distance to the stored destination is
        /// used instead.
        /// </summary>
        private bool TickServerClickMovement()
        {
            if (!_serverClickMoveActive || _navMeshAgent == null || !_navMeshAgent.enabled || !_navMeshAgent.isOnNavMesh)
            {
                return false;
            }
            if (_navMeshAgent.pathPending) { return true; }
            if (_navMeshAgent.pathStatus != NavMeshPathStatus.PathComplete)
            {
                CancelServerClickMovement(true);
                return false;
            }
            float arrivalDistance = Mathf.Max(clickMoveStoppingDistance + 0.05f, _navMeshAgent.stoppingDistance + 0.05f);
            Vector3 remaining = _serverClickMoveDestination - transform.position;
            remaining.y = 0f;
            bool arrived = _navMeshAgent.remainingDistance <= arrivalDistance ||
                (!_navMeshAgent.hasPath && remaining.sqrMagnitude <= arrivalDistance * arrivalDistance);
            if (!arrived) { return true; }
            CancelServerClickMovement(true);
            return false;
        }

        /// <summary>
        /// Does nothing if no click move is active. It restores the preset 0.05 stopping distance,
        /// which a click move may have changed, and zeroes velocity. The owner is told only when
        /// its connection is still valid.
        /// </summary>
        private void CancelServerClickMovement(bool notifyOwner)
        {
            if (!_serverClickMoveActive)
            {
                return;
            }
            _serverClickMoveActive = false;
            if (_navMeshAgent != null && _navMeshAgent.enabled && _navMeshAgent.isOnNavMesh)
            {
                _navMeshAgent.ResetPath();
                _navMeshAgent.stoppingDistance = 0.05f;
                _navMeshAgent.velocity = Vector3.zero;
            }
            if (notifyOwner && Owner.IsValid)
            {
                TargetClickMovementEnded(Owner);
            }
        }

        /// <summary>
        /// Blank or whitespace spawn ids never leave the client.
        /// </summary>
        public void RequestWorldItemPickup(string spawnId)
        {
            if (!_isLocalPlayer || string.IsNullOrWhiteSpace(spawnId)) { return; }
            RequestWorldItemPickupServerRpc(spawnId);
        }

        /// <summary>
        /// Forwards the request as given for the local player; quantity and revision are not
        /// checked here.
        /// </summary>
        public void RequestInventoryAction(
            string itemId,
            long quantity,
            long revision,
            bool use)
        {
            if (_isLocalPlayer)
            {
                RequestInventoryActionServerRpc(
                    itemId,
                    quantity,
                    revision,
                    use);
            }
        }

        /// <summary>
        /// Only logs the server's reconciliation counts on the owning client.
        /// </summary>
        [FishNet.Object.TargetRpc]
        public void TargetConfirmInitialWorldSync(NetworkConnection connection, int totalEnemies,
            int visibleEnemies, int resentEnemies)
        {
            Debug.Log($"[EnemySync][Client] Server reconciliation complete: totalEnemies={totalEnemies}, " +
                      $"visibleBeforeSync={visibleEnemies}, resentByServer={resentEnemies}.", this);
        }

        /// <summary>
        /// Cancels the duel and feeding, switches shard and clears the grief and defeat flags
        /// before moving the player. Warp is tried while the agent is attached. If it fails, the
        /// transform is set with the agent off and then reattached. The new pose is forced out and
        /// sent to the owner, followed by the shard's area and channel.
        /// </summary>
        public void ServerPlaceInShard(ShardId shard, Vector3 position)
        {
            FinishDuel(_serverDuel, null, PlayerDuelResult.Cancelled);
            CancelServerFeeding(true);
            Shard = shard; _nextPublicInfo = 0f;
            _serverGriefApproaching = false;
            _serverTamerDefeated = false;
            ResetServerMovementAfterLifeStateChange();
            Vector3 placement = ResolveNavMeshPosition(position);
            if (_networkTransform == null) { _networkTransform = GetComponent<NetworkTransform>(); }
            _networkTransform?.Teleport();
            if (_navMeshAgent != null && _navMeshAgent.enabled && _navMeshAgent.isOnNavMesh)
            {
                _navMeshAgent.isStopped = true;
                _navMeshAgent.ResetPath();
                if (!_navMeshAgent.Warp(placement))
                {
                    _navMeshAgent.enabled = false;
                    transform.position = placement;
                    EnableAgentAtCurrentPosition("server placement");
                }
            }
            else
            {
                transform.position = placement;
                EnableAgentAtCurrentPosition("server placement");
            }
            SynchronizeAgentAfterPlacement();
            EnsureServerCompanionAgent(true);
            _networkTransform?.ForceSend();
            TargetResetNavigationAfterPlacement(
                Owner,
                transform.position,
                transform.rotation);
            TargetApplyShard(Owner, shard.Area, shard.Channel);
        }

        /// <summary>
        /// Only the initialized local player sends the request.
        /// </summary>
        public void RequestRespawn()
        {
            if (_isLocalPlayer && base.IsClientInitialized)
            {
                RequestRespawnServerRpc();
            }
        }

        /// <summary>
        /// Sets the neutral-input wait so a key held from before does not carry over. Resets the
        /// refresh time so the first new input refreshes at once, and submits a forced zero.
        /// </summary>
        private void ResetLocalMovementAfterLifeStateChange()
        {
            _awaitingNeutralMoveInput = true;
            _lastSubmittedMoveInput = Vector2.zero;
            _nextMovementInputRefreshTime = 0f;
            ClearClickDestinationMarker();
            ClearAttackCommandRoute();
            ReleaseCameraCursor();
            _companionView?.Avatar.ClearMovementInput();
            SubmitMoveInput(Vector2.zero, true);
        }

        /// <summary>
        /// Server-side match of the local reset: it waits for neutral input and stops movement with
        /// the flag set to true.
        /// </summary>
        private void ResetServerMovementAfterLifeStateChange()
        {
            _serverAwaitingNeutralMoveInput = true;
            StopServerMovement(true);
        }
    }
}
