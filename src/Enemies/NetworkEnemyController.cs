/*
 * Runs an enemy whose behaviour is decided only on the server and shown on every client. The
 * server side needs ServerPrepare to run before the object spawns. OnStartServer then registers
 * the enemy, binds the NavMeshAgent near home, loads stats and starts the Appearing delay, after
 * which Update drives an Idle, Wander, Chase and Return state machine kept inside the spawn area.
 * Enemy attacks are scheduled as coroutines and carry a combat generation and a sequence token
 * that the player side must confirm before damage lands. Player hits lower health and lead to a
 * chase or to death, rewards and despawn. Clients learn state only through buffered observer RPCs,
 * which fill the _presentation fields behind the public getters.
 */
using System.Collections.Generic;
using SelroFen.Core;
using SelroFen.Feralis;
using SelroFen.Interest;
using SelroFen.Missions;
using SelroFen.Skills;
using SelroFen.Progression;
using SelroFen.Networking;
using SelroFen.Visuals;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;
using UnityEngine.AI;

namespace SelroFen.Enemies
{
    /// <summary>
    /// The agent is required, but Awake disables it until ConfigureAgent has snapped it onto the
    /// mesh near home.
    /// </summary>
    [RequireComponent(typeof(NavMeshAgent))]
    [DisallowMultipleComponent]
    public sealed class NetworkEnemyController : NetworkBehaviour, IShardEntity
    {
        /// <summary>
        /// A non-forced TryStartMovement call within this interval keeps the current path. Chase
        /// and Return set the refresh time to zero to make the agent replan at once.
        /// </summary>
        private const float PathRefreshSeconds = 0.25f;
        /// <summary>
        /// Stuck detection samples horizontal movement at this interval. If moves stay under
        /// MinimumProgressDistance for StuckTimeoutSeconds, the agent counts as stuck: for example
        /// 0.05 m per sample for 1.1 s is stuck, while one 0.10 m sample restarts the clock.
        /// </summary>
        private const float ProgressSampleSeconds = 0.20f;
        private const float StuckTimeoutSeconds = 1.1f;
        private const float MinimumProgressDistance = 0.08f;
        /// <summary>
        /// After this many consecutive path failures or stuck checks, Chase gives up and switches
        /// to Return, and Return warps the enemy home.
        /// </summary>
        private const int MaximumPathFailures = 3;
        /// <summary>
        /// This server-side brain state is never sent to clients. Appearing and Dead make
        /// ServerCanBeTargeted false, which also stops Update from ticking the state machine.
        /// </summary>
        private enum BrainState : byte
        {
            Appearing,
            Idle,
            Wander,
            Chase,
            Return,
            Dead
        }

        private NavMeshAgent _agent;
        private FeralisAvatarView _avatar;
        private EnemyWorldStatusUI _statusUi;
        private EnemyMissionHighlight _missionHighlight;
        private EnemySpawnArea _spawnArea;
        private FeralisDefinition _definition;
        private GameObject _selectionMarker;
        /// <summary>
        /// When TryAdjust returns true during a chase, it has handled positioning for that tick and
        /// the rest of TickChase is skipped.
        /// </summary>
        private readonly FeralisCombatSpacing _combatSpacing = new FeralisCombatSpacing();
        private PlayerShardController _target;
        private PlayerShardController _lastAttacker;
        /// <summary>
        /// The default instance lets getters such as DisplayName and CombatRadius work before
        /// ServerPrepare supplies real settings.
        /// </summary>
        private EnemySpawnSettings _settings = new EnemySpawnSettings();
        private BrainState _state;
        private Vector3 _home;
        /// <summary>
        /// This is updated only when the strict containment test passes. It is the warp target used
        /// when the enemy drifts out of the spawn area.
        /// </summary>
        private Vector3 _lastInsidePosition;
        private int _health;
        private int _maximumHealth;
        private FeralisStats _combatStats;
        private bool _presentationIsBoss;
        /// <summary>
        /// It starts at 1 and is bumped by every CancelPendingAttack, skipping 0. A scheduled
        /// attack only resolves if the generation it captured still matches.
        /// </summary>
        private uint _combatGeneration = 1;
        private float _nextDecisionTime;
        private float _nextScanTime;
        private float _nextAttackTime;
        private float _nextPathRefreshTime;
        private float _nextProgressSampleTime;
        private float _lastProgressTime;
        private Vector3 _lastProgressPosition;
        private int _consecutivePathFailures;
        /// <summary>
        /// The coroutine handle is null as soon as the impact wait ends, while the token fields
        /// below stay set until the player side has had a chance to consume them.
        /// </summary>
        private Coroutine _pendingAttackRoutine;
        private PlayerShardController _pendingAttackTarget;
        private uint _nextAttackSequence;
        /// <summary>
        /// A sequence of 0 means no attack is pending, which is why NextAttackSequence never hands
        /// out 0.
        /// </summary>
        private uint _pendingAttackSequence;
        private float _pendingAttackEndsAt;
        private bool _prepared;
        private bool _hasLocomotionVisual;
        private bool _lastLocomotionVisual;
        /// <summary>
        /// This is the defender's active combatant instance id captured at wind-up. The attack is
        /// refused on consumption if the player has switched combatants since then.
        /// </summary>
        private string _pendingAttackAnimalId = string.Empty;
        /// <summary>
        /// These presentation fields are what the public getters return. Observers get them through
        /// the buffered RPCs, and the server sets them in ServerPrepare and LoadDefinitionAndStats.
        /// </summary>
        private int _presentationDefinitionId;
        private int _presentationLevel = 1;
        private int _presentationHealth;
        private int _presentationMaximumHealth = 1;
        private EnemyTemperament _presentationTemperament;
        private bool _presentationDead;
        private bool _presentationTargetable;
        private Coroutine _appearanceRoutine;
        private EnemyLifecycleVisual _lifecycleVisual;
        /// <summary>
        /// A value of -1 means not registered. Server and client registrations are tracked apart
        /// because a host runs both sides on the same object.
        /// </summary>
        private int _registeredServerId = -1;
        private int _registeredClientId = -1;
        /// <summary>
        /// This is incremented on every server start and on every death, so a value captured
        /// earlier differs once the enemy has died or been started again.
        /// </summary>
        internal uint ServerLifeGeneration { get; private set; }

        public ShardId Shard { get; private set; }
        public bool IsAlive
        {
            get
            {
                // The server trusts its own brain state and health. A client only has the health
                // that the last health RPC delivered.
                return IsServerInitialized ? _state != BrainState.Dead && _health > 0 : _presentationHealth > 0;
            }
        }

        public bool IsTargetable
        {
            get
            {
                // On clients an enemy is targetable only after the lifecycle RPC reports Alive and
                // while health is above zero, which hides it during appearance and death.
                return IsServerInitialized ? ServerCanBeTargeted() : IsAlive && _presentationTargetable;
            }
        }

        public int DefinitionId => _presentationDefinitionId;
        /// <summary>
        /// _definition is loaded only in OnStartServer. On a client that is not also the server,
        /// the geometry is therefore computed with a null definition.
        /// </summary>
        public float CombatRadius => FeralisCombatGeometry.Radius(_definition, _settings.visualScale);
        public Vector3 CombatImpactPoint => transform.position + Vector3.up * (FeralisCombatGeometry.Height(_definition, _settings.visualScale) * 0.70f);
        /// <summary>
        /// With an attack profile, contact is based on both combat radii. Without one, it falls
        /// back to attackRange minus 0.30, floored at 0.20: for example 1.5 gives 1.2, and
        /// TickChase adds the 0.30 back, so it attacks from within 1.5.
        /// </summary>
        private float AttackContactDistance(PlayerShardController target)
        {
            return _definition?.attackProfile != null
                ? FeralisCombatGeometry.ContactDistance(CombatRadius, target.ServerCombatRadius)
                : Mathf.Max(0.20f, _settings.attackRange - 0.30f);
        }

        public int Level => _presentationLevel;
        public int CurrentHealth => _presentationHealth;
        public int MaximumHealth => _presentationMaximumHealth;
        public EnemyTemperament Temperament => _presentationTemperament;
        public bool IsBoss => _presentationIsBoss;
        /// <summary>
        /// Clients have no loaded definition and so show the fallback name built from the
        /// definition id.
        /// </summary>
        public string DisplayName => _definition != null ? _definition.displayName : $"Feralis {_settings.definitionId}";

        public string CombatDisplayName =>
            NetworkObject == null || NetworkObject.ObjectId < 0 ? DisplayName : $"{DisplayName} #{NetworkObject.ObjectId}";

        internal bool ServerIsOnNavMesh => _agent != null && _agent.enabled && _agent.isOnNavMesh;

        public override void Awake()
        {
            base.Awake();
            _agent = GetComponent<NavMeshAgent>();
            // The agent stays disabled so it does not bind to the mesh before ConfigureAgent has
            // picked a sampled home point.
            _agent.enabled = false;
            _statusUi = GetComponentInChildren<EnemyWorldStatusUI>(true);
            // The marker is found by a recursive name search and hidden at start.
            // SetSelectedLocally searches again later if it was not found here.
            _selectionMarker = FindDescendant(transform, "SelectedAsTarget")?.gameObject;
            SetSelectedLocally(false);
        }
        
        /// <summary>
        /// Order matters here. The name needs the object id, and ConfigureAgent needs the home from
        /// ServerPrepare. Stats must be loaded before EnterAppearing, because the appearance
        /// coroutine checks that health is above zero. An unprepared enemy logs an error and stays
        /// unregistered with a disabled agent, so Update does nothing.
        /// </summary>
        public override void OnStartServer()
        {
            ServerLifeGeneration++;
            base.OnStartServer();
            if (!_prepared)
            {
                Debug.LogError($"Network enemy '{name}' spawned without EnemySpawnArea configuration.", this);
                return;
            }

            _registeredServerId = NetworkObject.ObjectId;
            EnemyRegistry.Server.Register(_registeredServerId, this);
            ServerRefreshRuntimeName();
            ConfigureAgent();
            LoadDefinitionAndStats();
            EnterAppearing();
        }

        /// <summary>
        /// The appearance coroutine is stopped and any pending attack is cancelled, which also
        /// bumps the combat generation so a late impact cannot resolve. After that the enemy is
        /// removed from observer tracking and from the server registry.
        /// </summary>
        public override void OnStopServer()
        {
            if (_appearanceRoutine != null)
                StopCoroutine(_appearanceRoutine);
            _appearanceRoutine = null;
            CancelPendingAttack();
            ServerBootstrap.Instance?.UnregisterEnemyFromObservers(NetworkObject.ObjectId);
            EnemyRegistry.Server.Unregister(_registeredServerId, this);
            _registeredServerId = -1;
            base.OnStopServer();
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // The id is stored so that unregistering uses the same key even after the network
            // object has reset its own id.
            _registeredClientId = NetworkObject.ObjectId;
            EnemyRegistry.Client.Register(_registeredClientId, this);
        }

        public override void OnStopClient()
        {
            EnemyRegistry.Client.Unregister(_registeredClientId, this);
            _registeredClientId = -1;
            base.OnStopClient();
        }

        /// <summary>
        /// This runs only on the server for a targetable enemy on the mesh, so Appearing, Dead,
        /// unprepared and unbound enemies never tick.
        /// </summary>
        private void Update()
        {
            if (!IsServerInitialized || !ServerCanBeTargeted() || _agent == null || !_agent.enabled || !_agent.isOnNavMesh) return;

            // Escape is judged with the non-strict containment test. The enemy is then stopped,
            // warped back to the last strictly inside position if that position still passes the
            // strict test, and sent home.
            if (_spawnArea != null && !_spawnArea.ContainsPosition(transform.position, false))
            {
                StopAgentAndClearPath();
                if (_spawnArea.ContainsPosition(_lastInsidePosition, true))
                    _agent.Warp(_lastInsidePosition);
                EnterReturn();
                return;
            }

            // The fallback position is recorded only when the strict test passes, so a point close
            // to the edge never becomes the warp target.
            if (_spawnArea == null || _spawnArea.ContainsPosition(transform.position, true))
                _lastInsidePosition = transform.position;

            switch (_state)
            {
                case BrainState.Idle:
                    TickIdle();
                    break;
                case BrainState.Wander:
                    TickWander();
                    break;
                case BrainState.Chase:
                    TickChase();
                    break;
                case BrainState.Return:
                    TickReturn();
                    break;
            }

            // This runs after the state tick, so the broadcast moving flag reflects any path that
            // was just started or cleared.
            RefreshLocomotionVisual();
        }

        /// <summary>
        /// This must be called before spawn, because OnStartServer refuses to run without it. The
        /// level is clamped to the experience curve's range here and again when stats load.
        /// </summary>
        internal void ServerPrepare(EnemySpawnArea spawnArea, EnemySpawnSettings settings, ShardId shard, Vector3 home)
        {
            _spawnArea = spawnArea;
            _settings = settings;
            _presentationIsBoss = settings.isBoss;
            _presentationDefinitionId = settings.definitionId;
            _presentationLevel = Mathf.Clamp(settings.level, ExperienceCurve.MinimumLevel, ExperienceCurve.MaximumLevel);
            Shard = shard;
            _home = home;
            _lastInsidePosition = home;
            _prepared = true;
        }

        /// <summary>
        /// Every RPC here is buffered, except that nothing here uses the unbuffered ones, so
        /// late-joining observers receive the last configuration, health and lifecycle phase.
        /// Health is only meaningful once LoadDefinitionAndStats has run. Visual scale uses the
        /// same 1 to 5 clamp as the agent radius, and appearance time uses the same 0.1 s floor as
        /// the appearance coroutine.
        /// </summary>
        internal void ServerBroadcastInitialState()
        {
            ApplyConfigurationObserversRpc(
                _settings.definitionId,
                _settings.level,
                Shard.Area,
                Shard.Channel,
                _spawnArea != null ? _spawnArea.HabitatId : string.Empty,
                _settings.temperament,
                Mathf.Clamp(_settings.visualScale, 1f, 5f),
                _settings.isBoss);
            ApplyStatusConfigurationObserversRpc(_settings.level, _settings.temperament);
            SetLocomotionVisual(false, true);
            ApplyHealthObserversRpc(_health, _maximumHealth);
            ApplyLifecycleObserversRpc(EnemyLifecyclePhase.Appearing, Mathf.Max(0.1f, _settings.appearanceSeconds));
        }

        internal void ServerRefreshRuntimeName()
        {
            RefreshRuntimeName(_settings.definitionId);
        }

        /// <summary>
        /// Searching starts from range squared, so only enemies within range qualify. Because only
        /// strictly farther entries are skipped, an equally distant later entry replaces an earlier
        /// one. This reads the server registry only.
        /// </summary>
        public static NetworkEnemyController FindClosestAttackable(Vector3 position, ShardId shard, float range)
        {
            NetworkEnemyController closest = null;
            float closestSqr = range * range;
            foreach (NetworkEnemyController enemy in EnemyRegistry.Server.Entries)
            {
                if (enemy == null || !enemy.ServerCanBeTargeted() || !enemy.Shard.Equals(shard)) continue;
                float sqr = (enemy.transform.position - position).sqrMagnitude;
                if (sqr > closestSqr) continue;
                closestSqr = sqr;
                closest = enemy;
            }

            return closest;
        }

        public static NetworkEnemyController FindAttackableByObjectId(int objectId, Vector3 position, ShardId shard, float range)
        {
            NetworkEnemyController enemy = FindByObjectId(objectId, shard);
            if (enemy == null)
                return null;

            // A negative range is treated as zero, so only an enemy at exactly the given position
            // would match.
            float safeRange = Mathf.Max(0f, range);
            float rangeSqr = safeRange * safeRange;
            return (enemy.transform.position - position).sqrMagnitude <= rangeSqr ? enemy : null;
        }

        public static NetworkEnemyController FindByObjectId(int objectId, ShardId shard)
        {
            NetworkEnemyController enemy = EnemyRegistry.Server.Find(objectId);
            return enemy != null && enemy.ServerCanBeTargeted() && enemy.Shard.Equals(shard) ? enemy : null;
        }

        /// <summary>
        /// This is the client-side lookup. It relies on presentation targetability and a spawned
        /// network object rather than on server brain state.
        /// </summary>
        public static NetworkEnemyController FindObservedByObjectId(int objectId, ShardId shard)
        {
            NetworkEnemyController enemy = EnemyRegistry.Client.Find(objectId);
            return enemy != null
                && enemy.IsTargetable
                && enemy.NetworkObject != null
                && enemy.NetworkObject.IsSpawned
                && enemy.Shard.Equals(shard)
                    ? enemy
                    : null;
        }

        public void SetSelectedLocally(bool selected)
        {
            // Headless builds have no selection visuals.
            if (Application.isBatchMode) return;
            if (_selectionMarker == null)
                _selectionMarker = FindDescendant(transform, "SelectedAsTarget")?.gameObject;
            if (_selectionMarker != null && _selectionMarker.activeSelf != selected)
                _selectionMarker.SetActive(selected);
        }

        /// <summary>
        /// The eight corners of the visual bounds are projected to the screen, and corners behind
        /// the camera (z of zero or less) are ignored. The rectangle is padded by 10 pixels on each
        /// side, and depth is the nearest visible corner. If every corner is behind the camera, the
        /// method returns false.
        /// </summary>
        public bool TryGetSelectionScreenRect(Camera targetCamera, out Rect screenRect, out float depth)
        {
            screenRect = default;
            depth = float.PositiveInfinity;
            if (targetCamera == null || !gameObject.activeInHierarchy || !IsTargetable)
                return false;
            if (_avatar == null)
                _avatar = GetComponent<FeralisAvatarView>();
            if (_avatar == null || !_avatar.TryGetVisualBounds(out Bounds bounds))
                return false;

            Vector3 min = bounds.min;
            Vector3 max = bounds.max;
            Vector2 extremeMin = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
            Vector2 extremeMax = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
            float nearestDepth = float.PositiveInfinity;
            for (int x = 0; x < 2; x++)
                for (int y = 0; y < 2; y++)
                    for (int z = 0; z < 2; z++)
                    {
                        Vector3 corner = new Vector3(
                            x == 0 ? min.x : max.x,
                            y == 0 ? min.y : max.y,
                            z == 0 ? min.z : max.z);
                        Vector3 screen = targetCamera.WorldToScreenPoint(corner);
                        if (screen.z <= 0f) continue;
                        extremeMin = Vector2.Min(extremeMin, screen);
                        extremeMax = Vector2.Max(extremeMax, screen);
                        nearestDepth = Mathf.Min(nearestDepth, screen.z);
                    }

            if (float.IsPositiveInfinity(nearestDepth))
                return false;
            screenRect = Rect.MinMaxRect(extremeMin.x - 10f, extremeMin.y - 10f, extremeMax.x + 10f, extremeMax.y + 10f);
            depth = nearestDepth;
            return true;
        }

        /// <summary>
        /// Damage is capped at the remaining health, so the reported damage never exceeds what was
        /// left: with 7 health and 12 raw damage, it reports 7. Health and hit RPCs go out before
        /// any death handling, so clients see zero health before the Dying phase.
        /// </summary>
        public PlayerAttackResult ServerReceivePlayerAttack(PlayerShardController attacker, FeralisDefinition attackerDefinition, FeralisStats attackerStats, float attackPower)
        {
            if (!IsServerInitialized || !ServerCanBeTargeted() || attacker == null || !attacker.Shard.Equals(Shard) || _definition == null)
                return default;

            FeralisStats defenderStats = _combatStats;
            float elemental = FeralisElementChart.GetDamageMultiplier(attackerDefinition.elementType, _definition.elementType);
            int rawDamage = CalculateDamage(attackerStats.Attack, defenderStats.Defense, attackPower, elemental);
            int damage = Mathf.Min(_health, rawDamage);
            _health -= damage;
            _lastAttacker = attacker;
            ApplyHealthObserversRpc(_health, _maximumHealth);
            HitObserversRpc();

            if (_health <= 0)
            {
                // Death returns the experience awarded to the last attacker together with any
                // level-gap block, and these are passed back in the result marked as a kill.
                long awardedExperience = ServerDie(out bool experienceBlockedByLevelGap, out int experienceLevelGap);
                return new PlayerAttackResult(damage, true, awardedExperience, experienceBlockedByLevelGap, experienceLevelGap);
            }

            // EnterChase is skipped when the enemy is already chasing this attacker, because
            // EnterChase cancels any pending attack and would reset the attack delay on every hit
            // taken.
            bool alreadyChasingAttacker = _state == BrainState.Chase && _target == attacker;
            _target = attacker;
            FaceTarget(attacker.ServerCombatPosition);
            if (!alreadyChasingAttacker) EnterChase();
            return new PlayerAttackResult(damage, false, 0L, false, 0);
        }

        private void TickIdle()
        {
            // Aggressive enemies look for targets before considering idle timing. A successful
            // scan switches to Chase and ends the tick.
            if (TryAcquireAggressiveTarget()) return;
            if (Time.time < _nextDecisionTime) return;
            if (_spawnArea != null && _spawnArea.TryGetRandomNavMeshPoint(out Vector3 randomPoint))
            {
                // Wandering uses a forced path request at walk speed. Its duration comes from
                // roamSeconds, normalised by RandomRange.
                if (TryStartMovement(randomPoint, _settings.walkSpeed, true))
                {
                    _state = BrainState.Wander;
                    _nextDecisionTime = Time.time + RandomRange(_settings.roamSeconds, 3f);
                }
                else
                {
                    // When no point or path can be found, the idle timer restarts so another
                    // attempt happens after a fresh idle delay instead of on every frame.
                    EnterIdle();
                }
            }
            else
            {
                EnterIdle();
            }
        }

        private void TickWander()
        {
            if (TryAcquireAggressiveTarget()) return;
            // Wandering ends on timeout, arrival, an invalid path, or being stuck. Each of these
            // returns the enemy to Idle, which stops the agent.
            if (Time.time >= _nextDecisionTime || HasReachedDestination() || HasInvalidPath())
                EnterIdle();
            else if (IsMovementStuck())
                EnterIdle();
        }

        private void TickChase()
        {
            // The leash is checked against both the target's distance and the enemy's own distance
            // from home. Either one beyond leashRange, or a target that has become invalid (for
            // example by leaving the area), sends the enemy home.
            if (!IsValidTarget(_target) ||
                Vector3.Distance(_home, _target.ServerCombatPosition) > _settings.leashRange ||
                Vector3.Distance(_home, transform.position) > _settings.leashRange)
            {
                EnterReturn();
                return;
            }

            float distance = Vector3.Distance(transform.position, _target.ServerCombatPosition);
            float attackContactDistance = AttackContactDistance(_target);
            // The 0.30 margin matches the one AttackContactDistance removes in the fallback case
            // and the one ServerTryConsumePendingAttack allows.
            float attackDistance = attackContactDistance + 0.30f;

            // While an attack is winding up, the enemy holds still and keeps facing the target, so
            // the position checked at impact stays close to the position at wind-up.
            if (_pendingAttackRoutine != null)
            {
                StopAgentAndClearPath();
                FaceTarget(_target.ServerCombatPosition);
                return;
            }

            Vector3 awayFromTarget = Vector3.ProjectOnPlane(
                transform.position - _target.ServerCombatPosition,
                Vector3.up);
            if (awayFromTarget.sqrMagnitude < 0.001f)
                awayFromTarget = -transform.forward;
            // This is the point at contact distance from the target on the far side from the
            // enemy's current approach. If the enemy sits on top of the target, its backward
            // direction is used instead. Spacing is only attempted when that point lies inside the
            // area.
            Vector3 nextAttackPosition = _target.ServerCombatPosition
                + awayFromTarget.normalized * attackContactDistance;
            bool contactCanBeUsed = _spawnArea == null
                || _spawnArea.ContainsPosition(nextAttackPosition, true);
            if (contactCanBeUsed && _combatSpacing.TryAdjust(
                _agent,
                _target.ServerCombatPosition,
                attackContactDistance,
                _settings.walkSpeed,
                Time.time))
                return;
            if (distance > attackDistance ||
                !FeralisCombatGeometry.HasClearApproach(_agent, _target.ServerCombatPosition))
            {
                // A stuck check forces an immediate replan by clearing the refresh timer.
                if (IsMovementStuck()) _nextPathRefreshTime = 0f;
                if (Time.time >= _nextPathRefreshTime || HasInvalidPath())
                {
                    Vector3 towardTarget = Vector3.ProjectOnPlane(
                        _target.ServerCombatPosition - transform.position,
                        Vector3.up).normalized;
                    // The destination stops contact distance short of the target along the
                    // horizontal line toward it. If the two positions coincide horizontally, the
                    // direction is zero and the destination is the target's position.
                    Vector3 combatDestination = _target.ServerCombatPosition - towardTarget * attackContactDistance;
                    // A single failed request does not end the chase. Only once failures reach
                    // MaximumPathFailures does the enemy switch to Return.
                    if (!TryStartMovement(combatDestination, _settings.chaseSpeed, false) &&
                        _consecutivePathFailures >= MaximumPathFailures)
                        EnterReturn();
                }
                return;
            }

            // The enemy is within attack distance and has a clear approach, so it stands, faces
            // the target and attacks once the cooldown allows.
            StopAgentAndClearPath();
            FaceTarget(_target.ServerCombatPosition);
            if (Time.time >= _nextAttackTime)
                ServerAttackTarget();
        }

        /// <summary>
        /// On arrival the enemy goes Idle. Otherwise it replans home when the refresh timer allows,
        /// and after repeated failures it warps home through RecoverAtHome.
        /// </summary>
        private void TickReturn()
        {
            if (HasReachedDestination())
                EnterIdle();
            else
            {
                if (IsMovementStuck()) _nextPathRefreshTime = 0f;
                if (Time.time >= _nextPathRefreshTime || HasInvalidPath())
                {
                    if (!TryStartMovement(_home, _settings.chaseSpeed, false) &&
                        _consecutivePathFailures >= MaximumPathFailures)
                        RecoverAtHome();
                }
            }
        }

        private bool TryAcquireAggressiveTarget()
        {
            // Scans are throttled to one every 0.35 s, and only aggressive enemies scan.
            if (_settings.temperament != EnemyTemperament.Aggressive || Time.time < _nextScanTime) return false;
            _nextScanTime = Time.time + 0.35f;
            float closestSqr = _settings.visionRange * _settings.visionRange;
            PlayerShardController closest = null;
            foreach (PlayerShardController player in PlayerShardController.ServerPlayers)
            {
                if (!IsValidTarget(player)) continue;
                // Distance and angle are measured horizontally, so height differences do not hide
                // a player.
                Vector3 delta = player.ServerCombatPosition - transform.position;
                delta.y = 0f;
                float sqr = delta.sqrMagnitude;
                if (sqr > closestSqr) continue;
                // A vision angle of 359 degrees or more means all-round vision. Otherwise this is
                // a cone of half the angle each side of forward: with 120, players more than 60
                // degrees off forward are skipped.
                if (_settings.visionAngle < 359f && Vector3.Angle(transform.forward, delta) > _settings.visionAngle * 0.5f) continue;
                closestSqr = sqr;
                closest = player;
            }

            if (closest == null) return false;
            _target = closest;
            EnterChase();
            return true;
        }
        private bool IsValidTarget(PlayerShardController player)
        {
            // Targets must be in the same shard, targetable, and strictly inside the spawn area,
            // so a player who steps out of the area ends the chase.
            return player != null && player.Shard.Equals(Shard) && player.ServerCanBeTargeted() &&
                (_spawnArea == null || _spawnArea.ContainsPosition(player.ServerCombatPosition, true));
        }

        /// <summary>
        /// Entering Idle cancels any pending attack, which bumps the combat generation. It also
        /// clears the target and path and picks an idle duration with a 2 s fallback.
        /// </summary>
        private void EnterIdle()
        {
            CancelPendingAttack();
            _state = BrainState.Idle;
            _target = null;
            StopAgentAndClearPath();
            _nextDecisionTime = Time.time + RandomRange(_settings.idleSeconds, 2f);
            SetLocomotionVisual(false);
        }

        /// <summary>
        /// The agent is halted directly rather than through StopAgentAndClearPath. The forced
        /// locomotion RPC makes sure observers see a stopped pose while the enemy appears.
        /// </summary>
        private void EnterAppearing()
        {
            CancelPendingAttack();
            _state = BrainState.Appearing;
            _target = null;
            if (_agent != null && _agent.enabled && _agent.isOnNavMesh)
            {
                _agent.isStopped = true;
                _agent.ResetPath();
                _agent.velocity = Vector3.zero;
            }
            SetLocomotionVisual(false, true);
            if (_appearanceRoutine != null) StopCoroutine(_appearanceRoutine);
            _appearanceRoutine = StartCoroutine(CompleteAppearanceAfterDelay());
        }

        private System.Collections.IEnumerator CompleteAppearanceAfterDelay()
        {
            // The wait uses the same 0.1 s floor as the Appearing lifecycle RPC, so the server and
            // the client visuals finish together.
            yield return new WaitForSeconds(Mathf.Max(0.1f, _settings.appearanceSeconds));
            _appearanceRoutine = null;
            // The enemy only becomes Alive if it is still appearing and has health. Otherwise the
            // coroutine exits without changing anything.
            if (!IsServerInitialized || _state != BrainState.Appearing || _health <= 0) yield break;
            EnterIdle();
            ApplyLifecycleObserversRpc(EnemyLifecyclePhase.Alive, 0f);
        }

        /// <summary>
        /// This is the server's notion of targetable. It excludes the Appearing and Dead states and
        /// also requires a spawned server object.
        /// </summary>
        internal bool ServerCanBeTargeted()
        {
            return IsServerInitialized && _state != BrainState.Appearing && _state != BrainState.Dead && _health > 0;
        }

        /// <summary>
        /// The first attack waits at least 0.15 s, while a later cooldown that is already pending
        /// is kept. Clearing the refresh timer and progress makes the first TickChase plan a path
        /// immediately.
        /// </summary>
        private void EnterChase()
        {
            CancelPendingAttack();
            StopAgentAndClearPath();
            _state = BrainState.Chase;
            _nextAttackTime = Mathf.Max(_nextAttackTime, Time.time + 0.15f);
            _nextPathRefreshTime = 0f;
            ResetMovementProgress();
            SetLocomotionVisual(false);
        }

        /// <summary>
        /// A forced path home is requested at chase speed. If even that fails, the enemy is warped
        /// home and goes Idle.
        /// </summary>
        private void EnterReturn()
        {
            CancelPendingAttack();
            _target = null;
            _state = BrainState.Return;
            StopAgentAndClearPath();
            _nextPathRefreshTime = 0f;
            ResetMovementProgress();
            if (!TryStartMovement(_home, _settings.chaseSpeed, true))
                RecoverAtHome();
        }

        /// <summary>
        /// Damage is computed at wind-up using the defender's current active combatant, scaled for
        /// boss encounters, and delivered later at impact. The cooldown also starts at wind-up, so
        /// it covers the attack duration.
        /// </summary>
        private void ServerAttackTarget()
        {
            if (_pendingAttackRoutine != null)
                return;

            // A missing progression service, a target without an active combatant, or a lost
            // target all abandon the chase rather than retrying.
            if (!IsAlive || !IsValidTarget(_target) || _definition == null ||
                PlayerProgressionService.Instance?.TryGetActiveCombatant(_target.Owner, out FeralisDefinition defensiveDefinition, out FeralisInstanceData defenderData, out FeralisStats defenderStats) != true)
            {
                EnterReturn();
                return;
            }

            FeralisStats attackerStats = _combatStats;
            float elemental = FeralisElementChart.GetDamageMultiplier(_definition.elementType, defensiveDefinition.elementType);
            int damage = CalculateDamage(attackerStats.Attack, defenderStats.Defense, _settings.attackPower, elemental);
            damage = EnemyEncounterBalance.ScaleDamage(damage, _settings.isBoss);
            float attackDuration = FeralisCombatCalculator.CalculateAttackDuration(attackerStats.Speed);
            _nextAttackTime = Time.time + FeralisCombatCalculator.CalculateAttackCooldown(_settings.attackCooldown, attackerStats.Speed);
            Vector3 impactWorldPoint = _target.ServerCombatImpactPoint;

            // Observers play the animation and skill visual immediately. The server's own impact
            // follows after the same attackDuration.
            AttackObserversRpc(_settings.definitionId, _settings.level, _definition.evolutionStage, _target.NetworkObject, impactWorldPoint, attackDuration);
            // The generation and a fresh sequence are captured so that the coroutine and
            // ServerTryConsumePendingAttack can detect any cancellation, retarget, or newer attack
            // made in between.
            uint expectedGeneration = _combatGeneration;
            uint attackSequence = NextAttackSequence();
            _pendingAttackTarget = _target;
            _pendingAttackSequence = attackSequence;
            _pendingAttackAnimalId = defenderData.instanceId;
            _pendingAttackEndsAt = Time.time + attackDuration;
            _pendingAttackRoutine = StartCoroutine(ResolveAttackAtImpact(_target, damage, attackDuration, expectedGeneration, attackSequence));
        }

        /// <summary>
        /// After the wind-up, everything is checked again: the enemy is alive, the target is
        /// unchanged and valid, and the generation and token still match. Only then is the hit
        /// handed to the player. The token stays set during that call and is cleared afterwards.
        /// </summary>
        private System.Collections.IEnumerator ResolveAttackAtImpact(
            PlayerShardController target,
            int damage,
            float attackDuration,
            uint combatGeneration,
            uint attackSequence)
        {
            yield return new WaitForSeconds(attackDuration);
            _pendingAttackRoutine = null;
            if (!IsAlive || _target != target || !IsValidTarget(target) || _combatGeneration != combatGeneration ||
                _pendingAttackSequence != attackSequence || _pendingAttackTarget != target)
            {
                ClearPendingAttackToken(attackSequence);
                yield break;
            }

            target.ServerReceiveEnemyAttack(this, damage, combatGeneration, attackSequence);
            ClearPendingAttackToken(attackSequence);
        }

        /// <summary>
        /// Only the token of the given sequence is cleared, so a finishing coroutine cannot erase
        /// the token of a newer attack.
        /// </summary>
        private void ClearPendingAttackToken(uint sequence)
        {
            if (_pendingAttackSequence != sequence)
                return;
            _pendingAttackSequence = 0;
            _pendingAttackTarget = null;
            _pendingAttackAnimalId = string.Empty;
        }

        /// <summary>
        /// This is a one-shot confirmation for the player side. It succeeds only after the impact
        /// time, with the enemy still within contact distance plus 0.30, with a clear approach, and
        /// with the same defending combatant as at wind-up. Success clears the token, so a second
        /// call with the same sequence returns false.
        /// </summary>
        internal bool ServerTryConsumePendingAttack(PlayerShardController target, uint combatGeneration, uint attackSequence)
        {
            if (!IsServerInitialized || !IsAlive || target == null || _target != target ||
                !IsValidTarget(target) || _combatGeneration != combatGeneration ||
                _pendingAttackSequence == 0u || _pendingAttackSequence != attackSequence ||
                _pendingAttackTarget != target || Time.time < _pendingAttackEndsAt ||
                Vector3.Distance(transform.position, target.ServerCombatPosition) >
                    AttackContactDistance(target) + 0.30f ||
                !FeralisCombatGeometry.HasClearApproach(_agent, target.ServerCombatPosition) ||
                PlayerProgressionService.Instance?.TryGetActiveCombatant(
                    target.Owner,
                    out _,
                    out FeralisInstanceData defenderData,
                    out _) != true ||
                defenderData.instanceId != _pendingAttackAnimalId)
                return false;
            _pendingAttackSequence = 0u;
            _pendingAttackTarget = null;
            _pendingAttackAnimalId = string.Empty;
            return true;
        }

        /// <summary>
        /// The counter wraps past the unsigned maximum to 1, skipping 0, which is reserved to mean
        /// no pending attack.
        /// </summary>
        private uint NextAttackSequence()
        {
            _nextAttackSequence++;
            if (_nextAttackSequence == 0)
                _nextAttackSequence = 1;
            return _nextAttackSequence;
        }

        /// <summary>
        /// Besides stopping the coroutine and clearing the token, this bumps the generation
        /// (skipping 0), which invalidates any attack that was already captured.
        /// </summary>
        private void CancelPendingAttack()
        {
            if (_pendingAttackRoutine != null)
                StopCoroutine(_pendingAttackRoutine);
            _pendingAttackRoutine = null;
            _pendingAttackTarget = null;
            _pendingAttackSequence = 0;
            _pendingAttackAnimalId = string.Empty;
            _combatGeneration++;
            if (_combatGeneration == 0)
                _combatGeneration = 1;
        }

        /// <summary>
        /// The state becomes Dead first, so the enemy stops being targetable before any rewards are
        /// processed. A cooldown of positive infinity blocks further attacks. Mission progress,
        /// data drops and experience are credited only when a last attacker is recorded. The spawn
        /// area is notified, and the object is despawned after the death visual time.
        /// </summary>
        private long ServerDie(out bool experienceBlockedByLevelGap, out int experienceLevelGap)
        {
            ServerLifeGeneration++;
            long awardedExperience = 0L;
            experienceBlockedByLevelGap = false;
            experienceLevelGap = 0;
            CancelPendingAttack();
            _state = BrainState.Dead;
            _target = null;
            // Setting the cooldown to infinity keeps any late Chase path from attacking.
            _nextAttackTime = float.PositiveInfinity;
            if (_agent != null && _agent.enabled && _agent.isOnNavMesh)
            {
                _agent.isStopped = true;
                _agent.ResetPath();
                _agent.velocity = Vector3.zero;
            }
            SetLocomotionVisual(false, true);

            // The Dying phase turns off client targetability and status UI and starts the death
            // animation. It also sets the presentation dead flag, which suppresses later attack
            // and hit visuals.
            ApplyLifecycleObserversRpc(EnemyLifecyclePhase.Dying, Mathf.Max(0.1f, _settings.deathVisualSeconds));
            if (_lastAttacker != null)
            {
                MissionService.Instance?.ReportDefeat(
                    _lastAttacker.Owner,
                    _spawnArea != null ? _spawnArea.HabitatId : string.Empty,
                    _settings.definitionId,
                    _settings.temperament,
                    1);
                if (TryGetComponent(out MissionFeralisTarget missionTarget)) missionTarget.ServerReportDefeated(_lastAttacker);
                PlayerProgressionService.Instance?.TryDropFeralisData(_lastAttacker.Owner, _settings.definitionId);
                if (_settings.experienceReward > 0 && PlayerProgressionService.Instance != null)
                    awardedExperience = PlayerProgressionService.Instance.AwardEnemyExperience(
                        _lastAttacker,
                        Shard,
                        transform.position,
                        _settings.experienceReward,
                        _settings.definitionId,
                        _settings.level,
                        out experienceBlockedByLevelGap,
                        out experienceLevelGap);
            }
            _spawnArea?.ServerHandleDeath(this, _settings);
            StartCoroutine(DespawnAfterDeath());
            return awardedExperience;
        }

        private System.Collections.IEnumerator DespawnAfterDeath()
        {
            // The wait uses the same 0.1 s floor as the Dying phase duration, so the despawn
            // follows the end of the death visual.
            yield return new WaitForSeconds(Mathf.Max(0.1f, _settings.deathVisualSeconds));
            if (IsServerInitialized)
                FishNet.InstanceFinder.ServerManager.Despawn(NetworkObject);
        }

        /// <summary>
        /// The radius scales with the clamped visual scale, for example 2 gives 0.70. autoRepath is
        /// off because TryStartMovement plans its own paths and checks them against the area. Home
        /// must sample onto the mesh within 0.75 m and inside the area. If it does not, the agent
        /// stays disabled and Update does nothing. On success, _home snaps to the sampled point.
        /// </summary>
        private void ConfigureAgent()
        {
            if (_agent == null)
                _agent = GetComponent<NavMeshAgent>();

            _agent.enabled = true;
            _agent.radius = 0.35f * Mathf.Clamp(_settings.visualScale, 1f, 5f);
            _agent.height = 1.35f;
            _agent.baseOffset = 0f;
            _agent.acceleration = 16f;
            _agent.angularSpeed = 720f;
            _agent.stoppingDistance = 0.12f;
            _agent.autoBraking = true;
            _agent.autoRepath = false;
            _agent.autoTraverseOffMeshLink = false;
            _agent.obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;

            if (!NavMesh.SamplePosition(_home, out NavMeshHit homeHit, 0.75f, NavMesh.AllAreas) ||
                (_spawnArea != null && !_spawnArea.ContainsPosition(homeHit.position, true)) ||
                !_agent.Warp(homeHit.position))
            {
                Debug.LogError($"[EnemySpawn][Server] {name} could not bind its NavMeshAgent near {_home}.", this);
                _agent.enabled = false;
                return;
            }
            _home = homeHit.position;
        }

        private void RefreshRuntimeName(int definitionId)
        {
            // A -1 id gives a Pending name until the object is spawned.
            int objectId = NetworkObject != null ? NetworkObject.ObjectId : -1;
            name = objectId >= 0
                ? $"NetworkEnemy_D{definitionId}_ID{objectId}"
                : $"NetworkEnemy_D{definitionId}_Pending";
        }

        /// <summary>
        /// This is called only from OnStartServer. If the catalog lookup returns no definition,
        /// ServerReceivePlayerAttack and ServerAttackTarget refuse to act. Health starts full, and
        /// the presentation copies are set so that server-side getters match.
        /// </summary>
        private void LoadDefinitionAndStats()
        {
            FeralisCatalog catalog = FeralisCatalog.LoadDefault();
            _definition = catalog?.LoadById(_settings.definitionId);
            _combatStats = EnemyEncounterBalance.CalculateStats(_definition, _settings);
            _presentationIsBoss = _settings.isBoss;
            _maximumHealth = _combatStats.MaximumHealth;
            _health = _maximumHealth;
            _presentationDefinitionId = _settings.definitionId;
            _presentationLevel = Mathf.Clamp(_settings.level, ExperienceCurve.MinimumLevel, ExperienceCurve.MaximumLevel);
            _presentationMaximumHealth = _maximumHealth;
            _presentationHealth = _health;
        }

        /// <summary>
        /// Having no path counts as arriving. The tolerance is the stopping distance plus 0.15,
        /// which is 0.27 m with the 0.12 set in ConfigureAgent.
        /// </summary>
        private bool HasReachedDestination()
        {
            return _agent != null && !_agent.pathPending &&
                (!_agent.hasPath || _agent.remainingDistance <= _agent.stoppingDistance + 0.15f);
        }

        /// <summary>
        /// A disabled or off-mesh agent counts as invalid, as does a finished path that is not
        /// complete. A path still pending counts only if it is stale.
        /// </summary>
        private bool HasInvalidPath()
        {
            return _agent == null || !_agent.enabled || !_agent.isOnNavMesh || _agent.isPathStale ||
                (!_agent.pathPending && _agent.hasPath && _agent.pathStatus != NavMeshPathStatus.PathComplete);
        }

        /// <summary>
        /// A non-forced call inside the refresh interval keeps an existing path and reports
        /// success. The destination is sampled within 2 m and must be strictly inside the area. The
        /// path starts from the agent's simulated position, must be complete with at least two
        /// corners, and all its corners must be contained. Any rejection counts as a path failure.
        /// </summary>
        private bool TryStartMovement(Vector3 desiredDestination, float speed, bool force)
        {
            if (_agent == null || !_agent.enabled || !_agent.isOnNavMesh)
                return false;
            if (!force && Time.time < _nextPathRefreshTime && _agent.hasPath)
                return true;

            _nextPathRefreshTime = Time.time + PathRefreshSeconds;
            if (!NavMesh.SamplePosition(desiredDestination, out NavMeshHit destinationHit, 2f, NavMesh.AllAreas) ||
                (_spawnArea != null && !_spawnArea.ContainsPosition(destinationHit.position, true)))
            {
                RegisterPathFailure();
                return false;
            }

            NavMeshPath path = new NavMeshPath();
            if (!NavMesh.CalculatePath(_agent.nextPosition, destinationHit.position, NavMesh.AllAreas, path) ||
                path.status != NavMeshPathStatus.PathComplete ||
                path.corners.Length < 2 ||
                (_spawnArea != null && !_spawnArea.ContainsPath(path.corners)))
            {
                RegisterPathFailure();
                return false;
            }

            _agent.speed = Mathf.Max(0.1f, speed);
            _agent.isStopped = false;
            if (!_agent.SetPath(path))
            {
                RegisterPathFailure();
                return false;
            }

            // The progress baseline is reset only if the last full stop cleared it, so repeated
            // replans during one chase do not hide a lack of progress.
            if (_lastProgressTime <= 0f)
                ResetMovementProgress();
            return true;
        }

        private void RegisterPathFailure()
        {
            _consecutivePathFailures++;
            // Passing false keeps the failure count and progress clock, so failures accumulate
            // toward MaximumPathFailures.
            StopAgentAndClearPath(false);
        }

        /// <summary>
        /// With no active path, a sample that is not yet due, or good progress, the method returns
        /// false, and good progress also resets the failure count. If there is no progress for
        /// StuckTimeoutSeconds, it counts a failure, restarts the clock, stops the agent while
        /// keeping the counters, and returns true.
        /// </summary>
        private bool IsMovementStuck()
        {
            if (_agent == null || _agent.isStopped || _agent.pathPending || !_agent.hasPath) return false;
            if (Time.time < _nextProgressSampleTime) return false;

            _nextProgressSampleTime = Time.time + ProgressSampleSeconds;
            Vector3 moved = transform.position - _lastProgressPosition;
            moved.y = 0f;
            if (moved.sqrMagnitude >= MinimumProgressDistance * MinimumProgressDistance)
            {
                _lastProgressPosition = transform.position;
                _lastProgressTime = Time.time;
                _consecutivePathFailures = 0;
                return false;
            }

            if (Time.time - _lastProgressTime < StuckTimeoutSeconds) return false;
            _lastProgressTime = Time.time;
            _consecutivePathFailures++;
            StopAgentAndClearPath(false);
            return true;
        }

        private void ResetMovementProgress()
        {
            _lastProgressPosition = transform.position;
            _lastProgressTime = Time.time;
            _nextProgressSampleTime = Time.time + ProgressSampleSeconds;
        }

        /// <summary>
        /// By default this also resets the failure count and sets the progress time to zero, which
        /// tells TryStartMovement to take a fresh baseline. Passing false keeps both so that
        /// consecutive failures keep counting.
        /// </summary>
        private void StopAgentAndClearPath(bool resetProgress = true)
        {
            if (_agent != null && _agent.enabled && _agent.isOnNavMesh)
            {
                _agent.isStopped = true;
                _agent.ResetPath();
                _agent.velocity = Vector3.zero;
            }

            if (resetProgress)
            {
                _consecutivePathFailures = 0;
                _lastProgressTime = 0f;
            }
            SetLocomotionVisual(false);
        }

        private void RefreshLocomotionVisual()
        {
            if (_agent == null || _agent.isStopped || !_agent.hasPath)
            {
                SetLocomotionVisual(false);
                return;
            }

            Vector3 velocity = _agent.velocity;
            velocity.y = 0f;
            // The threshold of 0.01 on the squared horizontal speed means faster than 0.1 m/s
            // counts as moving.
            SetLocomotionVisual(velocity.sqrMagnitude > 0.01f);
        }

        /// <summary>
        /// The warp uses a 2 m search and the strict area test. On success, both home and the last
        /// inside position move to the sampled point. Idle is entered even if the warp fails.
        /// </summary>
        private void RecoverAtHome()
        {
            if (_agent != null && _agent.enabled && _agent.isOnNavMesh &&
                NavMesh.SamplePosition(_home, out NavMeshHit homeHit, 2f, NavMesh.AllAreas) &&
                (_spawnArea == null || _spawnArea.ContainsPosition(homeHit.position, true)) &&
                _agent.Warp(homeHit.position))
                _home = _lastInsidePosition = homeHit.position;
            EnterIdle();
        }

        private void FaceTarget(Vector3 target)
        {
            Vector3 direction = target - transform.position;
            direction.y = 0f;
            // A nearly zero horizontal direction is ignored so the enemy does not snap to an
            // arbitrary rotation.
            if (direction.sqrMagnitude > 0.001f)
                transform.rotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
        }

        /// <summary>
        /// Defense counts half, the base has a floor of 1, and power has a floor of 0.01. For
        /// example, attack 20, defense 10, power 1.5 and multiplier 2 give a base of 15 and a
        /// result of 45. The result is never below 1.
        /// </summary>
        private static int CalculateDamage(int attack, int defense, float power, float elementalMultiplier)
        {
            float baseDamage = Mathf.Max(1f, attack - defense * 0.5f);
            return Mathf.Max(1, Mathf.RoundToInt(baseDamage * Mathf.Max(0.01f, power) * elementalMultiplier));
        }

        /// <summary>
        /// The range may be given in either order, and its lower end is raised to at least 0.05 s.
        /// For example, (3, 1) yields a value between 1 and 3.
        /// </summary>
        private static float RandomRange(Vector2 range, float fallback)
        {
            float min = Mathf.Max(0.05f, Mathf.Min(range.x, range.y));
            float max = Mathf.Max(min, Mathf.Max(range.x, range.y));
            return max > 0f ? Random.Range(min, max) : fallback;
        }

        /// <summary>
        /// This is a depth-first search that includes the root and returns the first match in child
        /// order.
        /// </summary>
        private static Transform FindDescendant(Transform root, string objectName)
        {
            if (root.name == objectName) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindDescendant(root.GetChild(i), objectName);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Buffered, so a late-joining observer receives the last configuration. Shard, level and
        /// identity are stored before the headless check, so batch-mode peers still hold them. Dead
        /// and targetable are reset here and are set again only by the lifecycle and health RPCs.
        /// </summary>
        [ObserversRpc(BufferLast = true)]
        private void ApplyConfigurationObserversRpc(
            int definitionId,
            int level,
            string area,
            int channel,
            string habitatId,
            EnemyTemperament temperament,
            float visualScale,
            bool isBoss)
        {
            Shard = new ShardId(area, channel);
            _presentationDefinitionId = definitionId;
            _presentationIsBoss = isBoss;
            _presentationLevel = Mathf.Clamp(level, ExperienceCurve.MinimumLevel, ExperienceCurve.MaximumLevel);
            _presentationDead = false;
            _presentationTargetable = false;
            RefreshRuntimeName(definitionId);
            if (Application.isBatchMode) return;
            if (_avatar == null)
                _avatar = TryGetComponent(out FeralisAvatarView existingAvatar) ? existingAvatar : gameObject.AddComponent<FeralisAvatarView>();
            _avatar.SetDefinition(definitionId);
            _avatar.SetEncounterScale(visualScale);
            // Scaled encounters move the status UI to 0.40 above the top of the visual bounds so
            // it is not hidden inside the larger model.
            if (visualScale > 1f && _avatar.TryGetVisualBounds(out Bounds visualBounds))
            {
                if (_statusUi == null)
                    _statusUi = GetComponentInChildren<EnemyWorldStatusUI>(true);
                if (_statusUi != null)
                {
                    Vector3 statusPosition = _statusUi.transform.position;
                    statusPosition.y = visualBounds.max.y + 0.40f;
                    _statusUi.transform.position = statusPosition;
                }
            }
            if (_missionHighlight == null)
                _missionHighlight = TryGetComponent(out EnemyMissionHighlight existingHighlight) ? existingHighlight : gameObject.AddComponent<EnemyMissionHighlight>();
            _missionHighlight.Configure(_avatar.ModelRenderers, habitatId, definitionId, temperament);
            _presentationTemperament = temperament;
            if (_statusUi == null)
                _statusUi = GetComponentInChildren<EnemyWorldStatusUI>(true);
            _statusUi?.SetConfiguration(level, temperament, isBoss);
        }

        /// <summary>
        /// This refreshes level and temperament without touching the model, reusing the boss flag
        /// already set by the configuration RPC.
        /// </summary>
        [ObserversRpc(BufferLast = true)]
        private void ApplyStatusConfigurationObserversRpc(int level, EnemyTemperament temperament)
        {
            _presentationLevel = Mathf.Clamp(level, ExperienceCurve.MinimumLevel, ExperienceCurve.MaximumLevel);
            _presentationTemperament = temperament;
            if (Application.isBatchMode) return;
            if (_statusUi == null)
                _statusUi = GetComponentInChildren<EnemyWorldStatusUI>(true);
            _statusUi?.SetConfiguration(level, temperament, _presentationIsBoss);
        }

        /// <summary>
        /// An RPC is sent only when the moving flag changes. force resends it even when unchanged,
        /// which is used where observers must see a stopped pose, such as appearing or death.
        /// </summary>
        private void SetLocomotionVisual(bool moving, bool force = false)
        {
            if (!force && _hasLocomotionVisual && _lastLocomotionVisual == moving)
                return;

            _hasLocomotionVisual = true;
            _lastLocomotionVisual = moving;
            ApplyLocomotionObserversRpc(moving);
        }

        /// <summary>
        /// Buffered, so a late joiner sees whether the enemy is currently moving.
        /// </summary>
        [ObserversRpc(BufferLast = true)]
        private void ApplyLocomotionObserversRpc(bool moving)
        {
            if (Application.isBatchMode) return;
            if (_avatar == null)
                _avatar = TryGetComponent(out FeralisAvatarView existingAvatar) ? existingAvatar : gameObject.AddComponent<FeralisAvatarView>();
            _avatar.SetLocomotionState(moving, false);
        }

        /// <summary>
        /// Not buffered, because an attack is transient. It is skipped once the presentation dead
        /// flag is set, so late or repeated visuals do not play on a dying enemy.
        /// </summary>
        [ObserversRpc]
        private void AttackObserversRpc(int definitionId, int level, int evolutionStage, NetworkObject targetObject, Vector3 impactWorldPoint, float attackDurationSeconds)
        {
            if (Application.isBatchMode || _presentationDead) return;

            if (_avatar == null)
                _avatar = TryGetComponent(out FeralisAvatarView existingAvatar) ? existingAvatar : gameObject.AddComponent<FeralisAvatarView>();
            _avatar.PlayAttack(attackDurationSeconds, targetObject != null ? targetObject.transform : null, impactWorldPoint);

            FeralisSkillVisualPlayer.Play(
                definitionId,
                level,
                evolutionStage,
                transform,
                targetObject != null ? targetObject.transform : null,
                impactWorldPoint,
                attackDurationSeconds,
                true);
        }

        /// <summary>
        /// A hit flash is also transient and is suppressed once the enemy is presented as dead.
        /// </summary>
        [ObserversRpc]
        private void HitObserversRpc()
        {
            if (Application.isBatchMode || _presentationDead) return;
            if (_avatar == null)
                _avatar = TryGetComponent(out FeralisAvatarView existingAvatar) ? existingAvatar : gameObject.AddComponent<FeralisAvatarView>();
            _avatar.PlayHit();
        }

        [ObserversRpc(BufferLast = true)]
        private void ApplyLifecycleObserversRpc(EnemyLifecyclePhase phase, float durationSeconds)
        {
            // Only Alive makes the enemy targetable on clients, and only Dying marks it dead.
            // Appearing clears both flags.
            _presentationTargetable = phase == EnemyLifecyclePhase.Alive;
            _presentationDead = phase == EnemyLifecyclePhase.Dying;

            if (Application.isBatchMode) return;
            // Any local selection is dropped on every phase change, so a dying or appearing enemy
            // does not stay selected.
            SetSelectedLocally(false);
            if (_statusUi == null)
                _statusUi = GetComponentInChildren<EnemyWorldStatusUI>(true);
            if (_statusUi != null)
                _statusUi.gameObject.SetActive(phase == EnemyLifecyclePhase.Alive);
            if (_lifecycleVisual == null)
                _lifecycleVisual = GetComponent<EnemyLifecycleVisual>();
            _lifecycleVisual?.Play(phase, durationSeconds);
            if (phase == EnemyLifecyclePhase.Dying)
                _avatar?.PlayDeath();
        }

        [ObserversRpc(BufferLast = true)]
        private void ApplyHealthObserversRpc(int current, int maximum)
        {
            // The maximum has a floor of 1, and the current value is clamped into range for the
            // getters. The dead flag uses the raw value, so any value of zero or less counts as
            // dead.
            _presentationMaximumHealth = Mathf.Max(1, maximum);
            _presentationHealth = Mathf.Clamp(current, 0, _presentationMaximumHealth);
            _presentationDead = current <= 0;

            if (Application.isBatchMode) return;
            if (_statusUi == null)
                _statusUi = GetComponentInChildren<EnemyWorldStatusUI>(true);
            _statusUi?.SetHealth(current, maximum);
        }
    }
}
