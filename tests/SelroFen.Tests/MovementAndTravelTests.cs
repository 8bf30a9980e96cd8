/*
 * Drives the game frame by frame through its player loop to check walking, click moves, the saved
 * place, channels, portals, area transfers and atlas and map travel. A scene-loaded hook, added by
 * the constructor and removed by Dispose, gives every area scene loaded during a test its portal,
 * and the forest its transfer trigger. Most tests enter a world through StartInWorld, then press
 * keys or click, advance frames and assert the player's position, shard and HUD. Other checks call
 * SavedWorldPosition.Capture or ServerBootstrap's travel methods directly and compare refusal
 * reasons. The dedicated-server test starts in batch mode, logs in over HTTP and connects an extra
 * client.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using FishNet;
using FishNet.Managing.Client;
using SelroFen.Core;
using SelroFen.Gameplay;
using SelroFen.Host;
using SelroFen.Items;
using SelroFen.Localization;
using SelroFen.Networking;
using SelroFen.Progression;
using SelroFen.UI;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace SelroFen.Tests
{
    /// <summary>
    /// Moving by keys and by click, the saved place, channels, portals and area transfers
    /// with the loading screen, and atlas and map travel.
    /// </summary>
    public sealed class MovementAndTravelTests : IDisposable
    {
        // The portals the area scenes hold: town_north in the town leads to forest_town in the
        // forest and back; each arrives 5 units in front of the other one.
        static readonly Vector3 TownPortal = new Vector3(0f, 0f, 6f), ForestPortal = new Vector3(10f, 0f, 0f);

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own subscription to the
        /// static sceneLoaded event.
        /// </summary>
        public MovementAndTravelTests() { SceneManager.sceneLoaded += PlaceTravelObjects; }

        /// <summary>
        /// The event is static, so without this unsubscription the hook would keep placing objects
        /// in scenes loaded by later tests.
        /// </summary>
        public void Dispose() { SceneManager.sceneLoaded -= PlaceTravelObjects; }

        /// <summary>What the area scenes hold for travel: a portal each, and in the forest an area transfer trigger beside it.</summary>
        static void PlaceTravelObjects(Scene scene, LoadSceneMode mode)
        {
            // Only the two area scenes get travel objects; any other scene loaded during a test is
            // left alone.
            bool town = scene.name == "Area_Town";
            if (!town && scene.name != "Area_Forest") return;
            // The object stays inactive while the portal is configured and is only activated once
            // all four fields are set.
            GameObject go = SceneObject(scene, "Portal", town ? TownPortal : ForestPortal);
            AreaPortal portal = go.AddComponent<AreaPortal>();
            // The four values pair the portals with each other: each names its own id, the area it
            // stands in, the area it leads to and the id of the portal it arrives at.
            SerializedFields.Set(portal, "portalId", town ? "town_north" : "forest_town");
            SerializedFields.Set(portal, "sourceArea", town ? "town" : "forest");
            SerializedFields.Set(portal, "destinationArea", town ? "forest" : "town");
            SerializedFields.Set(portal, "destinationPortalId", town ? "forest_town" : "town_north");
            go.SetActive(true);
            // Only the forest gets an area transfer trigger.
            if (town) return;
            // The trigger sits at (10, 0.5, 2), and its 3 by 1 by 1 box spans x 8.5 to 11.5 and z
            // 1.5 to 2.5. A walk from the forest arrival point (10, 0, 5) towards (10, 0, 1)
            // passes through it.
            GameObject trigger = SceneObject(scene, "ToTown", ForestPortal + new Vector3(0f, 0.5f, 2f));
            BoxCollider box = trigger.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(3f, 1f, 1f);
            // Entering the box asks for a transfer to the town.
            SerializedFields.Set(trigger.AddComponent<AreaTransferTrigger>(), "targetArea", "town");
            trigger.SetActive(true);
        }

        /// <summary>
        /// Returns an inactive object already moved into the given scene, so it is unloaded with
        /// that scene.
        /// </summary>
        static GameObject SceneObject(Scene scene, string name, Vector3 position)
        {
            GameObject go = new GameObject(name);
            // While the object is inactive, components added later don't run Awake or OnEnable
            // until the caller activates it.
            go.SetActive(false);
            SceneManager.MoveGameObjectToScene(go, scene);
            go.transform.position = position;
            return go;
        }

        /// <summary>
        /// Starts the client, logs in and hosts a world; waits until it plays with the loading screen
        /// down, and takes a new tamer's first steps (appearance chosen, guide declined).
        /// </summary>
        static PlayerShardController StartInWorld(out TestGame game)
        {
            // The order matters: the client starts, logs in, hosts a new world, waits until it has
            // settled, and only then takes the first-visit steps.
            game = TestGame.Start();
            game.LogIn();
            game.HostNewWorld("Travel World");
            // Wait reports whether the condition came true, and the assertion turns a world that
            // never settles into a failed test.
            Assert.True(TestGame.Wait(Settled), "the world did not finish loading");
            game.FirstVisit();
            // Keys count again once they have been seen at rest after the panels closed.
            Frames(2);
            return PlayerShardController.LocalInstance;
        }

        /// <summary>
        /// Playing alone isn't enough: the loading screen must also be down before input is sent.
        /// </summary>
        static bool Settled() => LocalGameSession.Instance.State == LocalGameState.Playing
            && LoadingScreenController.Instance.IsLoading == false;

        /// <summary>
        /// Tests measure time in frames; each call runs one pass of the player loop.
        /// </summary>
        static void Frames(int count) { for (int i = 0; i < count; i++) PlayerLoop.Frame(); }

        /// <summary>
        /// Keeps the key down for the given number of frames, then runs two more frames so the
        /// release is seen before the caller measures. For example, W held for 60 frames should
        /// move the player 1.1 to 1.4 units forward.
        /// </summary>
        static void Hold(Key key, int frames)
        {
            Keyboard.current[key].Press();
            Frames(frames);
            Keyboard.current[key].Release();
            Frames(2);
        }

        /// <summary>A left click on the ground where the world point shows on screen.</summary>
        static void ClickGround(Vector3 point)
        {
            // Projects the world point through the main camera; the mouse takes only the screen x
            // and y, and the depth is dropped.
            Vector3 screen = Camera.main.WorldToScreenPoint(point);
            Mouse.current.position.Set(new Vector2(screen.x, screen.y));
            // Press and release fall on separate frames, so the input is seen as a button going
            // down and then up.
            Mouse.current.leftButton.Press();
            PlayerLoop.Frame();
            Mouse.current.leftButton.Release();
            PlayerLoop.Frame();
        }

        /// <summary>
        /// Distance in the ground plane, with height ignored: (0, 1, 0) and (3, 0, 4) are 5 apart.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) => Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));

        static PlayerProgressProfile Profile(PlayerShardController player)
        {
            // A player without a profile fails the test here rather than returning null.
            Assert.True(PlayerProgressionService.Instance.TryGetProfile(player.Owner, out PlayerProgressProfile profile));
            return profile;
        }

        static void GiveCompass(PlayerShardController player)
        {
            PlayerProgressProfile profile = Profile(player);
            // TryGrant hands back a new inventory in next, so the grant only counts once it is
            // assigned back to the profile.
            Assert.True(profile.inventory.TryGrant(WorldAtlasCatalog.TravelItemId, 1, "test-compass", out InventoryData next));
            profile.inventory = next;
        }

        // ---- Moving, and the place kept for the return ----

        [Fact]
        public void KeysAndClicksMoveThePlayerAndItsPlaceIsRestoredOnReturn()
        {
            PlayerShardController player = StartInWorld(out TestGame game);
            using (game)
            {
                Vector3 start = player.transform.position;
                // Sixty frames of W should move the player forward along z only, with x unchanged
                // to two decimal places.
                Hold(Key.W, 60);
                Assert.InRange(player.transform.position.z - start.z, 1.1f, 1.4f);
                Assert.Equal(start.x, player.transform.position.x, 2);

                // The target is 3 units to the right of the player and 2 units ahead of it.
                Vector3 target = player.transform.position + new Vector3(3f, 0f, 2f);
                ClickGround(target);
                // The click leaves a marker at the destination, and the player's indicator stands at its feet.
                var marker = UnityEngine.Object.FindAnyObjectByType<SelroFen.Visuals.MoveDestinationMarkerView>();
                Assert.True(marker != null && Flat(marker.transform.position, target) < 0.1f, "no marker at the click destination");
                Transform indicator = player.transform.Find("Local Player Indicator");
                Assert.True(indicator != null && Flat(indicator.position, player.transform.position) < 0.01f, "no indicator at the player's feet");
                Assert.True(GameObject.Find("MovementRouteArrows") != null, "no route to the marker");
                // Arrival is first awaited loosely, within 0.3; after 30 more frames the stop must
                // be within 0.25, and 30 frames after that the player must not have moved at all.
                Assert.True(TestGame.Wait(() => Flat(player.transform.position, target) < 0.3f), "the click move did not arrive");
                Frames(30);
                Vector3 arrived = player.transform.position;
                // It stops within the click move's arrival distance (stopping distance 0.2, plus 0.05).
                Assert.True(Flat(arrived, target) <= 0.25f, $"stopped at {arrived}");
                Frames(30);
                Assert.Equal(arrived, player.transform.position);

                // A key pressed during a click move takes over: the move ends short of the point.
                Vector3 far = player.transform.position + new Vector3(-12f, 0f, 0f);
                // The new target is 12 units to the left; after 40 frames the player must have
                // left the previous stop.
                ClickGround(far);
                Frames(40);
                Assert.True(Flat(player.transform.position, arrived) > 0.3f, "the click move did not start");
                // Ten frames of S interrupt the move; the player then has to stay put for 60
                // frames and remain more than 8 units short of the target, so the click move
                // doesn't resume.
                Hold(Key.S, 10);
                Vector3 stopped = player.transform.position;
                Frames(60);
                Assert.Equal(stopped, player.transform.position);
                Assert.True(Flat(stopped, far) > 8f);

                // The player is reassigned because the resumed world hands back a new controller;
                // it must come back in town channel 0 within 0.01 of where it stopped.
                player = game.LeaveAndResumeWorld();
                Assert.Equal(new ShardId("town", 0), player.Shard);
                Assert.True(Flat(player.transform.position, stopped) < 0.01f, $"restored at {player.transform.position}, left at {stopped}");
            }
        }

        /// <summary>
        /// The first row meets every condition and is kept; each of the other rows breaks exactly
        /// one condition: not ready, travelling, off the nav mesh, or a blank area name.
        /// </summary>
        [Theory]
        [InlineData(true, false, true, "town", true)]
        [InlineData(false, false, true, "town", false)]
        [InlineData(true, true, true, "town", false)]
        [InlineData(true, false, false, "town", false)]
        [InlineData(true, false, true, " ", false)]
        public void OnlyASettledPositionIsKept(bool ready, bool travelling, bool onNavMesh, string area, bool kept)
        {
            // The profile already holds a place in the forest at (1, 1, 1), so the test can tell
            // whether Capture overwrote it.
            PlayerProgressProfile profile = new PlayerProgressProfile { worldArea = "forest", worldPosition = Vector3.one, hasWorldPosition = true };
            Assert.Equal(kept, SavedWorldPosition.Capture(profile, area, new Vector3(4f, 0f, 5f), ready, travelling, onNavMesh));
            Assert.Equal(kept ? new Vector3(4f, 0f, 5f) : Vector3.one, profile.worldPosition);
            Assert.Equal(kept ? area : "forest", profile.worldArea);
            // A position with a NaN coordinate is refused even though every flag passes.
            Assert.False(SavedWorldPosition.Capture(profile, "town", new Vector3(float.NaN, 0f, 0f), true, false, true));
        }

        [Fact]
        public void ASavedPlaceNowInsideAPropFallsBackToTheAreaSpawn()
        {
            PlayerShardController player = StartInWorld(out TestGame game);
            using (game)
            {
                // Guided movement reaches (6, 0, 3) without clicks, and the place reached becomes
                // the one saved on leaving.
                player.TryStartGuidedMovement(new Vector3(6f, 0f, 3f));
                Assert.True(TestGame.Wait(() => Flat(player.transform.position, new Vector3(6f, 0f, 3f)) < 0.3f));
                Vector3 saved = player.transform.position;

                // By the return a crate stands on the saved place.
                void PlaceCrate(Scene scene, LoadSceneMode mode)
                {
                    if (scene.name != "Area_Town") return;
                    // The crate is 2 units on each side and centred 1 unit above the saved place,
                    // so it covers that place from the ground up and 1 unit around it in x and z.
                    GameObject crate = SceneObject(scene, "Crate", saved + Vector3.up);
                    crate.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 2f);
                    crate.SetActive(true);
                }
                // The handler is added only for this one resume, and the finally block removes it
                // even if the resume throws, so later loads get no crate.
                SceneManager.sceneLoaded += PlaceCrate;
                try { player = game.LeaveAndResumeWorld(); }
                finally { SceneManager.sceneLoaded -= PlaceCrate; }
                // The player comes back at the area's spawn rather than on the covered place, and
                // still in the town.
                Assert.True(Flat(player.transform.position, AreaScenes.SpawnPosition) < 0.01f, $"restored at {player.transform.position}");
                Assert.Equal("town", player.Shard.Area);
            }
        }

        // ---- Channels, portals, area transfers and the loading screen ----

        [Fact]
        public void PortalAndTransferTriggerCarryThePlayerBetweenAreasBehindTheLoadingScreen()
        {
            PlayerShardController player = StartInWorld(out TestGame game);
            using (game)
            {
                // The first entry shows the area and the local world in place of the channel.
                Transform areaAndChannel = game.Boot.GameplayHud.transform.Find("MiniMap/AreaAndChannel");
                // The expected texts come from the localization service, so the assertions hold in
                // either language.
                Assert.Equal(LocalizationService.GetAreaName("town"), areaAndChannel.Find("AreaName").GetComponent<TMP_Text>().text);
                Assert.Equal(LocalizationService.IsSpanish ? "Partida local" : "Local world", areaAndChannel.Find("ChannelText").GetComponent<TMP_Text>().text);
                Assert.False(game.Boot.TravelPrompt.activeSelf);
                // Walking to (0, 0, 4), 2 units short of the town portal, brings the player within
                // reach, which shows the travel prompt.
                ClickGround(TownPortal + new Vector3(0f, 0f, -2f));
                Assert.True(TestGame.Wait(() => game.Boot.TravelPrompt.activeSelf), "the travel prompt did not show by the portal");

                // E stays down through the wait. Each check records whether the loading screen was
                // up, and ??= keeps the first status text seen.
                Keyboard.current.eKey.Press();
                bool loadingShown = false;
                string status = null;
                bool arrived = TestGame.Wait(() =>
                {
                    if (game.Boot.LoadingScreen.activeSelf) { loadingShown = true; status ??= game.Boot.LoadingStatus.text; }
                    return player.Shard.Area == "forest";
                });
                Keyboard.current.eKey.Release();
                Assert.True(arrived, "the portal did not carry the player to the forest");
                Assert.True(loadingShown, "no loading screen during the load");
                Assert.Equal(LocalizationService.Get("loading.travel"), status);
                // The player arrives 5 units in front of the forest portal, at (10, 0, 5).
                Assert.True(Flat(player.transform.position, ForestPortal + new Vector3(0f, 0f, 5f)) < 0.01f);
                Assert.True(TestGame.Wait(() => !game.Boot.LoadingScreen.activeSelf), "the loading screen stayed up");
                // The arrival is where the player now is: the forest explorer achievement is ready without leaving.
                Assert.Equal("forest", Profile(player).worldArea);
                // The forest explorer achievement already shows progress 1, without any further
                // travel.
                Assert.Equal(1, PlayerProgressionService.Instance.AchievementRequest(player.Owner, AchievementAction.Browse, "", 0)
                    .Entries.Single(e => e.Id == "forest-explorer").Progress);

                // Walking into the area transfer trigger beside the forest portal goes back.
                ClickGround(ForestPortal + new Vector3(0f, 0f, 1f));
                // Walking from (10, 0, 5) towards (10, 0, 1) crosses the trigger's box, and the
                // player lands 5 units in front of the town portal, at (0, 0, 11).
                Assert.True(TestGame.Wait(() => player.Shard.Area == "town"), "the trigger did not transfer the player");
                Assert.True(Flat(player.transform.position, TownPortal + new Vector3(0f, 0f, 5f)) < 0.01f);
                Assert.Equal(0, player.Shard.Channel);
            }
        }

        [Fact]
        public void PortalsAndTransfersAreRefusedOutOfReachOrOnAnotherChannel()
        {
            PlayerShardController player = StartInWorld(out TestGame game);
            using (game)
            {
                // From the spawn the portal is out of reach: no prompt, and a request is refused.
                Keyboard.current.eKey.Press();
                // A few frames with E held at the spawn, where the portal is out of reach.
                Frames(5);
                Keyboard.current.eKey.Release();
                // Both requests are made directly, so the server itself has to refuse them; after
                // 60 frames the shard is unchanged and no prompt is showing.
                player.RequestPortalTravel("town_north");
                player.RequestAreaTransferServerRpc("forest", 0);
                Frames(60);
                Assert.False(game.Boot.TravelPrompt.activeSelf);
                Assert.Equal(new ShardId("town", 0), player.Shard);

                // Beside the portal, a transfer to another channel or to an area no portal leads to is refused.
                player.TryStartGuidedMovement(TownPortal + new Vector3(0f, 0f, -2f));
                Assert.True(TestGame.Wait(() => game.Boot.TravelPrompt.activeSelf));
                // These requests are made within reach of the portal, so only the other channel
                // and the unknown area can be the reason they are refused.
                player.RequestAreaTransferServerRpc("forest", 1);
                player.RequestAreaTransferServerRpc("dungeon", 0);
                Frames(60);
                Assert.Equal(new ShardId("town", 0), player.Shard);

                // A portal whose far end is missing loads the forest, fails, and leaves the player home.
                Assert.True(AreaPortal.TryFind("town", "town_north", out AreaPortal portal));
                // The portal now points at forest_gate, which none of the placed portals carry, so
                // the forest loads but has no arrival point.
                SerializedFields.Set(portal, "destinationPortalId", "forest_gate");
                bool shown = false;
                Keyboard.current.eKey.Press();
                // shown |= remembers that the loading screen was up at some point; because &&
                // short-circuits, the wait can only end after the screen has been seen, the
                // pending portal has cleared and the screen has gone again.
                Assert.True(TestGame.Wait(() => (shown |= game.Boot.LoadingScreen.activeSelf) && !player.ServerPortalPending && !game.Boot.LoadingScreen.activeSelf));
                Keyboard.current.eKey.Release();
                Assert.Equal(new ShardId("town", 0), player.Shard);
                // The failed travel also unloads the forest scene again.
                Assert.True(TestGame.Wait(() => !SceneManager.GetSceneByName("Area_Forest").isLoaded), "the forest stayed loaded");

                // A local world has one channel: the HUD's channel button is dropped, and the server refuses another one.
                game.Boot.ChannelButtons[1].onClick.Invoke();
                // The server refuses a switch to channel 1 in a local world.
                Assert.False(ServerBootstrap.Instance.TrySwitchChannel(player.Owner, 1));
                Frames(5);
                Assert.Equal(new ShardId("town", 0), player.Shard);
            }
        }

        [Fact]
        public void OnTheDedicatedServerAPlayerSwitchesToAnotherChannelOfItsArea()
        {
            using TestGame game = TestGame.Start("-batchmode");
            // Batch mode runs the server on its own, so the test waits for it to start and for the
            // town scene to load.
            Assert.True(TestGame.Wait(() => InstanceFinder.IsServerStarted && SceneManager.GetSceneByName("Area_Town").isLoaded));
            string token;
            using (HttpClient http = new HttpClient())
            {
                // .Result blocks until the login answers; the token from its JSON body
                // authenticates the extra client.
                HttpResponseMessage login = http.PostAsync(game.Accounts.BaseUrl + "/api/v1/auth/login",
                    new StringContent("{\"username\":\"tamer\",\"password\":\"feralis\"}", Encoding.UTF8, "application/json")).Result;
                token = JsonUtility.FromJson<SelroFen.Auth.LoginResponse>(login.Content.ReadAsStringAsync().Result).token;
            }
            // The extra client connects and sends the token in an auth broadcast; the server then
            // spawns a player owned by that client's connection.
            ClientManager client = InstanceFinder.NetworkManager.CreateAdditionalClient();
            client.StartConnection();
            client.Broadcast(new SelroFen.Auth.GameAuthRequest { Token = token });
            PlayerShardController player = null;
            // The search runs on each check, so player is set as soon as a controller owned by
            // that client's connection exists.
            Assert.True(TestGame.Wait(() => (player = UnityEngine.Object.FindObjectsByType<PlayerShardController>()
                .FirstOrDefault(p => p.Owner == client.Connection)) != null), "the player was not spawned");
            Assert.Equal(new ShardId("town", 0), player.Shard);

            // Objects start only on this process's own client, so the joining player's game is
            // played here by the boot scene's channel service, registered as that client's start does.
            game.Boot.ChannelSwitch.RegisterLocalPlayer(player);
            // The press happens inside the scope that client.Act returns, so it counts as the
            // joined client's press.
            using (client.Act()) game.Boot.ChannelButtons[1].onClick.Invoke();
            Frames(2);
            Assert.Equal(new ShardId("town", 1), player.Shard);
            // Channel 1 now counts the player and channel 0 counts nobody, so the player was
            // moved, not copied.
            Assert.Equal(1, game.Boot.ShardManager.GetPlayerCount(new ShardId("town", 1)));
            Assert.Equal(0, game.Boot.ShardManager.GetPlayerCount(new ShardId("town", 0)));
            // The town has channels 0 and 1: the third channel button is refused.
            using (client.Act()) game.Boot.ChannelButtons[2].onClick.Invoke();
            Frames(2);
            // After the refused third channel, the player is still on channel 1.
            Assert.Equal(new ShardId("town", 1), player.Shard);
        }

        // ---- Atlas and map travel ----

        static void PickLandmark(WorldAtlasView view, string id) =>
            view.mapSurface.content.GetComponentsInChildren<Button>(true).Single(b => b.name == "Landmark_" + id).onClick.Invoke();

        [Fact]
        public void AtlasAndMapTravelWithTheCompassReachTheChosenPlace()
        {
            PlayerShardController player = StartInWorld(out TestGame game);
            using (game)
            {
                // The compass is granted on the server profile, and after the resume the client's
                // InventoryState is checked for it.
                GiveCompass(player);
                player = game.LeaveAndResumeWorld();
                Assert.Contains(InventoryState.Entries, e => e.ItemId == WorldAtlasCatalog.TravelItemId);

                // Atlas: forest region, entry landmark, travel and confirm.
                game.Boot.WorldAtlas.entry.onClick.Invoke();
                // In these tests regions[1] leads to the forest and regions[0] to the town.
                game.Boot.WorldAtlas.regions[1].onClick.Invoke();
                PickLandmark(game.Boot.WorldAtlas, "entry");
                Assert.True(game.Boot.WorldAtlas.travel.IsInteractable());
                // The first press of travel moves nobody, since the player is still in the town,
                // and the second press confirms the travel.
                game.Boot.WorldAtlas.travel.onClick.Invoke();
                Assert.Equal("town", player.Shard.Area);
                game.Boot.WorldAtlas.travel.onClick.Invoke();
                Assert.True(TestGame.Wait(() => player.Shard.Area == "forest"), "atlas travel did not arrive");
                // The forest's entry landmark puts the player at the origin.
                Assert.True(Flat(player.transform.position, Vector3.zero) < 0.01f);
                Assert.True(TestGame.Wait(Settled));
                Frames(70);

                // Map: open the full map and the atlas on the town, right-click a point, teleport.
                Hold(Key.M, 1);
                Assert.True(MinimapController.Instance.IsFullMapOpen);
                game.Boot.WorldAtlas.entry.onClick.Invoke();
                game.Boot.WorldAtlas.regions[0].onClick.Invoke();
                Vector3[] corners = new Vector3[4];
                // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so lerping
                // corners 0 and 2 by 0.6 picks a point 60% of the way across the map in both
                // directions.
                game.Boot.WorldAtlas.mapSurface.content.GetWorldCorners(corners);
                Mouse.current.position.Set(RectTransformUtility.WorldToScreenPoint(null, Vector3.Lerp(corners[0], corners[2], 0.6f)));
                Mouse.current.rightButton.Press();
                Frames(1);
                Mouse.current.rightButton.Release();
                Frames(1);
                Assert.True(game.Boot.MapActionMenu.popup.gameObject.activeSelf, "the map action menu did not open");
                // That point reads as 16, 16 in the menu, and the teleport lands the player at
                // (16, 0, 16) in the town.
                Assert.Equal("16, 16", game.Boot.MapActionMenu.coordinates.text);
                Assert.True(game.Boot.MapActionMenu.teleport.IsInteractable());
                game.Boot.MapActionMenu.teleport.onClick.Invoke();
                Assert.True(TestGame.Wait(() => player.Shard.Area == "town"), "map travel did not arrive");
                Assert.True(Flat(player.transform.position, new Vector3(16f, 0f, 16f)) < 0.01f, $"arrived at {player.transform.position}");
                // Map travel closes the full map.
                Assert.False(MinimapController.Instance.IsFullMapOpen);
            }
        }

        [Fact]
        public void AtlasTravelIsRefusedWithoutCompassBelowTheLevelAndWhenTheTargetIsFull()
        {
            PlayerShardController player = StartInWorld(out TestGame game);
            using (game)
            {
                ServerBootstrap server = ServerBootstrap.Instance;
                string reason;

                game.Boot.WorldAtlas.entry.onClick.Invoke();
                game.Boot.WorldAtlas.regions[1].onClick.Invoke();
                PickLandmark(game.Boot.WorldAtlas, "entry");
                // Without a compass the travel button is disabled and the notice explains why; the
                // server gives the same reason for both kinds of travel.
                Assert.False(game.Boot.WorldAtlas.travel.IsInteractable());
                Assert.Equal(LocalizationService.Get("atlas.compass_required"), game.Boot.WorldAtlas.notice.text);
                Assert.False(server.TryAtlasTravel(player, "forest", "entry", out reason));
                Assert.Equal("atlas.compass_required", reason);
                Assert.False(server.TryMapTravel(player, "forest", new Vector3(5f, 0f, 5f), out reason));
                Assert.Equal("atlas.compass_required", reason);

                GiveCompass(player);
                // The ruins ask for level 3; a landmark that is no destination and a point off the map are unknown.
                Assert.False(server.TryAtlasTravel(player, "forest", "forest_ruins", out reason));
                Assert.Equal("atlas.level_required", reason);
                Assert.False(server.TryAtlasTravel(player, "forest", "forest_lookout", out reason));
                Assert.Equal("atlas.unavailable", reason);
                // (150, 0, 0) lies off the forest's map, so the reason is the same as for an
                // unknown landmark.
                Assert.False(server.TryMapTravel(player, "forest", new Vector3(150f, 0f, 0f), out reason));
                Assert.Equal("atlas.unavailable", reason);

                // A region above the player's level refuses map travel and every landmark.
                AtlasRegion forest = Resources.Load<WorldAtlasCatalog>(WorldAtlasCatalog.ResourcePath).Find("forest");
                // The catalog's forest region is raised to level 2 for these checks only and set
                // back to 1 afterwards, so the remaining checks see the usual level.
                forest.minimumLevel = 2;
                Assert.False(server.TryMapTravel(player, "forest", new Vector3(5f, 0f, 5f), out reason));
                Assert.Equal("atlas.level_required", reason);
                Assert.False(server.TryAtlasTravel(player, "forest", "entry", out reason));
                Assert.Equal("atlas.level_required", reason);
                forest.minimumLevel = 1;

                // This world holds one player per channel (no guests): a session standing in the forest fills it.
                ShardId forestShard = new ShardId("forest", 0);
                // A session for the same owner placed on forest channel 0 fills the only place
                // there, which makes both kinds of travel return atlas.full until it is removed.
                PlayerSession other = new PlayerSession(player.Owner, forestShard, "other", "Other");
                game.Boot.ShardManager.AddSession(other, forestShard);
                Assert.False(server.TryAtlasTravel(player, "forest", "entry", out reason));
                Assert.Equal("atlas.full", reason);
                Assert.False(server.TryMapTravel(player, "forest", new Vector3(5f, 0f, 5f), out reason));
                Assert.Equal("atlas.full", reason);
                game.Boot.ShardManager.RemoveSession(other);

                Assert.True(server.TryAtlasTravel(player, "forest", "entry", out reason));
                // Once one travel is accepted, a second request made while it is still loading is
                // refused.
                Assert.False(server.TryAtlasTravel(player, "town", "entry", out reason), "a second travel while one is loading");
                Assert.True(TestGame.Wait(() => player.Shard.Area == "forest"));
            }
        }
    }
}
