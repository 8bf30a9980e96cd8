/*
 * Manages local worlds on disk and the lifecycle of hosting or joining a game. LocalWorldStore
 * keeps each world in a GUID-named folder holding world.json, validates the metadata on every
 * read, writes through a temp file, and lends out an unshared world.lock file handle as a lease.
 * LocalGameSession is a MonoBehaviour singleton that drives the state: Host takes the lease,
 * stamps the world, starts the local server and then connects a client over loopback. Join
 * connects directly to a remote address, and both wait for the local player before switching to
 * Playing. Leave, or any failure, runs StopWorld, which flushes progress, stops client and server,
 * unloads Area_ scenes, saves the last-played time and releases the lease.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SelroFen.Auth;
using SelroFen.Config;
using SelroFen.Inputs;
using SelroFen.Localization;
using SelroFen.Progression;
using SelroFen.UI;
using FishNet;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SelroFen.Networking
{
    /// <summary>
    /// Stored as world.json through JsonUtility. Read rejects any version other than 1, a port
    /// outside 1-65535, or maxPlayers outside 1 to MaximumPlayers.
    /// </summary>
    [Serializable] public sealed class LocalWorldInfo
    {
        public string id;
        public string name;
        public string ownerAccountId;
        /// <summary>
        /// Owns accepts a match on either owner field. This one stays empty on worlds that
        /// CanAdoptLegacy may claim.
        /// </summary>
        public string ownerIdentityId;
        public string createdUtc;
        /// <summary>
        /// Written with the round-trip "O" format in UTC, whose fixed layout makes the ordinal
        /// descending sort in List put the newest world first.
        /// </summary>
        public string lastPlayedUtc;
        public int version = 1;
        public int maxPlayers = 4;
        public int port = 7777;
        public bool allowGuests;
        public WorldConfig config;
    }

    public sealed partial class LocalWorldStore
    {
        public const int MaximumPlayers = 20;
        public string Root { get; }

        public LocalWorldStore(string root = null)
        {
            // Creating the root up front lets List enumerate it before any world exists.
            Root = Path.GetFullPath(root ?? Path.Combine(Application.persistentDataPath, "Worlds"));
            Directory.CreateDirectory(Root);
        }

        public string DirectoryFor(string id)
        {
            // Only 32-hex-digit "N" GUIDs pass, so an id can never carry path separators or ".."
            // into Path.Combine.
            if (!Guid.TryParseExact(id, "N", out _))
            {
                throw new InvalidDataException("Invalid world ID.");
            }

            return Path.Combine(Root, id);
        }

        public IReadOnlyList<LocalWorldInfo> List(string accountId) => List(accountId, out _);
        /// <summary>
        /// Folders whose names are not N-format GUIDs are skipped. Damaged worlds are logged and
        /// counted in unreadableWorlds instead of aborting the listing. Only worlds the account
        /// owns or may adopt are returned.
        /// </summary>
        public IReadOnlyList<LocalWorldInfo> List(string accountId, out int unreadableWorlds)
        {
            unreadableWorlds = 0;
            var list = new List<LocalWorldInfo>();
            foreach (string directory in Directory.GetDirectories(Root))
            {
                string folder = Path.GetFileName(directory);
                if (!Guid.TryParseExact(folder, "N", out _))
                {
                    continue;
                }

                try
                {
                    LocalWorldInfo world = Read(folder);
                    if (Owns(world, accountId) || CanAdoptLegacy(world, accountId))
                    {
                        list.Add(world);
                    }
                }
                catch (Exception exception)
                {
                    unreadableWorlds++;
                    Debug.LogWarning($"World {folder} could not be listed: {exception.Message}");
                }
            }

            return list.OrderByDescending(w => w.lastPlayedUtc, StringComparer.Ordinal).ToArray();
        }

        public LocalWorldInfo Read(string id)
        {
            string json = File.ReadAllText(Path.Combine(DirectoryFor(id), "world.json"));
            LocalWorldInfo world = JsonUtility.FromJson<LocalWorldInfo>(json);
            if (world == null || world.version != 1 || world.id != id ||
                string.IsNullOrWhiteSpace(world.ownerAccountId) ||
                world.config?.areas == null || world.config.areas.Length == 0 ||
                world.port is < 1 or > 65535 || world.maxPlayers is < 1 or > MaximumPlayers)
            {
                throw new InvalidDataException("Unsupported or damaged world metadata; original retained.");
            }

            return world;
        }

        /// <summary>
        /// Checks ownership, then opens world.lock with FileShare.None and keeps it as the lease.
        /// The world is read and checked again after the lock is taken, because the file may have
        /// changed in between. Disposing the returned stream releases the lease, and on any error
        /// the stream is disposed before the exception is rethrown.
        /// </summary>
        public IDisposable Acquire(string id, string accountId)
        {
            LocalWorldInfo world = Read(id);
            if (!Owns(world, accountId) && !CanAdoptLegacy(world, accountId))
            {
                throw new InvalidOperationException("This player does not own the world.");
            }

            var stream = new FileStream(
                Path.Combine(DirectoryFor(id), "world.lock"),
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);
            try
            {
                world = Read(id);
                if (!Owns(world, accountId) && !CanAdoptLegacy(world, accountId))
                {
                    throw new InvalidOperationException("This player does not own the world.");
                }

                // Claiming a legacy world writes the caller's id into ownerIdentityId. From then
                // on Owns matches and CanAdoptLegacy returns false.
                if (CanAdoptLegacy(world, accountId))
                {
                    world.ownerIdentityId = accountId;
                    Write(world);
                }

                return stream;
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }

        private static bool Owns(LocalWorldInfo world, string id)
            => !string.IsNullOrEmpty(id) && (world.ownerAccountId == id || world.ownerIdentityId == id);

        /// <summary>
        /// Example: caller "local-abc", with ownerAccountId "acct1" and an empty ownerIdentityId,
        /// is adoptable. If ownerAccountId itself starts with "local-", it is not.
        /// </summary>
        private static bool CanAdoptLegacy(LocalWorldInfo world, string id)
            => !string.IsNullOrEmpty(id) &&
               id.StartsWith("local-", StringComparison.Ordinal) &&
               string.IsNullOrEmpty(world.ownerIdentityId) &&
               !world.ownerAccountId.StartsWith("local-", StringComparison.Ordinal);

        /// <summary>
        /// Writes UTF-8 without a BOM to world.json.tmp and calls Flush(true) so the data reaches
        /// disk before the swap. File.Replace then keeps the previous file as world.json.bak; the
        /// first write is a plain move. An interrupted write leaves the existing world.json as it
        /// was.
        /// </summary>
        public void Write(LocalWorldInfo world)
        {
            string directory = DirectoryFor(world.id);
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, "world.json");
            byte[] bytes = new UTF8Encoding(false).GetBytes(JsonUtility.ToJson(world, true));
            using (var stream = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            if (File.Exists(path)) File.Replace(path + ".tmp", path, path + ".bak");
            else File.Move(path + ".tmp", path);
        }
    }

    public sealed class LocalGameSession : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, and cleared in OnDestroy only if this object is still the instance.
        /// </summary>
        public static LocalGameSession Instance { get; private set; }
        public static string WorldStoragePath { get; private set; }
        public LocalGameState State { get; private set; }
        public LocalWorldInfo World { get; private set; }
        /// <summary>
        /// Hosting is inferred from World being set. Join never sets World, so a joining client is
        /// never the host.
        /// </summary>
        public bool IsHost => World != null;
        public bool IsLocalGame => !UnityEngine.Application.isBatchMode;
        public bool SceneQueueBusy { get; private set; }
        public event Action Changed;
        public LocalWorldStore Store { get; private set; }
        public string Status { get; private set; } = string.Empty;

        /// <summary>
        /// The world.lock stream from LocalWorldStore.Acquire. It is held for the whole hosted
        /// session and disposed in StopWorld, on a failed Host, or in OnDestroy.
        /// </summary>
        private IDisposable _worldLease;
        private Coroutine _startup;
        /// <summary>
        /// Subscribe runs from both Start and Update and retries each frame until
        /// InstanceFinder.ClientManager exists. This flag makes the hookup happen once.
        /// </summary>
        private bool _subscribed;
        /// <summary>
        /// True only from Connect until StopWorld disconnects. ClientState therefore treats a
        /// stopping connection as a failure only for connections this session started, and not for
        /// StopWorld's own stop.
        /// </summary>
        private bool _clientRequested;

        private void Awake()
        {
            Instance = this;
            // In batch mode Instance is still set, but Store stays null and the session never
            // listens for account changes.
            if (Application.isBatchMode) { enabled = false; return; }
            Store = new LocalWorldStore();
            AuthState.SessionChanged += OnAccountChanged;
        }
        private void Start() => Subscribe();
        private void Update() => Subscribe();

        private void Subscribe()
        {
            if (_subscribed || InstanceFinder.ClientManager == null) return;
            _subscribed = true;
            InstanceFinder.ClientManager.OnClientConnectionState += ClientState;
            InstanceFinder.SceneManager.OnQueueStart += SceneQueueStarted;
            InstanceFinder.SceneManager.OnQueueEnd += SceneQueueEnded;
        }

        private void SceneQueueStarted() => SceneQueueBusy = true;
        private void SceneQueueEnded() => SceneQueueBusy = false;

        private void OnDestroy()
        {
            AuthState.SessionChanged -= OnAccountChanged;
            if (_subscribed && InstanceFinder.ClientManager != null)
            {
                InstanceFinder.ClientManager.OnClientConnectionState -= ClientState;
                InstanceFinder.SceneManager.OnQueueStart -= SceneQueueStarted;
                InstanceFinder.SceneManager.OnQueueEnd -= SceneQueueEnded;
            }
            _worldLease?.Dispose();
            if (Instance == this) { Instance = null; WorldStoragePath = null; }
        }

        public LocalWorldInfo CreateWorld(string name, bool guests, int capacity, ushort port)
        {
            RequireMenu();
            // The new world is owned by the current account and starts from the config loaded by
            // the scene's WorldConfigLoader.
            return Store.Create(
                name,
                AuthState.CurrentSession.AccountId,
                guests,
                capacity,
                port,
                FindAnyObjectByType<WorldConfigLoader>().Load());
        }

        public void SetPlayerName(string name)
        {
            RequireMenu();
            LocalPlayerIdentity.Current.SetName(name);
            AuthState.SetSession(LocalPlayerIdentity.Current.Session());
        }

        public void Host(string id)
        {
            RequireMenu();
            try
            {
                // The lease is taken before World is read, so the read sees any legacy-owner claim
                // that Acquire wrote under the lock.
                _worldLease = Store.Acquire(id, AuthState.CurrentSession.AccountId);
                World = Store.Read(id);
                WorldContentEvolution.AddMissingLocalAreas(World.config, FindAnyObjectByType<WorldConfigLoader>().Load());
                WorldStoragePath = Store.DirectoryFor(id);
                World.lastPlayedUtc = DateTime.UtcNow.ToString("O");
                Store.Write(World);
                SetState(LocalGameState.Starting, LocalizationService.Select("Preparando mundo...", "Preparing world..."));
                _startup = StartCoroutine(StartHost());
            }
            catch
            {
                // Any failure releases the lease and clears World and WorldStoragePath before
                // rethrowing, so IsHost is false again.
                _worldLease?.Dispose(); _worldLease = null; World = null; WorldStoragePath = null; throw;
            }
        }

        private IEnumerator StartHost()
        {
            yield return null;
            ServerBootstrap server = ServerBootstrap.Instance;
            if (server == null || !server.StartLocalWorld(World, WorldStoragePath))
            {
                Fail(LocalizationService.Select("No se pudo iniciar el servidor local.", "Could not start local server."));
                yield break;
            }
            // Allows up to 120 seconds of real time, unaffected by timeScale, for the server to
            // report LocalWorldReady.
            float deadline = Time.realtimeSinceStartup + 120;
            while (!server.LocalWorldReady && Time.realtimeSinceStartup < deadline) yield return null;
            if (!server.LocalWorldReady)
            {
                Fail(LocalizationService.Select("No se pudo cargar el mundo.", "World loading failed."));
                yield break;
            }
            // The host joins its own server as a client over loopback on the world's port.
            Connect("127.0.0.1", (ushort)World.port);
            yield return WaitForPlayer();
            _startup = null;
        }

        public void Join(string address, ushort port)
        {
            RequireMenu();
            address = (address ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(address) || address.Length > 253 || address.Contains("://") || port == 0)
                throw new ArgumentException("Introduce una IP o nombre de equipo y puerto valido.");
            SetState(LocalGameState.Starting, LocalizationService.Select("Conectando a la partida...", "Connecting to world..."));
            Connect(address, port);
            _startup = StartCoroutine(WaitForPlayer());
        }

        private void Connect(string address, ushort port)
        {
            ClientBootstrap client = FindAnyObjectByType<ClientBootstrap>();
            // Set before StartClient, so a connection that stops right away is still reported by
            // ClientState.
            _clientRequested = true;
            // SetPort takes text, and a ushort's decimal text always parses back.
            client.SetHost(address); client.SetPort(port.ToString());
            LoadingScreenController.Instance?.ShowWaitingForArea();
            client.StartClient();
        }

        /// <summary>
        /// Switches to Playing once the local player controller exists and no scene queue is
        /// running; a host also waits until no server portal is pending. If State is still Starting
        /// after 120 real seconds, it fails. If State leaves Starting earlier, for example through
        /// Fail, the loop ends without failing a second time.
        /// </summary>
        private IEnumerator WaitForPlayer()
        {
            float deadline = Time.realtimeSinceStartup + 120;
            while (State == LocalGameState.Starting && Time.realtimeSinceStartup < deadline)
            {
                if (PlayerShardController.LocalInstance != null && !SceneQueueBusy && (!IsHost || !PlayerShardController.LocalInstance.ServerPortalPending))
                {
                    SetState(LocalGameState.Playing, string.Empty); yield break;
                }
                yield return null;
            }
            if (State == LocalGameState.Starting)
                Fail(LocalizationService.Select("La partida no respondio. Revisa la IP y la red.", "Connection timed out. Check the address and network."));
        }

        private void ClientState(ClientConnectionStateArgs args)
        {
            // Ignores other states, connections this session did not request, and stops that
            // happen during its own shutdown.
            if (args.ConnectionState != LocalConnectionState.Stopping || !_clientRequested || State == LocalGameState.Stopping)
                return;
            Fail(LocalizationService.Select("Conexion cerrada. El anfitrion debe mantener la partida abierta.", "Connection closed. The host must keep the world open."));
        }

        private void OnAccountChanged() { if (!AuthState.IsLoggedIn && State != LocalGameState.Idle) Leave(); }

        private void RequireMenu()
        {
            if (!AuthState.IsLoggedIn) throw new InvalidOperationException("Abre el menu principal primero.");
            // Only one game may run at a time: the session must be Idle and FishNet must have no
            // server or client started.
            if (State != LocalGameState.Idle || InstanceFinder.IsServerStarted || InstanceFinder.IsClientStarted)
                throw new InvalidOperationException("Ya hay una partida en curso.");
        }

        /// <summary>
        /// Fail keeps its message as Status through the whole shutdown and into Idle.
        /// </summary>
        private void Fail(string message) { Status = message; Leave(true); }
        public void Leave() { Leave(false); }

        private void Leave(bool keepStatus)
        {
            // Repeated calls while Stopping or Idle do nothing, so only one StopWorld ever runs.
            if (State == LocalGameState.Idle || State == LocalGameState.Stopping) return;
            // Stopping the startup coroutine keeps it from setting Playing or calling Fail in the
            // middle of shutdown.
            if (_startup != null) { StopCoroutine(_startup); _startup = null; }
            GameInputContext.ResetForWorldSelection();
            SetState(LocalGameState.Stopping, keepStatus ? Status : LocalizationService.Select("Guardando y cerrando...", "Saving and closing..."));
            StartCoroutine(StopWorld(keepStatus));
        }

        private IEnumerator StopWorld(bool keepStatus)
        {
            // Progress is flushed first, while the server still holds the world.
            if (IsHost && PlayerProgressionService.Instance != null)
            {
                PlayerProgressionService.Instance.FlushLocalWorld();
            }

            while (SceneQueueBusy)
            {
                yield return null;
            }

            // Cleared before the client is stopped, so ClientState ignores this deliberate stop.
            _clientRequested = false;
            InstanceFinder.ClientManager?.StopConnection();
            if (IsHost)
            {
                InstanceFinder.ServerManager?.StopConnection(true);
            }

            // Waits until the client, and for a host the server, report stopped before anything is
            // torn down.
            while (InstanceFinder.IsClientStarted ||
                   (IsHost && InstanceFinder.IsServerStarted))
            {
                yield return null;
            }

            while (SceneQueueBusy)
            {
                yield return null;
            }

            yield return null;

            // The local world and progression are closed only after networking and scene loads
            // have settled.
            if (IsHost)
            {
                ServerBootstrap.Instance?.EndLocalWorld();
                PlayerProgressionService.Instance?.CloseLocalWorld();
            }

            var loadedAreas = new List<Scene>();
            // Scenes are collected first and unloaded afterwards, because unloading while indexing
            // by sceneCount would shift the indices.
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene scene = SceneManager.GetSceneAt(i);
                if (scene.name.StartsWith("Area_", StringComparison.Ordinal))
                {
                    loadedAreas.Add(SceneManager.GetSceneAt(i));
                }
            }

            foreach (Scene scene in loadedAreas)
            {
                // Each scene is checked again, since it may already have been unloaded by the time
                // its turn comes.
                if (scene.IsValid() && scene.isLoaded)
                {
                    yield return SceneManager.UnloadSceneAsync(scene);
                }
            }

            try
            {
                // A failed save does not stop the cleanup. Its message becomes the Status shown
                // once the session is back in Idle.
                if (World != null) { World.lastPlayedUtc = DateTime.UtcNow.ToString("O"); Store.Write(World); }
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                Status = LocalizationService.Select("No se pudo actualizar la fecha del mundo.", "Could not update the world's last played date.");
                keepStatus = true;
            }
            _worldLease?.Dispose(); _worldLease = null; World = null; WorldStoragePath = null;
            LoadingScreenController.Instance?.CancelLoading();
            SetState(LocalGameState.Idle, keepStatus ? Status : string.Empty);
        }

        private void SetState(LocalGameState state, string status)
        {
            State = state; Status = status;
            // Area-transfer input stays open in every state except Playing.
            GameInputContext.SetAreaTransferOpen(state != LocalGameState.Playing);
            Changed?.Invoke();
        }

        private void OnApplicationQuit()
        {
            // Quitting does not go through Leave, so a host's progress is flushed here directly.
            if (IsHost) { PlayerProgressionService.Instance?.FlushLocalWorld(); }
        }
    }
}
