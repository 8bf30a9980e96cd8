using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SelroFen.AccountServer;
using SelroFen.Audio;
using SelroFen.Host;
using SelroFen.Localization;
using SelroFen.UI;
using SelroFen.Visuals;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace SelroFen.Tests
{
    /// <summary>Jobs 25-27: the settings window and language, the tutorial and glossary, the minimap and map markers.</summary>
    public sealed class SettingsTutorialAndMapTests
    {
        // ---- Job 25: sound volumes, graphics tier, language ----

        [Fact]
        public void SettingsKeepVolumesAndTierAndLanguageRelabelsTheScreens()
        {
            using TestGame game = TestGame.Start();
            Settings settings = BuildSettings(game);
            LanguageSelector language = TestViews.Build<LanguageSelector>(game.Boot.LoginPanel.transform);
            game.RunUntil(() => false, 3);

            // The start screen's settings button opens the window with the saved volumes.
            settings.View.loginButton.onClick.Invoke();
            Assert.True(settings.View.IsOpen);
            Assert.Equal(0.45f, settings.View.sliders[(int)FeralisAudioBus.Music].value);

            settings.View.sliders[(int)FeralisAudioBus.Music].value = 0.2f;
            Assert.Equal(0.2f, FeralisAudioService.Instance.Volume(FeralisAudioBus.Music));
            Assert.Equal("20%", settings.View.values[(int)FeralisAudioBus.Music].text);
            Assert.Equal(0.8f * 0.2f, FeralisAudioService.Gain(FeralisAudioBus.Music), 4);

            settings.View.graphicsTab.onClick.Invoke();
            Assert.True(settings.View.graphicsPage.activeSelf);
            Assert.False(settings.View.soundPage.activeSelf);
            settings.Graphics.qualityButtons[0].onClick.Invoke();
            Assert.Equal(0, FeralisGraphicsSettings.Instance.Tier);
            Assert.Equal(0, QualitySettings.GetQualityLevel());
            Assert.True(settings.Graphics.qualityMarkers[0].enabled);
            Assert.False(settings.Graphics.qualityMarkers[1].enabled);
            settings.Graphics.syncButton.onClick.Invoke();
            Assert.Equal(-1, Application.targetFrameRate);
            Assert.False(settings.Graphics.frameButtons[0].interactable);
            settings.View.close.onClick.Invoke();
            Assert.False(settings.View.IsOpen);

            JObject prefs = JObject.Parse(File.ReadAllText(Path.Combine(game.DataPath, "playerprefs.json")));
            Assert.Equal(0.2f, (float)prefs["Feralis.Audio.Music"]);
            Assert.Equal(0, (int)prefs["Feralis.Graphics.Quality"]);
            Assert.Equal(1, (int)prefs["Feralis.Graphics.VSync"]);

            // Each language button re-labels the screens and is saved.
            Button languageButton(string field) => SerializedFields.Get<Button>(language, field);
            TMP_Text refresh = game.Boot.RefreshButton.GetComponentInChildren<TMP_Text>(true);
            languageButton("englishButton").onClick.Invoke();
            Assert.Equal("SETTINGS", settings.View.title.text);
            Assert.Equal("Refresh", refresh.text);
            Assert.True(SerializedFields.Get<Image>(language, "englishSelected").enabled);
            languageButton("spanishButton").onClick.Invoke();
            Assert.Equal("CONFIGURACION", settings.View.title.text);
            Assert.Equal("Actualizar", refresh.text);
            Assert.Equal("Musica", settings.View.labels[(int)FeralisAudioBus.Music].text);
            Assert.False(SerializedFields.Get<Image>(language, "englishSelected").enabled);
            prefs = JObject.Parse(File.ReadAllText(Path.Combine(game.DataPath, "playerprefs.json")));
            Assert.Equal((int)GameLanguage.Spanish, (int)prefs["MonbudRealms.Language"]);

            // Reopening the game brings the volumes and the tier back.
            using TestGame again = game.Restart();
            BuildSettings(again);
            again.RunUntil(() => false, 3);
            Assert.Equal(0.2f, FeralisAudioService.Instance.Volume(FeralisAudioBus.Music));
            Assert.Equal(0, FeralisGraphicsSettings.Instance.Tier);
            Assert.True(FeralisGraphicsSettings.Instance.VSync);
        }

        // ---- Job 26: tutorial and glossary ----

        [Fact]
        public void TutorialInvitationStepsThroughItsChaptersAndTheGlossaryListsCreaturesAndItems()
        {
            using AccountService accounts = StartAccounts();
            using TestGame game = TestGame.Start();
            Settings settings = BuildSettings(game);
            TutorialCoordinator coordinator = TestViews.Build<TutorialCoordinator>(game.Boot.Canvas.transform);
            AdventureGlossaryView glossary = TestViews.Build<AdventureGlossaryView>(game.Boot.Canvas.transform);
            TutorialSceneView guide = null;
            void Fill(Scene scene, LoadSceneMode mode)
            {
                if (scene.name != TutorialCoordinator.SceneName) return;
                var root = new GameObject("TutorialCanvas", typeof(RectTransform));
                SceneManager.MoveGameObjectToScene(root, scene);
                guide = TestViews.Build<TutorialSceneView>(root.transform, view =>
                {
                    SerializedFields.Set(view, "catalog", TutorialChapters());
                    TestViews.FillArray(view, "cards", 2);
                    TestViews.FillArray(view, "cardLabels", 2);
                    TestViews.FillArray(view, "cardIcons", 2);
                });
            }
            SceneManager.sceneLoaded += Fill;
            try
            {
                LocalizationService.SetEnglish();
                game.LogIn();
                game.HostNewWorld("Guide World");
                TMP_Text title = SerializedFields.Get<TMP_Text>(coordinator, "title");

                // The world's first minutes bring the invitation, once per account.
                Assert.True(TestGame.Wait(() => coordinator.IsOpen), "no tutorial invitation");
                Assert.Equal("YOUR ADVENTURE STARTS HERE", title.text);
                SerializedFields.Get<Button>(coordinator, "primary").onClick.Invoke();
                Assert.True(TestGame.Wait(() => guide != null && SceneManager.GetSceneByName(TutorialCoordinator.SceneName).isLoaded));
                Assert.Equal(SelroFen.Inputs.GameInputProfile.HelpPanel, SelroFen.Inputs.GameInputContext.Current);
                TMP_Text progress = SerializedFields.Get<TMP_Text>(guide, "progress");
                TMP_Text detail = SerializedFields.Get<TMP_Text>(guide, "detailTitle");
                Button next = SerializedFields.Get<Button>(guide, "next");
                Assert.Equal("01 / 02", progress.text);
                Assert.Equal("Move", detail.text);
                Assert.False(SerializedFields.Get<Button>(guide, "previous").interactable);
                next.onClick.Invoke();
                Assert.Equal("Talk", detail.text);
                next.onClick.Invoke();
                Assert.Equal("02 / 02", progress.text);
                Assert.Equal("Feed", detail.text);
                next.onClick.Invoke();
                Assert.Equal("Finish guide", SerializedFields.Get<TMP_Text>(guide, "nextLabel").text);
                next.onClick.Invoke();
                Assert.True(TestGame.Wait(() => !coordinator.IsOpen && !SceneManager.GetSceneByName(TutorialCoordinator.SceneName).isLoaded));
                Assert.Equal(SelroFen.Inputs.GameInputProfile.Gameplay, SelroFen.Inputs.GameInputContext.Current);
                game.RunUntil(() => false, 30);
                Assert.False(coordinator.IsOpen);

                // Escape opens the settings; help leads to the glossary.
                Press(Key.Escape);
                Assert.True(settings.View.IsOpen);
                settings.View.helpTab.onClick.Invoke();
                settings.View.glossaryButton.onClick.Invoke();
                Assert.True(glossary.IsOpen);
                Assert.False(settings.View.IsOpen);
                SelroFen.Items.WorldItemCatalog items = Resources.Load<SelroFen.Items.WorldItemCatalog>("Items/WorldItemCatalog");
                Assert.Equal(items.definitions.Length, glossary.VisibleCount);
                Assert.Equal(items.definitions.Length + " entries", glossary.count.text);
                Assert.Equal(glossary.rows[0].title.text, glossary.entryTitle.text);

                glossary.feralisTab.onClick.Invoke();
                Assert.Equal(8, glossary.VisibleCount);
                Assert.Equal("Emberpup", glossary.rows[0].title.text);
                Assert.Equal("Emberpup", glossary.entryTitle.text);
                Assert.True(glossary.statsRoot.activeSelf);
                glossary.category.onClick.Invoke();
                Assert.Equal("Type: Normal", glossary.category.GetComponentInChildren<TMP_Text>(true).text);
                Assert.Equal(7, glossary.VisibleCount);
                glossary.category.onClick.Invoke();
                Assert.Equal(1, glossary.VisibleCount);
                Assert.Equal("feralis:6", glossary.SelectedKey);
                glossary.category.onClick.Invoke();
                glossary.search.text = "ripple";
                game.RunUntil(() => false, 15);
                Assert.Equal(1, glossary.VisibleCount);
                Assert.Equal("feralis:2", glossary.SelectedKey);
                glossary.close.onClick.Invoke();
                Assert.False(glossary.IsOpen);
                Assert.True(settings.View.IsOpen);
            }
            finally
            {
                SceneManager.sceneLoaded -= Fill;
            }
        }

        // ---- Job 27: minimap and map markers ----

        [Fact]
        public void MinimapAndMapMarkThePlayerNpcsPortalsAndMissionTargetsAsTheyAreRegistered()
        {
            using AccountService accounts = StartAccounts();
            using TestGame game = TestGame.Start();
            Transform hud = game.Boot.GameplayHud.transform;
            BuildMapHud(hud);
            game.LogIn();
            PlayerShardController player = game.HostNewWorld("Map World");
            Scene town = player.gameObject.scene;
            Transform minimap = hud.Find("MiniMap/MinimapImage/MinimapIconOverlay");
            Transform fullMap = hud.Find("Map/Map/FullMapIconOverlay");
            MinimapIcon Icon(string name) => MinimapIcon.ActiveIcons.FirstOrDefault(i => i.name == name);
            Image Marker(Transform overlay, GameObject target) =>
                overlay == null ? null : overlay.GetComponentsInChildren<Image>().FirstOrDefault(i => i.name == "MapIcon_" + target.name);

            // The player and the area's compass points are marked from the start.
            Assert.True(TestGame.Wait(() => (minimap = hud.Find("MiniMap/MinimapImage/MinimapIconOverlay")) != null
                && Marker(minimap, player.gameObject) != null && Icon("AtlasPoint_town_fountain") != null
                && Marker(minimap, Icon("AtlasPoint_town_fountain").gameObject) != null, 5), "no player or portal marker on the minimap");
            Assert.Equal(MinimapIconKind.Player, player.GetComponent<MinimapIcon>().Kind);
            Assert.Equal(MinimapIconKind.Portal, Icon("AtlasPoint_town_fountain").Kind);
            TMP_Text coords = hud.Find("MiniMap/Coords").GetComponent<TMP_Text>();
            Assert.True(TestGame.Wait(() => coords.text == "0,-4", 1), "the minimap shows no coordinates: " + coords.text);

            // An NPC placed into the area is marked; a visit location only once a mission leads there.
            GameObject guide = Place(town, "npc_guide", player.transform.position + Vector3.right, typeof(SelroFen.Missions.MissionNpcTarget));
            GameObject lookout = Place(town, "forest_lookout", player.transform.position + new Vector3(0f, 0f, 12f),
                typeof(BoxCollider), typeof(SelroFen.Missions.MissionLocationTrigger), typeof(SelroFen.Missions.MissionLocationClientVisual));
            Assert.True(TestGame.Wait(() => Marker(minimap, guide) != null, 3), "no NPC marker");
            Assert.Equal(MinimapIconKind.Npc, guide.GetComponent<MinimapIcon>().Kind);
            game.RunUntil(() => false, 30);
            Assert.Null(Marker(minimap, lookout));
            player.RequestNpcMissionAccept("npc_guide", "mission_visit_lookout");
            Assert.True(TestGame.Wait(() => Marker(minimap, lookout) != null, 3), "no mission target marker");
            Assert.Equal(MinimapIconKind.Mission, lookout.GetComponent<MinimapIcon>().Kind);

            // M opens the map with the same markers, and closes it again.
            Press(Key.M);
            Assert.True(MinimapController.Instance.IsFullMapOpen);
            Assert.True(TestGame.Wait(() => new[] { player.gameObject, guide, lookout, Icon("AtlasPoint_entry").gameObject }
                .All(target => Marker(fullMap, target) != null), 3), "the map lacks markers");
            Press(Key.M);
            Assert.False(MinimapController.Instance.IsFullMapOpen);
        }

        /// <summary>The HUD's minimap corner and map panel, named as MinimapController finds them.</summary>
        static void BuildMapHud(Transform hud)
        {
            Transform Make(Transform parent, string path)
            {
                foreach (string name in path.Split('/'))
                {
                    Transform child = parent.Find(name);
                    if (child == null)
                    {
                        child = new GameObject(name, typeof(RectTransform)).transform;
                        child.SetParent(parent, false);
                    }
                    parent = child;
                }
                return parent;
            }
            ((RectTransform)Make(hud, "MiniMap/MinimapImage")).sizeDelta = new Vector2(200f, 200f);
            Make(hud, "MiniMap/Coords").gameObject.AddComponent<TextMeshProUGUI>();
            foreach (string button in new[] { "MiniMap/PlusButton", "MiniMap/MinusButton", "MiniMap/MapButton", "Map/ZoomIn", "Map/ZoomOut", "Map/Buttons/Volver" })
                Make(hud, button).gameObject.AddComponent<Button>();
            ((RectTransform)Make(hud, "Map/Map")).sizeDelta = new Vector2(900f, 600f);
            Make(hud, "Map/Coords").gameObject.AddComponent<TextMeshProUGUI>();
        }

        static GameObject Place(Scene scene, string name, Vector3 at, params Type[] components)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            go.transform.position = at;
            foreach (Type type in components) go.AddComponent(type);
            SceneManager.MoveGameObjectToScene(go, scene);
            if (go.GetComponent<SelroFen.Missions.MissionNpcTarget>() is SelroFen.Missions.MissionNpcTarget npc) SerializedFields.Set(npc, "npcId", name);
            if (go.GetComponent<SelroFen.Missions.MissionLocationTrigger>() is SelroFen.Missions.MissionLocationTrigger location) SerializedFields.Set(location, "locationId", name);
            go.SetActive(true);
            return go;
        }

        /// <summary>The tutorial catalog the tutorial scene's view holds: two chapters of two cards.</summary>
        static TutorialCatalog TutorialChapters()
        {
            TutorialCard Card(string es, string en) => new TutorialCard { title = new TutorialCopy(es, en), body = new TutorialCopy(es + ".", en + "."), control = "W" };
            TutorialCatalog catalog = ScriptableObject.CreateInstance<TutorialCatalog>();
            catalog.chapters = new[]
            {
                new TutorialChapter { title = new TutorialCopy("Primeros pasos", "First steps"), summary = new TutorialCopy("", "Walk"), cards = new[] { Card("Moverse", "Move"), Card("Hablar", "Talk") } },
                new TutorialChapter { title = new TutorialCopy("Tu Feralis", "Your Feralis"), summary = new TutorialCopy("", "Care"), cards = new[] { Card("Alimentar", "Feed"), Card("Curar", "Heal") } }
            };
            return catalog;
        }

        static int s_Port = 47620;

        static AccountService StartAccounts()
        {
            var accounts = new AccountService(s_Port++);
            accounts.Start();
            Environment.SetEnvironmentVariable("FERALIS_AUTH_BASE_URL", accounts.BaseUrl);
            return accounts;
        }

        static void Press(Key key)
        {
            Keyboard.current[key].Press();
            PlayerLoop.Frame();
            Keyboard.current[key].Release();
            PlayerLoop.Frame();
        }

        sealed class Settings
        {
            public FeralisAudioSettingsView View;
            public FeralisGraphicsSettingsView Graphics;
        }

        /// <summary>The audio service of the boot scene and the settings window with its graphics page, on the canvas.</summary>
        static Settings BuildSettings(TestGame game)
        {
            new GameObject("FeralisAudio").AddComponent<FeralisAudioService>();
            var settings = new Settings();
            settings.View = TestViews.Build<FeralisAudioSettingsView>(game.Boot.Canvas.transform);
            settings.Graphics = TestViews.Build<FeralisGraphicsSettingsView>(settings.View.graphicsPage.transform, view =>
            {
                TestViews.FillArray(view, "qualityButtons", 3);
                TestViews.FillArray(view, "qualityMarkers", 3);
                TestViews.FillArray(view, "frameButtons", 4);
            });
            return settings;
        }
    }
}
