/*
 * Covers the local player's orbit camera, the client requests that are forwarded to server RPCs,
 * and several server-side entry points for challenges and combat. On the owning client,
 * UpdateCameraOrbitInput changes yaw, pitch and zoom, and LateUpdate uses them each frame to place
 * the camera, either framing a visible domain arena or orbiting behind the player. The public
 * Request methods send their RPC only on the local player's instance. On the server,
 * HandleChallenge checks the request, the area, combat state and progression before it creates or
 * advances a throttled per-player challenge session. ServerReceiveEnemyAttack applies a checked
 * enemy hit to the active Feralis and starts grief when the Feralis dies.
 */
using System.Security.Cryptography;
using FishNet.Component.Transforming;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using SelroFen.Challenges;
using SelroFen.Config;
using SelroFen.Core;
using SelroFen.Enemies;
using SelroFen.Feralis;
using SelroFen.Gameplay;
using SelroFen.Interest;
using SelroFen.Items;
using SelroFen.Missions;
using SelroFen.Networking;
using SelroFen.Progression;
using SelroFen.UI;
using SelroFen.Visuals;
using SelroFen.Optimization;
using UnityEngine.InputSystem;
using System;
using Random = UnityEngine.Random;
using TMPro;

namespace SelroFen
{
    [RequireComponent(typeof(NavMeshAgent))]
    public sealed partial class PlayerShardController : NetworkBehaviour, IShardEntity
    {
        /// <summary>
        /// The session and the NPC it was started with are set and cleared together, so
        /// _challengeNpc identifies which NPC owns _challengeSession.
        /// </summary>
        IChallengeSession _challengeSession;
        ChallengeNpc _challengeNpc;
        DomainRun _domain;
        DomainRun.Fighter _domainFighter;
        float _domainRequestAt;
        float _domainBoundaryNoticeAt;
        Duel _serverDuel;
        float _nextDuelInvite;
        float _nextPublicInfo;
        float _nextDuelAttack;
        float _nextDuelSkill;
        Coroutine _duelStrike;
        string _duelAnimalId;
        int _duelHealth;
        FeralisStats _duelStats;
        FeralisDefinition _duelDefinition;
        Meal _meal;
        float _feedingCombatUntil;
        CompanionFoodView _foodView;
        const float FoodTossSeconds = 0.55f;
        const float FoodLifetimeSeconds = 120f;
        const float FoodOwnerLeash = 12f;
        float _nextManagerRequest;
        float _nextMarketRequest;
        NotificationSummary _sentNotifications;
        float _nextNotifications;
        bool _notificationsSent;
        float _nextPortalRequest;
        LocalPlayerIndicatorController _localIndicators;
        float _nextRewardsRequest;
        float _nextSocialAction;
        float _nextSocialChat;
        float _nextTamerRequest;
        const float AgentRadius = 0.35f;
        const float AgentHeight = 1.75f;
        float _nextItemPickupTime;
        float _nextInventoryActionTime;
        /// <summary>
        /// Serialized starting yaw. Orbit input keeps it in [0, 360), and both the camera and
        /// CameraRelativeDirection read it.
        /// </summary>
        [SerializeField] float cameraYaw;
        NavMeshAgent _navMeshAgent;
        NetworkTransform _networkTransform;
        Camera _playerCamera;
        ServerBootstrap _server;
        PlayerSession _session;
        bool _isLocalPlayer;
        bool _cameraCursorLocked;
        FeralisAvatarView _avatarView;
        FeralisCompanionView _companionView;
        TamerAvatarView _tamerView;
        NavMeshAgent _serverCompanionAgent;
        GameObject _serverCompanionMotor;
        InputAction _moveAction;
        InputAction _attackAction;
        InputAction _runAction;
        Vector2 _lastSubmittedMoveInput;
        Vector2 _serverMoveInput;
        bool _awaitingNeutralMoveInput;
        bool _serverAwaitingNeutralMoveInput;
        float _nextMovementInputRefreshTime;
        float _lastServerMoveInputTime;
        float _nextServerBasicAttackTime;
        Coroutine _pendingCompanionAttack;
        float _nextCompanionRebindTime;
        bool _serverAttackCommandVisualMoving;
        bool _serverClickMoveActive;
        Vector3 _serverClickMoveDestination;
        MoveDestinationMarkerView _destinationMarker;
        CommandRouteView _attackCommandRoute;
        NetworkEnemyController _clientAttackCommandTarget;
        bool _attackRouteAwaitingSnapshot;
        float _attackRouteRequestDeadline;
        bool _serverRunOrder;
        float _nextCompanionSnapshotTime;
        FeralisCompanionOrder _lastCompanionOrder;
        bool _lastCompanionMoving;
        bool _serverGriefApproaching;
        bool _serverTamerDefeated;
        float _serverGriefDeadline;
        float _nextTamerCommandTime;
        bool _stateFlagPrimary;
        bool _stateFlagSecondary;

        public static event Action<AchievementSnapshot> AchievementsResponse;

        /// <summary>
        /// With domain reload disabled, static events keep their subscribers between play sessions,
        /// so they are cleared at subsystem registration before any scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetAchievementEvents() => AchievementsResponse = null;

        float _nextAchievementRequest;
        /// <summary>
        /// On instances that are not the local player this quietly does nothing, and the caller
        /// gets no response event.
        /// </summary>
        public void RequestAchievements(int request, AchievementAction action, string id, long revision)
        {
            if (_isLocalPlayer) AchievementsServerRpc(request, action, id, revision);
        }

        public static event Action<ChallengeSnapshot> ChallengeResponse;

        float _nextConversionRequest;
        public static event Action<FeralisReservePage> ConverterResponse;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetConverterEvents() => ConverterResponse = null;

        /// <summary>
        /// Sends the current InventoryState.Revision along with the caller's collection revision.
        /// The default of -1 for collectionRevision and an empty reserveInstanceId are passed as
        /// they are.
        /// </summary>
        public void RequestConverter(string npcId, int requestId, int page, int definitionId = 0, string reserveInstanceId = "", long collectionRevision = -1)
        {
            if (_isLocalPlayer) ConverterServerRpc(npcId, requestId, page, definitionId, reserveInstanceId, InventoryState.Revision, collectionRevision);
        }

        /// <summary>
        /// The first configured area whose id matches Shard.Area (ignoring case) decides the
        /// result, by an exact comparison of its scene name with the NPC's scene. With no config or
        /// no matching area, the NPC counts as out of area.
        /// </summary>
        bool NpcInCurrentArea(MissionNpcTarget npc)
        {
            AreaDefinition[] areas = ServerBootstrap.Instance?.Config?.areas;
            if (areas == null) return false;
            foreach (AreaDefinition definition in areas)
                if (string.Equals(definition.id, Shard.Area, StringComparison.OrdinalIgnoreCase))
                    return string.Equals(definition.sceneName, npc.gameObject.scene.name, StringComparison.Ordinal);
            return false;
        }

        /// <summary>
        /// Returns the first blocking reason key in a fixed order, or an empty string when travel
        /// is allowed. For example, a player who is in a duel and also defeated gets
        /// "atlas.combat", because the duel check comes first.
        /// </summary>
        public string AtlasTravelBlockReason {
            get {
                if (!IsServerInitialized) return "atlas.unavailable";
                if (ServerInDuel || ServerInDomain) return "atlas.combat";
                if (_serverTamerDefeated) return "atlas.defeated";
                if (PlayerProgressionService.Instance?.IsActiveFeralisDefeated(Owner) == true) return "atlas.feralis_defeated";
                // An active attack target id, a queued companion attack or an unexpired
                // feeding-combat window all count as combat, as they do in HandleChallenge.
                if (_serverAttackCommandTargetId >= 0 || _pendingCompanionAttack != null || Time.time < _feedingCombatUntil) return "atlas.combat";
                return string.Empty;
            }
        }
        public bool CanUseAtlasTravel => string.IsNullOrEmpty(AtlasTravelBlockReason);
        /// <summary>
        /// Needs both local ownership and an initialized client. If no point is given, the server
        /// receives "entry".
        /// </summary>
        public void RequestAtlasTravel(string area, string pointId = "entry")
        {
            if (_isLocalPlayer && IsClientInitialized) AtlasTravelServerRpc(area, pointId);
        }
        public void RequestMapTravel(string area, Vector3 position)
        {
            if (_isLocalPlayer && IsClientInitialized) MapTravelServerRpc(area, position);
        }
        public void GetClientCameraSubjectBounds(out Bounds tamer, out Bounds companion, out bool hasCompanion)
        {
            // Fallback box centred half of AgentHeight (0.875) above the feet and 0.6 wide. It is
            // replaced by the tamer view's visual bounds when those are available.
            tamer = new Bounds(transform.position + Vector3.up * 0.875f, new Vector3(.6f, AgentHeight, .6f));
            if (_tamerView != null && _tamerView.TryGetVisualBounds(out Bounds tamerBounds)) tamer = tamerBounds;
            companion = default;
            // When there is no companion view or no visual bounds, companion stays default and
            // hasCompanion is false.
            hasCompanion = _companionView != null && _companionView.TryGetVisualBounds(out companion);
        }

        /// <summary>
        /// True only if the arena view is visible, an active arena is registered under its rules
        /// id, and that arena belongs to this shard's area.
        /// </summary>
        bool DomainCameraActive =>
            DomainArenaView.Instance != null && DomainArenaView.Instance.IsVisible &&
            DomainArena.Active.TryGetValue(DomainArenaView.Instance.rules.id, out DomainArena arena) && arena.rules.area == Shard.Area;

        /// <summary>
        /// Runs after Update so the camera follows the player's final position for the frame. It
        /// looks up the camera again whenever the cached one is missing or disabled.
        /// </summary>
        void LateUpdate()
        {
            if (!_isLocalPlayer) return;
            if (_playerCamera == null || !_playerCamera.isActiveAndEnabled) _playerCamera = ResolvePlayerCamera();
            if (_playerCamera == null) return;
            if (DomainCameraActive)
            {
                DomainArena arena = DomainArena.Active[DomainArenaView.Instance.rules.id];
                // The arena view tilts the orbit pitch down by 10 degrees and clamps it to 50–65,
                // so a pitch of 45 becomes 55. The arena adds its own yaw offset.
                Quaternion domainRotation = Quaternion.Euler(Mathf.Clamp(cameraPitch + 10f, 50f, 65f), cameraYaw + arena.cameraYawOffset, 0f);
                // 0.3926991 rad is half of the 45-degree field of view set below, so this is the
                // visible height at the arena distance. At a distance of 40 it is about 33.1.
                float frustumHeight = 2f * _domainCameraDistance * Mathf.Tan(0.3926991f);
                // Moves the focus right by 13.75% of the visible width. At 16:9 with a height of
                // 33.1, the width is about 58.9 and the shift about 8.1, so the combat centre sits
                // left of screen centre.
                Vector3 focus = arena.CombatCenter + Vector3.up * 1.5f + domainRotation * Vector3.right * (frustumHeight * _playerCamera.aspect * 0.1375f);
                _playerCamera.fieldOfView = 45f;
                _playerCamera.transform.SetPositionAndRotation(focus - domainRotation * Vector3.forward * _domainCameraDistance, domainRotation);
                return;
            }
            // The orbit camera sits behind the pivot along the rotation's back direction, at a
            // distance that collisions may shorten.
            Quaternion rotation = Quaternion.Euler(cameraPitch, cameraYaw, 0f);
            Vector3 pivot = transform.position + Vector3.up * cameraPivotHeight;
            Vector3 direction = -(rotation * Vector3.forward);
            float distance = ResolveCameraDistance(pivot, direction);
            Transform cameraTransform = _playerCamera.transform;
            _playerCamera.fieldOfView = cameraFieldOfView;
            cameraTransform.SetPositionAndRotation(pivot + direction * distance, rotation);
        }

        void UpdateCameraOrbitInput()
        {
            Mouse mouse = Mouse.current;
            if (mouse == null) return;
            // Zoom only applies when the cursor is captured, when there is no EventSystem, or when
            // the pointer is not over UI, so scrolling a UI panel does not zoom.
            if (_cameraCursorLocked || EventSystem.current == null || !EventSystem.current.IsPointerOverGameObject())
            {
                float scroll = mouse.scroll.ReadValue().y;
                // In platform-specific scroll mode the raw wheel values are divided by 120 to
                // bring them down to the step units used below.
                if (InputSystem.settings.scrollDeltaBehavior == InputSettings.ScrollDeltaBehavior.KeepPlatformSpecificInputRange) scroll /= 120f;
                if (!Mathf.Approximately(scroll, 0f))
                {
                    float minimumZoom = Mathf.Max(minimumCameraDistance, minimumCameraZoomDistance);
                    // Arena zoom has its own 36–56 range. The normal upper bound is never below
                    // the lower bound, so a maximum zoom of 2.5 with a minimum of 3 clamps to
                    // exactly 3.
                    if (DomainCameraActive) _domainCameraDistance = Mathf.Clamp(_domainCameraDistance - scroll * cameraZoomStep, 36f, 56f);
                    else cameraDistance = Mathf.Clamp(cameraDistance - scroll * cameraZoomStep, minimumZoom, Mathf.Max(minimumZoom, maximumCameraZoomDistance));
                }
            }
            // Right-click captures the cursor, holding it rotates the camera, and releasing it
            // frees the cursor again.
            if (mouse.rightButton.wasPressedThisFrame) CaptureCameraCursor();
            if (_cameraCursorLocked && mouse.rightButton.isPressed)
            {
                Vector2 delta = mouse.delta.ReadValue();
                cameraYaw = Mathf.Repeat(cameraYaw + delta.x * cameraSensitivity, 360f);
                cameraPitch = Mathf.Clamp(cameraPitch - delta.y * cameraSensitivity, minimumCameraPitch, maximumCameraPitch);
                // Submits the held move input again after the yaw changes, so that movement that
                // depends on the camera keeps up with the turn.
                if (_moveAction != null) SubmitMoveInput(_moveAction.ReadValue<Vector2>(), false);
            }
            if (mouse.rightButton.wasReleasedThisFrame) ReleaseCameraCursor();
        }

        /// <summary>
        /// Uses yaw only, so the direction stays flat whatever the pitch. Diagonal key input (1,1)
        /// has length 1.414 and is normalized to 1, while analog input shorter than 1 keeps its
        /// length.
        /// </summary>
        Vector3 CameraRelativeDirection(Vector2 input)
        {
            Quaternion yaw = Quaternion.Euler(0f, cameraYaw, 0f);
            Vector3 forward = yaw * Vector3.forward;
            Vector3 direction = yaw * Vector3.right * input.x + forward * input.y;
            return direction.sqrMagnitude > 1f ? direction.normalized : direction;
        }

        float ResolveCameraDistance(Vector3 pivot, Vector3 cameraDirection)
        {
            // A collision radius of zero or less turns camera collision off.
            if (cameraCollisionRadius <= 0f) return cameraDistance;
            DynamicSceneVisibilityController visibility = _playerCamera != null ? _playerCamera.GetComponent<DynamicSceneVisibilityController>() : null;
            // When an active visibility controller is on the camera, it decides the distance
            // instead of the plain sphere cast.
            if (visibility != null && visibility.isActiveAndEnabled)
                return visibility.ResolveSolidCameraDistance(pivot, cameraDirection, cameraCollisionRadius, cameraDistance, minimumCameraDistance, cameraCollisionLayers);
            if (!Physics.SphereCast(pivot, cameraCollisionRadius, cameraDirection, out RaycastHit hit, cameraDistance, cameraCollisionLayers, QueryTriggerInteraction.Ignore))
                return cameraDistance;
            // The camera stops one radius short of the hit, within the minimum and full distance.
            // A hit at 3.0 with radius 0.3 gives 2.7.
            return Mathf.Clamp(hit.distance - cameraCollisionRadius, minimumCameraDistance, cameraDistance);
        }

        void CaptureCameraCursor()
        {
            // _cameraCursorLocked mirrors the cursor state, and zoom gating and drag rotation
            // depend on it.
            _cameraCursorLocked = true;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        void ReleaseCameraCursor()
        {
            _cameraCursorLocked = false;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Prefers an active Camera.main. Otherwise it takes the first camera tagged MainCamera in
        /// the Bootstrap scene that is not the minimap camera, even an inactive one, and enables it
        /// and its audio listener. Returns null if there is none.
        /// </summary>
        static Camera ResolvePlayerCamera()
        {
            Camera main = Camera.main;
            if (main != null && main.isActiveAndEnabled) return main;
            foreach (Camera candidate in FindObjectsByType<Camera>(FindObjectsInactive.Include))
            {
                if (candidate.name == "MinimapCamera") continue;
                if (candidate.gameObject.scene.name != "Bootstrap" || !candidate.CompareTag("MainCamera")) continue;
                candidate.gameObject.SetActive(true);
                candidate.enabled = true;
                AudioListener listener = candidate.GetComponent<AudioListener>();
                if (listener != null) listener.enabled = true;
                return candidate;
            }
            return null;
        }

        float _nextChallengeMutation;

        void ResetChallengeSession()
        {
            _challengeSession = null;
            _challengeNpc = null;
            _nextChallengeMutation = 0;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetChallengeEvents() => ChallengeResponse = null;

        public void RequestChallenge(int request, string npcId, ChallengeAction action, string token, int revision, int card = -1)
        {
            if (_isLocalPlayer) ChallengeServerRpc(request, npcId, action, token, revision, card);
        }

        /// <summary>
        /// Always returns a snapshot. Failures come back as an Unavailable-style snapshot with
        /// empty arrays, so the client never receives null.
        /// </summary>
        ChallengeSnapshot HandleChallenge(string npcId, ChallengeAction action, string token, int revision, int card)
        {
            var unavailable = new ChallengeSnapshot { Status = ChallengeStatus.Unavailable, Visible = Array.Empty<int>(), Matched = Array.Empty<bool>() };
            // Rejects an empty or overly long npcId, a null token or a token over 32 characters,
            // and an undefined action value, reporting Invalid.
            if (string.IsNullOrEmpty(npcId) || npcId.Length > 128 || token == null || token.Length > 32 || !Enum.IsDefined(typeof(ChallengeAction), action)) { unavailable.Status = ChallengeStatus.Invalid; return unavailable; }
            if (action == ChallengeAction.Cancel)
            {
                // Cancel clears the session only when the token and NPC match and the session is
                // not Won, so a won challenge survives until it is claimed.
                if (_challengeSession != null && _challengeSession.Token == token && _challengeNpc != null && _challengeNpc.Target.NpcId == npcId && _challengeSession.Status != ChallengeStatus.Won) { _challengeSession = null; _challengeNpc = null; }
                return unavailable;
            }

            PlayerProgressionService progression = PlayerProgressionService.Instance;
            // The NPC must resolve, be in the current area and have an active ChallengeNpc. The
            // player must also not be in an attack, a pending companion attack or feeding combat,
            // and the active Feralis must not be defeated.
            if (progression == null || !TryResolveNpcInteraction(npcId, out MissionNpcTarget target) || !NpcInCurrentArea(target) || !target.TryGetComponent<ChallengeNpc>(out ChallengeNpc npc) || !npc.isActiveAndEnabled || _serverAttackCommandTargetId >= 0 || _pendingCompanionAttack != null || Time.time < _feedingCombatUntil || progression.IsActiveFeralisDefeated(Owner)) return unavailable;
            var state = progression.ChallengeAvailability(Owner, npc.challenge);
            if (state != ChallengeStatus.Ready) { unavailable.Status = state; return unavailable; }
            double now = Time.unscaledTimeAsDouble;
            // Moving to a different NPC drops an unfinished session. A won session instead blocks
            // the new NPC until its reward is claimed.
            if (_challengeSession != null && _challengeNpc != npc) { if (_challengeSession.Status == ChallengeStatus.Won) return unavailable; _challengeSession = null; }
            // Advances session time before any action so that timeouts are applied first.
            _challengeSession?.Tick(now);
            // A new session starts only when there is none or the last one was lost, at most once
            // every 0.15 s. The shuffle seed comes from the cryptographic generator, and movement
            // is stopped.
            if (action == ChallengeAction.Begin && Time.unscaledTime >= _nextChallengeMutation && (_challengeSession == null || _challengeSession.Status == ChallengeStatus.Lost))
            {
                ChallengeDefinition challenge = npc.challenge;
                _challengeSession = challenge.CreateSession(now, new System.Random(RandomNumberGenerator.GetInt32(int.MaxValue)));
                _challengeNpc = npc; _nextChallengeMutation = Time.unscaledTime + .15f; StopServerMovement(true);
            }
            // Ready with no session tells the client that a Begin would be accepted.
            if (_challengeSession == null) { unavailable.Status = ChallengeStatus.Ready; return unavailable; }
            // Card actions are limited to one every 0.08 s. Extra actions are dropped without
            // error, but a current snapshot is still returned.
            if ((action == ChallengeAction.Flip || action == ChallengeAction.Choose) && Time.unscaledTime >= _nextChallengeMutation)
            {
                _nextChallengeMutation = Time.unscaledTime + 0.08f;
                _challengeSession.Submit(action, card, revision, token, now);
            }
            var snapshot = _challengeSession.Snapshot(now);
            if (_challengeSession.Status == ChallengeStatus.Won)
            {
                // The progression result replaces the Won status. The session is kept until the
                // reward is Claimed or AlreadyClaimed, so a failed completion is tried again on
                // the next request.
                snapshot.Status = progression.CompleteChallenge(Owner, npc.challenge);
                if (snapshot.Status == ChallengeStatus.Claimed || snapshot.Status == ChallengeStatus.AlreadyClaimed) { _challengeSession = null; _challengeNpc = null; }
            }
            return snapshot;
        }

        /// <summary>
        /// Feeding is suspended and movement stopped before the new target is stored. A pending
        /// companion attack is cancelled only when the target actually changes.
        /// </summary>
        void BeginServerAttackCommand(int targetObjectId, int queuedSkillSlot)
        {
            SuspendServerFeeding();
            if (_serverAttackCommandTargetId != targetObjectId) CancelPendingCompanionAttack();
            StopServerMovement(false);
            // Any queued skill counts as a change even for the same target, so it can trigger the
            // tamer gesture.
            bool commandChanged = _serverAttackCommandTargetId != targetObjectId || queuedSkillSlot >= 0;
            _serverAttackCommandTargetId = targetObjectId;
            _serverQueuedSkillSlot = queuedSkillSlot;
            _companionNavigation.Reset();
            NetworkEnemyController target = NetworkEnemyController.FindByObjectId(targetObjectId, Shard);
            // The gesture is limited to one every 1.5 s and needs the target to exist in this
            // shard.
            if (commandChanged && target != null && Time.time >= _nextTamerCommandTime)
            {
                _nextTamerCommandTime = Time.time + 1.5f;
                PlayTamerGestureObserversRpc(false, target.transform.position);
            }
        }

        public void ServerReceiveEnemyAttack(NetworkEnemyController attacker, int damage, uint combatGeneration, uint attackSequence)
        {
            // The attacker must consume a pending attack that matches this combat generation and
            // sequence, so each enemy attack is applied at most once. Hits during a duel are
            // ignored.
            if (!IsServerInitialized || ServerInDuel || attacker == null || damage <= 0 || !attacker.ServerTryConsumePendingAttack(this, combatGeneration, attackSequence)) return;
            PlayerProgressionService progression = PlayerProgressionService.Instance;
            if (progression == null || !progression.TryGetActiveCombatant(Owner, out FeralisDefinition _, out FeralisInstanceData data, out FeralisStats _))
                return;
            // Gives the owner the attacker as a target only if nothing is selected yet.
            if (attacker != null && attacker.NetworkObject != null) TargetSelectAttackerIfEmpty(Owner, attacker.NetworkObject.ObjectId);
            int healthBeforeHit = progression.GetEffectiveHealth(Owner, data);
            if (!progression.TryDamageActiveFeralis(Owner, damage, out bool died)) return;
            SuspendServerFeeding();
            // Health read before the hit caps the reported damage: 30 health and a 50-damage hit
            // report 30.
            int applied = Mathf.Min(healthBeforeHit, damage);
            PlayCompanionHitObserversRpc();
            TargetReportDamageReceived(Owner, attacker.NetworkObject != null ? attacker.NetworkObject.ObjectId : -1, data.nickname, attacker.CombatDisplayName, applied);
            // On death, movement is reset before the death effect plays and grief begins.
            if (died) { ResetServerMovementAfterLifeStateChange(); PlayDeathObserversRpc(); BeginServerGrief(); }
        }

        public bool ServerCanBeTargeted()
        {
            FeralisInstanceData data = default;
            // With no progression service the check yields false, and a failed lookup leaves data
            // at its default. A combatant is only targetable with health above zero.
            return IsServerInitialized && !ServerInDuel &&
                (PlayerProgressionService.Instance?.TryGetActiveCombatant(Owner, out _, out data, out _) ?? false) && data.currentHealth > 0;
        }
    }
}
