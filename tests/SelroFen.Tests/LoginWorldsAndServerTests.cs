/*
 * Tests that drive a running game, through the TestGame harness, across the login screen, the
 * world menu, locally hosted worlds, the LocalWorldStore ownership rules, the batch-mode dedicated
 * server and saved player profiles. Most tests act the way a player would, by clicking Boot
 * buttons or pressing keys, and then poll with TestGame.Wait until global state such as AuthState,
 * InstanceFinder or LocalGameSession.State settles. Each TestGame is disposed by a using block,
 * and Restart keeps the same DataPath, so files written in one run are seen by the next. Call,
 * AccountLogin and PlayerOf let tests log in against the account service and find the player that
 * the server spawned for a given connection.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using FishNet;
using FishNet.Transporting;
using SelroFen.AccountServer;
using SelroFen.Auth;
using SelroFen.Config;
using SelroFen.Core;
using SelroFen.Feralis;
using SelroFen.Localization;
using SelroFen.Networking;
using SelroFen.Progression;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using UnitySceneManager = UnityEngine.SceneManagement.SceneManager;

namespace SelroFen.Tests
{
    /// <summary>Logging in, local worlds, the dedicated server and saved profiles.</summary>
    public sealed class LoginWorldsAndServerTests
    {
        /// <summary>
        /// StartCoroutine needs a MonoBehaviour to run on, and this empty component gives Call one.
        /// </summary>
        private sealed class Requests : MonoBehaviour
        {
        }

        /// <summary>Runs one AuthApiClient call as the game runs it, as a coroutine, and hands back its result.</summary>
        private static AuthApiResult Call(Func<Action<AuthApiResult>, IEnumerator> request)
        {
            // The callback fills this in, and the Wait below polls until it is no longer null. If
            // the service never answers, the test fails with the message.
            AuthApiResult result = null;
            // The request factory receives the callback and returns the enumerator that Unity
            // steps through as a coroutine.
            new GameObject("Requests").AddComponent<Requests>().StartCoroutine(request(value => result = value));
            Assert.True(TestGame.Wait(() => result != null), "the account service did not answer");
            return result;
        }

        /// <summary>
        /// Logs in with fixed default credentials and keeps only the Session, which tests hand to
        /// AuthState or take the Token from.
        /// </summary>
        private static AuthSession AccountLogin(string username = "tamer", string password = "feralis")
            => Call(done => new AuthApiClient().Login(username, password, done)).Session;

        /// <summary>
        /// Returns null when no PlayerShardController is owned by the connection, so tests use it
        /// both to see a spawn and to see a refusal.
        /// </summary>
        private static PlayerShardController PlayerOf(FishNet.Connection.NetworkConnection connection)
            => UnityEngine.Object.FindObjectsByType<PlayerShardController>().FirstOrDefault(p => p.Owner == connection);

        // ---- Logging in ----

        [Fact]
        public void AnyKeyEntersUnderTheLocalIdentityLoggingOutReturnsAndQuittingLeavesTheWorldFirst()
        {
            using TestGame game = TestGame.Start();
            // One frame lets the boot UI settle before its panels are checked.
            PlayerLoop.Frame();
            Assert.True(game.Boot.LoginPanel.activeInHierarchy);
            Assert.False(game.Boot.WorldMenu.gameObject.activeInHierarchy);

            // Any key on the start screen enters, once its short debounce has passed.
            TestGame.Wait(() => false, 0.5);
            // The press has to be seen in a frame before it is released, or the input system never
            // reports it.
            Keyboard.current[Key.Space].Press();
            PlayerLoop.Frame();
            Keyboard.current[Key.Space].Release();
            // Entering may take several frames, so this waits rather than checking at once.
            Assert.True(TestGame.Wait(() => game.Boot.WorldMenu.gameObject.activeInHierarchy), "the world menu did not open");
            Assert.False(game.Boot.LoginPanel.activeInHierarchy);
            // Entering this way makes a local session whose account id is the id of the local
            // identity.
            Assert.True(AuthState.CurrentSession.IsLocal);
            Assert.Equal(LocalPlayerIdentity.Current.Id, AuthState.CurrentSession.AccountId);

            // Logging out from the world menu has to clear AuthState as well as bring back the
            // login panel.
            game.Boot.WorldMenuLogoutButton.onClick.Invoke();
            Assert.True(TestGame.Wait(() => game.Boot.LoginPanel.activeInHierarchy), "logging out did not return to the login screen");
            Assert.False(AuthState.IsLoggedIn);

            // The login button enters the same way; quitting from a world leaves it, then quits.
            game.Boot.LoginButton.onClick.Invoke();
            // The login button opens the menu within the same call, so no Wait is used here.
            Assert.True(game.Boot.WorldMenu.gameObject.activeInHierarchy);
            game.HostNewWorld("Quit World");
            // The quit is asked for while a world is hosted, and it only completes after the
            // session has gone back to Idle and the user is logged out.
            Application.Quit();
            Assert.True(TestGame.Wait(() => Application.isQuitRequested), "the quit did not go through after leaving");
            Assert.Equal(LocalGameState.Idle, game.Boot.LocalGameSession.State);
            Assert.False(AuthState.IsLoggedIn);
        }

        /// <summary>
        /// A player.json that has only a version field counts as an unreadable identity.
        /// </summary>
        [Fact]
        public void AnUnreadableIdentityKeepsTheLoginPanelWarnsAndStaysOnDisk()
        {
            using TestGame first = TestGame.Start();
            string file = Path.Combine(first.DataPath, "Identity", "player.json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Written before Restart so that the next run finds the file when it starts.
            File.WriteAllText(file, "{\"version\":1}");
            using TestGame game = first.Restart();
            PlayerLoop.Frame();

            string warning = null;
            // With ??=, the first warning is kept. Until one arrives, other log types keep writing
            // null, so a later warning can still be caught.
            Application.LogCallback log = (text, _, type) => warning ??= type == LogType.Warning ? text : null;
            Application.logMessageReceived += log;
            game.Boot.ContinueButton.onClick.Invoke();
            PlayerLoop.Frame();
            // Unsubscribing here stops the handler from catching logs from later tests.
            Application.logMessageReceived -= log;

            Assert.True(game.Boot.LoginPanel.activeInHierarchy);
            Assert.False(game.Boot.WorldMenu.gameObject.activeInHierarchy);
            Assert.False(AuthState.IsLoggedIn);
            // The warning names only the exception type, not the contents of the file.
            Assert.Equal("Local identity unavailable: InvalidDataException", warning);
            // The bad file is neither rewritten nor deleted.
            Assert.Equal("{\"version\":1}", File.ReadAllText(file));
        }

        // ---- Local worlds ----

        [Fact]
        public void ACreatedWorldIsHostedListedAndResumed()
        {
            using TestGame game = TestGame.StartInLocalWorld();
            // The controller is taken now and checked only after the session reports Playing.
            PlayerShardController player = PlayerShardController.LocalInstance;
            LocalGameSession session = game.Boot.LocalGameSession;
            Assert.True(TestGame.Wait(() => session.State == LocalGameState.Playing));
            Assert.True(session.IsHost);
            // A solo world binds to loopback on port 7777, so no other machine can reach it.
            Assert.Equal("127.0.0.1", game.Boot.Transport.GetServerBindAddress(IPAddressType.IPv4));
            Assert.Equal((ushort)7777, game.Boot.Transport.GetPort());
            Assert.Equal("town", player.Shard.Area);
            Assert.True(game.Boot.GameplayHud.activeInHierarchy);
            Assert.False(game.Boot.WorldMenu.gameObject.activeInHierarchy);

            game.Boot.LogoutButton.onClick.Invoke();
            // Logging out from a world stops the server and goes back to the world menu, not to
            // the login screen.
            Assert.True(TestGame.Wait(() => session.State == LocalGameState.Idle && game.Boot.WorldMenu.gameObject.activeInHierarchy));
            Assert.False(InstanceFinder.IsServerStarted);
            Assert.True(game.Boot.WorldRows[0].gameObject.activeSelf);
            Assert.False(game.Boot.WorldRows[1].gameObject.activeSelf);
            // The label begins with the world name and a line break, and further details follow
            // it.
            Assert.StartsWith("Test World\n", game.Boot.WorldLabels[0].text);

            // Started again, the same local identity sees its world listed and resumes it, with nothing thrown.
            using TestGame reopened = game.Restart();
            reopened.LogIn();
            // The restarted game has its own Boot, so the session has to be fetched again.
            session = reopened.Boot.LocalGameSession;
            Assert.True(reopened.Boot.WorldRows[0].gameObject.activeSelf);
            Assert.StartsWith("Test World\n", reopened.Boot.WorldLabels[0].text);
            string thrown = null;
            // Keeps the first exception logged while the world resumes. Exceptions inside Unity
            // callbacks are logged, not thrown to the test.
            Application.LogCallback log = (text, _, type) => thrown ??= type == LogType.Exception ? text : null;
            Application.logMessageReceived += log;
            reopened.Boot.WorldRows[0].onClick.Invoke();
            // If the wait fails, the menu status text becomes the failure message.
            Assert.True(TestGame.Wait(() => session.State == LocalGameState.Playing), reopened.Boot.WorldMenuStatus.text);
            Application.logMessageReceived -= log;
            Assert.Null(thrown);
            Assert.Equal("Test World", session.World.name);
            Assert.NotNull(PlayerShardController.LocalInstance);
            // Resuming must not add a second world for the account.
            Assert.Single(session.Store.List(AuthState.CurrentSession.AccountId));
        }

        [Fact]
        public void AWorldHeldByAnotherWindowIsRefusedAndABadJoinIsReported()
        {
            using TestGame game = TestGame.StartInLocalWorld();
            LocalGameSession session = game.Boot.LocalGameSession;
            string id = session.World.id;
            string account = AuthState.CurrentSession.AccountId;
            // While the host holds the world, a second store over the same root cannot acquire it.
            Assert.ThrowsAny<IOException>(() => new LocalWorldStore(session.Store.Root).Acquire(id, account));
            game.Boot.LogoutButton.onClick.Invoke();
            Assert.True(TestGame.Wait(() => session.State == LocalGameState.Idle));

            // The test now holds the lock itself, so the menu's attempt to host is refused and
            // nothing starts.
            using (new LocalWorldStore(session.Store.Root).Acquire(id, account))
            {
                game.Boot.WorldRows[0].onClick.Invoke();
                PlayerLoop.Frame();
                Assert.Equal(LocalGameState.Idle, session.State);
                Assert.False(InstanceFinder.IsServerStarted);
                // Select returns one of the two phrases according to the current language, so the
                // check works in either language.
                Assert.Contains(LocalizationService.Select("otra ventana", "another window"), game.Boot.WorldMenuStatus.text);
            }

            // An address with a scheme is rejected before any connection is tried, and the state
            // stays Idle.
            game.Boot.AddressInput.text = "https://friend";
            game.Boot.JoinButton.onClick.Invoke();
            Assert.Equal(LocalGameState.Idle, session.State);
            Assert.Contains(LocalizationService.Select("sin https://", "without https://"), game.Boot.WorldMenuStatus.text);

            // Nobody hosts at this address and port: the join fails back to the menu.
            game.Boot.AddressInput.text = "127.0.0.1";
            game.Boot.PortInput.text = "7790";
            game.Boot.JoinButton.onClick.Invoke();
            // The transport is given the typed address and port before it connects.
            Assert.Equal("127.0.0.1", game.Boot.Transport.GetClientAddress());
            Assert.Equal((ushort)7790, game.Boot.Transport.GetPort());
            // No one hosts on port 7790, so the session falls back to Idle on its own and leaves a
            // status message.
            Assert.True(TestGame.Wait(() => session.State == LocalGameState.Idle), "the failed join did not return to the menu");
            Assert.False(string.IsNullOrEmpty(game.Boot.WorldMenuStatus.text));
        }

        [Fact]
        public void GuestsJoinOnlyAWorldThatAllowsThemAndWithinItsCapacity()
        {
            // Makes an extra client on the same NetworkManager with its own identity under
            // DataPath. It answers the server's nonce challenge with proof from that identity,
            // sends the local token, and waits until it is either spawned or disconnected. The
            // caller judges the outcome from Connection.IsActive.
            FishNet.Managing.Client.ClientManager Knock(TestGame game, string name)
            {
                FishNet.Managing.Client.ClientManager client = InstanceFinder.NetworkManager.CreateAdditionalClient();
                LocalPlayerIdentity identity = LocalPlayerIdentity.Load(Path.Combine(game.DataPath, name));
                client.RegisterBroadcast<LocalIdentityChallenge>((challenge, _) => client.Broadcast(identity.Prove(challenge.Nonce, name)));
                client.StartConnection();
                client.Broadcast(new GameAuthRequest { Token = "local-v1" });
                TestGame.Wait(() => !client.Connection.IsActive || PlayerOf(client.Connection) != null);
                return client;
            }

            using (TestGame solo = TestGame.StartInLocalWorld())
            {
                Assert.Equal("127.0.0.1", solo.Boot.Transport.GetServerBindAddress(IPAddressType.IPv4));
                // A solo world turns the guest away even though it proves a valid local identity.
                Assert.False(Knock(solo, "Rival").Connection.IsActive, "a solo world let a guest in");
            }

            using TestGame game = TestGame.Start();
            game.LogIn();
            // A capacity of 2 holds the host and one guest, so Rival gets in and Third is refused.
            game.Boot.CapacityInput.text = "2";
            game.HostNewWorld("Open World", allowGuests: true);
            // Allowing guests binds the server to all interfaces, where the solo world bound only
            // loopback.
            Assert.Equal("0.0.0.0", game.Boot.Transport.GetServerBindAddress(IPAddressType.IPv4));
            Assert.NotNull(PlayerOf(Knock(game, "Rival").Connection));
            FishNet.Managing.Client.ClientManager third = Knock(game, "Third");
            Assert.False(third.Connection.IsActive, "a full world let a third player in");
        }

        [Fact]
        public void WorldsAreListedAndHostedOnlyByTheirOwnerOrAnAdoptingLocalPlayer()
        {
            LocalWorldStore store = new LocalWorldStore(TestGame.NewDataPath());
            WorldConfig config = new WorldConfig { areas = new[] { new AreaDefinition { id = "town", sceneName = "Area_Town" } } };
            // Owned by an account id rather than a local identity id; the tests below treat it as
            // legacy.
            LocalWorldInfo legacy = store.Create("Old", "acc-1", false, 1, 7777, config);
            LocalWorldInfo mine = store.Create("Mine", "local-a", false, 1, 7777, config);

            Assert.Equal(new[] { "Old" }, store.List("acc-1").Select(w => w.name));
            Assert.Equal(new[] { "Mine", "Old" }, store.List("local-a").Select(w => w.name).OrderBy(n => n));
            // Any local player can list a world that belongs to an account, but local-b can
            // neither list nor acquire local-a's own world.
            Assert.Equal(new[] { "Old" }, store.List("local-b").Select(w => w.name));
            Assert.Throws<InvalidOperationException>(() => store.Acquire(mine.id, "local-b"));

            // Hosting adopts the account's world for the local player; another local player then loses it.
            store.Acquire(legacy.id, "local-a").Dispose();
            Assert.Equal("local-a", store.Read(legacy.id).ownerIdentityId);
            Assert.Empty(store.List("local-b"));
            // The account still sees the adopted world, but the other local player no longer does.
            Assert.Single(store.List("acc-1"));

            string damaged = Path.Combine(store.DirectoryFor(mine.id), "world.json");
            File.WriteAllText(damaged, "{\"version\":2}");
            // A world with a damaged world.json is left out of the list and counted in the out
            // parameter. The file is left as it was.
            Assert.Equal(new[] { "Old" }, store.List("local-a", out int unreadable).Select(w => w.name));
            Assert.Equal(1, unreadable);
            Assert.Equal("{\"version\":2}", File.ReadAllText(damaged));
        }

        // ---- The dedicated server ----

        [Fact]
        public void DedicatedServerAuthenticatesAnAccountTokenAndSpawnsThePlayer()
        {
            using TestGame game = TestGame.Start("-batchmode");
            WorldConfig world = game.Boot.ConfigLoader.Config;
            // The home area is the one the config names as its default, and the scene checks below
            // use its scene name.
            AreaDefinition home = world.areas.Single(a => a.id == world.defaultArea);
            Assert.True(TestGame.Wait(() => InstanceFinder.IsServerStarted && UnitySceneManager.GetSceneByName(home.sceneName).isLoaded));
            Assert.Equal(world.port, game.Boot.Transport.GetPort());
            Assert.Equal(world.bindAddress, game.Boot.Transport.GetServerBindAddress(IPAddressType.IPv4));
            // Channel 1 of the home area has to be a valid shard.
            Assert.True(game.Boot.ShardManager.IsValidShard(new ShardId(home.id, 1)));
            Assert.False(game.Boot.Canvas.gameObject.activeSelf, "batch mode keeps the UI off");

            // A real token from the account service is put in AuthState before the client starts,
            // because the server authenticates with it.
            AuthState.SetSession(AccountLogin());
            game.Boot.ClientBootstrap.StartClient();
            PlayerShardController player = null;
            // The player is assigned inside the poll, so the checks below can use it.
            Assert.True(TestGame.Wait(() => (player = PlayerOf(InstanceFinder.ClientManager.Connection)) != null), "the player was not spawned");
            Assert.Equal(new ShardId(home.id, world.defaultChannel), player.Shard);
            Assert.Equal(1, game.Boot.ShardManager.GetPlayerCount(player.Shard));
            // The spawned player is moved into the home area's scene.
            Assert.Equal(home.sceneName, player.gameObject.scene.name);

            // Leaving frees the account's place and profile, so the player can come back.
            game.Boot.ClientBootstrap.StopClient();
            // After the client stops, its place in the shard is released. Without that, the rejoin
            // below would be refused as a second session.
            Assert.True(TestGame.Wait(() => game.Boot.ShardManager.GetPlayerCount(new ShardId(home.id, world.defaultChannel)) == 0));
            game.Boot.ClientBootstrap.StartClient();
            Assert.True(TestGame.Wait(() => PlayerOf(InstanceFinder.ClientManager.Connection) != null), "the player could not come back");
        }

        [Fact]
        public void DedicatedServerRefusesBadTokensAndASecondSessionOfOneAccount()
        {
            using TestGame game = TestGame.Start("-batchmode");
            Assert.True(TestGame.Wait(() => InstanceFinder.IsServerStarted));

            // Without a session the client does not even connect.
            game.Boot.ClientBootstrap.StartClient();
            // StartClient without a session returns without starting the client.
            Assert.False(InstanceFinder.IsClientStarted);

            FishNet.Managing.Client.ClientManager forger = InstanceFinder.NetworkManager.CreateAdditionalClient();
            forger.StartConnection();
            // The local token that guests use in local worlds is refused by the dedicated server.
            forger.Broadcast(new GameAuthRequest { Token = "local-v1" });
            Assert.True(TestGame.Wait(() => !forger.Connection.IsActive), "a bad token was not refused");
            Assert.Null(PlayerOf(forger.Connection));

            AuthState.SetSession(AccountLogin());
            game.Boot.ClientBootstrap.StartClient();
            Assert.True(TestGame.Wait(() => PlayerOf(InstanceFinder.ClientManager.Connection) != null));
            FishNet.Managing.Client.ClientManager twin = InstanceFinder.NetworkManager.CreateAdditionalClient();
            twin.StartConnection();
            // A fresh and valid token for an account that is already playing is still refused.
            twin.Broadcast(new GameAuthRequest { Token = AccountLogin().Token });
            Assert.True(TestGame.Wait(() => !twin.Connection.IsActive), "a second session of the account was let in");
            // Only one player is counted, so the twin took no place in the shard.
            Assert.Equal(1, game.Boot.ShardManager.GetPlayerCount(new ShardId("town", 0)));
        }

        // ---- Profiles persist ----

        [Fact]
        public void AProfileIsSavedOnChangeAndOnLeavingAndLoadedOnReturn()
        {
            using TestGame game = TestGame.StartInLocalWorld();
            LocalGameSession session = game.Boot.LocalGameSession;
            // Waits for the roster to fill, because the nickname step below needs a member.
            Assert.True(TestGame.Wait(() => session.State == LocalGameState.Playing && FeralisRosterState.Members.Length > 0));
            PlayerShardController player = PlayerShardController.LocalInstance;
            string account = AuthState.CurrentSession.AccountId;
            string storage = LocalGameSession.WorldStoragePath;
            // A new repository reads from disk on each call, so it shows what was saved, not what
            // is held in memory.
            PlayerProgressProfile Saved() => new PlayerProfileRepository(storage, false).LoadOrCreate(account, "Tamer");

            string companion = FeralisRosterState.Members[0].InstanceId;
            player.RequestFeralisNickname(companion, "Mossy");
            // The nickname is read back without waiting, so a change is saved as soon as it is
            // made.
            Assert.Equal("Mossy", Saved().monbuds.Single(m => m.instanceId == companion).nickname);

            Vector3 spot = player.transform.position + new Vector3(4f, 0f, -3f);
            // Moved with Warp and not by setting transform, so the NavMeshAgent does not pull the
            // player back. One frame then passes before logging out.
            player.GetComponent<UnityEngine.AI.NavMeshAgent>().Warp(spot);
            PlayerLoop.Frame();
            game.Boot.LogoutButton.onClick.Invoke();
            Assert.True(TestGame.Wait(() => session.State == LocalGameState.Idle));
            PlayerProgressProfile left = Saved();
            Assert.True(left.hasWorldPosition);
            Assert.Equal("town", left.worldArea);
            // The saved position must be within 0.01 units of where the player was left.
            Assert.True(Vector3.Distance(spot, left.worldPosition) < 0.01f, $"saved {left.worldPosition}, left at {spot}");

            // Resuming the same world loads the saved profile back.
            game.Boot.WorldRows[0].onClick.Invoke();
            Assert.True(TestGame.Wait(() => session.State == LocalGameState.Playing && FeralisRosterState.Members.Length > 0));
            player = PlayerShardController.LocalInstance;
            Assert.Equal("Mossy", FeralisRosterState.Members[0].Nickname);
            // The position may be applied after spawning, so the test waits for it.
            Assert.True(TestGame.Wait(() => Vector3.Distance(spot, player.transform.position) < 0.01f), $"came back at {player.transform.position}");
        }
    }
}
