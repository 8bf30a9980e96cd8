/*
 * Runs the authoritative FishNet server for both dedicated (batch mode) and locally hosted worlds.
 * It configures the transport from the loaded config, or from a cloned local-world config, and
 * starts the server. It loads the default area as a global scene and turns each authenticated
 * connection into a PlayerSession, with at most one session per account. Each session gets a
 * spawned player, keyed by ClientId in _sessions. Portal, atlas, map and restore travel all
 * validate up front, then run one coroutine per client in _portalLoads that loads the destination
 * scene, re-validates and ends in TryTransfer. Enemy visibility is gated by per-client
 * permitted-id sets that the initial world-sync routine reconciles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SelroFen.Auth;
using SelroFen.Config;
using SelroFen.Core;
using SelroFen.Enemies;
using SelroFen.Gameplay;
using SelroFen.Progression;
using FishNet;
using FishNet.Connection;
using FishNet.Managing.Scened;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using SceneManager = FishNet.Managing.Scened.SceneManager;
using UnitySceneManager = UnityEngine.SceneManagement.SceneManager;

namespace SelroFen.Networking
{
    /// <summary>
    /// Configures the authoritative FishNet server and manages authenticated
    /// player sessions, spawning and zone-to-zone transfers.
    /// </summary>
    public sealed class ServerBootstrap : MonoBehaviour
    {
        /// <summary>
        /// Loaded lazily from Resources by TryAtlasTravelInternal. LoadAtlasDestination reads it
        /// without loading it, so it relies on that earlier request having run.
        /// </summary>
        private WorldAtlasCatalog _atlas;
        [SerializeField] private WorldConfigLoader configLoader;
        [SerializeField] private ShardManager shardManager;
        [SerializeField] private NetworkObject playerPrefab;
        [SerializeField] private bool autoStartServer;
        /// <summary>
        /// Set in Awake from the loader and replaced by StartLocalWorld with an edited copy.
        /// EndLocalWorld reinitializes shards from whichever copy is current.
        /// </summary>
        private WorldConfig _config;
        /// <summary>
        /// Non-null only while a local world is hosted. LocalWorldActive reads it, and it switches
        /// admission rules, channel limits and saved-position restore.
        /// </summary>
        private LocalWorldInfo _localWorld;
        /// <summary>
        /// Holds at most one travel or restore coroutine per ClientId. While an entry exists,
        /// portal and atlas requests for that client are refused. Each coroutine removes its own
        /// entry in its finally block, and CancelPortalLoad stops it on disconnect.
        /// </summary>
        private readonly Dictionary<int, Coroutine> _portalLoads = new();
        /// <summary>
        /// Entries are added only by CreateSession. They are removed by RemoveSession, or all at
        /// once by EndLocalWorld. GetSession is the lookup every public entry point goes through.
        /// </summary>
        private readonly Dictionary<int, PlayerSession> _sessions = new();
        /// <summary>
        /// Holds at most one initial world-sync coroutine per client. While an entry is present,
        /// RegisterSpawnedEnemyForObservers queues new enemies instead of rebuilding observers for
        /// that client.
        /// </summary>
        private readonly Dictionary<int, Coroutine> _worldSyncRoutines = new();
        /// <summary>
        /// Enemy ObjectIds each client may observe, queried by IsEnemyObservationPermitted. Ids are
        /// added by enemy registration and by the sync routine, and removed by
        /// UnregisterEnemyFromObservers or on disconnect.
        /// </summary>
        private readonly Dictionary<int, HashSet<int>> _permittedEnemyObservers = new();
        /// <summary>
        /// Enemy ids registered while a client had no controller or was mid-sync.
        /// DrainPendingEnemyObserverRegistrations consumes them at the end of that client's sync
        /// routine.
        /// </summary>
        private readonly Dictionary<int, HashSet<int>> _pendingEnemyObserverRegistrations = new();
        /// <summary>
        /// True only when both arguments are non-null, the character level is at least the region
        /// minimum, and some inventory stack of "portal_compass" has a positive quantity. For
        /// example, a level-9 character with a compass still fails for a region whose minimumLevel
        /// is 10.
        /// </summary>
        public static bool HasAtlasAccess(PlayerProgressProfile profile, AtlasRegion region)
            => profile != null && region != null && profile.rewards.characterLevel >= region.minimumLevel
               && profile.inventory.stacks.Any(s => s.itemId == "portal_compass" && s.quantity > 0);
        /// <summary>
        /// Convenience overloads that discard the reason and default the destination point to
        /// "entry".
        /// </summary>
        public bool TryAtlasTravel(PlayerShardController player, string areaId) => TryAtlasTravel(player, areaId, out _);
        public bool TryAtlasTravel(PlayerShardController player, string areaId, out string reason)
            => TryAtlasTravel(player, areaId, "entry", out reason);
        /// <summary>
        /// Adds a per-destination level check on top of region access, and fails if the region has
        /// no destination with that pointId. With a region minimum of 5, a destination minimum of
        /// 12 and a level-10 character, region access passes but this returns false.
        /// </summary>
        public static bool HasAtlasDestinationAccess(PlayerProgressProfile profile, AtlasRegion region, string pointId)
            => HasAtlasAccess(profile, region) && region.FindDestination(pointId) is { } destination
               && profile.rewards.characterLevel >= destination.minimumLevel;

        /// <summary>
        /// Point-based atlas travel: the arrival is the named AtlasTravelPoint and no free position
        /// is passed.
        /// </summary>
        public bool TryAtlasTravel(PlayerShardController player, string areaId, string pointId, out string reason)
            => TryAtlasTravelInternal(player, areaId, pointId, null, out reason);

        /// <summary>
        /// Free-position map travel: arrival resolves near the requested position, and the area's
        /// "entry" point serves only as a reference.
        /// </summary>
        public bool TryMapTravel(PlayerShardController player, string areaId, Vector3 position, out string reason)
            => TryAtlasTravelInternal(player, areaId, null, position, out reason);

        /// <summary>
        /// Checks run in a fixed order, and reason stays "atlas.unavailable" unless a case assigns
        /// something more specific, so callers can show the first distinct failure. True means
        /// travel has started, not finished. The result arrives later through
        /// TargetPortalTravelState from LoadAtlasDestination.
        /// </summary>
        private bool TryAtlasTravelInternal(PlayerShardController player, string areaId, string pointId, Vector3? requested, out string reason)
        {
            reason = "atlas.unavailable";
            // Refuses travel while the local game session is shutting down.
            if (LocalGameSession.Instance?.State == LocalGameState.Stopping) return false;
            PlayerSession session = GetSession(player.Owner);
            _atlas ??= Resources.Load<WorldAtlasCatalog>("World/WorldAtlas");
            // Rejects stale controllers, players whose restored position is not yet ready, and any
            // travel already in flight. In-flight travel is tracked both in _portalLoads and by
            // the controller's pending flag.
            if (session == null || session.Controller != player || !session.WorldPositionReady
                || _portalLoads.ContainsKey(player.OwnerId) || player.ServerPortalPending) return false;
            if (!player.CanUseAtlasTravel) { reason = player.AtlasTravelBlockReason; return false; }
            // The destination scene must appear in build settings, because it is later loaded by
            // name for this connection only.
            if (!shardManager.TryGetArea(areaId, out AreaDefinition target) || !IsPortalSceneIncluded(target.sceneName)) return false;
            if (PlayerProgressionService.Instance == null
                || !PlayerProgressionService.Instance.TryGetProfile(player.Owner, out PlayerProgressProfile profile)) return false;
            AtlasRegion region = _atlas?.Find(areaId);
            AtlasLandmark landmark = region?.FindDestination(pointId);
            // Map travel requires the requested point to lie inside the region; point travel
            // requires the named destination to exist in the region.
            if (requested.HasValue ? !MapNavigation.InRegion(region, requested.Value) : landmark == null)
                return false;
            // The compass is tested separately before the level check so the client gets a
            // distinct reason, even though the access helpers test it again.
            if (!profile.inventory.stacks.Any(s => s.itemId == "portal_compass" && s.quantity > 0))
            { reason = "atlas.compass_required"; return false; }
            if (requested.HasValue ? !HasAtlasAccess(profile, region) : !HasAtlasDestinationAccess(profile, region, pointId))
            { reason = "atlas.level_required"; return false; }
            // Only the area changes; the player keeps the current channel. Travelling within the
            // current shard skips the capacity test because the player is already counted there.
            ShardId requestedShard = new(areaId, session.CurrentShard.Channel);
            if (!shardManager.IsValidShard(requestedShard)) return false;
            if (!requestedShard.Equals(session.CurrentShard) && !shardManager.HasCapacity(requestedShard))
            { reason = "atlas.full"; return false; }
            // The pending flag is set and the client overlay is shown before the coroutine starts,
            // so concurrent requests from this player fail at the earlier checks.
            player.SetServerPortalPending(true);
            player.TargetPortalTravelState(player.Owner, true, false, string.Empty);
            _portalLoads[player.OwnerId] = StartCoroutine(LoadAtlasDestination(session, requestedShard, target.sceneName, pointId, requested));
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Loads the destination scene for this connection unless it already has it, then polls for
        /// up to 120 realtime seconds. Everything is re-validated after the wait because the
        /// session, shard, inventory or capacity may have changed. It picks the single active
        /// AtlasTravelPoint for the area and point, resolves a landing spot and calls TryTransfer.
        /// The finally block always frees the _portalLoads entry and, for a live client, reports
        /// the outcome.
        /// </summary>
        private IEnumerator LoadAtlasDestination(PlayerSession session, ShardId target, string sceneName, string pointId,
            Vector3? requested = null)
        {
            // StartCoroutine runs the body synchronously up to the first yield. This frame wait
            // lets the caller store the coroutine in _portalLoads before any finally block can
            // remove that entry.
            yield return null;
            NetworkConnection conn = session.Connection;
            PlayerShardController player = session.Controller;
            // Snapshot of the starting shard. If a channel switch or other transfer changes it
            // during the wait, the arrival conditions below fail and travel is abandoned.
            ShardId source = session.CurrentShard;
            bool success = false;
            string failure = "portal.failed";
            try
            {
                SceneManager manager = InstanceFinder.SceneManager;
                Scene destination = UnitySceneManager.GetSceneByName(sceneName);
                // Skips the load request when the connection is already registered in the loaded
                // scene, for example when travelling within an area it already holds.
                if (!(destination.IsValid() && destination.isLoaded && manager.SceneConnections.TryGetValue(destination, out HashSet<NetworkConnection> loaded) && loaded.Contains(conn)))
                    manager.LoadConnectionScenes(conn, new SceneLoadData(sceneName) { ReplaceScenes = ReplaceOption.None, Options = new LoadOptions { AutomaticallyUnload = false } });
                // Realtime is used, so the 120-second limit is unaffected by Time.timeScale.
                float loadTimeout = Time.realtimeSinceStartup + 120f;
                while (conn.IsActive && Time.realtimeSinceStartup < loadTimeout)
                {
                    destination = UnitySceneManager.GetSceneByName(sceneName);
                    if (destination.IsValid() && destination.isLoaded && manager.SceneConnections.TryGetValue(destination, out loaded) && loaded.Contains(conn)) break;
                    yield return null;
                }
                // A timeout, a disconnect, a replaced session or a changed shard all fall through
                // here with success still false and failure left as "portal.failed".
                if (conn.IsActive && player != null && GetSession(conn) == session
                    && destination.IsValid() && destination.isLoaded && manager.SceneConnections.TryGetValue(destination, out loaded) && loaded.Contains(conn)
                    && session.CurrentShard.Equals(source))
                {
                    // Block reason, capacity and level access are rechecked at arrival time using
                    // the current profile, not the one seen at request time.
                    if (!player.CanUseAtlasTravel) failure = player.AtlasTravelBlockReason;
                    else if (!target.Equals(source) && !shardManager.HasCapacity(target)) failure = "atlas.full";
                    else if (PlayerProgressionService.Instance.TryGetProfile(conn, out PlayerProgressProfile destinationProgress)
                             && (requested.HasValue
                                 ? HasAtlasAccess(destinationProgress, _atlas.Find(target.Area))
                                 : HasAtlasDestinationAccess(destinationProgress, _atlas.Find(target.Area), pointId)))
                    {
                        // The search includes inactive children, but only active and enabled
                        // points match. Map travel always anchors on the "entry" point.
                        AtlasTravelPoint[] arrivals = destination.GetRootGameObjects()
                            .SelectMany(r => r.GetComponentsInChildren<AtlasTravelPoint>(true))
                            .Where(p => p.isActiveAndEnabled && p.areaId == target.Area && p.pointId == (requested.HasValue ? "entry" : pointId)).ToArray();
                        // Zero or several matching points abort. Breaking out still runs the
                        // finally block, which reports "portal.failed".
                        if (arrivals.Length != 1) yield break;
                        Vector3 arrival;
                        // Map travel resolves the requested position against the navmesh using the
                        // entry point as a reference. It then refuses to land inside an active
                        // domain arena of this area whose run in this channel has a holder that
                        // does not include the player. Point travel instead requires the
                        // checkpoint to resolve within 3 units of the travel point, so a spot 4
                        // units away aborts.
                        if (requested.HasValue)
                        {
                            if (!MapNavigation.TryResolve(destination, requested.Value, arrivals[0].transform.position,
                                player.GetComponent<NavMeshAgent>(), out arrival)) yield break;
                            if (DomainArena.Active.Values.Any(a => a.rules != null && a.rules.area == target.Area
                                && DomainArenaBoundary.Contains(a, arrival) && a.TryGetRun(target.Channel, out DomainRun run)
                                && run.Holder != null && !run.Contains(player))) yield break;
                        }
                        else if (!TryResolveCheckpoint(arrivals[0].transform.position, player.GetComponent<NavMeshAgent>(), out arrival)
                                 || Vector3.Distance(arrival, arrivals[0].transform.position) > 3f) yield break;
                        success = TryTransfer(conn, target, arrival);
                        // The source area scene is unloaded for this connection only after a
                        // successful move to a different area, and never for the default area,
                        // which stays loaded globally.
                        if (success && source.Area != target.Area && source.Area != _config.defaultArea
                            && shardManager.TryGetArea(source.Area, out AreaDefinition oldArea))
                            manager.UnloadConnectionScenes(conn, new SceneUnloadData(oldArea.sceneName));
                    }
                }
            }
            finally
            {
                // Keyed by the connection's ClientId so the entry is freed even if the player
                // object is gone.
                _portalLoads.Remove(conn.ClientId);
                if (player != null && conn.IsActive)
                {
                    player.SetServerPortalPending(false);
                    player.TargetPortalTravelState(conn, false, success, success ? string.Empty : failure);
                    // On failure the destination scene is unloaded unless it is the source area or
                    // the default area, so the player never loses the scene they are standing in.
                    if (!success && target.Area != source.Area && target.Area != _config.defaultArea)
                        InstanceFinder.SceneManager.UnloadConnectionScenes(conn, new SceneUnloadData(sceneName));
                }
            }
        }

        public bool LocalWorldActive => _localWorld != null;
        /// <summary>
        /// Becomes true only once PrepareLocalWorld sees the server running and the default area
        /// scene loaded; EndLocalWorld resets it.
        /// </summary>
        public bool LocalWorldReady { get; private set; }
        /// <summary>
        /// Hosts a world from a non-batch client process while no server is running, with
        /// maxPlayers between 1 and LocalWorldStore.MaximumPlayers. The world's stored config is
        /// cloned and rewritten before shards and transport are configured. A true result means the
        /// server connection started; readiness is reported later through LocalWorldReady.
        /// </summary>
        public bool StartLocalWorld(LocalWorldInfo world, string storagePath)
        {
            if (Application.isBatchMode || InstanceFinder.IsServerStarted || world == null) return false;
            if (world.maxPlayers is < 1 or > LocalWorldStore.MaximumPlayers) return false;
            _localWorld = world;
            // Round-tripping through JsonUtility produces an independent copy, so the edits below
            // do not touch world.config. Only fields JsonUtility serializes are carried over.
            _config = JsonUtility.FromJson<WorldConfig>(JsonUtility.ToJson(world.config));
            _config.serverName = world.name;
            // Guest worlds listen on all interfaces; owner-only worlds accept loopback connections
            // only.
            _config.bindAddress = world.allowGuests ? "0.0.0.0" : "127.0.0.1";
            _config.port = (ushort)world.port;
            _config.defaultChannel = 0;
            // An owner-only world has a single slot. For example, maxPlayers 4 with allowGuests
            // false still yields a capacity of 1.
            _config.maxPlayersPerChannel = world.allowGuests ? world.maxPlayers : 1;
            _config.progression.profileDataPath = storagePath;
            _config.channels = new[] { new ChannelDefinition { id = 0, displayName = "Local" } };
            // Every area is collapsed onto channel 0, matching TrySwitchChannel's refusal of any
            // other channel while a local world is active.
            foreach (AreaDefinition area in _config.areas) area.channels = new[] { 0 };
            shardManager.Initialize(_config);
            FishNetTransportConfigurator.Configure(_config.bindAddress, _config.port, true);
            if (!InstanceFinder.ServerManager.StartConnection()) return false;
            StartCoroutine(PrepareLocalWorld());
            return true;
        }

        /// <summary>
        /// Runs the default-area load to completion, waits for LocalGameSession's scene queue to go
        /// idle, then marks the world ready only if the server is still started and the scene is
        /// loaded. If the default area is unknown, LocalWorldReady stays false.
        /// </summary>
        private IEnumerator PrepareLocalWorld()
        {
            yield return LoadDefaultAreaScene();
            while (LocalGameSession.Instance.SceneQueueBusy) yield return null;
            if (shardManager.TryGetArea(_config.defaultArea, out AreaDefinition area))
            {
                Scene scene = UnitySceneManager.GetSceneByName(area.sceneName);
                LocalWorldReady = InstanceFinder.IsServerStarted && scene.IsValid() && scene.isLoaded;
            }
        }

        /// <summary>
        /// Tears down local-world server state: stops every coroutine on this component,
        /// unregisters progression for each session, clears all per-client tables and reinitializes
        /// shards. It neither despawns players nor disconnects clients itself.
        /// </summary>
        public void EndLocalWorld()
        {
            StopAllCoroutines();
            foreach (PlayerSession session in new List<PlayerSession>(_sessions.Values))
                PlayerProgressionService.Instance?.UnregisterPlayer(session);
            _sessions.Clear();
            _worldSyncRoutines.Clear();
            _portalLoads.Clear();
            _permittedEnemyObservers.Clear();
            _pendingEnemyObserverRegistrations.Clear();
            _localWorld = null;
            LocalWorldReady = false;
            shardManager.Initialize(_config);
        }
        /// <summary>
        /// Assigned in Awake and cleared in OnDisable only if it still points at this instance.
        /// </summary>
        public static ServerBootstrap Instance { get; private set; }
        public WorldConfig Config => _config;
        public ShardManager Shards => shardManager;
        /// <summary>
        /// Transport is configured here but not started. Dedicated builds start it in Start, while
        /// interactive builds start it through StartLocalWorld. Missing serialized references fall
        /// back to components on the same GameObject.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Debug.Log(
                $"[BuildIdentity][Server] version={Application.version}, " +
                $"assemblyMvid={typeof(ServerBootstrap).Assembly.ManifestModule.ModuleVersionId:N}.");
            DisablePresentationInBatchMode();

            if (configLoader == null)
                configLoader = GetComponent<WorldConfigLoader>();

            if (shardManager == null)
                shardManager = GetComponent<ShardManager>();

            _config = configLoader.Load();
            shardManager.Initialize(_config);
            FishNetTransportConfigurator.Configure(
                _config.bindAddress,
                _config.port,
                true);
        }

        /// <summary>
        /// Only in batch mode, deactivates every Canvas and Camera that exists when this runs,
        /// inactive ones included. Objects from scenes loaded later are not affected.
        /// </summary>
        private static void DisablePresentationInBatchMode()
        {
            if (!Application.isBatchMode) return;

            Canvas[] canvases = UnityEngine.Object.FindObjectsByType<Canvas>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);

            foreach (Canvas canvas in canvases)
                canvas.gameObject.SetActive(false);

            Camera[] cameras = UnityEngine.Object.FindObjectsByType<Camera>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);

            foreach (Camera cameraInstance in cameras)
                cameraInstance.gameObject.SetActive(false);

            Debug.Log(
                $"Dedicated server presentation disabled: " +
                $"{canvases.Length} canvas(es), {cameras.Length} camera(s).");
        }
        /// <summary>
        /// The connection-state handler is attached only if a ServerManager exists at enable time;
        /// the authentication handler is always attached.
        /// </summary>
        private void OnEnable()
        {
            if (InstanceFinder.ServerManager != null)
                InstanceFinder.ServerManager.OnRemoteConnectionState +=
                    OnRemoteConnectionState;

            GameSessionAuthBridge.ServerAuthenticated +=
                OnServerAuthenticated;
        }

        /// <summary>
        /// Interactive builds return here and never auto-start; only batch-mode processes start the
        /// server and, if configured, the default scene.
        /// </summary>
        private void Start()
        {
            if (!Application.isBatchMode)
            {
                return;
            }

            Debug.Log(
                $"Starting dedicated server '{_config.serverName}' on " +
                $"UDP {_config.bindAddress}:{_config.port}.");

            InstanceFinder.ServerManager.StartConnection();

            if (_config.loadDefaultAreaSceneOnStart)
            {
                // LoadDefaultAreaScene itself waits until the server reports started.
                StartCoroutine(LoadDefaultAreaScene());
            }
        }

        /// <summary>
        /// Mirrors OnEnable so handlers are not invoked on a disabled component.
        /// </summary>
        private void OnDisable()
        {
            if (InstanceFinder.ServerManager != null)
                InstanceFinder.ServerManager.OnRemoteConnectionState -=
                    OnRemoteConnectionState;

            GameSessionAuthBridge.ServerAuthenticated -=
                OnServerAuthenticated;

            if (Instance == this)
                Instance = null;
        }

        /// <summary>
        /// A started connection only begins authentication; sessions exist only after
        /// OnServerAuthenticated. A stopped connection is cleaned up whether or not it ever got a
        /// session.
        /// </summary>
        private void OnRemoteConnectionState(
            NetworkConnection conn,
            RemoteConnectionStateArgs args)
        {
            if (args.ConnectionState == RemoteConnectionState.Started)
            {
                GameSessionAuthBridge.Instance?.BeginServerAuthentication(conn);
                return;
            }

            if (args.ConnectionState == RemoteConnectionState.Stopped)
            {
                RemoveSession(conn);
            }
        }

        /// <summary>
        /// Applies admission rules in order: the connection must be live and new, local worlds
        /// enforce capacity and owner-only access, and each account may hold one live session. A
        /// session is then created immediately or deferred until the client has loaded the start
        /// scenes. CreateSession repeats these rules, because the deferred path runs later.
        /// </summary>
        private void OnServerAuthenticated(
            NetworkConnection conn,
            AuthSession authSession)
        {
            if (conn == null ||
                !conn.IsActive ||
                _sessions.ContainsKey(conn.ClientId))
            {
                return;
            }

            if (LocalWorldActive)
            {
                // Local-world admission: with capacity 1, a second connection is dropped; without
                // guests, any account other than the owner is dropped.
                if (_sessions.Count >= _config.maxPlayersPerChannel ||
                    (!_localWorld.allowGuests &&
                     authSession.AccountId != _localWorld.ownerAccountId))
                {
                    conn.Disconnect(immediately: true);
                    return;
                }
            }

            // Compares against every live session, including ones still restoring their saved
            // position.
            foreach (PlayerSession existingSession in _sessions.Values)
            {
                if (existingSession.AccountId == authSession.AccountId)
                {
                    // Always enforce a single live session per account.
                    conn.Disconnect(immediately: true);
                    return;
                }
            }

            // Authentication may complete before the start scenes are loaded.
            // Wait until Scened reports that this connection can participate.
            if (conn.LoadedStartScenes(asServer: true))
            {
                // Start scenes are already loaded, so the session is created in the same call.
                CreateSession(conn, authSession);
                return;
            }

            // The local handler captures authSession and removes itself on its first server-side
            // notification, so it fires at most once per connection.
            conn.OnLoadedStartScenes +=
                HandleClientLoadedStartScenes;

            void HandleClientLoadedStartScenes(
                NetworkConnection connection,
                bool asServer)
            {
                if (!asServer)
                {
                    return;
                }

                connection.OnLoadedStartScenes -=
                    HandleClientLoadedStartScenes;

                // The connection may have closed, or a session may have been created, while
                // waiting for the scenes.
                if (connection.IsActive &&
                    !_sessions.ContainsKey(connection.ClientId))
                {
                    CreateSession(connection, authSession);
                }
            }
        }
        /// <summary>
        /// Waits for the server to start, then loads the default area scene as a global scene and
        /// makes it the preferred active scene. The log confirms the request, not completion. A
        /// missing area or blank scene name logs an error and loads nothing.
        /// </summary>
        private IEnumerator LoadDefaultAreaScene()
        {
            while (!InstanceFinder.IsServerStarted)
            {
                yield return null;
            }

            if (!shardManager.TryGetArea(_config.defaultArea, out AreaDefinition area) ||
                string.IsNullOrWhiteSpace(area.sceneName))
            {
                Debug.LogError(
                    $"Cannot load default area '{_config.defaultArea}': scene is not configured.");
                yield break;
            }

            SceneLookupData lookup = new(area.sceneName);

            SceneLoadData loadData = new(lookup)
            {
                ReplaceScenes = ReplaceOption.None,
                PreferredActiveScene = new PreferredScene(lookup),
                Options = new LoadOptions
                {
                    // Shard scenes must remain loaded even with no players.
                    AutomaticallyUnload = false
                }
            };

            InstanceFinder.SceneManager.LoadGlobalScenes(loadData);

            Debug.Log($"Loading default area scene '{area.sceneName}' for '{area.id}'.");
        }

        /// <summary>
        /// Places an admitted connection in the default area and channel. The session is registered
        /// with the shard manager before spawning, so SpawnPlayer reads the right shard spawn
        /// position. In a local world the player is then locked and RestoreLocalPosition moves them
        /// to their saved spot.
        /// </summary>
        private void CreateSession(NetworkConnection conn, AuthSession authSession)
        {
            if (conn == null ||
                !conn.IsActive ||
                _sessions.ContainsKey(conn.ClientId))
            {
                return;
            }

            // Re-check capacity after the authentication delay.
            if (LocalWorldActive)
            {
                if (_sessions.Count >= _config.maxPlayersPerChannel ||
                    (!_localWorld.allowGuests &&
                     authSession.AccountId != _localWorld.ownerAccountId))
                {
                    conn.Disconnect(immediately: true);
                    return;
                }
            }

            foreach (PlayerSession existingSession in _sessions.Values)
            {
                if (existingSession.AccountId == authSession.AccountId)
                {
                    conn.Disconnect(immediately: true);
                    return;
                }
            }

            ShardId requestedShard = new(
                _config.defaultArea,
                _config.defaultChannel);

            PlayerSession session = new(
                conn,
                requestedShard,
                authSession.AccountId,
                authSession.Username);

            // Stored before spawning so lookups by ClientId during spawn and registration find the
            // session.
            _sessions[conn.ClientId] = session;
            shardManager.AddSession(session, requestedShard);

            SpawnPlayer(session);

            if (LocalWorldActive)
            {
                // Locks portal, atlas and channel travel until RestoreLocalPosition finishes.
                session.Controller?.SetServerPortalPending(true);
            }

            // Sent after spawning so the new controller also receives the population count.
            RefreshShardPopulation(requestedShard);
            PlayerProgressionService.Instance?.RegisterPlayer(session);
            if (LocalWorldActive)
            {
                // Stored in _portalLoads so travel is refused meanwhile and a disconnect cancels
                // the restore.
                _portalLoads[conn.ClientId] = StartCoroutine(RestoreLocalPosition(session));
            }

            Debug.Log(
                $"Account '{authSession.Username}' connected as client {conn.ClientId} " +
                $"in {requestedShard}.");
        }

        /// <summary>
        /// Reloads the scene of the profile's saved area for this connection and transfers the
        /// player to channel 0 at the saved position, or at the area spawn if that fails. Having no
        /// saved position, or a saved area without a build scene, counts as success and keeps the
        /// default spawn. Any other failure leaves transferred false, and the finally block
        /// disconnects a still-live client. WorldPositionReady is set only on success.
        /// </summary>
        private IEnumerator RestoreLocalPosition(PlayerSession session)
        {
            yield return null;
            NetworkConnection conn = session.Connection;
            PlayerShardController player = session.Controller;
            bool restoredExisting = false, transferred = false;

            try
            {
                // An early exit here leaves transferred false, so a still-connected client is
                // disconnected in the finally block.
                if (!conn.IsActive || player == null || GetSession(conn) != session ||
                    PlayerProgressionService.Instance == null
                    || !PlayerProgressionService.Instance.TryGetProfile(conn, out PlayerProgressProfile profile)) yield break;

                if (profile.hasWorldPosition
                    && shardManager.TryGetArea(profile.worldArea, out AreaDefinition savedArea)
                    && !string.IsNullOrWhiteSpace(savedArea.sceneName) && IsPortalSceneIncluded(savedArea.sceneName))
                {
                    Vector3 desired = profile.worldPosition;
                    player.SetServerPortalPending(true);
                    // Marks that the overlay was shown, so the finally block knows to send the
                    // closing travel state.
                    player.TargetPortalTravelState(conn, true, false, string.Empty);   // show the overlay & lock input while reloading
                    restoredExisting = true;
                    SceneManager manager = InstanceFinder.SceneManager;
                    Scene destination = UnitySceneManager.GetSceneByName(savedArea.sceneName);
                    if (!(destination.IsValid() && destination.isLoaded && manager.SceneConnections.TryGetValue(destination, out HashSet<NetworkConnection> loaded) && loaded.Contains(conn)))
                    {
                        manager.LoadConnectionScenes(conn, new SceneLoadData(savedArea.sceneName)
                        {
                            ReplaceScenes = ReplaceOption.None,
                            Options = new LoadOptions { AutomaticallyUnload = false }
                        });
                    }
                    float loadTimeout = Time.realtimeSinceStartup + 120f;
                    while (conn.IsActive && Time.realtimeSinceStartup < loadTimeout)
                    {
                        destination = UnitySceneManager.GetSceneByName(savedArea.sceneName);
                        if (destination.IsValid() && destination.isLoaded && manager.SceneConnections.TryGetValue(destination, out loaded) && loaded.Contains(conn)) break;
                        yield return null;
                    }
                    if (conn.IsActive && !(player == null) && GetSession(conn) == session
                        && destination.IsValid() && destination.isLoaded
                        && manager.SceneConnections.TryGetValue(destination, out loaded) && loaded.Contains(conn))
                    {
                        // Local worlds only have channel 0.
                        ShardId requested = new(savedArea.id, 0);
                        // If the exact spot cannot be resolved, fall back to the shard's own spawn.
                        NavMeshAgent agent = player.GetComponent<NavMeshAgent>();
                        // The saved position is tried first, then the configured area spawn; both
                        // must pass TryResolveCheckpoint.
                        Vector3 safe;
                        bool valid = TryResolveCheckpoint(desired, agent, out safe)
                                     || TryResolveCheckpoint(shardManager.GetSpawnPosition(requested), agent, out safe);
                        if (valid)
                        {
                            transferred = TryTransfer(conn, requested, safe);
                            // Leaving here still runs the finally block with the transfer result.
                            yield break;
                        }
                    }
                }
                else
                {
                    // Without a saved position the player keeps the default spawn.
                    transferred = true;
                }
            }
            finally
            {
                _portalLoads.Remove(conn.ClientId);
                // Readiness gates atlas travel, so it is granted only when the transfer happened
                // and the client is still connected.
                session.WorldPositionReady = transferred && conn.IsActive;
                if (player != null && conn.IsActive)
                {
                    player.SetServerPortalPending(false);
                    // The closing state is sent only if the overlay was opened above; the
                    // no-saved-position path never showed it.
                    if (restoredExisting) player.TargetPortalTravelState(conn, false, transferred, transferred ? string.Empty : "portal.failed");
                    if (!transferred)
                    {
                        Debug.LogWarning($"Could not restore world position for '{session.Username}'; checkpoint preserved.");
                        conn.Disconnect(immediately: true);
                    }
                }
            }
        }

        /// <summary>
        /// Snaps a position to the navmesh with a filter built from the agent, or agent type 0 and
        /// all areas without one. It then rejects the spot if a non-trigger collider overlaps the
        /// player's capsule there. Colliders belonging to networked objects or navmesh agents do
        /// not block. With agent radius 0.5 and height 2, the capsule runs from 0.6 to 1.6 above
        /// the point with radius 0.45. Without an agent the defaults give 0.45 to 1.55 with radius
        /// 0.315.
        /// </summary>
        private static bool TryResolveCheckpoint(Vector3 requested, NavMeshAgent agent, out Vector3 position)
        {
            NavMeshQueryFilter filter = new()
            {
                agentTypeID = agent != null ? agent.agentTypeID : 0,
                areaMask = agent != null ? agent.areaMask : NavMesh.AllAreas
            };
            if (!SavedWorldPosition.TryResolve(requested, filter, out position)) return false;
            // Never restore someone inside an already-spawned prop/building.
            float radius = agent != null ? agent.radius : 0.35f;
            float height = Mathf.Max(radius * 2.0f, agent != null ? agent.height : 1.8f);
            // The mask includes every layer except Ignore Raycast, and triggers are ignored, so
            // only solid geometry can block a checkpoint.
            foreach (Collider collider in Physics.OverlapCapsule(position + Vector3.up * (radius + 0.1f),
                         position + Vector3.up * (height - radius + 0.1f), radius * 0.9f, ~Physics.IgnoreRaycastLayer, QueryTriggerInteraction.Ignore))
            {
                if (collider.GetComponentInParent<NetworkObject>() == null
                    && collider.GetComponentInParent<NavMeshAgent>() == null) return false;
            }
            return true;
        }

        /// <summary>
        /// Starts portal travel from the player's current area after checking that nothing is
        /// pending, the player is not duelling, the portal exists in this area and the player may
        /// use it. The destination must have a build scene and shard capacity. The actual move
        /// happens in LoadPortalDestination.
        /// </summary>
        public bool TryUsePortal(PlayerShardController player, string portalId)
        {
            if (LocalGameSession.Instance?.State == LocalGameState.Stopping || player.ServerInDuel) return false;
            PlayerSession session = GetSession(player.Owner);
            if (session == null || session.Controller != player || _portalLoads.ContainsKey(player.OwnerId)
                || !AreaPortal.TryFind(session.CurrentShard.Area, portalId, out AreaPortal portal)
                || !player.CanBeginServerPortal(portal)
                || !shardManager.TryGetArea(portal.DestinationArea, out AreaDefinition target)
                || string.IsNullOrWhiteSpace(target.sceneName) || !IsPortalSceneIncluded(target.sceneName)) return false;
            ShardId requested = new(target.id, session.CurrentShard.Channel);
            // Capacity is checked without exempting the current shard, unlike atlas travel.
            if (!shardManager.IsValidShard(requested) || !shardManager.HasCapacity(requested)) return false;
            player.SetServerPortalPending(true);
            player.TargetPortalTravelState(player.Owner, true, false, string.Empty);
            _portalLoads[player.OwnerId] = StartCoroutine(LoadPortalDestination(session, portal, requested, target.sceneName));
            return true;
        }

        /// <summary>
        /// Linear scan of build settings, comparing file names without extension ordinally and
        /// case-sensitively. A scene path "Assets/Scenes/Harbor.unity" matches "Harbor" but not
        /// "harbor".
        /// </summary>
        private static bool IsPortalSceneIncluded(string name)
        {
            for (int i = 0; i < UnitySceneManager.sceneCountInBuildSettings; i++)
                if (string.Equals(Path.GetFileNameWithoutExtension(SceneUtility.GetScenePathByBuildIndex(i)), name,
                        StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Same load-and-poll pattern as LoadAtlasDestination. On arrival the portal must still
        /// allow travel and be within reach of the player's current position, and the target needs
        /// capacity. The player must not be flagged by IsActiveFeralisDefeated, and the paired
        /// destination portal's ArrivalPosition must sample onto the navmesh within 1.5 units. On
        /// failure the destination scene is unloaded unless it is the default area.
        /// </summary>
        private IEnumerator LoadPortalDestination(PlayerSession session, AreaPortal portal, ShardId target, string sceneName)
        {
            // The frame wait ensures TryUsePortal stores this coroutine in _portalLoads before any
            // finally block can remove it.
            yield return null;
            NetworkConnection conn = session.Connection;
            PlayerShardController player = session.Controller;
            ShardId source = session.CurrentShard;
            bool success = false;
            string failure = "portal.failed";
            try
            {
                SceneManager manager = InstanceFinder.SceneManager;
                Scene destination = UnitySceneManager.GetSceneByName(sceneName);
                if (!(destination.IsValid() && destination.isLoaded && manager.SceneConnections.TryGetValue(destination, out HashSet<NetworkConnection> loaded) && loaded.Contains(conn)))
                    manager.LoadConnectionScenes(conn, new SceneLoadData(sceneName) { ReplaceScenes = ReplaceOption.None, Options = new LoadOptions { AutomaticallyUnload = false } });
                float loadTimeout = Time.realtimeSinceStartup + 120f;
                while (conn.IsActive && Time.realtimeSinceStartup < loadTimeout)
                {
                    destination = UnitySceneManager.GetSceneByName(sceneName);
                    if (destination.IsValid() && destination.isLoaded && manager.SceneConnections.TryGetValue(destination, out loaded) && loaded.Contains(conn)) break;
                    yield return null;
                }
                if (conn.IsActive && player != null
                    && destination.IsValid() && destination.isLoaded && manager.SceneConnections.TryGetValue(destination, out loaded) && loaded.Contains(conn)
                    && session.CurrentShard.Equals(source) && portal != null && portal.CanTravel && portal.IsWithinReach(player.transform.position)
                    && shardManager.HasCapacity(target)
                    && PlayerProgressionService.Instance?.IsActiveFeralisDefeated(conn) != true
                    && AreaPortal.TryFind(target.Area, portal.DestinationPortalId, out AreaPortal arrival)
                    && NavMesh.SamplePosition(arrival.ArrivalPosition, out NavMeshHit hit, 1.5f, NavMesh.AllAreas))
                {
                    success = TryTransfer(conn, target, hit.position);
                    // After a successful move, the previous area's scene is unloaded for this
                    // connection unless it is the default area.
                    if (success && source.Area != _config.defaultArea
                        && shardManager.TryGetArea(source.Area, out AreaDefinition oldArea))
                        manager.UnloadConnectionScenes(conn, new SceneUnloadData(oldArea.sceneName));
                }
            }
            finally
            {
                _portalLoads.Remove(conn.ClientId);
                if (player != null && conn.IsActive)
                {
                    player.SetServerPortalPending(false);
                    player.TargetPortalTravelState(conn, false, success, success ? string.Empty : failure);
                    if (!success && target.Area != _config.defaultArea)
                        InstanceFinder.SceneManager.UnloadConnectionScenes(conn, new SceneUnloadData(sceneName));
                }
            }
        }

        /// <summary>
        /// Removes the tracking entry and stops the coroutine; does nothing if no load is tracked.
        /// </summary>
        private void CancelPortalLoad(NetworkConnection connection)
        {
            if (!_portalLoads.Remove(connection.ClientId, out Coroutine load)) return;
            StopCoroutine(load);
        }

        /// <summary>
        /// Per-client coroutines and visibility tables are cleared before the session lookup, so
        /// connections that never got a session are still cleaned up. For a real session,
        /// progression is unregistered first, then the player is despawned if spawned, then the
        /// shard membership is removed. The remaining members are sent the new population.
        /// </summary>
        private void RemoveSession(NetworkConnection conn)
        {
            CancelPortalLoad(conn);

            if (_worldSyncRoutines.Remove(conn.ClientId, out Coroutine syncRoutine))
            {
                StopCoroutine(syncRoutine);
            }

            // Clients must never retain visibility authority across a matching
            // identifier allocated to a different enemy after disconnect/reconnect.
            _permittedEnemyObservers.Remove(conn.ClientId);
            _pendingEnemyObserverRegistrations.Remove(conn.ClientId);

            // A future FishNet connection object may reuse this transport id.
            GameSessionAuthBridge.Instance?.ForgetConnection(conn);

            if (!_sessions.TryGetValue(conn.ClientId, out PlayerSession session))
                return;

            // Captured before removal so the shard being left gets its population refresh.
            ShardId previousShard = session.CurrentShard;
            PlayerProgressionService.Instance?.UnregisterPlayer(session);

            if (session.Controller != null && session.Controller.NetworkObject.IsSpawned)
            {
                InstanceFinder.ServerManager.Despawn(session.Controller.NetworkObject);
            }

            shardManager.RemoveSession(session);
            RefreshShardPopulation(previousShard);
            _sessions.Remove(conn.ClientId);

            Debug.Log($"Client {conn.ClientId} disconnected from {session.CurrentShard}.");
        }

        /// <summary>
        /// Changes channel within the current area through TryTransfer at the shard spawn position.
        /// Local worlds accept only channel 0. Requesting the current channel still succeeds and
        /// moves the player to that shard's spawn.
        /// </summary>
        public bool TrySwitchChannel(NetworkConnection conn, int requestedChannel)
        {
            if (LocalWorldActive && requestedChannel != 0) return false;
            PlayerSession session = GetSession(conn);

            if (session == null)
            {
                return false;
            }

            // A server portal announcement is already committed; refuse a
            // competing channel switch until that travel completes.
            if (session.Controller?.ServerPortalPending == true) return false;
            ShardId target = new(
                session.CurrentShard.Area,
                requestedChannel);

            return TryTransfer(conn, target);
        }

        /// <summary>
        /// Accepts only the current channel. It finds the first active portal from the current area
        /// to the requested area that the player can begin, and hands it to TryUsePortal, so the
        /// portal's proximity and scene rules apply. No matching portal returns false.
        /// </summary>
        public bool TryTransferArea(NetworkConnection conn, string requestedArea, int requestedChannel)
        {
            // Area transfers are not a proximity-free teleport vector.
            PlayerSession session = GetSession(conn);
            if (session?.Controller == null || requestedChannel != session.CurrentShard.Channel) return false;
            foreach (AreaPortal portal in AreaPortal.ActivePortals)
            {
                if (portal != null && portal.SourceArea == session.CurrentShard.Area
                    && portal.DestinationArea == requestedArea && session.Controller.CanBeginServerPortal(portal))
                    return TryUsePortal(session.Controller, portal.PortalId);
            }
            return false;
        }

        /// <summary>
        /// Returns the active connections in the caller's shard, or an empty set if the caller has
        /// no session. GetOrCreate may create shard state for a shard with no record yet.
        /// </summary>
        public HashSet<NetworkConnection> GetConnectionsInSameShard(NetworkConnection source)
        {
            HashSet<NetworkConnection> result = new();

            PlayerSession sourceSession = GetSession(source);

            if (sourceSession == null)
            {
                return result;
            }

            ShardState shard = shardManager.GetOrCreate(
                sourceSession.CurrentShard);

            foreach (PlayerSession member in shard.Sessions)
            {
                if (member.Connection.IsActive)
                {
                    result.Add(member.Connection);
                }
            }

            return result;
        }

        /// <summary>
        /// Final step shared by every travel path. It checks shard validity, and capacity unless
        /// the player is staying in the same shard. Membership moves only when the shard changes,
        /// and the player is placed at the given arrival or the shard spawn. Both populations are
        /// refreshed, and progression is told about item claims and the arrival. Scenes are not
        /// loaded here, so callers load them first.
        /// </summary>
        private bool TryTransfer(NetworkConnection conn, ShardId target, Vector3? arrivalPosition = null)
        {
            PlayerSession session = GetSession(conn);

            if (session == null)
            {
                return false;
            }

            if (!shardManager.IsValidShard(target) ||
                (!session.CurrentShard.Equals(target) &&
                 !shardManager.HasCapacity(target)))
            {
                Debug.LogWarning($"Rejected transfer for client {conn.ClientId} to {target}.");
                return false;
            }

            ShardId previous = session.CurrentShard;

            if (!previous.Equals(target))
            {
                shardManager.RemoveSession(session);
                shardManager.AddSession(session, target);
            }

            // Without an explicit arrival, as for channel switches, the shard's configured spawn
            // is used.
            Vector3 position = arrivalPosition ?? shardManager.GetSpawnPosition(target);
            if (session.Controller != null)
                session.Controller.ServerPlaceInShard(target, position);

            RefreshShardPopulation(previous);
            RefreshShardPopulation(target);
            PlayerProgressionService.Instance?.SendWorldItemClaims(conn);
            PlayerProgressionService.Instance?.RecordArrival(conn, target.Area, position);
            Debug.Log($"Client {conn.ClientId} transferred {previous} -> {target}.");

            return true;
        }

        /// <summary>
        /// Snaps the shard spawn onto the navmesh and instantiates the prefab. If the prefab has no
        /// PlayerShardController, the spawned object is destroyed and nothing is spawned. Otherwise
        /// the controller is initialized before the network spawn and given to the connection as
        /// its first object. The shard is sent by target RPC only after spawning, since the client
        /// needs the object to receive it.
        /// </summary>
        private void SpawnPlayer(PlayerSession session)
        {
            Vector3 spawnPosition = ResolveSpawnOnNavMesh(shardManager.GetSpawnPosition(session.CurrentShard));
            NetworkObject spawned = Instantiate(playerPrefab, spawnPosition, Quaternion.identity);
            session.Controller = spawned.GetComponent<PlayerShardController>();

            if (session.Controller == null)
            {
                Debug.LogError(
                    $"Player prefab '{playerPrefab.name}' has no PlayerShardController. Spawn cancelled.");

                Destroy(spawned.gameObject);
                return;
            }
            session.Controller.enabled = true;
            session.Controller.ServerInitialize(
                this,
                session,
                session.CurrentShard);

            InstanceFinder.ServerManager.Spawn(spawned, session.Connection);
            session.Connection.SetFirstObject(spawned);
            session.Controller.TargetApplyShard(session.Connection, session.CurrentShard.Area, session.CurrentShard.Channel);
        }

        /// <summary>
        /// Called with the enemy ids the client reports knowing. It validates that the controller
        /// is the session's current, initialized one, stops any earlier sync for this client and
        /// starts a fresh routine. A null id array counts as knowing no enemies.
        /// </summary>
        public void SynchronizeClientWorld(
            PlayerShardController controller,
            int[] knownEnemyObjectIds)
        {
            if (controller == null || !controller.IsServerInitialized)
            {
                return;
            }

            NetworkConnection connection = controller.Owner;

            PlayerSession session = GetSession(connection);

            if (connection == null ||
                !connection.IsActive ||
                session == null ||
                session.Controller != controller)
            {
                return;
            }

            if (_worldSyncRoutines.Remove(
                    connection.ClientId,
                    out Coroutine existingRoutine))
            {
                StopCoroutine(existingRoutine);
            }

            HashSet<int> clientKnownEnemies =
                knownEnemyObjectIds == null
                    ? new HashSet<int>()
                    : new HashSet<int>(knownEnemyObjectIds);

            _worldSyncRoutines[connection.ClientId] =
                StartCoroutine(
                    SynchronizeClientWorldRoutine(
                        controller,
                        connection,
                        session,
                        clientKnownEnemies));
        }

        /// <summary>
        /// True only when this client's permitted set contains the enemy's ObjectId. Unknown
        /// clients and null arguments yield false.
        /// </summary>
        public bool IsEnemyObservationPermitted(
            NetworkConnection connection,
            NetworkObject enemyObject)
        {
            return connection != null &&
                   enemyObject != null &&
                   _permittedEnemyObservers.TryGetValue(
                       connection.ClientId,
                       out HashSet<int> permittedEnemyIds) &&
                   permittedEnemyIds.Contains(enemyObject.ObjectId);
        }
        /// <summary>
        /// Grants each active client permission for a newly spawned enemy regardless of shard; the
        /// observer rebuild decides actual visibility. Clients without a controller, or still in
        /// their initial sync, get the id queued instead of an immediate rebuild. The counts are
        /// only logged.
        /// </summary>
        public void RegisterSpawnedEnemyForObservers(
            NetworkObject enemyObject)
        {
            if (!InstanceFinder.IsServerStarted || enemyObject == null) return;
            int registered = 0;
            int visible = 0;
            int pending = 0;

            foreach (PlayerSession session in _sessions.Values)
            {
                NetworkConnection connection = session.Connection;

                if (!connection.IsActive) continue;
                registered++;
                GetOrCreatePermittedEnemyIds(
                    connection.ClientId).Add(enemyObject.ObjectId);

                // If this connection is concurrently finishing its first
                // synchronization, defer observation until the snapshot is complete.
                if (session.Controller == null ||
                    _worldSyncRoutines.ContainsKey(connection.ClientId))
                {
                    QueueEnemyObserverRegistration(
                        connection.ClientId,
                        enemyObject.ObjectId);
                    pending++;
                    continue;
                }
                InstanceFinder.ServerManager.Objects
                    .RebuildObservers(enemyObject, connection);
                if (enemyObject.Observers.Contains(connection)) visible++;
            }
            if (registered > 0)
            {
                Debug.Log(
                    $"[EnemyAOI][Server] Registered spawned enemy={enemyObject.name}, " +
                    $"objectId={enemyObject.ObjectId}, eligibleClients={registered}, " +
                    $"observingClients={visible}, pendingClients={pending}.",
                    enemyObject);
            }
        }

        /// <summary>
        /// Negative ids are ignored. Otherwise the id is removed from every client's permitted and
        /// pending sets, so a later object reusing it starts unpermitted.
        /// </summary>
        public void UnregisterEnemyFromObservers(int objectId)
        {
            if (objectId < 0) return;
            foreach (HashSet<int> permitted in
                     _permittedEnemyObservers.Values)
                permitted.Remove(objectId);
            foreach (HashSet<int> pending in
                     _pendingEnemyObserverRegistrations.Values)
                pending.Remove(objectId);
        }

        /// <summary>
        /// Returns the client's permitted set, creating and storing an empty one on first use.
        /// </summary>
        private HashSet<int> GetOrCreatePermittedEnemyIds(int clientId)
        {
            if (!_permittedEnemyObservers.TryGetValue(
                    clientId,
                    out HashSet<int> permittedEnemyIds))
            {
                permittedEnemyIds = new HashSet<int>();
                _permittedEnemyObservers[clientId] = permittedEnemyIds;
            }
            return permittedEnemyIds;
        }

        /// <summary>
        /// Adds an enemy id to the client's pending set, creating the set on first use; duplicates
        /// collapse.
        /// </summary>
        private void QueueEnemyObserverRegistration(
            int clientId,
            int objectId)
        {
            if (!_pendingEnemyObserverRegistrations.TryGetValue(
                    clientId,
                    out HashSet<int> pending))
            {
                pending = new HashSet<int>();
                _pendingEnemyObserverRegistrations[clientId] = pending;
            }

            pending.Add(objectId);
        }

        /// <summary>
        /// Loops until the pending set stays empty, because new registrations can arrive during the
        /// waits. Each pass copies and clears the set, so ids queued mid-pass are handled by the
        /// next pass. Only ids still spawned with an enemy controller are rebuilt. Each one that
        /// becomes observed is followed by a 0.1-second realtime pause. The entry is removed at the
        /// end.
        /// </summary>
        private IEnumerator DrainPendingEnemyObserverRegistrations(
            NetworkConnection connection)
        {
            int clientId = connection.ClientId;
            int synchronizedEnemies = 0;

            while (connection.IsActive &&
                   _pendingEnemyObserverRegistrations.TryGetValue(
                       clientId,
                       out HashSet<int> pending) &&
                   pending.Count > 0)
            {
                List<int> batch = new(pending);
                pending.Clear();

                foreach (int objectId in batch)
                {
                    if (!connection.IsActive)
                        break;

                    if (InstanceFinder.ServerManager.Objects.Spawned.TryGetValue(
                            objectId,
                            out NetworkObject enemyObject) &&
                        enemyObject != null &&
                        enemyObject.GetComponent<NetworkEnemyController>() != null)
                    {
                        InstanceFinder.ServerManager.Objects
                            .RebuildObservers(enemyObject, connection);

                        if (enemyObject.Observers.Contains(connection))
                        {
                            synchronizedEnemies++;
                            yield return new WaitForSecondsRealtime(0.1f);
                        }
                    }
                }
            }

            _pendingEnemyObserverRegistrations.Remove(clientId);

            if (synchronizedEnemies > 0)
            {
                Debug.Log(
                    $"[EnemySync][Server] Drained {synchronizedEnemies} respawned enemies " +
                    $"for client={clientId} after initial world synchronization.");
            }
        }

        /// <summary>
        /// After a 0.75-second settle, reconciles every spawned enemy for this client. Each enemy
        /// is permitted, and any enemy the server marks as observed but the client did not report
        /// is dropped and rebuilt so it is sent again. Newly observed unknown enemies are paced 0.1
        /// seconds apart. Deferred registrations are then drained, and the counts are confirmed to
        /// the client. For example, with ids 10, 11 and 12 observed and only 10 reported, 12 counts
        /// as resent and two pauses occur.
        /// </summary>
        private IEnumerator SynchronizeClientWorldRoutine(
            PlayerShardController controller,
            NetworkConnection connection,
            PlayerSession session,
            HashSet<int> clientKnownEnemies)
        {
            // Give every client's player and AOI visibility processing an
            // opportunity to settle. A failed earlier RPC must not permanently
            // exclude this client from an enemy its AOI can still see.
            yield return new WaitForSecondsRealtime(0.75f);

            // Aborts if the client left or its controller was replaced during the settle delay;
            // the routine entry is removed so enemy registration stops deferring.
            if (!connection.IsActive ||
                session.Controller != controller)
            {
                _worldSyncRoutines.Remove(connection.ClientId);
                yield break;
            }

            HashSet<int> permittedEnemyIds =
                GetOrCreatePermittedEnemyIds(connection.ClientId);

            // Enemies are collected into a list first because the loop below yields, and the
            // spawned set can change across those yields.
            List<NetworkObject> enemies = new();

            foreach (NetworkObject networkObject in
                     InstanceFinder.ServerManager.Objects.Spawned.Values)
            {
                if (networkObject.GetComponent<NetworkEnemyController>() !=
                    null)
                {
                    enemies.Add(networkObject);
                }
            }

            int totalEnemies = 0;
            int sameShardEnemies = 0;
            int visibleEnemies = 0;
            int resentEnemies = 0;

            foreach (NetworkObject networkObject in enemies)
            {
                NetworkEnemyController enemy =
                    networkObject.GetComponent<NetworkEnemyController>();

                if (enemy == null)
                {
                    continue;
                }

                totalEnemies++;

                // Shard membership is only counted for the log; permission below is granted for
                // enemies in every shard.
                bool sameShard = enemy.Shard.Equals(session.CurrentShard);

                if (sameShard)
                {
                    sameShardEnemies++;
                }

                // This enemy is a valid shard member. Even if the client's
                // initial RPC batch was lost, a subsequent reconciliation may
                // safely permit observation after the client world is ready.
                permittedEnemyIds.Add(networkObject.ObjectId);
                // Removing the connection from Observers lets the following rebuild add it back as
                // a new observer, which the counter records as a resend.
                bool alreadyObserved = networkObject.Observers.Contains(connection);
                if (alreadyObserved && !clientKnownEnemies.Contains(networkObject.ObjectId))
                {
                    networkObject.Observers.Remove(connection);
                    resentEnemies++;
                }
                InstanceFinder.ServerManager.Objects.RebuildObservers(networkObject, connection);

                bool observing = networkObject.Observers.Contains(connection);

                if (observing)
                {
                    visibleEnemies++;

                    if (!clientKnownEnemies.Contains(networkObject.ObjectId))
                    {
                        yield return new WaitForSecondsRealtime(0.1f);
                    }
                }
            }
            // Respawns may have been deferred while this initial snapshot ran.
            // Spread their observation handshakes so the client can confirm
            // them without arriving as a packet burst and losing a confirmation.
            yield return DrainPendingEnemyObserverRegistrations(connection);

            // Logged after the drain, so the counts cover the snapshot only, not drained respawns.
            Debug.Log(
                $"[EnemySync][Server] Reconciled client={connection.ClientId}, " +
                $"player={controller.ObjectId}, shard={session.CurrentShard}, " +
                $"totalEnemies={totalEnemies}, sameShardEnemies={sameShardEnemies}, " +
                $"clientKnown={clientKnownEnemies.Count}, visibleEnemies={visibleEnemies}, " +
                $"resentEnemies={resentEnemies}.",
                controller);

            controller.TargetConfirmInitialWorldSync(
                connection,
                totalEnemies,
                visibleEnemies,
                resentEnemies);

            // Removing the entry ends deferral, so later enemy spawns rebuild observers for this
            // client immediately.
            _worldSyncRoutines.Remove(connection.ClientId);
        }

        /// <summary>
        /// Samples the navmesh within 3 units using every area except one named "Jump", if it
        /// exists. If the Jump area index is 2, the mask is all bits except bit 2. If nothing is
        /// found, the requested position is returned unchanged.
        /// </summary>
        private static Vector3 ResolveSpawnOnNavMesh(Vector3 requestedPosition)
        {
            const float searchRadius = 3f;

            int walkableMask = -1;
            int jumpAreaIndex = NavMesh.GetAreaFromName("Jump");

            if (jumpAreaIndex >= 0)
            {
                walkableMask &= ~(1 << jumpAreaIndex);
            }

            if (NavMesh.SamplePosition(
                    requestedPosition,
                    out NavMeshHit hit,
                    searchRadius,
                    walkableMask))
            {
                return hit.position;
            }

            return requestedPosition;
        }

        /// <summary>
        /// Sends each active member with a controller the shard's player count and the per-channel
        /// capacity from config.
        /// </summary>
        private void RefreshShardPopulation(ShardId shardId)
        {
            ShardState shard = shardManager.GetOrCreate(shardId);
            int population = shard.PlayerCount;
            int capacity = _config.maxPlayersPerChannel;

            foreach (PlayerSession session in shard.Sessions)
            {
                if (session.Connection.IsActive && session.Controller != null)
                {
                    session.Controller.TargetApplyShardPopulation(
                        session.Connection,
                        population,
                        capacity);
                }
            }
        }

        /// <summary>
        /// Returns null when the client has no session; the connection itself must be non-null.
        /// </summary>
        private PlayerSession GetSession(NetworkConnection conn)
        {
            _sessions.TryGetValue(conn.ClientId, out PlayerSession session);
            return session;
        }
    }
}
