/*
 * Spawns networked enemies on the server inside a box trigger volume, keeps each slot refilled
 * after death, and draws a world-space health bar above each enemy. Once a server is running,
 * Update starts a coroutine that works through each valid channel, profile and count, retrying
 * ServerSpawn until every slot is filled. ServerSpawn takes its position from
 * TryGetRandomNavMeshPoint, which samples random interior points and keeps only those inside the
 * clearance area, near the sampled height and path-connected to the volume's centre. On death,
 * ServerHandleDeath drops the enemy from the living set and starts a delayed respawn into the same
 * shard. EnemySpawnSettings is the per-profile value set that is cloned for each spawn, and
 * EnemyWorldStatusUI rebuilds its badges, fill and text from cached state on every setter.
 */
using System.Collections;
using System.Linq;
using SelroFen.UI;
using FishNet;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Serialization;

namespace SelroFen.Enemies
{
    /// <summary>
    /// Box-shaped server spawn volume. It populates every configured channel with networked enemies on
    /// reachable NavMesh points inside its bounds and refills each slot after the enemy dies.
    /// </summary>
    [DisallowMultipleComponent][RequireComponent(typeof(BoxCollider))]
    public sealed class EnemySpawnArea : MonoBehaviour
    {
        public string AreaId => area;
        public string HabitatId => habitatId;

        /// <summary>
        /// True when any profile with a positive count matches through MissionDefeatTarget.Matches,
        /// using this area's habitat, its resolved DefinitionId and that profile's temperament. A
        /// null profile array or profiles with zero count never match.
        /// </summary>
        public bool MatchesMissionTarget(string targetId, Missions.MissionEnemyVariant variant)
            => enemies != null &&
               enemies.Any(profile => profile != null && profile.count > 0 &&
                   Missions.MissionDefeatTarget.Matches(
                       targetId,
                       variant,
                       habitatId,
                       DefinitionId,
                       profile.temperament));

        [Header("Spawn")]
        [SerializeField][Min(1)]
        private int definitionId;
        [SerializeField]
        private NetworkEnemyController enemyPrefab;

        /// <summary>The configured definition, else the first positive profile definition, else 8.</summary>
        public int DefinitionId
        {
            get
            {
                if (definitionId <= 0)
                {
                    // Searches in array order, so after NormalizeConfiguration the passive
                    // profile's id is the one used.
                    return enemies?.FirstOrDefault(candidate =>
                        candidate != null && candidate.definitionId > 0)?.definitionId ?? 8;
                }

                return definitionId;
            }
        }

        /// <summary>
        /// Non-positive candidates are rejected outright; any other candidate must equal the
        /// resolved DefinitionId exactly.
        /// </summary>
        public bool ContainsDefinition(int candidateId) =>
            candidateId > 0 && candidateId == DefinitionId;

        /// <summary>
        /// Reduces the profiles to exactly one passive and one aggressive entry, all using this area's definition.
        /// </summary>
        public void NormalizeConfiguration()
        {
            // Writes the resolved id back, so every later read and the profile loops below share
            // one value.
            if (definitionId <= 0)
            {
                definitionId = DefinitionId;
            }

            enemies ??= System.Array.Empty<EnemySpawnSettings>();
            // Fast path: the array is already one passive profile followed by one aggressive
            // profile. Only the shared definition is forced and negative counts are raised to
            // zero.
            if (enemies.Length == 2 && enemies[0] != null && enemies[1] != null &&
                enemies[0].temperament == EnemyTemperament.Passive &&
                enemies[1].temperament == EnemyTemperament.Aggressive)
            {
                foreach (var settings in enemies)
                {
                    settings.definitionId = definitionId;
                    settings.count = Mathf.Max(0, settings.count);
                }
                return;
            }

            // Merges every profile of one temperament. The first match is cloned as the template,
            // and the count is the sum of all matches with negatives treated as zero. For example,
            // passive counts 3, -1 and 2 give one passive profile with count 5. If no profile
            // matches, defaults are used, and the empty sum leaves count at 0.
            EnemySpawnSettings Profile(EnemyTemperament temperament)
            {
                var matching = enemies.Where(e => e != null && e.temperament == temperament).ToArray();
                var profile = matching.FirstOrDefault()?.Clone() ?? new EnemySpawnSettings();
                profile.count = matching.Sum(e => Mathf.Max(0, e.count));
                profile.temperament = temperament;
                return profile;
            }

            // Null entries are dropped here. Passive comes first and aggressive second, which is
            // the shape the fast path checks, so the next call returns early.
            enemies = new[] { Profile(EnemyTemperament.Passive), Profile(EnemyTemperament.Aggressive) };
            foreach (var settings in enemies)
            {
                settings.definitionId = definitionId;
                settings.count = Mathf.Max(0, settings.count);
            }
        }

        [SerializeField]
        private string habitatId = string.Empty;
        [Header("Shard")]
        [SerializeField]
        private string area = "town";
        [SerializeField]
        private int[] channels = { 0, 1, 2 };
        [Tooltip("World-space clearance from the edge of the area, including the agent radius.")]
        [SerializeField][Min(0.4f)]
        private float boundaryInset = 0.6f;
        [SerializeField][Min(0.25f)]
        private float navMeshSampleRadius = 5f;
        [Tooltip("Rejects nearby NavMesh surfaces on another floor or below the authored spawn volume.")]
        [SerializeField][Min(0.1f)]
        private float maximumNavMeshVerticalDistance = 1.5f;
        [SerializeField][HideInInspector]
        private EnemySpawnSettings[] enemies =
        {
            new EnemySpawnSettings { label = "Passive Feralis", definitionId = 8, temperament = EnemyTemperament.Passive, count = 3, visionRange = 6f },
            new EnemySpawnSettings { label = "Aggressive Feralis", definitionId = 8, temperament = EnemyTemperament.Aggressive, count = 2, visionRange = 10f, leashRange = 18f, chaseSpeed = 4f }
        };

        [Header("Minimap")]
        [SerializeField]
        private bool showMonsterIconOnMinimap = true;
        [SerializeField][Min(0.25f)]
        private float minimapIconSize = 4f;
        [SerializeField]
        private Color minimapIconColor = Color.white;

        private BoxCollider _bounds;
        /// <summary>
        /// Enemies this area has spawned and accepted that have not yet reported death. The set is
        /// only used for the count in the summary log.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<NetworkEnemyController> _livingEnemies = new();
        /// <summary>
        /// Allocated on first use and reused for every connectivity check.
        /// </summary>
        private NavMeshPath _spawnConnectivityPath;
        /// <summary>
        /// Non-null while the initial routine runs, which stops Update from starting a second one.
        /// </summary>
        private Coroutine _initialSpawnRoutine;
        /// <summary>
        /// Unscaled time before which the NavMesh wait warning stays silent.
        /// </summary>
        private float _nextNavMeshWaitLog;
        /// <summary>
        /// Set once the initial population finishes, or when a configuration error makes spawning
        /// impossible. It stays false if the routine ends because the server stopped, so Update
        /// starts a fresh routine when a server runs again.
        /// </summary>
        private bool _spawned;
        /// <summary>
        /// When set, Update rebuilds the minimap icon on the next frame, except in batch mode.
        /// </summary>
        private bool _minimapNeedsRefresh;

        private void Awake()
        {
            // Must run before anything reads enemies or definitionId.
            NormalizeConfiguration();
            _bounds = GetComponent<BoxCollider>();
            // Forced to a trigger so the spawn volume never blocks physics movement.
            _bounds.isTrigger = true;
        }

        private void Start()
        {
            // Headless servers show no minimap; only clients and hosts configure the icon.
            if (!Application.isBatchMode)
            {
                ConfigureMinimapIcon();
            }
        }

        /// <summary>
        /// Hides an existing icon when icons are switched off or the definition or its portrait is
        /// missing. A MinimapIcon component is added only when there is something to show.
        /// </summary>
        private void ConfigureMinimapIcon()
        {
            _minimapNeedsRefresh = false;
            var icon = GetComponent<MinimapIcon>();
            if (!showMonsterIconOnMinimap)
            {
                icon?.SetVisible(false);
                return;
            }

            var catalog = FeralisCatalog.LoadDefault();
            var definition = catalog?.LoadById(DefinitionId);
            if (definition == null || definition.portraitSprite == null)
            {
                icon?.SetVisible(false);
                Debug.LogWarning($"Enemy spawn area '{name}' cannot create its minimap icon: definition {definitionId} was not found.", this);
                return;
            }

            icon ??= gameObject.AddComponent<MinimapIcon>();
            // The size is floored at 0.25 again here, whatever the serialized value.
            icon.Configure(MinimapIconKind.Enemy, definition.portraitSprite, minimapIconColor,
                Mathf.Max(0.25f, minimapIconSize), false, false,
                definition.displayName, definition.displayName, "Zona de aparición de Feralis", "Feralis spawn area");
            icon.SetVisible(true);
        }


        private void Update()
        {
            if (_minimapNeedsRefresh && !Application.isBatchMode)
            {
                ConfigureMinimapIcon();
            }

            // The initial population is spawned once, as soon as a server is running.
            if (_spawned || _initialSpawnRoutine != null || !InstanceFinder.IsServerStarted) return;
            _initialSpawnRoutine = StartCoroutine(SpawnInitialPopulationWhenReady());
        }

        /// <summary>
        /// Either finishes the whole population or exits early. It always clears
        /// _initialSpawnRoutine before it ends.
        /// </summary>
        private IEnumerator SpawnInitialPopulationWhenReady()
        {
            if (enemyPrefab == null)
            {
                Debug.LogError($"Enemy spawn area '{name}' has no NetworkEnemy prefab.", this);
                // Marking the area as spawned keeps Update from restarting this failing routine
                // every frame.
                _spawned = true;
                _initialSpawnRoutine = null;
                yield break;
            }

            // While a local world is active only channel 0 is populated.
            int[] validChannels = channels.Where(candidate =>
                candidate >= 0 && !(Networking.ServerBootstrap.Instance?.LocalWorldActive == true && candidate != 0)).Distinct().ToArray();
            if (validChannels.Length == 0)
            {
                Debug.LogError($"Enemy spawn area '{name}' has no valid channels.", this);
                _spawned = true;
                _initialSpawnRoutine = null;
                yield break;
            }

            foreach (int channel in validChannels)
            {
                var shard = new Core.ShardId(area, channel);
                // Profiles are visited in array order, so within each channel the passive slots
                // fill before the aggressive ones.
                foreach (var settings in enemies)
                {
                    if (settings == null || settings.count <= 0) continue;
                    // Slots are filled one after another, and each slot blocks the routine until
                    // it succeeds.
                    for (int i = 0; i < settings.count; i++)
                    {
                        // The NavMesh may not be ready yet: keep retrying this slot until the enemy spawns.
                        while (InstanceFinder.IsServerStarted && isActiveAndEnabled &&
                               !ServerSpawn(settings, shard, false))
                        {
                            if (Time.unscaledTime >= _nextNavMeshWaitLog)
                            {
                                // Shared by all slots, so at most one warning is logged every 5
                                // seconds however many slots are waiting.
                                _nextNavMeshWaitLog = Time.unscaledTime + 5f;
                                Debug.LogWarning($"Enemy area '{name}' is waiting for a usable NavMesh point " +
                                    $"before spawning {settings.label} in {shard}.", this);
                            }

                            yield return new WaitForSeconds(0.5f);
                        }

                        // The wait loop also ends when the server stops or the component is
                        // disabled. In that case the routine ends without setting _spawned.
                        if (!InstanceFinder.IsServerStarted || !isActiveAndEnabled)
                        {
                            _initialSpawnRoutine = null;
                            yield break;
                        }
                    }
                }
            }

            _spawned = true;
            _initialSpawnRoutine = null;
            Debug.Log($"Enemy area '{name}' spawned {_livingEnemies.Count} independent enemies across " +
                $"{validChannels.Length} channels for area '{area}'.", this);
        }

        /// <summary>
        /// Returns false without side effects when the server is not started, the prefab is missing
        /// or no point is found. It also returns false after a network spawn when the agent is not
        /// on the NavMesh, so callers simply retry.
        /// </summary>
        private bool ServerSpawn(EnemySpawnSettings settings, Core.ShardId shard, bool isRespawn)
        {
            if (!InstanceFinder.IsServerStarted || enemyPrefab == null || !TryGetRandomNavMeshPoint(out var position))
            {
                return false;
            }

            var enemy = Instantiate(enemyPrefab, position, Quaternion.identity);
            // The profile is cloned so the enemy gets its own copy, and its definition is replaced
            // with this area's resolved id.
            var copy = settings.Clone();
            copy.definitionId = DefinitionId;
            // Called before the network spawn, with this area as owner so the enemy can report its
            // death back.
            enemy.ServerPrepare(this, copy, shard, position);
            InstanceFinder.ServerManager.Spawn(enemy.gameObject);
            enemy.ServerRefreshRuntimeName();
            // An enemy whose agent could not be placed on the NavMesh is despawned again.
            if (!enemy.ServerIsOnNavMesh)
            {
                Debug.LogError($"[EnemySpawn][Server] Rejected {enemy.name} in {shard}: the agent could not be " +
                               $"placed on the NavMesh at {position}.", enemy);
                // Rejected enemies are despawned and never added to _livingEnemies, and the false
                // result makes the caller retry.
                InstanceFinder.ServerManager.Despawn(enemy.NetworkObject);
                return false;
            }

            // Broadcast and observer registration happen only for enemies that passed the NavMesh
            // check.
            enemy.ServerBroadcastInitialState();
            Networking.ServerBootstrap.Instance?.RegisterSpawnedEnemyForObservers(enemy.NetworkObject);
            _livingEnemies.Add(enemy);
            if (isRespawn)
            {
                Debug.Log($"[EnemyRespawn][Server] Spawned {enemy.name} shard={shard} " +
                          $"position={enemy.transform.position} navMesh={enemy.ServerIsOnNavMesh}.", enemy);
            }

            return true;
        }

        /// <summary>
        /// The settings are cloned before the delay, and the replacement goes into the dead enemy's
        /// shard rather than a newly chosen channel.
        /// </summary>
        internal void ServerHandleDeath(NetworkEnemyController enemy, EnemySpawnSettings settings)
        {
            _livingEnemies.Remove(enemy);
            StartCoroutine(RespawnAfterDelay(settings.Clone(), enemy.Shard));
        }

        private IEnumerator RespawnAfterDelay(EnemySpawnSettings settings, Core.ShardId shard)
        {
            // Waits for the longer of the two durations, so the replacement never appears while
            // the defeated enemy's death visual can still be showing. For example, respawnSeconds
            // 12 and deathVisualSeconds 1.5 give a 12-second wait.
            yield return new WaitForSeconds(Mathf.Max(settings.respawnSeconds, settings.deathVisualSeconds));

            // Retry until the slot is refilled or the server stops.
            while (InstanceFinder.IsServerStarted && isActiveAndEnabled)
            {
                if (ServerSpawn(settings, shard, true)) yield break;
                yield return new WaitForSeconds(0.5f);
            }
        }

        /// <summary>
        /// Makes up to 12 random attempts. On failure it returns false and sets point to the
        /// transform position, which callers must not use.
        /// </summary>
        internal bool TryGetRandomNavMeshPoint(out Vector3 point)
        {
            if (_bounds == null) _bounds = GetComponent<BoxCollider>();

            var interiorHalfSize = InteriorHalfSize();
            // When the clearance eats the whole box on either axis, no sampling is tried.
            if (interiorHalfSize.x <= 0f || interiorHalfSize.z <= 0f)
            {
                point = transform.position;
                return false;
            }

            for (int attempt = 0; attempt < 12; attempt++)
            {
                // The local y offset is zero, so candidates lie on the horizontal plane through
                // the box centre, in the box's rotated frame.
                var localPoint = _bounds.center + new Vector3(
                    Random.Range(-interiorHalfSize.x, interiorHalfSize.x),
                    0f,
                    Random.Range(-interiorHalfSize.z, interiorHalfSize.z));
                var worldPoint = transform.TransformPoint(localPoint);

                // Accept only hits inside the volume, near the sampled height and connected to its centre.
                if (NavMesh.SamplePosition(worldPoint, out NavMeshHit hit, navMeshSampleRadius, NavMesh.AllAreas))
                {
                    bool withinFloor = ContainsPosition(hit.position, true);
                    bool onSamplePlane = Mathf.Abs(hit.position.y - worldPoint.y) <= maximumNavMeshVerticalDistance;
                    if (withinFloor && onSamplePlane && IsConnectedSpawnPoint(hit.position))
                    {
                        point = hit.position;
                        return true;
                    }
                }
            }

            point = transform.position;
            return false;
        }

        /// <summary>
        /// True when runtime spawning would accept the point: inside the clearance area, on the floor of the
        /// volume's centre and reachable from there by a complete NavMesh path.
        /// </summary>
        public bool IsConnectedSpawnPoint(Vector3 point)
        {
            if (_bounds == null) _bounds = GetComponent<BoxCollider>();
            var worldCenter = transform.TransformPoint(_bounds.center);
            if (!ContainsPosition(point, true) ||
                Mathf.Abs(point.y - worldCenter.y) > maximumNavMeshVerticalDistance ||
                !NavMesh.SamplePosition(worldCenter, out NavMeshHit connectedHit,
                    navMeshSampleRadius, NavMesh.AllAreas) ||
                Mathf.Abs(connectedHit.position.y - worldCenter.y) > maximumNavMeshVerticalDistance)
            {
                return false;
            }

            // A returned path that is only partial does not count as connected.
            _spawnConnectivityPath ??= new NavMeshPath();
            return NavMesh.CalculatePath(
                       connectedHit.position,
                       point,
                       NavMesh.AllAreas,
                       _spawnConnectivityPath) &&
                   _spawnConnectivityPath.status == NavMeshPathStatus.PathComplete;
        }

        /// <summary>
        /// Returns local-space half extents shrunk by the world-space inset on x and z; y is left
        /// unchanged. For example, size x 10 with scale x 2 and inset 0.6 gives 5 - 0.3 = 4.7 local
        /// units, which is 9.4 world units against the full 10. Scale is floored at 0.0001 to avoid
        /// dividing by zero.
        /// </summary>
        private Vector3 InteriorHalfSize()
        {
            if (_bounds == null) _bounds = GetComponent<BoxCollider>();
            var scale = transform.lossyScale;
            var half = _bounds.size * 0.5f;
            var inset = Mathf.Max(0.4f, boundaryInset);
            half.x -= inset / Mathf.Max(0.0001f, Mathf.Abs(scale.x));
            half.z -= inset / Mathf.Max(0.0001f, Mathf.Abs(scale.z));
            return half;
        }

        /// <summary>
        /// Tests only x and z in the box's local frame, so height is ignored. With clearance it
        /// returns false whenever the interior has collapsed to zero or less.
        /// </summary>
        public bool ContainsPosition(Vector3 position, bool withClearance = false)
        {
            if (_bounds == null) _bounds = GetComponent<BoxCollider>();
            var half = withClearance ? InteriorHalfSize() : _bounds.size * 0.5f;
            var local = transform.InverseTransformPoint(position) - _bounds.center;
            return half.x > 0f && half.z > 0f &&
                   Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.z) <= half.z;
        }

        /// <summary>
        /// A path needs at least two corners, and every corner must lie inside the clearance area.
        /// </summary>
        internal bool ContainsPath(Vector3[] corners) =>
            corners.Length >= 2 && corners.All(corner => ContainsPosition(corner, true));
    }

    /// <summary>
    /// Per-profile spawn values. The area normalizes them, and each spawn and respawn receives a
    /// clone.
    /// </summary>
    [System.Serializable]
    public sealed class EnemySpawnSettings
    {
        [Header("Identity")]
        public string label = "Enemy";
        [Min(1)]
        public int definitionId = 1;
        [Range(1, 200)]
        public int level = 1;
        public EnemyTemperament temperament;
        [Min(0)]
        public int count = 3;
        [Header("Encounter")]
        [Tooltip("Boss: triple health, final damage and defense of the same species and level.")]
        public bool isBoss;
        [Min(1)]
        public float visualScale = 1f;
        [Tooltip("Normal encounters only. Boss health always uses the shared x3 rule.")]
        [Min(1)]
        public float healthMultiplier = 1f;

        [Header("Awareness")]
        [Min(0.5f)]
        public float visionRange = 8f;
        [Range(1, 360)]
        public float visionAngle = 140f;
        [Min(1)]
        public float leashRange = 14f;

        [Header("Movement")]
        [Min(0.1f)]
        public float walkSpeed = 1.8f;
        [Min(0.1f)]
        public float chaseSpeed = 3.5f;
        public Vector2 idleSeconds = new(1.5f, 4.5f);
        public Vector2 roamSeconds = new(2f, 6f);

        [Header("Combat")]
        [Min(0.1f)]
        public float attackRange = 1.7f;
        [Min(0.1f)]
        public float attackCooldown = 1.4f;
        [Min(0.01f)]
        public float attackPower = 1f;
        [Min(0)]
        public long experienceReward = 15;

        [Tooltip("Server-authoritative protection while the local appearance VFX plays.")]
        [Min(0.1f)]
        public float appearanceSeconds = 1.5f;
        [Tooltip("How long the defeated network enemy remains spawned for client-only death VFX.")]
        [Min(0.1f)]
        public float deathVisualSeconds = 1.5f;
        [Min(0.1f)]
        public float respawnSeconds = 12f;

        /// <summary>
        /// Shallow copy. Every field is a value type or a string, so the clone is fully independent
        /// of the original.
        /// </summary>
        public EnemySpawnSettings Clone() => (EnemySpawnSettings)MemberwiseClone();
    }

    /// <summary>
    /// World-space health bar above an enemy, with health and level text and a temperament or boss badge.
    /// It turns to face the camera every frame unless visual updates are suspended.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class EnemyWorldStatusUI : MonoBehaviour, Optimization.IClientVisualUpdateTarget
    {
        [Header("Shared Slider")]
        [SerializeField][FormerlySerializedAs("aggressiveRoot")]
        private GameObject sliderRoot;
        [SerializeField][FormerlySerializedAs("aggressiveFill")]
        private SpriteRenderer fill;
        [SerializeField][FormerlySerializedAs("aggressiveHealthText")]
        private TMP_Text healthText;
        [SerializeField][FormerlySerializedAs("aggressiveLevelText")]
        private TMP_Text levelText;

        [Header("Temperament Badges")]
        [SerializeField]
        private GameObject aggressiveBadge;
        [SerializeField]
        private GameObject normalBadge;
        [SerializeField]
        private GameObject bossBadge;

        [Header("Camera")]
        [SerializeField]
        private Camera targetCamera;

        /// <summary>
        /// Authored fill geometry and colour, captured in Awake and used as the full-health
        /// reference.
        /// </summary>
        private Vector3 _fullScale = Vector3.one;
        private Vector3 _fullPosition;
        private int _level = 1;
        private int _currentHealth = 1;
        private int _maximumHealth = 1;
        private EnemyTemperament _temperament;
        private bool _visualUpdatesSuspended;
        private bool _isBoss;
        private Color _normalFillColor = Color.white;

        private void Awake()
        {
            // Captures geometry before the first ApplyState, so the reference is the authored full
            // bar and not an already shrunk one.
            CaptureRuntimeGeometry();
            ApplyState();
        }

        private void OnEnable()
        {
            Optimization.ClientVisualUpdateRegistry.Register(this);
        }

        private void OnDisable()
        {
            Optimization.ClientVisualUpdateRegistry.Unregister(this);
        }

        private void LateUpdate()
        {
            // Suspension stops only the camera facing. Setters still update the bar.
            if (!Application.isPlaying || _visualUpdatesSuspended) return;

            // Face the target camera, or the main camera when none is assigned.
            var viewpoint = targetCamera != null ? targetCamera : Camera.main;
            if (viewpoint != null) transform.rotation = viewpoint.transform.rotation;
        }

        public void SetConfiguration(int level, EnemyTemperament temperament, bool isBoss = false)
        {
            // Level is kept within the experience curve's bounds before it is shown.
            _level = Mathf.Clamp(level, Progression.ExperienceCurve.MinimumLevel, Progression.ExperienceCurve.MaximumLevel);
            _temperament = temperament;
            _isBoss = isBoss;
            ApplyState();
        }

        public void SetHealth(int current, int maximum)
        {
            // A maximum of at least 1 avoids dividing by zero in ApplyState. For example,
            // SetHealth(150, 100) shows 100/100, and SetHealth(5, 0) shows 1/1.
            _maximumHealth = Mathf.Max(1, maximum);
            _currentHealth = Mathf.Clamp(current, 0, _maximumHealth);
            ApplyState();
        }

        public bool TryGetVisualBounds(out Bounds bounds)
        {
            if (fill == null)
            {
                bounds = default;
                return false;
            }

            bounds = fill.bounds;
            return true;
        }

        public void SetVisualUpdatesSuspended(bool suspended)
        {
            _visualUpdatesSuspended = suspended;
        }

        private void CaptureRuntimeGeometry()
        {
            if (fill != null)
            {
                _fullScale = fill.transform.localScale;
                _fullPosition = fill.transform.localPosition;
                _normalFillColor = fill.color;
            }
        }

        private void ApplyState()
        {
            // Badges are mutually exclusive, and the boss badge takes precedence over temperament.
            bool aggressive = _temperament == EnemyTemperament.Aggressive;
            if (aggressiveBadge != null) aggressiveBadge.SetActive(aggressive && !_isBoss);
            if (normalBadge != null) normalBadge.SetActive(!aggressive && !_isBoss);
            if (bossBadge != null) bossBadge.SetActive(_isBoss);
            if (fill != null)
            {
                // Bosses tint the fill red; other enemies keep the authored colour.
                fill.color = _isBoss ? new Color(1f, .18f, .25f) : _normalFillColor;
            }

            float ratio = Mathf.Clamp01(_currentHealth / (float)_maximumHealth);
            ApplyFill(fill, _fullScale, _fullPosition, ratio);

            string numbers = $"{_currentHealth}/{_maximumHealth}";
            if (healthText != null) healthText.text = numbers;
            if (levelText != null) levelText.text = _level.ToString();
        }

        /// <summary>
        /// Scales the fill on x by ratio and shifts it so its left edge stays where the full bar's
        /// edge was. For example, size.x 1, full scale x 2, full position x 0 and ratio 0.5 give
        /// scale 1 and position -0.5, so the left edge stays at -1.
        /// </summary>
        private static void ApplyFill(SpriteRenderer fill, Vector3 fullScale, Vector3 fullPosition, float ratio)
        {
            if (fill == null) return;

            float originalWidth = fill.size.x * fullScale.x;
            float newWidth = fullScale.x * ratio;
            fill.transform.localScale = new Vector3(newWidth, fullScale.y, fullScale.z);
            // Keep the reference (left) edge fixed so the bar drains from right to left.
            fill.transform.localPosition = new Vector3(
                fullPosition.x - originalWidth * .5f + fill.size.x * newWidth * .5f,
                fullPosition.y,
                fullPosition.z);
        }
    }
}
