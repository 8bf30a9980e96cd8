/*
 * Turns the local player's keyboard input into server RPCs for movement, basic attacks, skills and
 * companion run orders, and forwards menu requests (Feralis manager, market, rewards, social,
 * tamer) to server RPCs whose answers come back through static events. Movement passes through
 * SubmitMoveInput, which gates, clamps, converts to a camera-relative world direction and drops
 * repeats. `_awaitingNeutralMoveInput` is shared by the attack, profile and move handlers and
 * zeroes held keys while it is set. The server side finds a feeding approach point, cancels
 * feeding, handles portal travel and sends notification totals at most every three seconds, while
 * the client draws destination and attack-route markers.
 */
using System;
using System.Collections.Generic;
using SelroFen.Audio;
using SelroFen.Core;
using SelroFen.Enemies;
using SelroFen.Feralis;
using SelroFen.Gameplay;
using SelroFen.Inputs;
using SelroFen.Interest;
using SelroFen.Progression;
using SelroFen.Social;
using SelroFen.Trading;
using SelroFen.UI;
using SelroFen.Visuals;
using FishNet.Component.Transforming;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using GameKit.Dependencies.Utilities;

namespace SelroFen
{
    public sealed partial class PlayerShardController : NetworkBehaviour, IShardEntity
    {
        /// <summary>
        /// Searches up to eight compass headings around the food for a navmesh point where the
        /// agent can stand so that its feeding contact offset lands on the food. It returns the
        /// first point that passes every check, along with the heading the agent should face there.
        /// </summary>
        private static bool TryFindFeedingApproach(NavMeshAgent agent,
                FeralisDefinition definition, Vector3 food, out Vector3 approach,
                out Vector3 facing)
        {
            // Normalizing a near-zero vector gives zero, so when the agent stands over the food
            // the check below falls back to its current forward.
            Vector3 direction = Vector3.ProjectOnPlane(
                food - agent.transform.position, Vector3.up).normalized;
            if (direction.sqrMagnitude < 0.01f)
                direction = agent.transform.forward;
            // Only the horizontal part of the contact offset is used, so the approach point stays
            // at food height.
            Vector3 contact = Vector3.ProjectOnPlane(
                    definition.FeedingContactOffset, Vector3.up);
            // The queries use the agent's own type and area mask, so a sampled point is one this
            // agent can actually stand on.
            NavMeshQueryFilter filter = new()
            {
                agentTypeID = agent.agentTypeID,
                areaMask = agent.areaMask
            };
            // One path object is reused for every candidate instead of allocating one per try.
            NavMeshPath path = new NavMeshPath();
            for (int index = 0; index < 8; index++)
            {
                // Try either side of the direct line in turn, 45 degrees
                // further out on each step.
                var ring = (index + 1) / 2 * (index % 2 == 0 ? -1 : 1);
                // Traced for indices 0 to 7, ring becomes 0, 1, -1, 2, -2, 3, -3, 4, which gives
                // headings of 0, 45, -45, 90, -90, 135, -135 and 180 degrees around the direct
                // line.
                Vector3 outward = Quaternion.Euler(0f, ring * 45f, 0f) * direction;

                // The contact offset is rotated so the agent faces outward, then subtracted from
                // the food position. The result is where the agent's origin must be for its
                // contact point to sit on the food.
                Vector3 wanted = food - Quaternion.LookRotation(outward) * contact;
                // A candidate is rejected if no navmesh lies within 0.12 of it, or if the sampled
                // height differs from the food's by more than 0.25.
                if (NavMesh.SamplePosition(wanted,
                        out NavMeshHit sample, 0.12f, filter)
                        is false || Mathf.Abs(
                        sample.position.y - food.y) > 0.25f)
                {
                    continue;
                }
                // The sample must also lie within 0.05 horizontally of the wanted point, since
                // 0.05 squared is 0.0025. Otherwise the contact offset would miss the food.
                if (Vector3.ProjectOnPlane(sample.position - wanted,
                        Vector3.up).sqrMagnitude > 0.0025f) continue;
                // NavMesh.Raycast returns true when an edge blocks the straight line to the food.
                // The agent also needs a complete path from where it stands now.
                if (NavMesh.Raycast(sample.position, food,
                        out _, filter) || agent.CalculatePath(
                        sample.position, path) is false
                        || path.status != NavMeshPathStatus.PathComplete)
                {
                    continue;
                }
                approach = sample.position;
                facing = outward;
                return true;
            }
            // All eight headings failed, so both outputs are zeroed and the caller gets false.
            facing = Vector3.zero;
            approach = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Does nothing without an active meal. With notify set to false, only local state is
        /// cleared and observers are not told.
        /// </summary>
        private void CancelServerFeeding(bool notify = true)
        {
            if (_meal == null) return;
            // Eating is read before the meal is cleared, because afterwards there is nothing left
            // to ask.
            bool commandedMotion = _meal.Eating;
            ReleaseFeedingAlignment();
            _meal = null;
            _companionNavigation.Reset();
            if (notify is false || IsServerInitialized is false) return;
            // The snapshot is sent with its first flag false and an empty item id, so observers
            // can drop their food visual.
            ApplyFoodSnapshotObserversRpc(false, string.Empty,
                    Vector3.zero, Vector3.zero, false);
            // The companion is ordered back to Follow only if it had been moving under the meal's
            // command.
            if (commandedMotion) SetServerCompanionMotion(
                    FeralisCompanionOrder.Follow, false,
                    _lastCompanionDirection);
        }

        /// <summary>
        /// Reads `_meal` without a null check, so it may only be called while a meal is active.
        /// </summary>
        private void SendFoodSnapshot() => ApplyFoodSnapshotObserversRpc(true,
                _meal.ItemId, _meal.Position, _meal.Origin, _meal.Progress.Bitten);

        /// <summary>
        /// Losing focus releases the locked cursor and sends a forced stop, so the player does not
        /// keep walking while the window is in the background.
        /// </summary>
        private void OnApplicationFocus(bool hasFocus)
        {
            if (hasFocus) return;
            if (_cameraCursorLocked) ReleaseCameraCursor();
            SubmitMoveInput(Vector2.zero, true);
        }

        private void ConfigureMoveAction()
        {
            // Skipped in batch mode and on any repeat call. Both WASD and the arrow keys feed the
            // same Move action.
            if (Application.isBatchMode || _moveAction != null) return;
            _moveAction = new InputAction("Move");
            _moveAction.AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/w")
                .With("Down", "<Keyboard>/s")
                .With("Left", "<Keyboard>/a")
                .With("Right", "<Keyboard>/d");
            _moveAction.AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/upArrow")
                .With("Down", "<Keyboard>/downArrow")
                .With("Left", "<Keyboard>/leftArrow")
                .With("Right", "<Keyboard>/rightArrow");
            // Both performed and canceled go to one handler, which tells release apart from press.
            _moveAction.performed += OnMoveInputChanged;
            _moveAction.canceled += OnMoveInputChanged;
        }

        private void ConfigureAttackAction()
        {
            // Same batch-mode and repeat guard as the move action; F triggers the basic attack.
            if (Application.isBatchMode || _attackAction != null) return;
            _attackAction = new InputAction("Basic Attack",
                    InputActionType.Button, "<Keyboard>/f");
            _attackAction.performed += OnBasicAttackPerformed;
        }

        private void ConfigureRunAction()
        {
            // Same guard pattern; R sends the companion run order.
            if (Application.isBatchMode || _runAction != null) return;
            _runAction = new InputAction("Companion Run",
                    InputActionType.Button, "<Keyboard>/r");
            _runAction.performed += OnRunOrderPerformed;
        }

        private void ConfigureSkillActions()
        {
            // Slot 0 stands for the whole array: if it is already built, every slot is assumed
            // built.
            if (Application.isBatchMode || _skillActions[0] != null) return;
            for (int index = 0; index < _skillActions.Length; index++)
            {
                // The loop variable is copied so each lambda keeps its own slot. Slot 0 is bound
                // to the "1" key and to "numpad1".
                int capturedSlot = index;
                var action = new InputAction($"Skill {index + 1}",
                        InputActionType.Button);
                action.AddBinding($"<Keyboard>/{index + 1}");
                action.AddBinding($"<Keyboard>/numpad{index + 1}");
                action.performed += context => OnSkillPerformed(capturedSlot, context);
                _skillActions[index] = action;
            }
        }

        private void SetSkillActionsEnabled(bool enabled)
        {
            for (int index = 0; index < _skillActions.Length; index++)
            {
                // The null-conditional calls let this run in batch mode, where no actions are
                // created.
                if (enabled) _skillActions[index]?.Enable();
                else _skillActions[index]?.Disable();
            }
        }

        private void OnBasicAttackPerformed(InputAction.CallbackContext context)
        {
            // Input is ignored for remote copies, before the client starts, while chat is typing,
            // or outside the gameplay input profile.
            if (_isLocalPlayer is false || IsClientInitialized is false
                    || ChatService.IsTyping
                    || GameInputContext.Allows(GameInputProfile.Gameplay)
                    is false) return;
            StartAutoBasicAttack();
        }

        private void OnRunOrderPerformed(InputAction.CallbackContext context)
        {
            if (_isLocalPlayer is false || IsClientInitialized is false
                    || ChatService.IsTyping
                    || GameInputContext.Allows(GameInputProfile.Gameplay)
                    is false) return;
            // The run order is decided entirely by the server; the client only sends the request.
            RequestCompanionRunOrderServerRpc();
        }

        private void OnSkillPerformed(int slotIndex,
                InputAction.CallbackContext context)
        {
            // Same gate as the basic attack.
            if (_isLocalPlayer is false || IsClientInitialized is false
                    || ChatService.IsTyping
                    || GameInputContext.Allows(GameInputProfile.Gameplay)
                    is false) return;
            // Skills are routed in order. A domain fighter (Defender or Challenger) uses duel
            // skills first, then any player duel in its fighting phase. Otherwise the skill
            // targets the selected enemy, and with no selection nothing is sent.
            if (ClientDomain.Phase == DomainPhase.Fighting
                    && (ClientDomain.Role == DomainRole.Defender
                    || ClientDomain.Role == DomainRole.Challenger))
            {
                RequestDuelSkill(slotIndex);
                return;
            }
            if (ClientDuel.Phase == PlayerDuelPhase.Fighting)
            {
                RequestDuelSkill(slotIndex);
                return;
            }
            if (EnemyTargetController.TryGetSelectedObjectId(out var targetObjectId))
            {
                StopLocalMovementForAttack();
                PrepareAttackCommandRoute(targetObjectId);
                RequestSkillAttackServerRpc(targetObjectId, slotIndex);
            }
        }

        /// <summary>
        /// Public entry point, so it repeats the input gate itself. With no selected enemy it does
        /// nothing.
        /// </summary>
        public void StartAutoBasicAttack()
        {
            if (_isLocalPlayer is false || IsClientInitialized is false
                    || ChatService.IsTyping
                    || GameInputContext.Allows(GameInputProfile.Gameplay)
                    is false) return;
            if (EnemyTargetController.TryGetSelectedObjectId(out var targetObjectId))
            {
                StopLocalMovementForAttack();
                PrepareAttackCommandRoute(targetObjectId);
                RequestBasicAttackServerRpc(targetObjectId);
            }
        }

        /// <summary>
        /// Raises the neutral-input flag, so SubmitMoveInput zeroes held keys until the flag is
        /// cleared, then forces a stop and removes the click marker.
        /// </summary>
        private void StopLocalMovementForAttack()
        { _awaitingNeutralMoveInput = true; SubmitMoveInput(Vector2.zero, true); ClearClickDestinationMarker(); }
        private void OnMoveInputChanged(InputAction.CallbackContext context)
        {
            // On cancel, ReadValue is skipped and the input is taken as zero.
            Vector2 input = context.canceled
                    ? Vector2.zero : context.ReadValue<Vector2>();
            // Real keyboard movement replaces any click-to-move destination, so its marker is
            // removed.
            if (context.canceled is false && input.sqrMagnitude > 0.001f)
            {
                ClearClickDestinationMarker();
            }
            // Release always sends a forced stop. A press is zeroed when outside gameplay, while
            // typing or while awaiting neutral input, and it goes through repeat suppression.
            if (context.canceled) SubmitMoveInput(Vector2.zero, true);
            else SubmitMoveInput(GameInputContext.Allows(GameInputProfile.Gameplay)
                    && ChatService.IsTyping is false && _awaitingNeutralMoveInput is false
                    ? input : Vector2.zero);
        }

        private void OnChatTypingChanged(bool isTyping)
        {
            // Typing starts with a forced stop. When typing ends, movement resumes from whatever
            // keys are still held; the neutral-input flag is still enforced inside
            // SubmitMoveInput.
            Vector2 input = isTyping || _moveAction is null
                    || GameInputContext.Allows(GameInputProfile.Gameplay) is false
                    ? Vector2.zero : _moveAction.ReadValue<Vector2>();
            SubmitMoveInput(input, true);
        }

        private void OnInputProfileChanged(GameInputProfile profile)
        {
            if (_isLocalPlayer is false) return;
            // Leaving gameplay sets the neutral flag, releases the cursor, clears both markers,
            // cancels server-side automated movement and forces a stop.
            if (profile != GameInputProfile.Gameplay)
            {
                _awaitingNeutralMoveInput = true;
                ReleaseCameraCursor();
                ClearClickDestinationMarker();
                ClearAttackCommandRoute();
                if (IsClientInitialized) CancelAutomatedMovementServerRpc();
                SubmitMoveInput(Vector2.zero, true);
                return;
            }
            // Coming back to gameplay resumes held keys unless the neutral flag is still set.
            Vector2 input = _moveAction?.ReadValue<Vector2>() ?? Vector2.zero;
            SubmitMoveInput(_awaitingNeutralMoveInput
                    ? Vector2.zero : input, true);
        }

        /// <summary>
        /// Sends only from an initialized local player. With force set to false, a payload within
        /// 0.01 of the last one sent is dropped.
        /// </summary>
        private void SubmitMoveInput(Vector2 input, bool force = false)
        {
            if (_isLocalPlayer is false || IsClientInitialized is false)
                return;
            // Nonzero input is turned into zero when the active Feralis is defeated, inside a
            // domain, while the arena view is visible, or while awaiting neutral input.
            if (input.sqrMagnitude > 0.001f
                    && (IsLocalActiveFeralisDefeated() || ClientInDomain
                    || DomainArenaView.Instance?.IsVisible == true
                    || _awaitingNeutralMoveInput)) input = Vector2.zero;
            // Only magnitudes above 1 are scaled. A raw (1, 1) of about 1.414 becomes about
            // (0.707, 0.707).
            if (input.sqrMagnitude > 1f) input.Normalize();
            // The 2D input is turned into a world direction relative to the camera, and only its X
            // and Z are sent.
            Vector3 world = CameraRelativeDirection(input);
            Vector2 payload = new(world.x, world.z);
            // While a direction is still held, resend it at a fixed low
            // cadence. This recovers a lost RPC/replace snapshot without
            // making gameplay depend on FishNet's transport tick; stop
            // remains immediate and one-shot.
            if (force is false && Vector2.SqrMagnitude(
                    payload - _lastSubmittedMoveInput) < 0.0001f) return;
            // Recorded before sending, so the next repeat check compares against this payload.
            _lastSubmittedMoveInput = payload;
            // A zero payload sets the refresh time to 0, which leaves stops as a single message.
            _nextMovementInputRefreshTime = payload.sqrMagnitude > 0.001f
                ? Time.unscaledTime + movementInputRefreshSeconds : 0f;
            MoveServerRpc(payload);
        }

        /// <summary>
        /// The server's answer to a RequestFeralisManager, destined for
        /// the local player.
        /// </summary>
        public static event Action<FeralisManagerPage> ManagerResponse;

        /// <summary>
        /// Clears static subscribers when the subsystem registers at load, so no handlers carry
        /// over between play sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(
            RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetManagerEvents()
        {
            ManagerResponse = null;
        }

        /// <summary>Asks the server's authoritative manager for one page.
        /// The answer arrives as `ManagerResponse`.</summary>
        public void RequestFeralisManager(int requestId, int page,
                string search, bool favorites, int sort,
                FeralisManagerAction action, string instanceId,
                string nickname, bool favorite, long revision,
                long inventoryRevision)
        {
            // Only the local player sends; on other instances the call does nothing and no
            // ManagerResponse follows.
            if (_isLocalPlayer)
            {
                ManagerServerRpc(requestId, page, search, favorites,
                        sort, action, instanceId, nickname, favorite,
                        revision, inventoryRevision);
            }
        }

        /// <summary>Server's answer to RequestMarket, for the local
        /// player.</summary>
        public static event Action<MarketSnapshot> MarketResponse;

        /// <summary>
        /// Same static reset as the manager event.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(
            RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ClearMarketEvents() => MarketResponse = null;

        /// <summary>Asks the server's market for a snapshot; the answer
        /// arrives as MarketResponse.</summary>
        public void RequestMarket(int request, string npc,
                MarketAction action, string id, string give,
                long giveCount, string want, long wantCount,
                long inventoryRevision, long walletRevision,
                int page, bool mine, string filter)
        {
            // Only the local player sends; elsewhere no MarketResponse follows.
            if (_isLocalPlayer)
            {
                MarketServerRpc(request, npc, action, id, give, giveCount,
                        want, wantCount, inventoryRevision,
                        walletRevision, page, mine, filter);
            }
        }

        public NotificationSummary Notifications { get; private set; }
        /// <summary>
        /// Runs only for an active, authenticated owner with a session, and at most once every
        /// three unscaled seconds.
        /// </summary>
        private void UpdateNotificationSummary()
        {
            if (Owner == null || Owner.IsActive is false
                    || Owner.IsAuthenticated is false || _session == null
                    || Time.unscaledTime < _nextNotifications) return;
            // The timer moves forward before the service is asked, so a failed lookup also waits
            // the full three seconds.
            _nextNotifications = Time.unscaledTime + 3f;
            if (PlayerProgressionService.Instance == null
                    || PlayerProgressionService.Instance.TryNotificationSummary(
                    Owner, out NotificationSummary summary) is false) return;
            // Identical totals drive no UI; publish only a real change.
            if (_notificationsSent && _sentNotifications.Equals(summary)) return;
            // `_notificationsSent` marks the first send, so a first summary equal to the default
            // value is still delivered.
            _notificationsSent = true;
            _sentNotifications = summary;
            // Delivered only to the owning connection.
            TargetNotificationSummary(Owner, summary);
        }

        /// <summary>Set on the server while a portal travel is under
        /// way.</summary>
        public bool ServerPortalPending { get; private set; }

        public void RequestPortalTravel(string portalId)
        {
            // Portal requests are sent only from the initialized local player while the gameplay
            // profile is active.
            if (_isLocalPlayer && IsClientInitialized
                    && GameInputContext.Allows(GameInputProfile.Gameplay))
            {
                RequestPortalTravelServerRpc(portalId);
            }
        }

        /// <summary>
        /// A server-side check before travel begins. It requires no travel already pending, a
        /// travellable portal whose source area is this player's area, a player position within
        /// reach, and an undefeated tamer. When the progression service is missing, `is not true`
        /// treats the active Feralis as not defeated.
        /// </summary>
        public bool CanBeginServerPortal(AreaPortal portal)
            => IsServerInitialized && ServerPortalPending is false
            && portal != null && portal.CanTravel
            && portal.SourceArea == Shard.Area
            && portal.IsWithinReach(transform.position)
            && _serverTamerDefeated is false
            && PlayerProgressionService.Instance
                ?.IsActiveFeralisDefeated(Owner) is not true;

        /// <summary>
        /// Setting pending to true freezes the player: feeding is cancelled with notification,
        /// movement stops, and the companion agent's path and velocity are cleared. Setting it to
        /// false hands recovery to the life-state movement reset.
        /// </summary>
        public void SetServerPortalPending(bool pending)
        {
            ServerPortalPending = pending;
            if (pending)
            {
                CancelServerFeeding();
                StopServerMovement(true);
                // The path is reset only while the companion agent is on the navmesh.
                if (_serverCompanionAgent != null
                        && _serverCompanionAgent.isOnNavMesh)
                {
                    _serverCompanionAgent.ResetPath();
                    _serverCompanionAgent.velocity = Vector3.zero;
                }
                return;
            }
            ResetServerMovementAfterLifeStateChange();
        }

        private void ClearLocalIndicators()
        {
            if (_localIndicators == null) return;
            // The component is disabled first so it stops updating right away, because Destroy
            // only takes effect at the end of the frame.
            _localIndicators.enabled = false;
            Destroy(_localIndicators);
            _localIndicators = null;
        }

        /// <summary>
        /// The impact point is filled in even when the method returns false. A false result means
        /// the companion view has no visual bounds.
        /// </summary>
        public bool TryGetClientCombatImpactPoint(out Vector3 impactPoint)
        {
            var view = EnsureCompanionView();
            impactPoint = view.CombatImpactPoint;
            return view.TryGetVisualBounds(out _);
        }
        private void ShowClickDestinationMarker(Vector3 destination)
        {
            if (_destinationMarker == null)
            {
                // The marker and its route from this player are built only on the first call;
                // later calls just move the destination. An area mask of -1 means all areas when
                // there is no agent.
                _destinationMarker = MoveDestinationMarkerView.Create(destination,
                        destinationMarkerHeightOffset);
                _destinationMarker?.ShowRoute(transform,
                        _navMeshAgent == null ? -1 : _navMeshAgent.areaMask);
            }
            else
            {
                _destinationMarker.SetDestination(destination,
                        destinationMarkerHeightOffset);
            }
        }

        private void PrepareAttackCommandRoute(int targetObjectId)
        {
            // Any earlier route is cleared first, so only one attack target is tracked at a time.
            ClearAttackCommandRoute();
            if (Application.isBatchMode) return;
            // Only enemies observed in this player's shard are found; when none matches, nothing
            // is tracked.
            var target = NetworkEnemyController.FindObservedByObjectId(
                    targetObjectId, Shard);
            if (target != null)
            {
                _clientAttackCommandTarget = target;
                _attackRouteAwaitingSnapshot = true;
                // Allows two unscaled seconds for the awaiting flag to be cleared before the
                // update gives up on the route.
                _attackRouteRequestDeadline = Time.unscaledTime + 2f;
            }
        }

        private void UpdateAttackCommandRoute()
        {
            // The route is dropped when the target is gone, untargetable, inactive or in another
            // shard, when the active Feralis is defeated, or when the snapshot wait has passed its
            // deadline.
            if (_clientAttackCommandTarget == null
                    || _clientAttackCommandTarget.IsTargetable is false
                    || _clientAttackCommandTarget.gameObject.activeInHierarchy is false
                    || _clientAttackCommandTarget.Shard.Equals(Shard) is false
                    || IsLocalActiveFeralisDefeated()
                    || (_attackRouteAwaitingSnapshot && Time.unscaledTime
                    > _attackRouteRequestDeadline))
            {
                ClearAttackCommandRoute();
                return;
            }
            if (_attackRouteAwaitingSnapshot || _attackCommandRoute != null
                    || Application.isBatchMode) return;
            // Drawn once, as dashes from the companion's presentation transform, and only after
            // the snapshot wait has ended.
            _attackCommandRoute = CommandRouteView.Create(
                    EnsureCompanionView().PresentationTransform,
                    CommandRouteView.RouteStyle.Dashes,
                    _navMeshAgent == null ? -1 : _navMeshAgent.areaMask);
            // Create may return null, so the target is set only when a route exists.
            _attackCommandRoute?.SetTarget(_clientAttackCommandTarget.transform);
        }

        private void ClearAttackCommandRoute()
        {
            // Resets the target and the awaiting flag as well, so UpdateAttackCommandRoute goes
            // idle.
            if (_attackCommandRoute != null) _attackCommandRoute.Remove();
            _attackCommandRoute = null;
            _clientAttackCommandTarget = null;
            _attackRouteAwaitingSnapshot = false;
        }
        private void ClearClickDestinationMarker()
        {
            if (_destinationMarker == null) return;
            _destinationMarker.Remove();
            _destinationMarker = null;
        }

        private void ApplyLocalActiveFeralis()
        {
            // Only the local player applies the roster. When the roster is empty, definition 5
            // with a default appearance is shown and no healing effect is attached.
            if (_isLocalPlayer is false) return;
            var roster = FeralisRosterState.Members;
            int definitionId = 5;
            var appearance = default(FeralisAppearanceData);
            if (roster.Length > 0)
            {
                // The active index is clamped into the roster; an ActiveIndex of 4 with three
                // members picks index 2.
                int active = Mathf.Clamp(FeralisRosterState.ActiveIndex,
                        0, roster.Length - 1);
                definitionId = roster[active].DefinitionId;
                appearance = roster[active].Appearance;
            }
            EnsureCompanionView().SetIndividual(definitionId, appearance);
            if (Application.isBatchMode is false && roster.Length > 0)
            {
                var member = roster[Mathf.Clamp(
                        FeralisRosterState.ActiveIndex, 0, roster.Length - 1)];
                var avatar = EnsureCompanionView().Avatar;
                // The healing effect on the avatar is reused if one is there, otherwise added,
                // then pointed at the active member's health.
                var effect = avatar.TryGetComponent(out FeralisHealingShaderEffect existingEffect)
                        ? existingEffect : avatar.gameObject.AddComponent<FeralisHealingShaderEffect>();
                effect.ObserveHealth(member.InstanceId, member.DefinitionId,
                        member.CurrentHealth, member.MaximumHealth);
            }
        }

        private FeralisCompanionView EnsureCompanionView()
        {
            // Cached after the first call, reusing a view already on the object before adding a
            // new one.
            _companionView ??= TryGetComponent(out FeralisCompanionView existingView)
                    ? existingView : gameObject.AddComponent<FeralisCompanionView>();
            return _companionView;
        }

        private void DisableLegacyPlayerFeralisVisual()
        {
            // Disables the avatar view and hides the child named ActiveMonbudRoot, if present.
            if (_avatarView != null) _avatarView.enabled = false;
            Transform legacy = transform.Find("ActiveMonbudRoot");
            if (legacy != null) legacy.gameObject.SetActive(false);
        }

        /// <summary>Server's answer to RequestRewards for the local
        /// player.</summary>
        public static event Action<RewardPageSnapshot> RewardsResponse;

        /// <summary>
        /// Same static reset at subsystem registration.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(
            RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRewardsEvents() => RewardsResponse = null;

        /// <summary>Asks the server's rewards service; the answer
        /// arrives as RewardsResponse.</summary>
        public void RequestRewards(int request, int page,
                RewardTrack track, RewardAction action, string id,
                long revision)
        {
            if (_isLocalPlayer)
            {
                RewardsServerRpc(request, page, track, action, id, revision);
            }
        }

        /// <summary>Server's answer to RequestSocial, for the local
        /// player.</summary>
        public static event Action<SocialSnapshot> SocialReceived;

        /// <summary>A chat line the server relayed to this player, or
        /// party experience gained by its active Feralis.</summary>
        public static event Action<SocialChat> SocialChatReceived;

        [RuntimeInitializeOnLoadMethod(
            RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetSocialEvents()
        {
            // Both social events are cleared together.
            SocialReceived = null;
            SocialChatReceived = null;
        }

        /// <summary>Asks the server's social service for a snapshot or a
        /// change; the answer arrives as SocialReceived.</summary>
        public void RequestSocial(int request, SocialAction action,
                int code = 0)
        {
            // Unlike the manager, market and tamer requests, social requests also require the
            // client to be initialized.
            if (_isLocalPlayer && IsClientInitialized)
            {
                SocialServerRpc(request, action, code);
            }
        }

        public void RequestSocialChat(int recipient, bool party,
                string message)
        {
            // Chat goes out under the same local and initialized gate.
            if (_isLocalPlayer && IsClientInitialized)
            {
                SocialChatServerRpc(recipient, party, message);
            }
        }

        /// <summary>Server's answer to RequestTamer, for the local
        /// player.</summary>
        public static event System.Action<TamerResponse> TamerResponseReceived;

        /// <summary>
        /// Same static reset at subsystem registration.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(
            RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetTamerEvents() => TamerResponseReceived = null;

        /// <summary>Asks the server's tamer service for the current
        /// appearance or, with save, to store `appearance`; the answer
        /// arrives as TamerResponseReceived.</summary>
        public void RequestTamer(int request, bool save,
                TamerAppearance appearance, bool purchase = false,
                long revision = -1L, int price = -1)
        {
            // Only the local player sends; elsewhere no TamerResponseReceived follows.
            if (_isLocalPlayer)
            {
                TamerServerRpc(request, save, appearance, purchase,
                        revision, price);
            }
        }

        /// <summary>
        /// FishNet's Server attribute stops this from running off the server. The appearance is
        /// broadcast to observers.
        /// </summary>
        [Server]
        public void ServerSetTamer(TamerAppearance appearance)
        {
            ObserversTamer(appearance);
        }

        /// <summary>
        /// Base moveSpeed scaled by the progression multiplier for the player (the false argument),
        /// or by 1 when the service is missing.
        /// </summary>
        private float ServerMoveSpeed => moveSpeed
                * (PlayerProgressionService.Instance?.GetServerMovementSpeedMultiplier(
                        Owner, false) ?? 1f);

        /// <summary>
        /// The same multiplier lookup for the companion (the true argument), with 1 as the
        /// fallback.
        /// </summary>
        private float ServerCompanionSpeedMultiplier =>
                PlayerProgressionService.Instance?.GetServerMovementSpeedMultiplier(
                        Owner, true) ?? 1f;

        public static PlayerShardController LocalInstance { get; private set; }

        public ShardId Shard { get; private set; }

        /// <summary>
        /// Read-only view over the server's player set.
        /// </summary>
        public static IReadOnlyCollection<PlayerShardController> ServerPlayers
                => ServerPlayerSet;

        /// <summary>
        /// Combat uses the companion agent's position while that agent exists and is enabled, and
        /// falls back to the player's transform otherwise.
        /// </summary>
        public Vector3 ServerCombatPosition
                => _serverCompanionAgent == null
                || _serverCompanionAgent.enabled is false
                ? transform.position : _serverCompanionAgent.transform.position;
    }
}
