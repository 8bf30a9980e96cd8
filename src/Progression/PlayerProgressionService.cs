/*
 * Keeps each connected player's progression on the server, in a table keyed by the connection's
 * client id, and answers every gameplay request against that in-memory profile. RegisterPlayer
 * must run first: it builds the storage objects on first use, takes a lease on the account and
 * loads the profile. Most requests change the profile in memory, save it through the repository
 * and, where the save fails, put back the values they changed before reporting failure. After a
 * change the owner gets fresh snapshots by server broadcast. On the client, the same object
 * forwards the incoming broadcasts to static client-side state holders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using SelroFen.Challenges;
using SelroFen.Config;
using SelroFen.Core;
using SelroFen.Feralis;
using SelroFen.Gameplay;
using SelroFen.Items;
using SelroFen.Missions;
using SelroFen.Networking;
using SelroFen.Social;
using SelroFen.Trading;
using SelroFen.UI;
using SelroFen.Visuals;
using FishNet;
using FishNet.Connection;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.AI;

namespace SelroFen.Progression
{
    /// <summary>
    /// Server side, holds the profile of every connected player, loads it on arrival and saves it
    /// on change and on leave; each request is carried out by the transaction classes. Client
    /// side, applies the progress, roster, inventory, loot and world item broadcasts.
    /// </summary>
    [DefaultExecutionOrder(-440)]
    public sealed class PlayerProgressionService : MonoBehaviour
    {
        /// <summary>
        /// Page length used only by GetReservePage. For example, 23 reserve members give a last
        /// page index of (23 - 1) / 10 = 2.
        /// </summary>
        private const int ManagerPageSize = 10;
        /// <summary>
        /// Page length of the reward track pages built in RewardRequest.
        /// </summary>
        private const int RewardPageSize = 5;
        /// <summary>
        /// Page length of the market pages built in MarketRequest. For example, 13 matching offers
        /// clamp the page to (13 - 1) / 6 = 2.
        /// </summary>
        private const int MarketPageSize = 6;
        /// <summary>
        /// Largest number of claim entries put in one WorldItemClaimsSnapshot; larger sets are
        /// split across several broadcasts.
        /// </summary>
        private const int ClaimsPerSnapshot = 64;

        /// <summary>
        /// Per-connection record: the session, the loaded profile, the lease held on the account,
        /// and the timed boosts. The boosts are kept in this object outside the profile, so saving
        /// the profile does not write them.
        /// </summary>
        private sealed class PlayerState
        {
            public PlayerSession Session;
            public PlayerProgressProfile Profile;
            /// <summary>
            /// Disposed when the player unregisters, when loading fails and in CloseLocalWorld,
            /// which releases the account for a later load.
            /// </summary>
            public IDisposable Lease;
            public readonly TimedAdventureEffects Adventure = new TimedAdventureEffects();
            public readonly TimedMovementSpeedEffects Speed = new TimedMovementSpeedEffects();
        }

        /// <summary>
        /// The context an item effect reads and changes: the active Feralis' visible health and the
        /// player's timed boosts.
        /// </summary>
        private sealed class ItemUseContext : IAdventureItemUseContext
        {
            private readonly PlayerState _state;
            private readonly FeralisInstanceData _animal;
            /// <summary>
            /// _baseMaximum is the animal's maximum health without boosts and _effectiveMaximum is
            /// the same value after the timed maximum-health boost. TryItemAction passes 0 for both
            /// when there is no active animal.
            /// </summary>
            private readonly int _baseMaximum;
            private readonly int _effectiveMaximum;

            public ItemUseContext(PlayerState state, string itemId, FeralisInstanceData animal, int baseMaximum,
                int effectiveMaximum)
            {
                _state = state;
                ItemId = itemId;
                _animal = animal;
                _baseMaximum = baseMaximum;
                _effectiveMaximum = effectiveMaximum;
            }

            public string ItemId { get; }
            public string ActiveAnimalId => _animal?.instanceId ?? string.Empty;
            public int MaximumAnimalHealth => _effectiveMaximum;

            /// <summary>
            /// Effects read and write health on the boosted scale. The getter maps the stored value
            /// up through TemporaryVitality.Visible, and the setter maps the new value back through
            /// Stored before writing it into the instance. With no animal the getter reads 0 and
            /// the setter changes nothing.
            /// </summary>
            public int AnimalHealth
            {
                get => _animal == null ? 0 : TemporaryVitality.Visible(_animal.currentHealth, _baseMaximum, _effectiveMaximum);
                set { if (_animal != null) _animal.currentHealth = TemporaryVitality.Stored(value, _baseMaximum, _effectiveMaximum); }
            }

            /// <summary>
            /// Speed boosts are timed against unscaled game time, so the time scale does not
            /// stretch them. The active animal id is passed along, and
            /// GetServerMovementSpeedMultiplier later reads a companion's multiplier by that same
            /// id.
            /// </summary>
            public void GrantMovementSpeed(string key, MovementEffectTarget target, float percent, float seconds) =>
                _state.Speed.Apply(key, target, percent, seconds, ActiveAnimalId, Time.unscaledTimeAsDouble);

            /// <summary>
            /// The adventure boost is recorded under the item id and the active animal id.
            /// EffectiveStats, GetEffectiveHealth and the damage path later read it back through
            /// ApplyTo with the animal's instance id.
            /// </summary>
            public void GrantAdventureStat(AdventureStat stat, float percent, float seconds) =>
                _state.Adventure.Apply(ItemId, ActiveAnimalId, stat, percent, seconds, Time.unscaledTimeAsDouble);
        }

        /// <summary>
        /// One entry per registered connection, keyed by NetworkConnection.ClientId. Every request
        /// finds its player through TryGetState, so a connection missing from this table is
        /// refused.
        /// </summary>
        private readonly Dictionary<int, PlayerState> _players = new Dictionary<int, PlayerState>();
        /// <summary>
        /// The repository, claims, market, social store and curve are built together by
        /// EnsureStorage and dropped together by CloseLocalWorld. They are null until the first
        /// player registers in a world.
        /// </summary>
        private PlayerProfileRepository _repository;
        private WorldItemClaimRepository _claims;
        private MarketStore _market;
        private SocialStore _social;
        /// <summary>
        /// Parties and party invitations are held here rather than in the social store, and
        /// CloseLocalWorld empties both.
        /// </summary>
        private readonly SocialParties _parties = new SocialParties();
        private ExperienceCurve _curve;
        /// <summary>
        /// The client manager whose broadcast handlers are registered now; RegisterNetworking swaps
        /// it when FishNet's current instance changes.
        /// </summary>
        private ClientManager _clientManager;
        private ServerManager _serverManager;
        /// <summary>
        /// The mission service whose events are subscribed; EnsureMissionEvents keeps it in step
        /// with MissionService.Instance.
        /// </summary>
        private MissionService _missions;
        /// <summary>
        /// Loaded once from Resources in Awake, so each is null when its asset is missing. Most
        /// requests that need one check for null and answer invalid or unavailable.
        /// </summary>
        private WorldItemCatalog _items;
        private RewardCatalog _rewards;
        private AchievementCatalog _achievements;
        private TamerCatalog _tamers;
        private MarketRules _marketRules;
        private FeralisAcquisitionCatalog _acquisition;
        private FeralisAwakeningCatalog _awakening;

        public static PlayerProgressionService Instance { get; private set; }

        /// <summary>
        /// Null when no server bootstrap exists; callers then fall back to freshly constructed
        /// default config objects.
        /// </summary>
        private static WorldConfig Config => ServerBootstrap.Instance != null ? ServerBootstrap.Instance.Config : null;
        /// <summary>
        /// Wall-clock Unix milliseconds, used for stored times such as the offline recovery start
        /// and item claims. Timed boosts use Time.unscaledTimeAsDouble instead.
        /// </summary>
        private static long NowMilliseconds => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>
        /// Creates the service after the first scene loads unless one already exists, as
        /// MissionService does, so no scene needs to contain it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            if (Instance != null) return;
            var serviceObject = new GameObject("PlayerProgressionService");
            // DontDestroyOnLoad keeps the service, and with it the loaded players, across scene
            // loads.
            DontDestroyOnLoad(serviceObject);
            serviceObject.AddComponent<PlayerProgressionService>();
        }

        private void Awake()
        {
            // A second copy destroys itself, so only one object owns the static Instance and the
            // broadcast registrations.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            _items = Resources.Load<WorldItemCatalog>(WorldItemCatalog.ResourcePath);
            _rewards = Resources.Load<RewardCatalog>(RewardCatalog.ResourcePath);
            _achievements = Resources.Load<AchievementCatalog>(AchievementCatalog.ResourcePath);
            _tamers = Resources.Load<TamerCatalog>(TamerCatalog.ResourcePath);
            _marketRules = Resources.Load<MarketRules>(MarketRules.ResourcePath);
            _acquisition = Resources.Load<FeralisAcquisitionCatalog>(FeralisAcquisitionCatalog.ResourcePath);
            _awakening = Resources.Load<FeralisAwakeningCatalog>(FeralisAwakeningCatalog.ResourcePath);
        }

        /// <summary>
        /// Polled every frame because FishNet's client manager can appear or be replaced after
        /// startup; RegisterNetworking re-registers only when it changed.
        /// </summary>
        private void Update()
        {
            RegisterNetworking();
        }

        private void OnDestroy()
        {
            // Only the live instance flushes and unregisters. A duplicate destroyed in Awake
            // returns here without saving anything.
            if (Instance != this) return;
            // Profiles are written while _players is still filled, before the handlers are removed
            // and Instance is cleared.
            FlushLocalWorld();
            if (_clientManager != null)
            {
                _clientManager.UnregisterBroadcast<PlayerProgressSnapshot>(OnProgress);
                _clientManager.UnregisterBroadcast<MonbudRosterSnapshot>(OnRoster);
                _clientManager.UnregisterBroadcast<InventoryPageSnapshot>(OnInventoryPage);
                _clientManager.UnregisterBroadcast<WorldItemClaimsSnapshot>(OnWorldItemClaims);
                _clientManager.UnregisterBroadcast<ChestLootResult>(OnChestLoot);
            }
            Instance = null;
        }

        #region Client
        /// <summary>
        /// Handlers are moved from the old client manager to the new one, so only one manager
        /// delivers broadcasts to this object. The server manager is re-read on every call and may
        /// be null, in which case each Send method returns without sending.
        /// </summary>
        private void RegisterNetworking()
        {
            ClientManager currentClient = InstanceFinder.ClientManager;
            if (currentClient != null && currentClient != _clientManager)
            {
                if (_clientManager != null)
                {
                    _clientManager.UnregisterBroadcast<PlayerProgressSnapshot>(OnProgress);
                    _clientManager.UnregisterBroadcast<MonbudRosterSnapshot>(OnRoster);
                    _clientManager.UnregisterBroadcast<InventoryPageSnapshot>(OnInventoryPage);
                    _clientManager.UnregisterBroadcast<WorldItemClaimsSnapshot>(OnWorldItemClaims);
                    _clientManager.UnregisterBroadcast<ChestLootResult>(OnChestLoot);
                }
                _clientManager = currentClient;
                _clientManager.RegisterBroadcast<PlayerProgressSnapshot>(OnProgress);
                _clientManager.RegisterBroadcast<MonbudRosterSnapshot>(OnRoster);
                _clientManager.RegisterBroadcast<InventoryPageSnapshot>(OnInventoryPage);
                _clientManager.RegisterBroadcast<WorldItemClaimsSnapshot>(OnWorldItemClaims);
                _clientManager.RegisterBroadcast<ChestLootResult>(OnChestLoot);
            }
            _serverManager = InstanceFinder.ServerManager;
        }

        /// <summary>
        /// Client handlers pass each broadcast straight to a static client-side state holder and
        /// keep nothing in this object.
        /// </summary>
        private void OnProgress(PlayerProgressSnapshot snapshot, Channel channel) =>
            TamerProgressState.SetProgress(snapshot.Level, snapshot.CurrentExperience, snapshot.RequiredExperience);

        private void OnRoster(MonbudRosterSnapshot snapshot, Channel channel) => FeralisRosterState.Apply(snapshot);

        private void OnInventoryPage(InventoryPageSnapshot page, Channel channel) => InventoryState.ApplyPage(page);

        private void OnWorldItemClaims(WorldItemClaimsSnapshot snapshot, Channel channel) => WorldItemClientState.Apply(snapshot);

        private void OnChestLoot(ChestLootResult result, Channel channel) => ChestLootNotifications.Apply(result);
        #endregion

        #region Sessions and storage
        /// <summary>
        /// Loads the profile under a lease, so the same account cannot be loaded twice; a profile
        /// that fails its checks disconnects the player instead of being reset.
        /// </summary>
        public void RegisterPlayer(PlayerSession session)
        {
            // Ignores a session without a connection and a client id that is already registered,
            // so a repeated call does not load or lease twice.
            if (session?.Connection == null || _players.ContainsKey(session.Connection.ClientId)) return;
            // Makes sure _serverManager is set before SendAll at the end needs it.
            RegisterNetworking();
            var state = new PlayerState { Session = session };
            try
            {
                EnsureStorage();
                // The lease is taken before the load, so another holder cannot load this account
                // in between. If any step below throws, the lease is released and the client is
                // disconnected.
                state.Lease = _repository.AcquireLease(session.AccountId);
                state.Profile = _repository.LoadOrCreate(session.AccountId, session.Username);
                PrepareProfile(state.Profile);
                // The prepared profile is saved at once. This also stores the cleared offline
                // recovery start, so the same absence is not healed again on the next load.
                _repository.Save(state.Profile);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                state.Lease?.Dispose();
                session.Connection.Disconnect(true);
                return;
            }
            // The state is added only after a successful load, so requests that arrive earlier
            // find no player and are refused.
            _players[session.Connection.ClientId] = state;
            _social.Ensure(session.AccountId, session.Username);

            // Mission state is restored from the profile before the connection is registered with
            // the mission service.
            EnsureMissionEvents();
            if (_missions != null)
            {
                _missions.RestorePlayerState(session.Connection, state.Profile.missions);
                _missions.RegisterPlayer(session.Connection);
            }

            // Sends progress, roster, inventory and claims, and shows the active Feralis, once the
            // player is in the table.
            SendAll(state);
            Debug.Log($"Progression loaded for '{session.Username}' (level {state.Profile.rewards.characterLevel}).");
        }

        /// <summary>
        /// Saves the profile with the offline recovery start and releases the lease.
        /// </summary>
        public void UnregisterPlayer(PlayerSession session)
        {
            if (session?.Connection == null || !_players.TryGetValue(session.Connection.ClientId, out PlayerState state)) return;
            // A stale session that shares the client id cannot unregister the current one.
            if (state.Session != session) return;
            CapturePosition(state);
            CaptureMissions(state);
            // Records when the player left. PrepareProfile on the next load heals the team for the
            // time since.
            state.Profile.offlineRecoveryStartedAtUnixMilliseconds = NowMilliseconds;
            // A failed save is only logged; the mission registration, the lease and the table
            // entry are still released.
            TrySave(state);
            _missions?.UnregisterPlayer(session.Connection);
            state.Lease?.Dispose();
            _players.Remove(session.Connection.ClientId);
        }

        /// <summary>
        /// Keeps the position the player stands on as it leaves, so a return restores it.
        /// </summary>
        public void FlushPlayerLocation(PlayerShardController player)
        {
            // Only the controller the session currently owns is flushed, so an old player object
            // that leaves cannot overwrite the saved position.
            if (player == null || player.Owner == null || !TryGetState(player.Owner, out PlayerState state)
                || state.Session.Controller != player) return;
            CapturePosition(state);
            CaptureMissions(state);
            TrySave(state);
        }

        /// <summary>
        /// An arrival in another area or at another spot (transfer, portal, atlas or map travel)
        /// is where the player now is, so it is kept as any other change.
        /// </summary>
        public void RecordArrival(NetworkConnection connection, string area, Vector3 position)
        {
            // Capture reports whether it stored a position, and the profile is saved only then.
            // The arrival is passed as not portal-pending and as standing on the NavMesh.
            if (TryGetState(connection, out PlayerState state)
                && SavedWorldPosition.Capture(state.Profile, area, position, state.Session.WorldPositionReady, false, true))
                TrySave(state);
        }

        /// <summary>
        /// The session leaves before its player object is despawned, so the position is also
        /// taken here; SavedWorldPosition keeps the last good one otherwise.
        /// </summary>
        private static void CapturePosition(PlayerState state)
        {
            // With no controller nothing is captured, and the profile keeps its earlier position.
            PlayerShardController player = state.Session.Controller;
            if (player == null) return;
            // The player counts as placed only when its agent exists, is enabled and is on the
            // NavMesh. Capture receives that flag together with the pending-portal state and the
            // session's position-ready flag.
            NavMeshAgent agent = player.GetComponent<NavMeshAgent>();
            SavedWorldPosition.Capture(state.Profile, player.Shard.Area, player.ServerSavedPosition,
                state.Session.WorldPositionReady, player.ServerPortalPending,
                agent != null && agent.enabled && agent.isOnNavMesh);
        }

        /// <summary>
        /// Writes every loaded profile of the hosted world while its players are still loaded.
        /// </summary>
        public void FlushLocalWorld()
        {
            // A failed save is logged for that player and does not stop the loop.
            foreach (PlayerState state in _players.Values)
            {
                CapturePosition(state);
                CaptureMissions(state);
                TrySave(state);
            }
        }

        /// <summary>
        /// Drops the stores of the ended world, so the next world opens its own save folder.
        /// </summary>
        public void CloseLocalWorld()
        {
            // Leases are released before the table is cleared. Nothing is saved here, so changes
            // that FlushLocalWorld did not write first are lost.
            foreach (PlayerState state in _players.Values) state.Lease?.Dispose();
            _players.Clear();
            _parties.Groups.Clear();
            _parties.Invites.Clear();
            // Nulling the stores makes EnsureStorage build new ones, with the new world's path, on
            // the next registration.
            _repository = null;
            _claims = null;
            _market = null;
            _social = null;
            _curve = null;
        }

        public bool TryGetProfile(NetworkConnection connection, out PlayerProgressProfile profile)
        {
            profile = TryGetState(connection, out PlayerState state) ? state.Profile : null;
            return profile != null;
        }

        private bool TryGetState(NetworkConnection connection, out PlayerState state)
        {
            state = null;
            // A null connection gives false with a null state instead of throwing.
            return connection != null && _players.TryGetValue(connection.ClientId, out state);
        }

        /// <summary>
        /// A local world keeps its profiles in its own folder, so the environment path is ignored
        /// there.
        /// </summary>
        private void EnsureStorage()
        {
            // Runs its body once per world; later calls keep the stores already built.
            if (_repository != null) return;
            WorldConfig config = Config ?? new WorldConfig();
            bool localWorld = ServerBootstrap.Instance != null && ServerBootstrap.Instance.LocalWorldActive;
            _repository = new PlayerProfileRepository(config.progression.profileDataPath, !localWorld);
            // The claims, market and social stores all live under the repository's storage root.
            // The market store is handed the repository's LoadOrCreate as its profile loader.
            _claims = new WorldItemClaimRepository(_repository.StorageRoot);
            _market = new MarketStore(_repository.StorageRoot, _repository.LoadOrCreate);
            _social = new SocialStore(_repository.StorageRoot);
            // The experience curve comes from the configured base and exponent; SendProgress,
            // MemberSnapshot and AddExperience read it.
            _curve = new ExperienceCurve(config.progression.baseExperience, config.progression.exponent);
        }

        private void PrepareProfile(PlayerProgressProfile profile)
        {
            FeralisConfig feralis = Config?.monbuds ?? new FeralisConfig();
            // Null team entries are dropped and a missing reserve list is created before anything
            // below iterates them.
            profile.monbuds.RemoveAll(m => m == null);
            profile.feralisReserve ??= new List<FeralisInstanceData>();
            // An empty team gets the configured starter at its full calculated health, and at
            // least the configured number of unlocked slots.
            if (profile.monbuds.Count == 0)
            {
                FeralisDefinition starter = FeralisCatalog.LoadDefault()?.LoadById(feralis.starterDefinitionId);
                FeralisInstanceData instance = FeralisInstanceData.Create(feralis.starterDefinitionId, starter != null ? starter.displayName : string.Empty);
                instance.currentHealth = FeralisStatCalculator.Calculate(starter, instance).MaximumHealth;
                profile.monbuds.Add(instance);
                profile.unlockedMonbudSlots = Math.Max(profile.unlockedMonbudSlots, feralis.initialUnlockedSlots);
            }
            foreach (FeralisInstanceData animal in profile.monbuds.Concat(profile.feralisReserve)) animal.EnsureGenetics();
            // After the starter step the team has at least one member, so the upper bound is never
            // negative and the index always points at a member.
            profile.activeMonbudIndex = Math.Clamp(profile.activeMonbudIndex, 0, profile.monbuds.Count - 1);
            RewardProgressData.Migrate(profile);
            // The version rises to the current default profile's version but is never lowered.
            profile.version = Math.Max(profile.version, new PlayerProgressProfile().version);

            // Health recovered while the player was away.
            if (profile.offlineRecoveryStartedAtUnixMilliseconds > 0)
            {
                // Seconds since the player left. For example, a start 90,000 ms ago gives 90
                // seconds, which ApplyElapsedRecovery turns into health using the per-minute rate,
                // capped by the maximum recovery minutes.
                double elapsed = (NowMilliseconds - profile.offlineRecoveryStartedAtUnixMilliseconds) / 1000d;
                ProgressionConfig progression = Config?.progression ?? new ProgressionConfig();
                // Only team members recover offline; reserve Feralis are left as they are.
                foreach (FeralisInstanceData animal in profile.monbuds)
                    FeralisHealthRecovery.ApplyElapsedRecovery(animal, BaseStats(animal).MaximumHealth, elapsed,
                        progression.monbudHealthPerMinute, progression.monbudMaximumRecoveryMinutes, true);
                // Cleared so that a later load does not apply the same absence again.
                profile.offlineRecoveryStartedAtUnixMilliseconds = 0;
            }
        }

        /// <summary>
        /// Lets any exception from the repository pass. The transaction classes receive this method
        /// as their save callback, while the rest of this class calls it through TrySave.
        /// </summary>
        private void Save(PlayerProgressProfile profile)
        {
            _repository.Save(profile);
        }

        private bool TrySave(PlayerState state)
        {
            // Turns a failed save into false after logging it; callers use the false to put back
            // the values they changed.
            try
            {
                Save(state.Profile);
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                return false;
            }
        }

        private void EnsureMissionEvents()
        {
            // Rebinds only when MissionService.Instance has changed. Handlers leave the old
            // service before joining the new one, so no event is handled twice.
            if (_missions == MissionService.Instance) return;
            if (_missions != null)
            {
                _missions.MissionAssigned -= OnMissionChanged;
                _missions.MissionProgressed -= OnMissionProgressed;
                _missions.MissionCompleted -= OnMissionCompleted;
                _missions.MissionAbandoned -= OnMissionAbandoned;
            }
            _missions = MissionService.Instance;
            if (_missions == null) return;
            _missions.MissionAssigned += OnMissionChanged;
            _missions.MissionProgressed += OnMissionProgressed;
            _missions.MissionCompleted += OnMissionCompleted;
            _missions.MissionAbandoned += OnMissionAbandoned;
        }

        private void OnMissionChanged(NetworkConnection connection, MissionDefinition definition) => SaveMissions(connection);
        private void OnMissionProgressed(NetworkConnection connection, MissionDefinition definition, MissionRuntimeState state) => SaveMissions(connection);
        private void OnMissionAbandoned(NetworkConnection connection) => SaveMissions(connection);

        /// <summary>
        /// A claimed mission pays its experience reward once the claim is stored.
        /// </summary>
        private void OnMissionCompleted(NetworkConnection connection, MissionDefinition definition)
        {
            // The mission list is saved first; AddExperience then saves the profile again with the
            // reward.
            SaveMissions(connection);
            if (definition.ExperienceReward > 0) AddExperience(connection, definition.ExperienceReward, "mission:" + definition.MissionId);
        }

        private void SaveMissions(NetworkConnection connection)
        {
            if (!TryGetState(connection, out PlayerState state)) return;
            CaptureMissions(state);
            TrySave(state);
        }

        private void CaptureMissions(PlayerState state)
        {
            // When the mission service is missing or the export fails, the profile keeps its
            // previous mission list.
            if (_missions != null && _missions.TryExportPlayerState(state.Session.Connection, out List<MissionSaveData> missions))
                state.Profile.missions = missions;
        }
        #endregion

        #region Snapshots sent to the owner
        private void SendAll(PlayerState state)
        {
            SendProgress(state);
            SendRoster(state);
            ShowActiveFeralis(state);
            SendInventory(state);
            SendWorldItemClaims(state.Session.Connection);
            PlayerShardController player = state.Session.Controller;
            // The tamer look is pushed only when a controller exists, the tamer catalog loaded and
            // the profile has a configured tamer.
            if (player != null && _tamers != null && state.Profile.tamer.configured) player.ServerSetTamer(state.Profile.tamer);
        }

        private void SendProgress(PlayerState state)
        {
            // Without a server manager nothing is sent. RequiredExperience is read from the curve
            // for the tamer's current level.
            if (_serverManager == null) return;
            RewardProgressData rewards = state.Profile.rewards;
            _serverManager.Broadcast(state.Session.Connection, new PlayerProgressSnapshot
            {
                Level = rewards.characterLevel,
                CurrentExperience = rewards.characterExperience,
                RequiredExperience = _curve.RequiredForNextLevel(rewards.characterLevel),
                LifetimeExperience = rewards.characterLifetimeExperience
            });
        }

        private void SendRoster(PlayerState state)
        {
            if (_serverManager == null) return;
            PlayerProgressProfile profile = state.Profile;
            // MaximumSlots falls back to 5 when no config is loaded.
            _serverManager.Broadcast(state.Session.Connection, new MonbudRosterSnapshot
            {
                Members = profile.monbuds.Select((m, i) => MemberSnapshot(m, i)).ToArray(),
                ActiveIndex = profile.activeMonbudIndex,
                MaximumSlots = Config?.monbuds.maxRosterSize ?? 5,
                UnlockedSlots = profile.unlockedMonbudSlots
            });
        }

        /// <summary>
        /// Shows the active Feralis to every observer after the team changed which one it is.
        /// </summary>
        private static void ShowActiveFeralis(PlayerState state)
        {
            FeralisInstanceData active = ActiveAnimal(state.Profile);
            if (state.Session.Controller != null && active != null)
                state.Session.Controller.ServerSetActiveFeralis(active.definitionId, state.Profile.activeMonbudIndex, active.appearance);
        }

        /// <summary>
        /// Splits the inventory into pages of InventoryState.PageSize under one transfer id; an
        /// empty inventory still sends one page.
        /// </summary>
        private void SendInventory(PlayerState state)
        {
            if (_serverManager == null) return;
            InventoryData inventory = state.Profile.inventory;
            // A new transfer id is made for each send and shared by all its pages, together with
            // the inventory revision.
            string transfer = Guid.NewGuid().ToString("N");
            // Ceiling division with a floor of one page. If PageSize were 20, 41 stacks would give
            // (41 + 19) / 20 = 3 pages and 0 stacks one empty page.
            int pageCount = Math.Max(1, (inventory.stacks.Count + InventoryState.PageSize - 1) / InventoryState.PageSize);
            for (int page = 0; page < pageCount; page++)
            {
                _serverManager.Broadcast(state.Session.Connection, new InventoryPageSnapshot
                {
                    TransferId = transfer,
                    Revision = inventory.revision,
                    Page = page,
                    PageCount = pageCount,
                    Entries = inventory.stacks.Skip(page * InventoryState.PageSize).Take(InventoryState.PageSize)
                        .Select(s => new InventoryEntrySnapshot { ItemId = s.itemId, Quantity = s.quantity }).ToArray()
                });
            }
        }

        /// <summary>
        /// Sends the claims of the player's current shard, at most 64 per snapshot.
        /// </summary>
        public void SendWorldItemClaims(NetworkConnection connection)
        {
            if (_serverManager == null || _claims == null || !TryGetState(connection, out PlayerState state)) return;
            ShardId shard = state.Session.CurrentShard;
            // Keeps the claims whose area equals the shard's area, ignoring case, and whose
            // channel is the same.
            WorldItemClaimState[] entries = _claims.LatestClaims
                .Where(c => string.Equals(c.area, shard.Area, StringComparison.OrdinalIgnoreCase) && c.channel == shard.Channel)
                .Select(c => new WorldItemClaimState
                {
                    SpawnId = c.spawnId,
                    Generation = c.generation,
                    CollectedAtUtcMilliseconds = c.collectedAtUtcMilliseconds,
                    RespawnAtUtcMilliseconds = c.respawnAtUtcMilliseconds
                }).ToArray();
            long now = NowMilliseconds;
            // The start == 0 test makes the loop run once even with no claims, so the client still
            // gets an empty snapshot for its shard. 130 claims go out at starts 0, 64 and 128,
            // that is 64, 64 and 2 entries.
            for (int start = 0; start < entries.Length || start == 0; start += ClaimsPerSnapshot)
            {
                _serverManager.Broadcast(connection, new WorldItemClaimsSnapshot
                {
                    Area = shard.Area,
                    Channel = shard.Channel,
                    ServerUtcMilliseconds = now,
                    Entries = entries.Skip(start).Take(ClaimsPerSnapshot).ToArray()
                });
            }
        }

        /// <summary>
        /// Reports base stats without timed boosts, and health clamped to between 0 and the base
        /// maximum. RequiredExperience is 0 while the curve is not yet built.
        /// </summary>
        public MonbudRosterMemberSnapshot MemberSnapshot(FeralisInstanceData animal, int rosterIndex)
        {
            FeralisStats stats = BaseStats(animal);
            return new MonbudRosterMemberSnapshot
            {
                InstanceId = animal.instanceId,
                DefinitionId = animal.definitionId,
                Nickname = animal.nickname,
                Level = animal.level,
                CurrentExperience = animal.currentExperience,
                RequiredExperience = _curve?.RequiredForNextLevel(animal.level) ?? 0,
                CurrentHealth = Math.Clamp(animal.currentHealth, 0, stats.MaximumHealth),
                MaximumHealth = stats.MaximumHealth,
                Attack = stats.Attack,
                Defense = stats.Defense,
                Speed = stats.Speed,
                Personality = animal.personality,
                HealthIv = animal.healthIv,
                AttackIv = animal.attackIv,
                DefenseIv = animal.defenseIv,
                SpeedIv = animal.speedIv,
                Appearance = animal.appearance
            };
        }
        #endregion

        #region Active Feralis
        /// <summary>
        /// Clamps the stored index instead of trusting it, and returns null only for an empty team.
        /// </summary>
        private static FeralisInstanceData ActiveAnimal(PlayerProgressProfile profile) =>
            profile.monbuds.Count == 0 ? null : profile.monbuds[Math.Clamp(profile.activeMonbudIndex, 0, profile.monbuds.Count - 1)];

        /// <summary>
        /// Null when the catalog or the definition cannot be loaded.
        /// </summary>
        private static FeralisDefinition Definition(FeralisInstanceData animal) =>
            FeralisCatalog.LoadDefault()?.LoadById(animal.definitionId);

        private static FeralisStats BaseStats(FeralisInstanceData animal) =>
            FeralisStatCalculator.Calculate(Definition(animal), animal);

        /// <summary>
        /// Applies each timed adventure boost on this animal to the matching stat at the current
        /// unscaled time.
        /// </summary>
        private static FeralisStats EffectiveStats(PlayerState state, FeralisInstanceData animal, FeralisStats stats)
        {
            double now = Time.unscaledTimeAsDouble;
            return new FeralisStats(
                state.Adventure.ApplyTo(stats.MaximumHealth, animal.instanceId, AdventureStat.MaximumHealth, now),
                state.Adventure.ApplyTo(stats.Attack, animal.instanceId, AdventureStat.Attack, now),
                state.Adventure.ApplyTo(stats.Defense, animal.instanceId, AdventureStat.Defense, now),
                state.Adventure.ApplyTo(stats.Speed, animal.instanceId, AdventureStat.Speed, now));
        }

        /// <summary>
        /// The stats include any timed adventure boosts on the active Feralis.
        /// </summary>
        public bool TryGetActiveCombatant(NetworkConnection connection, out FeralisDefinition definition,
            out FeralisInstanceData animal, out FeralisStats stats)
        {
            definition = null;
            animal = null;
            stats = default;
            // Any missing piece (player, active animal or definition) returns false with the
            // outputs left at null or default.
            if (!TryGetState(connection, out PlayerState state)) return false;
            animal = ActiveAnimal(state.Profile);
            if (animal == null) return false;
            definition = Definition(animal);
            if (definition == null) return false;
            stats = EffectiveStats(state, animal, FeralisStatCalculator.Calculate(definition, animal));
            return true;
        }

        public bool IsActiveFeralisDefeated(NetworkConnection connection)
        {
            if (!TryGetState(connection, out PlayerState state)) return false;
            FeralisInstanceData animal = ActiveAnimal(state.Profile);
            // Health at or below zero counts as defeated. An unknown player or an empty team is
            // not.
            return animal != null && animal.currentHealth <= 0;
        }

        /// <summary>
        /// The health shown for the animal, scaled by a timed maximum health boost.
        /// </summary>
        public int GetEffectiveHealth(NetworkConnection connection, FeralisInstanceData animal)
        {
            if (animal == null) return 0;
            int baseMaximum = BaseStats(animal).MaximumHealth;
            // A connection without state gets the stored health clamped to the base maximum, with
            // no boosts applied.
            if (!TryGetState(connection, out PlayerState state)) return Math.Clamp(animal.currentHealth, 0, baseMaximum);
            int effectiveMaximum = state.Adventure.ApplyTo(baseMaximum, animal.instanceId, AdventureStat.MaximumHealth, Time.unscaledTimeAsDouble);
            return TemporaryVitality.Visible(animal.currentHealth, baseMaximum, effectiveMaximum);
        }

        public bool TryDamageActiveFeralis(NetworkConnection connection, int damage, out bool died)
        {
            died = false;
            // Zero or negative damage, an unknown player and an active Feralis that is already
            // defeated are refused.
            if (damage <= 0 || !TryGetState(connection, out PlayerState state)) return false;
            FeralisInstanceData animal = ActiveAnimal(state.Profile);
            if (animal == null || animal.currentHealth <= 0) return false;
            int baseMaximum = BaseStats(animal).MaximumHealth;
            int effectiveMaximum = state.Adventure.ApplyTo(baseMaximum, animal.instanceId, AdventureStat.MaximumHealth, Time.unscaledTimeAsDouble);
            // TemporaryVitality.Damage works out the new stored health from the damage and from
            // both the base and boosted maximums.
            animal.currentHealth = TemporaryVitality.Damage(animal.currentHealth, damage, baseMaximum, effectiveMaximum);
            FeralisHealthRecovery.ResetFractionalRecovery(animal);
            died = animal.currentHealth <= 0;
            // A defeat is written at once, so a disconnect cannot undo it.
            if (died) TrySave(state);
            // The roster goes out whether or not a save happened, so the client sees the new
            // health at once.
            SendRoster(state);
            return true;
        }

        /// <summary>
        /// Heals the active Feralis, or the whole team; a defeated Feralis is not revived here.
        /// </summary>
        public bool TryHealFeralis(NetworkConnection connection, double amount, bool entireRoster)
        {
            if (amount <= 0d || !TryGetState(connection, out PlayerState state)) return false;
            PlayerProgressProfile profile = state.Profile;
            bool changed = false;
            for (int i = 0; i < profile.monbuds.Count; i++)
            {
                // Without entireRoster only the clamped active index is healed.
                if (!entireRoster && i != Math.Clamp(profile.activeMonbudIndex, 0, profile.monbuds.Count - 1)) continue;
                FeralisInstanceData animal = profile.monbuds[i];
                // changed records whether any Heal call altered health. Nothing is saved here, so
                // healing reaches disk with the next save of the profile.
                changed |= FeralisHealthRecovery.Heal(animal, BaseStats(animal).MaximumHealth, amount, false);
            }
            if (!changed) return false;
            SendRoster(state);
            return true;
        }

        /// <summary>
        /// Revives a defeated active Feralis with one health point.
        /// </summary>
        public bool TryRespawnActiveFeralis(NetworkConnection connection)
        {
            if (!TryGetState(connection, out PlayerState state)) return false;
            FeralisInstanceData animal = ActiveAnimal(state.Profile);
            // Only a defeated active Feralis qualifies; a living one returns false.
            if (animal == null || animal.currentHealth > 0) return false;
            FeralisHealthRecovery.Heal(animal, BaseStats(animal).MaximumHealth, 0d, true);
            // If the revival cannot be saved, health goes back to 0 so that memory matches the
            // stored profile.
            if (!TrySave(state)) { animal.currentHealth = 0; return false; }
            SendRoster(state);
            return true;
        }

        /// <summary>
        /// The player's multiplier, or the active Feralis' one for the companion.
        /// </summary>
        public float GetServerMovementSpeedMultiplier(NetworkConnection connection, bool companion)
        {
            // Unknown connections get the neutral multiplier of 1.
            if (!TryGetState(connection, out PlayerState state)) return 1f;
            if (!companion) return state.Speed.GetMultiplier(Time.unscaledTimeAsDouble);
            FeralisInstanceData animal = ActiveAnimal(state.Profile);
            return animal == null ? 1f : state.Speed.GetMultiplier(Time.unscaledTimeAsDouble, animal.instanceId);
        }

        public bool TrySelectActiveFeralis(NetworkConnection connection, int rosterIndex)
        {
            if (!TryGetState(connection, out PlayerState state)) return false;
            PlayerProgressProfile profile = state.Profile;
            PlayerShardController player = state.Session.Controller;
            // Refused for an out-of-range or already active index, a missing controller, during a
            // duel or domain, and while the current active Feralis is defeated.
            if (rosterIndex < 0 || rosterIndex >= profile.monbuds.Count || rosterIndex == profile.activeMonbudIndex
                || player == null || player.ServerInDuel || player.ServerInDomain || IsActiveFeralisDefeated(connection)) return false;
            int previous = profile.activeMonbudIndex;
            profile.activeMonbudIndex = rosterIndex;
            // On a failed save the previous index is restored and nothing is sent.
            if (!TrySave(state)) { profile.activeMonbudIndex = previous; return false; }
            SendRoster(state);
            ShowActiveFeralis(state);
            return true;
        }

        public bool TryRenameFeralis(NetworkConnection connection, string instanceId, string nickname)
        {
            if (!TryGetState(connection, out PlayerState state)) return false;
            nickname = (nickname ?? string.Empty).Trim();
            // Searches the team first and then the reserve.
            FeralisInstanceData animal = state.Profile.monbuds.Concat(state.Profile.feralisReserve).FirstOrDefault(m => m.instanceId == instanceId);
            // The trimmed name must be 1 to 24 characters; for example, "  Rex  " is stored as
            // "Rex".
            if (animal == null || nickname.Length == 0 || nickname.Length > 24) return false;
            string previous = animal.nickname;
            animal.nickname = nickname;
            if (!TrySave(state)) { animal.nickname = previous; return false; }
            SendRoster(state);
            return true;
        }

        /// <summary>
        /// Consumes the food item once the companion has eaten it.
        /// </summary>
        public bool TryFinishFeeding(NetworkConnection connection, string itemId, string animalId, IFeralisFood food,
            out string error)
        {
            // The error is set first so every early return reports that the item was kept; it is
            // cleared only on success.
            error = Localization.LocalizationService.Select("Tu Feralis no pudo comer. No se consumio el item.",
                "Your Feralis could not eat. The item was not consumed.");
            if (food == null || !TryGetState(connection, out PlayerState state)) return false;
            FeralisInstanceData animal = ActiveAnimal(state.Profile);
            // The fed animal must still be the active one; if another became active, the feeding
            // fails.
            if (animal == null || animal.instanceId != animalId) return false;
            PlayerProgressProfile profile = state.Profile;
            // The callback installs the new inventory and saves it, and puts back the old
            // inventory and returns false if the save fails.
            bool eaten = FeralisFoodConsumption.TryCommit(profile.inventory, itemId, animal, BaseStats(animal).MaximumHealth,
                food.RestoreHealth, next =>
                {
                    InventoryData previous = profile.inventory;
                    profile.inventory = next;
                    if (TrySave(state)) return true;
                    profile.inventory = previous;
                    return false;
                });
            if (!eaten) return false;
            error = string.Empty;
            SendInventory(state);
            SendRoster(state);
            return true;
        }
        #endregion

        #region Experience
        /// <summary>
        /// Shares an enemy's experience with the party members near it (PartyExperiencePolicy);
        /// a member whose active Feralis is too many levels above the enemy gets nothing. Returns
        /// what the attacker received.
        /// </summary>
        public long AwardEnemyExperience(PlayerShardController attacker, ShardId shard, Vector3 position, long experience,
            int definitionId, int enemyLevel, out bool blockedByLevelGap, out int levelGap)
        {
            blockedByLevelGap = false;
            levelGap = 0;
            // An unknown attacker or non-positive experience returns 0, and no party member is
            // paid.
            if (attacker == null || experience <= 0 || !TryGetState(attacker.Owner, out PlayerState attackerState)) return 0;
            int cutoff = Config?.progression.enemyExperienceCutoffLevelGap ?? ProgressionConfig.DefaultEnemyExperienceCutoffLevelGap;

            // The attacker is always first in the list, whether or not it is in a party.
            var members = new List<PlayerState> { attackerState };
            // Party membership is checked by social code, which the social store's Ensure returns
            // for each account.
            int self = _social.Ensure(attackerState.Session.AccountId, attackerState.Session.Username).code;
            SocialParties.Party party = _parties.Find(self);
            if (party != null)
            {
                foreach (PlayerState other in _players.Values)
                {
                    // Other members need a live controller and must be within
                    // PartyExperiencePolicy range of the enemy's position and shard.
                    if (other == attackerState || other.Session.Controller == null) continue;
                    int code = _social.Ensure(other.Session.AccountId, other.Session.Username).code;
                    if (party.members.Contains(code) && PartyExperiencePolicy.InRange(other.Session.Controller.Shard, shard,
                            other.Session.Controller.transform.position, position))
                        members.Add(other);
                }
            }

            // The share is taken over every collected member, including any that the level gap
            // blocks below, so a blocked member's part is not given to the others.
            long share = PartyExperiencePolicy.Share(experience, members.Count);
            long awarded = 0;
            foreach (PlayerState member in members)
            {
                FeralisInstanceData animal = ActiveAnimal(member.Profile);
                // A member whose team is empty gets nothing.
                if (animal == null) continue;
                // How many levels the active Feralis stands above the enemy, never below 0; for
                // example, level 30 against level 22 gives 8.
                int gap = Math.Max(0, animal.level - enemyLevel);
                // Blocked members are skipped; only the attacker's block is reported back through
                // the out parameters.
                if (PartyExperiencePolicy.Blocked(animal.level, enemyLevel, cutoff))
                {
                    if (member == attackerState) { blockedByLevelGap = true; levelGap = gap; }
                    continue;
                }
                AddExperience(member, share);
                // The attacker learns its share from the return value, while other members are
                // told through their own controller.
                if (member == attackerState) awarded = share;
                else if (member.Session.Controller != null)
                    member.Session.Controller.TargetPartyExperience(member.Session.Connection, animal.nickname, share);
            }
            return awarded;
        }

        public void AddExperience(NetworkConnection connection, long amount, string source)
        {
            if (amount <= 0 || !TryGetState(connection, out PlayerState state)) return;
            AddExperience(state, amount);
            Debug.Log($"Client {connection.ClientId} gained {amount} experience from '{source}'.");
        }

        /// <summary>
        /// The active Feralis and the tamer both gain the amount; the legacy profile fields follow
        /// the tamer's ledger.
        /// </summary>
        private void AddExperience(PlayerState state, long amount)
        {
            PlayerProgressProfile profile = state.Profile;
            FeralisInstanceData animal = ActiveAnimal(profile);
            if (animal != null)
            {
                // The maximum before the gain is kept so that health growth from any level-up can
                // be measured afterwards.
                int previousMaximum = BaseStats(animal).MaximumHealth;
                // Lifetime experience stops at long.MaxValue instead of overflowing.
                animal.lifetimeExperience = animal.lifetimeExperience > long.MaxValue - amount ? long.MaxValue : animal.lifetimeExperience + amount;
                if (animal.level < ExperienceCurve.MaximumLevel)
                {
                    // Current experience saturates the same way before levels are paid out.
                    animal.currentExperience = animal.currentExperience > long.MaxValue - amount ? long.MaxValue : animal.currentExperience + amount;
                    // Each pass pays the current level's requirement and raises the level. For
                    // example, 150 experience with needs of 100 then 120 gains one level and
                    // leaves 50.
                    while (animal.level < ExperienceCurve.MaximumLevel && animal.currentExperience >= _curve.RequiredForNextLevel(animal.level))
                        animal.currentExperience -= _curve.RequiredForNextLevel(animal.level++);
                    // At the level cap, leftover experience is dropped.
                    if (animal.level >= ExperienceCurve.MaximumLevel) animal.currentExperience = 0;
                }
                // A level up raises the current health by what the maximum grew.
                int growth = BaseStats(animal).MaximumHealth - previousMaximum;
                // A defeated Feralis stays at 0. A living one at 40 of 100 whose maximum grows to
                // 110 ends at 50.
                if (growth > 0 && animal.currentHealth > 0) animal.currentHealth += growth;
            }
            // RewardProgressData.AddExperience receives the curve, the reward catalog and the
            // current time, and Migrate runs before the old fields are copied.
            profile.rewards.AddExperience(amount, _curve, _rewards, NowMilliseconds);
            RewardProgressData.Migrate(profile);
            profile.level = profile.rewards.characterLevel;
            profile.currentExperience = profile.rewards.characterExperience;
            profile.lifetimeExperience = profile.rewards.characterLifetimeExperience;
            // A failed save is only logged here; the gain stays in memory, and the snapshots and
            // mission checks still run.
            TrySave(state);
            SendProgress(state);
            SendRoster(state);
            // Mission unlocks are evaluated again because the levels may have risen.
            _missions?.EvaluateUnlocks(state.Session.Connection);
        }

        /// <summary>
        /// Rolls the enemy's data drop for its recipe and stores it under a one-time receipt.
        /// </summary>
        public bool TryDropFeralisData(NetworkConnection connection, int enemyDefinitionId)
        {
            // Fails with no catalog, an unknown player, no recipe for the enemy or a failed roll.
            // The roll is a cryptographic integer in [0, int.MaxValue) divided by int.MaxValue, a
            // value in [0, 1).
            if (_acquisition == null || !TryGetState(connection, out PlayerState state)
                || !_acquisition.TryGetDrop(enemyDefinitionId, out FeralisDataRecipe recipe)
                || !ChestLootChances.Passes(recipe.dropChancePercent, RandomNumberGenerator.GetInt32(int.MaxValue) / (double)int.MaxValue))
                return false;
            PlayerProgressProfile profile = state.Profile;
            // Each drop gets a new random receipt, so every drop is granted as its own entry.
            if (!profile.inventory.TryGrant(recipe.dataItem.itemId, recipe.dropQuantity, "feralis-data:" + Guid.NewGuid().ToString("N"),
                    out InventoryData next)) return false;
            InventoryData previous = profile.inventory;
            profile.inventory = next;
            if (!TrySave(state)) { profile.inventory = previous; return false; }
            SendInventory(state);
            // The drop notice is sent only after the save succeeded.
            state.Session.Controller?.TargetFeralisDataDrop(connection, recipe.dataItem.itemId, recipe.dropQuantity);
            return true;
        }
        #endregion

        #region Items
        /// <summary>
        /// Uses one item through its effects, offers food to the companion, or discards a
        /// quantity; every path checks the client's inventory revision.
        /// </summary>
        public bool TryItemAction(NetworkConnection connection, string itemId, long quantity, long revision, bool use,
            out string message)
        {
            message = Localization.LocalizationService.Select("Inventario no disponible.", "Inventory unavailable.");
            if (!TryGetState(connection, out PlayerState state) || _items == null || !_items.TryGet(itemId, out WorldItemDefinition item))
                return false;
            PlayerProgressProfile profile = state.Profile;
            PlayerShardController player = state.Session.Controller;
            // A stale revision fails before anything is discarded or used.
            if (profile.inventory.revision != revision)
            {
                message = Localization.LocalizationService.Select("El inventario cambio. Intenta de nuevo.", "The inventory changed. Please try again.");
                return false;
            }
            if (!use)
            {
                // Discard removes the requested quantity, checked against the same revision, and
                // only when the item allows discarding.
                if (!item.CanDiscard || !profile.inventory.TryRemove(itemId, quantity, revision, out InventoryData kept))
                {
                    message = Localization.LocalizationService.Select("No se puede descartar este item.", "This item cannot be discarded.");
                    return false;
                }
                InventoryData before = profile.inventory;
                profile.inventory = kept;
                if (!TrySave(state)) { profile.inventory = before; return false; }
                SendInventory(state);
                message = string.Empty;
                return true;
            }

            // Use needs a controller and at least one stack of the item in the inventory.
            if (player == null || profile.inventory.stacks.All(s => s.itemId != itemId)) return false;
            FeralisInstanceData animal = ActiveAnimal(profile);
            // Food is not consumed here. It is offered to the companion, and TryFinishFeeding
            // removes the item after the companion has eaten.
            if (item.FoodBehavior != null && item.FoodBehavior.IsValid)
                return animal != null && player.ServerOfferFood(itemId, animal.instanceId, item.FoodBehavior, out message);
            if (item.UseBehavior == null) return false;

            // Without an active Feralis both maximums are 0 and the context reports health 0.
            int baseMaximum = animal != null ? BaseStats(animal).MaximumHealth : 0;
            int effectiveMaximum = animal != null
                ? state.Adventure.ApplyTo(baseMaximum, animal.instanceId, AdventureStat.MaximumHealth, Time.unscaledTimeAsDouble)
                : 0;
            var context = new ItemUseContext(state, itemId, animal, baseMaximum, effectiveMaximum);
            // The effects are prepared against the context first. A failure leaves the inventory
            // untouched and returns the effect's message.
            if (!item.UseBehavior.TryPrepare(context, out PreparedItemUse prepared, out message)) return false;
            // The commit callback removes one item, checked against the same revision, and saves;
            // on a failed save it restores the old inventory and returns false.
            bool used = prepared.TryCommit(() =>
            {
                if (!profile.inventory.TryRemove(itemId, 1L, revision, out InventoryData next)) return false;
                InventoryData previous = profile.inventory;
                profile.inventory = next;
                if (TrySave(state)) return true;
                profile.inventory = previous;
                return false;
            });
            if (!used) return false;
            SendInventory(state);
            SendRoster(state);
            message = string.Empty;
            return true;
        }

        /// <summary>
        /// Opens a world item or chest in reach: the claim is reserved for this cycle, the rolled
        /// loot is granted under the claim's receipt, and the shard sees the spawn as taken.
        /// </summary>
        public bool TryCollectWorldItem(NetworkConnection connection, string spawnId)
        {
            if (_claims == null || !TryGetState(connection, out PlayerState state) || string.IsNullOrWhiteSpace(spawnId)) return false;
            PlayerShardController player = state.Session.Controller;
            // Refused while a portal is pending or the active Feralis is defeated.
            if (player == null || player.ServerPortalPending || IsActiveFeralisDefeated(connection)) return false;
            ShardId shard = player.Shard;
            Vector3 position = player.transform.position;
            // The shard's channel offset is subtracted from the player position before the reach
            // check.
            if (ServerBootstrap.Instance != null) position -= ServerBootstrap.Instance.Shards.ChannelOffset(shard.Channel);
            if (!WorldItemSpawn.TryFind(shard.Area, spawnId, out WorldItemSpawn spawn) || !spawn.IsWithinReach(position)
                || !spawn.TryRollLoot(_items, () => RandomNumberGenerator.GetInt32(int.MaxValue) / (double)int.MaxValue,
                    out List<InventoryStack> loot)) return false;
            long now = NowMilliseconds;
            // The respawn delay is a whole number of seconds between the spawn's minimum and
            // maximum, both included; for example, 45 s gives now + 45,000 ms.
            long respawnAt = now + 1000L * RandomNumberGenerator.GetInt32(WorldItemSpawn.MinimumRespawnSeconds, WorldItemSpawn.MaximumRespawnSeconds + 1);
            // If the cycle cannot be reserved or holds no items, the player is sent the current
            // claims for its shard and the call fails.
            if (!_claims.TryReserveCycle(shard, spawnId, state.Session.AccountId, loot, now, respawnAt, out WorldItemClaim claim)
                || !claim.TryGetItems(out List<InventoryStack> rewards))
            {
                SendWorldItemClaims(connection);
                return false;
            }
            PlayerProgressProfile profile = state.Profile;
            // A claim already paid to this account is only shown again.
            if (!profile.inventory.receipts.Contains(claim.receipt))
            {
                // The loot is granted under the claim's receipt, and the loot result broadcast is
                // sent only for this new grant.
                if (!profile.inventory.TryGrantLoot(rewards, claim.receipt, out InventoryData next)) return false;
                InventoryData previous = profile.inventory;
                profile.inventory = next;
                if (!TrySave(state)) { profile.inventory = previous; return false; }
                SendInventory(state);
                _serverManager?.Broadcast(connection, new ChestLootResult
                {
                    Receipt = claim.receipt,
                    Entries = rewards.Select(s => new InventoryEntrySnapshot { ItemId = s.itemId, Quantity = s.quantity }).ToArray()
                });
            }
            // Every player in the same shard, the collector included, gets the refreshed claims.
            foreach (PlayerState other in _players.Values)
                if (other.Session.CurrentShard.Equals(shard)) SendWorldItemClaims(other.Session.Connection);
            return true;
        }
        #endregion

        #region Feralis manager and converter
        public FeralisManagerPage GetManagerPage(NetworkConnection connection, int page, string search, bool favorites,
            int sort, string focusId)
        {
            if (!TryGetState(connection, out PlayerState state))
                return new FeralisManagerPage { Entries = Array.Empty<FeralisManagerEntry>(), Status = FeralisManagerStatus.Invalid };
            PlayerProgressProfile profile = state.Profile;
            FeralisCatalog catalog = FeralisCatalog.LoadDefault();
            // FeralisManagerQuery does the filtering, sorting and paging, and reports the page
            // actually shown and the total. Names come from the catalog by definition id.
            FeralisInstanceData[] selected = FeralisManagerQuery.Select(profile, page, search, favorites, sort, focusId,
                id => catalog?.LoadById(id)?.displayName, out int shownPage, out int total);
            FeralisInstanceData active = ActiveAnimal(profile);
            return new FeralisManagerPage
            {
                Page = shownPage,
                Total = total,
                Revision = profile.collectionRevision,
                Status = FeralisManagerStatus.Ready,
                Entries = selected.Select(m => new FeralisManagerEntry
                {
                    Member = MemberSnapshot(m, profile.monbuds.IndexOf(m)),
                    Favorite = m.favorite,
                    IsActive = m == active
                }).ToArray()
            };
        }

        /// <summary>
        /// Favourite, rename, summon from the reserve, feed (the item id comes in nickname) or
        /// awaken one Feralis; the collection revision must match the client's.
        /// </summary>
        public FeralisManagerStatus ManageFeralis(NetworkConnection connection, string instanceId, FeralisManagerAction action,
            string nickname, bool favorite, long revision, long inventoryRevision)
        {
            if (!TryGetState(connection, out PlayerState state)) return FeralisManagerStatus.Invalid;
            PlayerProgressProfile profile = state.Profile;
            FeralisInstanceData animal = profile.monbuds.Concat(profile.feralisReserve).FirstOrDefault(m => m.instanceId == instanceId);
            if (animal == null) return FeralisManagerStatus.Invalid;
            // Feeding checks the inventory revision, not the collection revision, and changes
            // nothing here. The food is only offered to the companion, and Busy means the offer
            // was refused.
            if (action == FeralisManagerAction.Feed)
            {
                PlayerShardController player = state.Session.Controller;
                if (profile.inventory.revision != inventoryRevision) return FeralisManagerStatus.Stale;
                if (player == null || animal != ActiveAnimal(profile) || _items == null || !_items.TryGet(nickname, out WorldItemDefinition food)
                    || food.FoodBehavior == null || !food.FoodBehavior.IsValid || profile.inventory.stacks.All(s => s.itemId != nickname))
                    return FeralisManagerStatus.Invalid;
                return player.ServerOfferFood(nickname, animal.instanceId, food.FoodBehavior, out _)
                    ? FeralisManagerStatus.FoodOffered : FeralisManagerStatus.Busy;
            }
            // The other actions need the client's collection revision. long.MaxValue is refused as
            // well, so the increment below cannot wrap.
            if (profile.collectionRevision != revision || revision == long.MaxValue) return FeralisManagerStatus.Stale;
            if (action == FeralisManagerAction.Summon)
            {
                // A Feralis already on the team is summoned by making it the active one.
                if (profile.monbuds.Contains(animal))
                    return TrySelectActiveFeralis(connection, profile.monbuds.IndexOf(animal)) ? FeralisManagerStatus.Saved : FeralisManagerStatus.Busy;
                // A reserve Feralis is withdrawn by the transaction, which saves through Save. Its
                // statuses are mapped to Saved, Busy, SaveFailed or Invalid.
                FeralisConversionStatus withdrawn = FeralisAcquisitionTransaction.Withdraw(profile, instanceId, revision, Save);
                if (withdrawn == FeralisConversionStatus.Withdrawn) { SendRoster(state); ShowActiveFeralis(state); return FeralisManagerStatus.Saved; }
                return withdrawn == FeralisConversionStatus.Busy ? FeralisManagerStatus.Busy
                    : withdrawn == FeralisConversionStatus.SaveFailed ? FeralisManagerStatus.SaveFailed : FeralisManagerStatus.Invalid;
            }

            // The previous values are kept so that a failed save can undo whichever action ran.
            string previousNickname = animal.nickname;
            bool previousFavorite = animal.favorite;
            int previousDefinition = animal.definitionId;
            InventoryData previousInventory = profile.inventory;
            if (action == FeralisManagerAction.Favorite) animal.favorite = favorite;
            else if (action == FeralisManagerAction.Rename)
            {
                nickname = (nickname ?? string.Empty).Trim();
                if (nickname.Length == 0) return FeralisManagerStatus.Invalid;
                animal.nickname = nickname;
            }
            else if (action == FeralisManagerAction.Awaken)
            {
                FeralisAwakeningRecipe recipe = _awakening?.Find(animal.definitionId);
                if (recipe == null || !recipe.IsValid) return FeralisManagerStatus.Invalid;
                if (animal.level < recipe.minimumLevel) return FeralisManagerStatus.LevelRequired;
                InventoryData inventory = profile.inventory;
                // Costs are removed from a working copy, each checked against that copy's latest
                // revision. One missing cost returns MissingItems before the profile changes.
                foreach (FeralisAwakeningCost cost in recipe.costs)
                    if (!inventory.TryRemove(cost.item.itemId, cost.quantity, inventory.revision, out inventory))
                        return FeralisManagerStatus.MissingItems;
                profile.inventory = inventory;
                // Awakening turns the Feralis into the recipe's target definition.
                animal.definitionId = recipe.target.id;
            }
            else return FeralisManagerStatus.Invalid;

            // One increment per successful action, so client copies holding the old revision are
            // refused as Stale.
            profile.collectionRevision++;
            if (!TrySave(state))
            {
                animal.nickname = previousNickname;
                animal.favorite = previousFavorite;
                animal.definitionId = previousDefinition;
                profile.inventory = previousInventory;
                // Restoring to revision is correct because it was checked equal to the old value
                // above.
                profile.collectionRevision = revision;
                return FeralisManagerStatus.SaveFailed;
            }
            SendRoster(state);
            // Awakening also spent items and may change the look of the active Feralis, so both
            // are resent.
            if (action == FeralisManagerAction.Awaken) { SendInventory(state); ShowActiveFeralis(state); }
            return FeralisManagerStatus.Saved;
        }

        public FeralisConversionStatus ConvertFeralis(NetworkConnection connection, int definitionId, long inventoryRevision,
            long collectionRevision, out FeralisInstanceData created, FeralisAcquisitionCatalog recipes)
        {
            created = null;
            // The recipe comes from the catalog passed in, while reserve capacity and the
            // appearance roll use this service's own acquisition catalog.
            if (!TryGetState(connection, out PlayerState state) || recipes == null || !recipes.TryGet(definitionId, out FeralisDataRecipe recipe))
                return FeralisConversionStatus.InvalidRequest;
            FeralisConversionStatus status = FeralisAcquisitionTransaction.Convert(state.Profile, recipe,
                FeralisCatalog.LoadDefault()?.LoadById(definitionId), inventoryRevision, collectionRevision, _acquisition.reserveCapacity,
                () => _acquisition.RollAppearance(RandomNumberGenerator.GetInt32), Save, out created);
            // Only the inventory is resent after a successful conversion.
            if (status == FeralisConversionStatus.Created) SendInventory(state);
            return status;
        }

        public FeralisConversionStatus WithdrawFeralis(NetworkConnection connection, string instanceId, long collectionRevision)
        {
            if (!TryGetState(connection, out PlayerState state)) return FeralisConversionStatus.InvalidRequest;
            FeralisConversionStatus status = FeralisAcquisitionTransaction.Withdraw(state.Profile, instanceId, collectionRevision, Save);
            // A withdrawal changes the team, so the roster and the active Feralis are resent.
            if (status == FeralisConversionStatus.Withdrawn) { SendRoster(state); ShowActiveFeralis(state); }
            return status;
        }

        /// <summary>
        /// A page past the end shows the last page, where a newly created Feralis is listed.
        /// </summary>
        public FeralisReservePage GetReservePage(NetworkConnection connection, int page, FeralisAcquisitionCatalog recipes)
        {
            var result = new FeralisReservePage { Members = Array.Empty<MonbudRosterMemberSnapshot>(), AvailableDefinitions = Array.Empty<int>() };
            if (!TryGetState(connection, out PlayerState state)) return result;
            List<FeralisInstanceData> reserve = state.Profile.feralisReserve;
            FeralisCatalog catalog = FeralisCatalog.LoadDefault();
            result.TotalCount = reserve.Count;
            // Clamps to the last page: 23 members give a last index of 2, and an empty reserve
            // gives 0.
            result.Page = Math.Clamp(page, 0, Math.Max(0, (reserve.Count - 1) / ManagerPageSize));
            result.Capacity = _acquisition != null ? _acquisition.reserveCapacity : 0;
            result.Revision = state.Profile.collectionRevision;
            // Reserve members get roster index -1.
            result.Members = reserve.Skip(result.Page * ManagerPageSize).Take(ManagerPageSize).Select(m => MemberSnapshot(m, -1)).ToArray();
            // Only valid recipes whose definition exists in the catalog are offered, each
            // definition id once.
            if (recipes != null)
                result.AvailableDefinitions = recipes.recipes
                    .Where(r => r != null && r.IsValid && catalog?.LoadById(r.definitionId) != null)
                    .Select(r => r.definitionId).Distinct().ToArray();
            return result;
        }
        #endregion

        #region Market, rewards, achievements, tamer, domain and challenges
        /// <summary>
        /// Runs the wandering merchant, then the action, then answers with one page of six offers:
        /// the player's own offers, or the unsold offers of others.
        /// </summary>
        public MarketSnapshot MarketRequest(NetworkConnection connection, MarketAction action, string id, MarketAsset give,
            MarketAsset want, long inventoryRevision, long walletRevision, int page, bool mine, string filter)
        {
            var response = new MarketSnapshot { Status = MarketStatus.Unavailable, Rows = Array.Empty<MarketRow>() };
            if (_market == null || _marketRules == null || !TryGetState(connection, out PlayerState state)) return response;
            PlayerProgressProfile profile = state.Profile;
            // Market times are Unix seconds, unlike the milliseconds used elsewhere in this class.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            try
            {
                MarketTransactions.Merchant(_market, _marketRules, _items, now, () => RandomNumberGenerator.GetInt32(int.MaxValue) / (double)int.MaxValue);
                response.Status = MarketTransactions.Apply(_market, profile, _marketRules, _items, action, id, give, want,
                        inventoryRevision, walletRevision, now, Save);
            }
            catch (Exception exception)
            {
                // Any exception from the merchant or the action answers Unavailable with no rows.
                Debug.LogException(exception);
                return response;
            }
            if (response.Status == MarketStatus.Done) SendInventory(state);

            // With mine, all own offers are listed, sold or not; otherwise the unsold offers of
            // other accounts. The filter matches either item id, or the given item's localised
            // name, ignoring case, and the newest offers come first.
            MarketOffer[] offers = _market.Book.offers
                .Where(o => mine ? o.owner == profile.accountId : !o.sold && o.owner != profile.accountId)
                .Where(o => string.IsNullOrEmpty(filter) || o.give.id.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
                    || o.want.id.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
                    || (_items != null && _items.TryGet(o.give.id, out WorldItemDefinition item)
                        && item.LocalizedDisplayName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderByDescending(o => o.created).ToArray();
            response.Total = offers.Length;
            response.Page = Math.Clamp(page, 0, Math.Max(0, (offers.Length - 1) / MarketPageSize));
            response.Mine = mine;
            response.Gems = profile.rewards.gems;
            response.InventoryRevision = profile.inventory.revision;
            response.WalletRevision = profile.rewards.revision;
            response.Rows = offers.Skip(response.Page * MarketPageSize).Take(MarketPageSize).Select(o => new MarketRow
            {
                Id = o.id,
                Seller = o.seller,
                Buyer = o.buyer ?? string.Empty,
                GiveId = o.give.id,
                WantId = o.want.id,
                GiveQuantity = o.give.quantity,
                WantQuantity = o.want.quantity,
                Mine = o.owner == profile.accountId,
                Sold = o.sold,
                Merchant = o.merchant
            }).ToArray();
            return response;
        }

        public RewardPageSnapshot RewardRequest(NetworkConnection connection, int page, RewardTrack track, RewardAction action,
            string id, long revision)
        {
            var response = new RewardPageSnapshot { Status = RewardStatus.Invalid, Entries = Array.Empty<RewardEntrySnapshot>() };
            if (_rewards == null || !_rewards.IsValid || !TryGetState(connection, out PlayerState state)) return response;
            PlayerProgressProfile profile = state.Profile;
            long now = NowMilliseconds;
            // Migrate runs before the transaction and before the counts are read.
            RewardProgressData.Migrate(profile);
            // Browse changes nothing and is answered as Accepted.
            response.Status = action == RewardAction.Browse
                ? RewardStatus.Accepted
                : RewardTransaction.Apply(profile, _rewards, track, action, id, revision, now, Save);
            if (response.Status == RewardStatus.Claimed) SendInventory(state);

            RewardProgressData rewards = profile.rewards;
            MilestoneReward[] entries = _rewards.For(track);
            // Null when the profile has no entry for the current season; the season experience
            // then reads 0 and the pass reads as locked.
            SeasonProgressData season = rewards.seasons.Find(s => s.id == _rewards.seasonId);
            _rewards.TryDates(out long starts, out long ends);
            response.Track = track;
            response.Total = entries.Length;
            response.Page = Math.Clamp(page, 0, Math.Max(0, (entries.Length - 1) / RewardPageSize));
            response.CharacterLevel = rewards.characterLevel;
            response.FeralisLevel = rewards.highestFeralisLevel;
            // The claimable and claimed counts cover the whole track, not only the page shown.
            response.ClaimableCount = entries.Count(r => RewardTransaction.CanClaim(rewards, _rewards, track, r, now));
            response.ClaimedCount = entries.Count(r => rewards.claims.Contains(_rewards.Receipt(track, r.id)));
            response.Revision = rewards.revision;
            response.Gems = rewards.gems;
            response.SeasonExperience = season?.experience ?? 0;
            response.SeasonStarts = starts;
            response.SeasonEnds = ends;
            response.ServerNow = now;
            response.Price = _rewards.gemPrice;
            response.PassUnlocked = season?.unlocked == true;
            response.SeasonId = _rewards.seasonId;
            response.Entries = entries.Skip(response.Page * RewardPageSize).Take(RewardPageSize).Select(r => new RewardEntrySnapshot
            {
                Id = r.id,
                Claimed = rewards.claims.Contains(_rewards.Receipt(track, r.id)),
                Available = RewardTransaction.CanClaim(rewards, _rewards, track, r, now)
            }).ToArray();
            return response;
        }

        public AchievementSnapshot AchievementRequest(NetworkConnection connection, AchievementAction action, string id, long revision)
        {
            var response = new AchievementSnapshot { Status = RewardStatus.Invalid, Entries = Array.Empty<AchievementEntrySnapshot>() };
            if (_achievements == null || !_achievements.IsValid || !TryGetState(connection, out PlayerState state)) return response;
            PlayerProgressProfile profile = state.Profile;
            response.Status = action == AchievementAction.Browse
                ? RewardStatus.Accepted
                : AchievementTransaction.Apply(profile, _achievements, action, id, revision, Save);
            if (response.Status == RewardStatus.Claimed) SendInventory(state);

            // Progress is observed after the action, so the counts include any claim just made.
            AchievementProgress observed = AchievementProgress.Observe(profile);
            response.Entries = _achievements.entries.Select(d => new AchievementEntrySnapshot
            {
                Id = d.id,
                Progress = observed.Progress(d, profile),
                Claimed = observed.claims.Contains(d.id)
            }).ToArray();
            response.Completed = observed.claims.Count;
            // Available counts the unclaimed entries whose progress has reached their target.
            response.Available = _achievements.entries.Count(d => !observed.claims.Contains(d.id) && observed.Progress(d, profile) >= d.target);
            response.Revision = profile.achievements.revision;
            response.Equipped = profile.achievements.equipped ?? string.Empty;
            response.Username = profile.username;
            return response;
        }

        public TamerResponse TamerRequest(NetworkConnection connection, bool save, TamerAppearance appearance, bool purchase,
            long revision, int price)
        {
            var response = new TamerResponse { status = TamerSaveStatus.Invalid, owned = Array.Empty<string>() };
            if (_tamers == null || !TryGetState(connection, out PlayerState state)) return response;
            PlayerProgressProfile profile = state.Profile;
            // Without save the appearance is only read. A saved appearance is also pushed to the
            // player object.
            response.status = save
                ? TamerAppearanceTransaction.Save(profile, _tamers, appearance, Save, purchase, revision, price)
                : TamerSaveStatus.Ready;
            if (save && response.status == TamerSaveStatus.Saved) state.Session.Controller?.ServerSetTamer(profile.tamer);
            response.appearance = profile.tamer;
            response.gems = profile.rewards.gems;
            response.revision = profile.rewards.revision;
            // Lists the ids of the tamer characters the profile owns.
            response.owned = _tamers.characters.Where(c => c != null && TamerAppearanceTransaction.Owns(profile, c)).Select(c => c.id).ToArray();
            return response;
        }

        public bool TryNotificationSummary(NetworkConnection connection, out NotificationSummary summary)
        {
            summary = default;
            if (!TryGetState(connection, out PlayerState state)) return false;
            // Rewards and achievements are summed by NotificationSummary, and the market count is
            // added after it.
            summary = NotificationSummary.Evaluate(state.Profile, _rewards, _achievements, NowMilliseconds);
            // Sold listings wait for their seller to collect the payment.
            summary.Market = _market?.Book.offers.Count(o => o.sold && o.owner == state.Profile.accountId) ?? 0;
            return true;
        }

        public RewardStatus GrantDomainReward(NetworkConnection connection, DomainDefinition rules, string runId, int step)
        {
            if (!TryGetState(connection, out PlayerState state)) return RewardStatus.Invalid;
            // The transaction saves through Save; the inventory is resent only for a claim.
            RewardStatus status = DomainRewardTransaction.Apply(state.Profile, rules, runId, step, Save);
            if (status == RewardStatus.Claimed) SendInventory(state);
            return status;
        }

        /// <summary>
        /// Each challenge pays once per profile, marked by its receipt.
        /// </summary>
        public ChallengeStatus ChallengeAvailability(NetworkConnection connection, ChallengeDefinition challenge)
        {
            if (challenge == null || !challenge.IsValid) return ChallengeStatus.Unavailable;
            if (!TryGetState(connection, out PlayerState state)) return ChallengeStatus.Invalid;
            return state.Profile.inventory.receipts.Contains(challenge.Receipt) ? ChallengeStatus.AlreadyClaimed : ChallengeStatus.Ready;
        }

        public ChallengeStatus CompleteChallenge(NetworkConnection connection, ChallengeDefinition challenge)
        {
            if (challenge == null || !challenge.IsValid || !TryGetState(connection, out PlayerState state)) return ChallengeStatus.Invalid;
            // The challenge items become inventory stacks before the transaction stores them with
            // the challenge gems.
            InventoryStack[] items = challenge.items.Select(i => new InventoryStack { itemId = i.item.itemId, quantity = i.quantity }).ToArray();
            ChallengeStatus status = ChallengeRewardTransaction.Apply(state.Profile, challenge.Receipt, challenge.gems, items, Save);
            if (status == ChallengeStatus.Claimed) SendInventory(state);
            return status;
        }
        #endregion

        #region Social
        /// <summary>
        /// The social code of every loaded player, fetched through Ensure.
        /// </summary>
        private HashSet<int> OnlineCodes() =>
            _players.Values.Select(p => _social.Ensure(p.Session.AccountId, p.Session.Username).code).ToHashSet();

        /// <summary>
        /// Finds the loaded player whose account the social book maps to the code; null when no
        /// such player is loaded.
        /// </summary>
        private PlayerState StateForCode(int code) =>
            _players.Values.FirstOrDefault(p => _social.Book.people.Any(x => x.code == code && x.account == p.Session.AccountId));

        /// <summary>
        /// Friend actions change the stored book, party actions the in-memory parties; Read only
        /// looks a code up. The answer carries friends, requests, party and invitations.
        /// </summary>
        public SocialSnapshot SocialRequest(NetworkConnection connection, SocialAction action, int code)
        {
            if (_social == null || !TryGetState(connection, out PlayerState state)) return new SocialSnapshot { Status = SocialStatus.Unavailable };
            // The player's own social code, used as the key for friend links and parties.
            int self = _social.Ensure(state.Session.AccountId, state.Session.Username).code;
            HashSet<int> online = OnlineCodes();
            double now = Time.unscaledTimeAsDouble;
            SocialStatus status = SocialStatus.None;
            try
            {
                // Friend actions go to the social store and the other actions, except Read, to the
                // in-memory parties. Read prunes invitations and parties against the online set
                // and the current time.
                if (action == SocialAction.AddFriend || action == SocialAction.AcceptFriend
                    || action == SocialAction.DeclineFriend || action == SocialAction.RemoveFriend)
                    status = _social.Apply(self, code, action);
                else if (action != SocialAction.Read)
                    status = _parties.Apply(self, code, action, online, now);
                else
                    _parties.Prune(online, now);
            }
            catch (IOException exception)
            {
                // Only IO failures are caught; they answer Unavailable but the snapshot is still
                // built.
                Debug.LogException(exception);
                status = SocialStatus.Unavailable;
            }

            SocialParties.Party party = _parties.Find(self);
            // Friends are accepted links in either direction. Requests are pending links in either
            // direction plus party invitations sent to this player, each code once. Found is
            // filled only for a known code other than the player's own.
            return new SocialSnapshot
            {
                SelfCode = self,
                LeaderCode = party?.Leader ?? 0,
                Status = status,
                Friends = _social.Book.links.Where(l => l.accepted && (l.from == self || l.to == self))
                    .Select(l => Row(l.from == self ? l.to : l.from, self, online, party, now)).ToArray(),
                Requests = _social.Book.links.Where(l => !l.accepted && (l.from == self || l.to == self))
                    .Select(l => l.from == self ? l.to : l.from)
                    .Concat(_parties.Invites.Where(i => i.to == self).Select(i => i.from)).Distinct()
                    .Select(c => Row(c, self, online, party, now)).ToArray(),
                Members = party == null ? Array.Empty<SocialRow>() : party.members.Select(c => Row(c, self, online, party, now)).ToArray(),
                Found = code > 0 && code != self && _social.Book.people.Any(p => p.code == code) ? Row(code, self, online, party, now) : default
            };
        }

        private SocialRow Row(int code, int self, HashSet<int> online, SocialParties.Party party, double now)
        {
            SocialPerson person = _social.Book.people.FirstOrDefault(p => p.code == code);
            // An offline code reads level 0 and an empty area.
            PlayerState other = online.Contains(code) ? StateForCode(code) : null;
            SocialLink link = _social.Book.links.FirstOrDefault(l => SocialStore.Pair(l, self, code));
            SocialParties.Invite invite = _parties.Invites.FirstOrDefault(i => i.to == self && i.from == code);
            SocialRelation relation = default;
            // Friend and pending flags exclude each other; a party invite can be added to either.
            if (link != null && link.accepted) relation |= SocialRelation.Friend;
            else if (link != null) relation |= link.to == self ? SocialRelation.Incoming : SocialRelation.Outgoing;
            if (invite != null) relation |= SocialRelation.PartyInvite;
            // Seconds are rounded up: 2.2 seconds left show as 3, and an expired invite as 0.
            return new SocialRow
            {
                Code = code,
                Level = other?.Profile.rewards.characterLevel ?? 0,
                Name = person?.name ?? string.Empty,
                Area = other?.Session.CurrentShard.Area ?? string.Empty,
                Online = other != null,
                Leader = party != null && party.members.Contains(code) && party.Leader == code,
                Relation = relation,
                SecondsLeft = invite != null ? (int)Math.Ceiling(Math.Max(0d, invite.expires - now)) : 0
            };
        }

        /// <summary>
        /// Party chat goes to the online party; a direct message to an online friend; each
        /// recipient gets the line through its player object.
        /// </summary>
        public SocialStatus SendSocialChat(NetworkConnection connection, int recipient, bool party, string message)
        {
            if (_social == null || !TryGetState(connection, out PlayerState state)) return SocialStatus.Unavailable;
            int self = _social.Ensure(state.Session.AccountId, state.Session.Username).code;
            HashSet<int> online = OnlineCodes();
            // Recipients come from the party logic. An empty list for a direct message is
            // explained as Offline or NotFriend.
            int[] recipients = _parties.Recipients(self, recipient, party, _social, online);
            if (recipients.Length == 0)
                return party ? SocialStatus.NotFound : !online.Contains(recipient) ? SocialStatus.Offline : SocialStatus.NotFriend;
            string recipientName = party ? string.Empty : _social.Book.people.FirstOrDefault(p => p.code == recipient)?.name ?? string.Empty;
            foreach (int code in recipients)
            {
                // A recipient that is not loaded or has no controller is skipped without an error,
                // and the call still returns Done.
                PlayerState target = StateForCode(code);
                target?.Session.Controller?.TargetSocialChat(target.Session.Connection, new SocialChat
                {
                    Sender = self,
                    Recipient = party ? 0 : recipient,
                    SenderName = state.Session.Username,
                    RecipientName = recipientName,
                    Message = message,
                    Party = party
                });
            }
            return SocialStatus.Done;
        }
        #endregion
    }
}
