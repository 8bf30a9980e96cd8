/*
 * Drives the booted game through its own buttons, keys and pointer events, and checks what each
 * action leaves behind. The areas covered are the settings window (volumes, graphics tier, frame
 * limit, vsync and language, saved to playerprefs.json and restored on restart), the tutorial
 * invitation and its guide scene, the glossary's tabs, filters and search, and the minimap and
 * full map markers. Each test starts its own TestGame inside a using block. Singletons such as
 * FeralisAudioService.Instance, MinimapController.Instance and the LocalizationService language
 * are shared, so tests that read text set the language first. Place, Press, Guide and Boot are the
 * shared helpers.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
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
    /// <summary>The settings window and language, the tutorial and glossary, the minimap and map markers.</summary>
    public sealed class SettingsTutorialAndMapTests
    {
        // ---- Sound volumes, graphics tier, language ----

        [Fact]
        public void SettingsKeepVolumesAndTierAndLanguageRelabelsTheScreens()
        {
            using TestGame game = TestGame.Start();
            // Settings pairs the boot scene's audio window with its graphics page, so each step
            // can reach both through one local.
            Settings settings = Boot(game);
            LanguageSelector language = game.Boot.LanguageSelector;
            // The condition never holds, so only the frame count bounds this: the start screen
            // gets three frames to settle before its buttons are used.
            game.RunUntil(() => false, 3);

            // The start screen's settings button opens the window with the saved volumes.
            settings.View.loginButton.onClick.Invoke();
            Assert.True(settings.View.IsOpen);
            // The music slider opens at the volume the service already holds, 0.45 here, not at a
            // default of its own.
            Assert.Equal(0.45f, settings.View.sliders[(int)FeralisAudioBus.Music].value);

            // Assigning the slider value fires its change listener. That listener writes through
            // to the audio service and relabels the row as a percentage: 0.2 shows as "20%".
            settings.View.sliders[(int)FeralisAudioBus.Music].value = 0.2f;
            Assert.Equal(0.2f, FeralisAudioService.Instance.Volume(FeralisAudioBus.Music));
            Assert.Equal("20%", settings.View.values[(int)FeralisAudioBus.Music].text);
            // The bus gain is the bus volume scaled by a further 0.8, so 0.2 gives 0.16. The
            // comparison holds to 4 decimals to absorb float rounding.
            Assert.Equal(0.8f * 0.2f, FeralisAudioService.Gain(FeralisAudioBus.Music), 4);

            settings.View.graphicsTab.onClick.Invoke();
            // The tabs swap pages, so only the graphics page stays active.
            Assert.True(settings.View.graphicsPage.activeSelf);
            Assert.False(settings.View.soundPage.activeSelf);
            // Tier 0 is applied both to the settings object and to Unity's quality level, and only
            // the pressed button's marker stays lit.
            settings.Graphics.qualityButtons[0].onClick.Invoke();
            Assert.Equal(0, FeralisGraphicsSettings.Instance.Tier);
            Assert.Equal(0, QualitySettings.GetQualityLevel());
            Assert.True(settings.Graphics.qualityMarkers[0].enabled);
            Assert.False(settings.Graphics.qualityMarkers[1].enabled);
            // With vsync on, targetFrameRate becomes -1 (no cap) and the frame-limit buttons turn
            // non-interactive, since a limit has no effect then.
            settings.Graphics.syncButton.onClick.Invoke();
            Assert.Equal(-1, Application.targetFrameRate);
            Assert.False(settings.Graphics.frameButtons[0].interactable);
            settings.View.close.onClick.Invoke();
            Assert.False(settings.View.IsOpen);

            // The file on disk is read back to prove the values were written out, not just held in
            // memory. VSync is stored as 1 for on.
            JObject prefs = JObject.Parse(File.ReadAllText(Path.Combine(game.DataPath, "playerprefs.json")));
            Assert.Equal(0.2f, (float)prefs["Feralis.Audio.Music"]);
            Assert.Equal(0, (int)prefs["Feralis.Graphics.Quality"]);
            Assert.Equal(1, (int)prefs["Feralis.Graphics.VSync"]);

            // Each language button re-labels the screens and is saved.
            Button languageButton(string field) => SerializedFields.Get<Button>(language, field);
            // includeInactive is true so the label is found even if the refresh button is hidden
            // on the start screen.
            TMP_Text refresh = game.Boot.RefreshButton.GetComponentInChildren<TMP_Text>(true);
            // English is picked first so the switch to Spanish that follows is an observable
            // change of every label.
            languageButton("englishButton").onClick.Invoke();
            Assert.Equal("SETTINGS", settings.View.title.text);
            Assert.Equal("Refresh", refresh.text);
            Assert.True(SerializedFields.Get<Image>(language, "englishSelected").enabled);
            languageButton("spanishButton").onClick.Invoke();
            // One language press relabels the settings title, the start screen's refresh label and
            // the audio row labels together, and moves the selected marker.
            Assert.Equal("CONFIGURACION", settings.View.title.text);
            Assert.Equal("Actualizar", refresh.text);
            Assert.Equal("Musica", settings.View.labels[(int)FeralisAudioBus.Music].text);
            Assert.False(SerializedFields.Get<Image>(language, "englishSelected").enabled);
            prefs = JObject.Parse(File.ReadAllText(Path.Combine(game.DataPath, "playerprefs.json")));
            // The language is saved under its own key as the integer value of GameLanguage.
            Assert.Equal((int)GameLanguage.Spanish, (int)prefs["MonbudRealms.Language"]);

            // Reopening the game brings the volumes and the tier back.
            using TestGame again = game.Restart();
            again.RunUntil(() => false, 3);
            Assert.Equal(0.2f, FeralisAudioService.Instance.Volume(FeralisAudioBus.Music));
            Assert.Equal(0, FeralisGraphicsSettings.Instance.Tier);
            // VSync comes back on from the stored 1.
            Assert.True(FeralisGraphicsSettings.Instance.VSync);
        }

        // ---- Tutorial and glossary ----

        [Fact]
        public void TutorialInvitationStepsThroughItsChaptersAndTheGlossaryListsCreaturesAndItems()
        {
            using TestGame game = TestGame.Start();
            Settings settings = Boot(game);
            TutorialCoordinator coordinator = game.Boot.Tutorial;
            AdventureGlossaryView glossary = game.Boot.Glossary;
            // The language is shared static state, so English is set before any text is compared.
            LocalizationService.SetEnglish();
            game.LogIn();
            game.HostNewWorld("Guide World");
            TMP_Text title = SerializedFields.Get<TMP_Text>(coordinator, "title");

            // The world's first minutes bring the invitation, once per account, after the tamer is chosen.
            game.RunUntil(() => false, 60);
            // Sixty frames in the world bring no invitation while the tamer is still unchosen.
            Assert.False(coordinator.IsOpen);
            game.ChooseFirstTamer();
            // Wait returns false on timeout rather than throwing, so the assertion message names
            // what was missing.
            Assert.True(TestGame.Wait(() => coordinator.IsOpen), "no tutorial invitation");
            Assert.Equal("YOUR ADVENTURE STARTS HERE", title.text);
            // The primary button accepts the invitation and loads the tutorial scene. Guide()
            // returns null until that scene is loaded, so the wait polls it.
            SerializedFields.Get<Button>(coordinator, "primary").onClick.Invoke();
            TutorialSceneView guide = null;
            Assert.True(TestGame.Wait(() => (guide = Guide()) != null));
            // While the guide is open, the input context switches to the help panel profile, so
            // gameplay keys stop acting.
            Assert.Equal(SelroFen.Inputs.GameInputProfile.HelpPanel, SelroFen.Inputs.GameInputContext.Current);
            TMP_Text progress = SerializedFields.Get<TMP_Text>(guide, "progress");
            TMP_Text detail = SerializedFields.Get<TMP_Text>(guide, "detailTitle");
            Button next = SerializedFields.Get<Button>(guide, "next");
            // progress counts chapters out of five, while detailTitle follows single cards. Two
            // presses of next go from Move to Talk in chapter 1, then into chapter 2.
            Assert.Equal("01 / 05", progress.text);
            Assert.Equal("Move", detail.text);
            Assert.False(SerializedFields.Get<Button>(guide, "previous").interactable);
            next.onClick.Invoke();
            Assert.Equal("Talk", detail.text);
            next.onClick.Invoke();
            Assert.Equal("02 / 05", progress.text);
            Assert.Equal("Your team", detail.text);
            // Seven more cards to the last one, which finishes the guide.
            for (int card = 0; card < 7; card++) next.onClick.Invoke();
            Assert.Equal(("05 / 05", "Map"), (progress.text, detail.text));
            Assert.Equal("Finish guide", SerializedFields.Get<TMP_Text>(guide, "nextLabel").text);
            next.onClick.Invoke();
            // Finishing both closes the coordinator and unloads the tutorial scene, and the wait
            // needs both.
            Assert.True(TestGame.Wait(() => !coordinator.IsOpen && !SceneManager.GetSceneByName(TutorialCoordinator.SceneName).isLoaded));
            Assert.Equal(SelroFen.Inputs.GameInputProfile.Gameplay, SelroFen.Inputs.GameInputContext.Current);
            // Thirty more frames check that the invitation does not come back once it has been
            // answered.
            game.RunUntil(() => false, 30);
            Assert.False(coordinator.IsOpen);

            // Escape first closes the inventory the HUD shows from the start, then opens the
            // settings; help leads to the glossary.
            Assert.True(SelroFen.Inputs.GameInputContext.IsInventoryPanelOpen);
            // Escape is layered: the first press closes the open inventory panel and the second
            // opens the settings.
            Press(Key.Escape);
            Assert.False(SelroFen.Inputs.GameInputContext.IsInventoryPanelOpen);
            Assert.False(settings.View.IsOpen);
            Press(Key.Escape);
            Assert.True(settings.View.IsOpen);
            settings.View.helpTab.onClick.Invoke();
            settings.View.glossaryButton.onClick.Invoke();
            Assert.True(glossary.IsOpen);
            Assert.False(settings.View.IsOpen);
            // The items tab shows one row per definition in the catalog loaded from Resources, and
            // the first row is selected on opening.
            SelroFen.Items.WorldItemCatalog items = Resources.Load<SelroFen.Items.WorldItemCatalog>("Items/WorldItemCatalog");
            Assert.Equal(items.definitions.Length, glossary.VisibleCount);
            Assert.Equal(items.definitions.Length + " entries", glossary.count.text);
            Assert.Equal(glossary.rows[0].title.text, glossary.entryTitle.text);

            glossary.feralisTab.onClick.Invoke();
            // Switching to the creature tab shows 8 entries and selects its first row, Emberpup,
            // with the stats block shown.
            Assert.Equal(8, glossary.VisibleCount);
            Assert.Equal("Emberpup", glossary.rows[0].title.text);
            Assert.Equal("Emberpup", glossary.entryTitle.text);
            Assert.True(glossary.statsRoot.activeSelf);
            // Each press of the category button moves to the next filter: the first shows "Type:
            // Normal" with 7 entries, and the second leaves only feralis:6. The third press moves
            // on again before the search is tried.
            glossary.category.onClick.Invoke();
            Assert.Equal("Type: Normal", glossary.category.GetComponentInChildren<TMP_Text>(true).text);
            Assert.Equal(7, glossary.VisibleCount);
            glossary.category.onClick.Invoke();
            Assert.Equal(1, glossary.VisibleCount);
            Assert.Equal("feralis:6", glossary.SelectedKey);
            glossary.category.onClick.Invoke();
            glossary.search.text = "ripple";
            // The search text is not applied in the same call, so frames run before the count is
            // read. "ripple" leaves only feralis:2.
            game.RunUntil(() => false, 15);
            Assert.Equal(1, glossary.VisibleCount);
            Assert.Equal("feralis:2", glossary.SelectedKey);
            // Closing the glossary returns to the settings window it was opened from.
            glossary.close.onClick.Invoke();
            Assert.False(glossary.IsOpen);
            Assert.True(settings.View.IsOpen);
        }

        // ---- Minimap and map markers ----

        [Fact]
        public void MinimapAndMapMarkThePlayerNpcsPortalsAndMissionTargetsAsTheyAreRegistered()
        {
            using TestGame game = TestGame.Start();
            Transform hud = game.Boot.GameplayHud.transform;
            game.LogIn();
            // FirstVisit chooses the tamer and puts off the tutorial, so no invitation covers the
            // HUD during the checks.
            PlayerShardController player = game.HostNewWorld("Map World");
            game.FirstVisit();
            Scene town = player.gameObject.scene;
            // These overlays may not exist yet. The minimap overlay is looked up again inside the
            // wait, and the full map one is read later, after M opens it.
            Transform minimap = hud.Find("MiniMap/MinimapImage/MinimapIconOverlay");
            Transform fullMap = hud.Find("Map/Map/FullMapIconOverlay");
            // Finds an icon by GameObject name among the currently active MinimapIcon instances,
            // or null.
            MinimapIcon Icon(string name) => MinimapIcon.ActiveIcons.FirstOrDefault(i => i.name == name);
            // Markers are Image children named "MapIcon_" plus the target's name. A null overlay
            // gives null, so it can sit inside a wait.
            Image Marker(Transform overlay, GameObject target) =>
                overlay == null ? null : overlay.GetComponentsInChildren<Image>().FirstOrDefault(i => i.name == "MapIcon_" + target.name);

            // The player and the area's compass points are marked from the start.
            Assert.True(TestGame.Wait(() => (minimap = hud.Find("MiniMap/MinimapImage/MinimapIconOverlay")) != null
                && Marker(minimap, player.gameObject) != null && Icon("AtlasPoint_town_fountain") != null
                && Marker(minimap, Icon("AtlasPoint_town_fountain").gameObject) != null, 5), "no player or portal marker on the minimap");
            // The player and atlas points get their icons without any setup here, with kinds
            // Player and Portal.
            Assert.Equal(MinimapIconKind.Player, player.GetComponent<MinimapIcon>().Kind);
            Assert.Equal(MinimapIconKind.Portal, Icon("AtlasPoint_town_fountain").Kind);
            TMP_Text coords = hud.Find("MiniMap/Coords").GetComponent<TMP_Text>();
            // The coordinates text shows the player's spot as "0,-4" within a second.
            Assert.True(TestGame.Wait(() => coords.text == "0,-4", 1), "the minimap shows no coordinates: " + coords.text);

            // An NPC placed into the area is marked; a visit location only once a mission leads there.
            GameObject guide = Place(town, "npc_guide", player.transform.position + Vector3.right, typeof(SelroFen.Missions.MissionNpcTarget));
            GameObject lookout = Place(town, "forest_lookout", player.transform.position + new Vector3(0f, 0f, 12f),
                typeof(BoxCollider), typeof(SelroFen.Missions.MissionLocationTrigger), typeof(SelroFen.Missions.MissionLocationClientVisual));
            Assert.True(TestGame.Wait(() => Marker(minimap, guide) != null, 3), "no NPC marker");
            Assert.Equal(MinimapIconKind.Npc, guide.GetComponent<MinimapIcon>().Kind);
            game.RunUntil(() => false, 30);
            // Thirty frames pass and the visit location still has no marker: without a mission
            // that targets it, it stays unmarked.
            Assert.Null(Marker(minimap, lookout));
            // Accepting the visit mission from the guide makes the lookout a target, and its icon
            // turns up with the Mission kind.
            player.RequestNpcMissionAccept("npc_guide", "mission_visit_lookout");
            Assert.True(TestGame.Wait(() => Marker(minimap, lookout) != null, 3), "no mission target marker");
            Assert.Equal(MinimapIconKind.Mission, lookout.GetComponent<MinimapIcon>().Kind);

            // M opens the map with the same markers, and closes it again.
            Press(Key.M);
            Assert.True(MinimapController.Instance.IsFullMapOpen);
            // The full map draws the same markers as the minimap, plus the AtlasPoint_entry point.
            Assert.True(TestGame.Wait(() => new[] { player.gameObject, guide, lookout, Icon("AtlasPoint_entry").gameObject }
                .All(target => Marker(fullMap, target) != null), 3), "the map lacks markers");
            Press(Key.M);
            Assert.False(MinimapController.Instance.IsFullMapOpen);
        }

        [Fact]
        public void MapMarkersFollowVisibilityFloorsZoomAndGuides()
        {
            using TestGame game = TestGame.Start();
            Transform hud = game.Boot.GameplayHud.transform;
            game.LogIn();
            PlayerShardController player = game.HostNewWorld("Guide Map World");
            game.FirstVisit();
            GameObject guide = Place(player.gameObject.scene, "npc_guide", player.transform.position + Vector3.right, typeof(SelroFen.Missions.MissionNpcTarget));
            Transform minimap = null;
            // Reads the guide's marker from any overlay by its fixed name; there is no null check,
            // so the overlay must exist.
            Image Marker(Transform overlay) => overlay.GetComponentsInChildren<Image>().FirstOrDefault(i => i.name == "MapIcon_npc_guide");
            // The minimap is captured here for the whole test, once the guide's marker has
            // appeared.
            Assert.True(TestGame.Wait(() => (minimap = hud.Find("MiniMap/MinimapImage/MinimapIconOverlay")) != null && Marker(minimap) != null, 5));
            MinimapIcon icon = guide.GetComponent<MinimapIcon>();

            // A hidden icon, one on another floor and one out of view show no marker; zooming out brings it in.
            icon.SetVisible(false);
            PlayerLoop.Frame();
            Assert.Null(Marker(minimap));
            icon.SetVisible(true);
            // Sixty units up puts the guide on another floor, which also hides its marker.
            guide.transform.position += Vector3.up * 60f;
            PlayerLoop.Frame();
            Assert.Null(Marker(minimap));
            // Seventy units sideways is out of view at the current zoom.
            guide.transform.position = player.transform.position + new Vector3(70f, 0f, 0f);
            PlayerLoop.Frame();
            Assert.Null(Marker(minimap));
            Button plus = hud.Find("MiniMap/PlusButton").GetComponent<Button>(), minus = hud.Find("MiniMap/MinusButton").GetComponent<Button>();
            // Three minus presses reach the widest zoom, which disables minus and brings the
            // 70-unit guide into view.
            for (int i = 0; i < 3; i++) minus.onClick.Invoke();
            Assert.False(minus.interactable);
            PlayerLoop.Frame();
            Assert.NotNull(Marker(minimap));
            // Twelve plus presses go at least as far as the closest zoom: plus ends disabled and
            // minus is enabled again.
            for (int i = 0; i < 12; i++) plus.onClick.Invoke();
            Assert.False(plus.interactable);
            Assert.True(minus.interactable);

            // A disabled icon loses its marker.
            guide.SetActive(false);
            game.RunUntil(() => false, 30);
            Assert.Null(minimap.Find("MapIcon_npc_guide"));
            guide.SetActive(true);
            // The guide is put back next to the player for the map guide steps.
            guide.transform.position = player.transform.position + Vector3.right;

            // A guide to a marker ends with the marker clicked, or with nothing when the map is closed.
            MinimapIcon chosen = null;
            int finished = 0;
            // OpenGuideTo returns true, opens the full map in the map panel input profile and
            // records the callback, which fires once with the picked icon.
            Assert.True(MinimapController.Instance.OpenGuideTo(icon, target => { chosen = target; finished++; }));
            Assert.Equal(SelroFen.Inputs.GameInputProfile.MapPanel, SelroFen.Inputs.GameInputContext.Current);
            Transform fullMap = hud.Find("Map/Map/FullMapIconOverlay");
            PlayerLoop.Frame();
            Assert.NotNull(Marker(fullMap));
            // A left-button pointer event on the marker's event target stands for a click. It
            // calls the callback with the icon once and closes the map.
            Marker(fullMap).GetComponent<MapIconEventTarget>().Select(new UnityEngine.EventSystems.PointerEventData(game.Boot.EventSystem) { button = UnityEngine.EventSystems.PointerEventData.InputButton.Left });
            Assert.Equal((1, icon), (finished, chosen));
            Assert.False(MinimapController.Instance.IsFullMapOpen);
            Assert.True(MinimapController.Instance.OpenGuideTo(icon, target => { chosen = target; finished++; }));
            // Escape also ends the guide, calling the callback with null. That raises finished to
            // 2 and returns input to gameplay.
            Press(Key.Escape);
            Assert.Equal(2, finished);
            Assert.Null(chosen);
            Assert.False(MinimapController.Instance.IsFullMapOpen);
            Assert.Equal(SelroFen.Inputs.GameInputProfile.Gameplay, SelroFen.Inputs.GameInputContext.Current);
        }

        /// <summary>
        /// Adds the given components and sets the mission ids from the name while the object is
        /// inactive. This way, anything the components do on enable sees the right id and the
        /// target scene.
        /// </summary>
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

        [Fact]
        public void TutorialStepsBackAcrossChaptersAndPagesItsChapterList()
        {
            using TestGame game = TestGame.Start();
            LocalizationService.SetEnglish();
            game.RunUntil(() => false, 3);
            // The start screen's settings lead to the help page and the tutorial.
            game.Boot.Settings.loginButton.onClick.Invoke();
            game.Boot.Settings.helpTab.onClick.Invoke();
            game.Boot.Settings.tutorialButton.onClick.Invoke();
            TutorialSceneView guide = null;
            Assert.True(TestGame.Wait(() => (guide = Guide()) != null), "the tutorial scene shows no guide");
            // Reads serialized fields of the loaded guide by name.
            T Field<T>(string name) => SerializedFields.Get<T>(guide, name);
            Button[] chapters = Field<Button[]>("chapters");
            TMP_Text page = Field<TMP_Text>("chapterPage"), progress = Field<TMP_Text>("progress");

            // The chapter list is paged. On page one, previous is disabled; on page two, next is
            // disabled.
            Assert.Equal("1 / 2", page.text);
            Assert.False(Field<Button>("chapterPrevious").interactable);
            Field<Button>("chapterNext").onClick.Invoke();
            Assert.Equal("2 / 2", page.text);
            // Page two holds only chapter 5, so only the first of its four chapter buttons stays
            // active.
            Assert.Equal("05   The world", Field<TMP_Text[]>("chapterLabels")[0].text);
            Assert.Equal(new[] { true, false, false, false }, chapters.Select(c => c.gameObject.activeSelf));
            Assert.False(Field<Button>("chapterNext").interactable);
            // Picking chapter 5 jumps there. Previous then crosses back into chapter 4, on "Pick
            // up".
            chapters[0].onClick.Invoke();
            Assert.Equal("05 / 05", progress.text);
            Field<Button>("previous").onClick.Invoke();
            Assert.Equal("04 / 05", progress.text);
            Assert.Equal("Pick up", Field<TMP_Text>("detailTitle").text);
            // Choosing the second card and stepping back lands on "Pick up" again.
            Field<Button[]>("cards")[1].onClick.Invoke();
            Field<Button>("previous").onClick.Invoke();
            Assert.Equal("Pick up", Field<TMP_Text>("detailTitle").text);
            // Chapter index 2 shows as "03 / 05". Previewing it also turns the chapter list back
            // to page 1 and shows the "Skills" card.
            guide.PreviewChapter(2, 1);
            Assert.Equal(("03 / 05", "1 / 2", "Skills"), (progress.text, page.text, Field<TMP_Text>("detailTitle").text));
        }

        [Fact]
        public void TutorialInvitesEachAccountOnceAndReportsAMissingScene()
        {
            using TestGame game = TestGame.Start();
            LocalizationService.SetEnglish();
            TutorialCoordinator coordinator = game.Boot.Tutorial;
            game.LogIn();
            game.HostNewWorld("Invited World");
            game.ChooseFirstTamer();
            Assert.True(TestGame.Wait(() => coordinator.IsOpen), "no tutorial invitation");
            // Once invited, the account's preference key is stored as 1, so the invitation is not
            // offered again to that account.
            Assert.Equal(1, PlayerPrefs.GetInt(TutorialCoordinator.PreferenceKey(SelroFen.Auth.AuthState.CurrentSession.AccountId)));
            // The key contains the account id, so accounts do not share the flag.
            Assert.NotEqual(TutorialCoordinator.PreferenceKey("tamer"), TutorialCoordinator.PreferenceKey("rival"));
            // "Not now" closes the invitation. Leaving and resuming the world, then sixty frames,
            // do not bring it back.
            SerializedFields.Get<Button>(coordinator, "secondary").onClick.Invoke();
            Assert.False(coordinator.IsOpen);
            game.LeaveAndResumeWorld();
            game.RunUntil(() => false, 60);
            Assert.False(coordinator.IsOpen);

            // Without the tutorial scene in the build, the guide says so instead of loading.
            SceneManager.SetBuildScenes(GameHost.BuildScenes(GameHost.ReadShippedWorldConfig()).Where(p => !p.Contains(TutorialCoordinator.SceneName)).ToArray());
            // With the scene absent from the build, opening the tutorial shows a message in the
            // coordinator instead of loading anything.
            coordinator.OpenTutorial();
            Assert.True(coordinator.IsOpen);
            Assert.Equal("The tutorial scene is missing from this version.", SerializedFields.Get<TMP_Text>(coordinator, "description").text);
            SerializedFields.Get<Button>(coordinator, "closeButton").onClick.Invoke();
            Assert.False(coordinator.IsOpen);
            // Closing the message returns input to the gameplay profile.
            Assert.Equal(SelroFen.Inputs.GameInputProfile.Gameplay, SelroFen.Inputs.GameInputContext.Current);
        }

        [Fact]
        public void GlossaryFiltersSearchesSortsAndLinksRelatedForms()
        {
            using TestGame game = TestGame.Start();
            LocalizationService.SetEnglish();
            var data = new AdventureGlossaryData();
            // Browse takes a creature-or-item switch, a query, a filter index and a sort index,
            // and only the entry keys are compared.
            string[] Keys(bool feralis, string query, int filter, int sort) => data.Browse(feralis, query, filter, sort).Select(e => e.Key).ToArray();

            // Filter 2 keeps only quest items, and filter 3 only the creature data items, in key
            // order.
            Assert.Equal(new[] { "item:lost_letter" }, Keys(false, "", 2, 0));
            Assert.Equal(new[] { "item:data_emberpup", "item:data_pebbleback", "item:data_rippletail" }, Keys(false, "", 3, 0));
            Assert.DoesNotContain("item:data_emberpup", Keys(false, "", 4, 0));
            // "atlas" matches portal_compass, whose key does not contain it, so search reads more
            // than the key.
            Assert.Equal(new[] { "item:portal_compass" }, Keys(false, "atlas", 0, 0));
            Assert.Equal("item:vigor_elixir", Keys(false, "", 0, 1)[0]);
            Assert.Contains("item:berry_snack", Keys(false, "", 1, 0));
            Assert.DoesNotContain("item:iron_ore", Keys(false, "", 1, 0));
            Assert.Equal(new[] { "feralis:10" }, Keys(true, "10", 0, 0));
            // The query ignores case: "SPROUT" finds both forms. Filter 2 narrows that to the
            // magic one.
            Assert.Equal(new[] { "feralis:5", "feralis:6" }, Keys(true, "SPROUT", 0, 0));
            Assert.Equal(new[] { "feralis:6" }, Keys(true, "sprout", 2, 0));
            // Sort 1 puts vigor_elixir first among items and feralis:20 first among creatures.
            Assert.Equal("feralis:20", Keys(true, "", 0, 1)[0]);
            Assert.Contains("feralis:2", Keys(true, "Water", 0, 0));

            GlossaryEntry Entry(string key) => data.Entries.Single(e => e.Key == key);
            Assert.Equal(new[] { "Food", "Quest", "Consumable", "Material" },
                new[] { "item:berry_snack", "item:lost_letter", "item:healing_potion", "item:iron_ore" }.Select(k => data.Category(Entry(k))));
            Assert.Equal("Data Feralis", data.Category(Entry("item:data_emberpup")));
            // Describe builds an entry's detail blocks and its link to a related entry.
            GlossaryDetails ember = data.Describe(Entry("item:data_emberpup")), crystal = data.Describe(Entry("item:awakening_crystal"));
            // A data item links to the creature it belongs to, so Emberpup's data points at
            // feralis:1.
            Assert.Equal(("ACQUISITION", "feralis:1"), (ember.FirstTitle, ember.RelatedKey));
            Assert.StartsWith("Collect 3 units", ember.SecondBody);
            Assert.EndsWith("Magic awakening:\nSproutling -> Sproutling Bloom | x1", crystal.ThirdBody);
            GlossaryDetails sproutling = data.Describe(Entry("feralis:5")), bloom = data.Describe(Entry("feralis:6"));
            // The normal and magic forms link to each other, each labelled with the other form.
            // The normal form carries four stats.
            Assert.Equal(("feralis:6", "View magic form", 4), (sproutling.RelatedKey, sproutling.RelatedLabel, sproutling.Stats.Length));
            Assert.Equal(("feralis:5", "View normal form"), (bloom.RelatedKey, bloom.RelatedLabel));
            Assert.Equal("Magic", data.Category(Entry("feralis:6")));
            Assert.Equal("Legendary", AdventureGlossaryData.Rarity(SelroFen.Items.ItemRarity.Legendary));
            // Rarity and Element are static but follow the current language.
            LocalizationService.SetSpanish();
            Assert.Equal(("Legendario", "Acero"), (AdventureGlossaryData.Rarity(SelroFen.Items.ItemRarity.Legendary),
                AdventureGlossaryData.Element(SelroFen.Feralis.FeralisElementType.Steel)));
        }

        /// <summary>The guide the tutorial scene holds, once it has loaded.</summary>
        static TutorialSceneView Guide()
        {
            // A scene that was never loaded comes back not loaded, so this returns null until the
            // tutorial scene is in.
            Scene scene = SceneManager.GetSceneByName(TutorialCoordinator.SceneName);
            return scene.isLoaded ? scene.GetRootGameObjects().Select(root => root.GetComponentInChildren<TutorialSceneView>()).FirstOrDefault(view => view != null) : null;
        }

        static void Press(Key key)
        {
            // Press and release are split by a frame each, so the input system sees the key go
            // down and come up on separate frames.
            Keyboard.current[key].Press();
            PlayerLoop.Frame();
            Keyboard.current[key].Release();
            PlayerLoop.Frame();
        }

        [Fact]
        public void SavedSettingsOutsideTheirRangeFallBackAndVSyncLiftsTheFrameLimit()
        {
            using TestGame first = TestGame.Start();
            // Out-of-range values are saved before the restart: 7.5, -2, NaN, a tier of 7, a frame
            // limit of 45 and a sync value of 2.
            PlayerPrefs.SetFloat("Feralis.Audio.Music", 7.5f);
            PlayerPrefs.SetFloat("Feralis.Audio.Ambience", -2f);
            PlayerPrefs.SetFloat("Feralis.Audio.Voices", float.NaN);
            PlayerPrefs.SetInt(FeralisGraphicsSettings.QualityKey, 7);
            PlayerPrefs.SetInt(FeralisGraphicsSettings.FrameKey, 45);
            PlayerPrefs.SetInt(FeralisGraphicsSettings.SyncKey, 2);
            using TestGame game = first.Restart();
            Settings settings = Boot(game);
            LocalizationService.SetEnglish();
            FeralisAudioService audio = FeralisAudioService.Instance;
            FeralisGraphicsSettings graphics = FeralisGraphicsSettings.Instance;

            // Every bus loads a volume within 0..1, listed in enum order; none of the saved 7.5,
            // -2 or NaN survives.
            Assert.Equal(new[] { 0.8f, 1f, 0f, 0.7f, 0.65f, 0.7f }, Enum.GetValues<FeralisAudioBus>().Select(audio.Volume));
            // NaN leaves effects at its 0.65, and 1.5 is clamped to 1.
            audio.SetVolume(FeralisAudioBus.Effects, float.NaN);
            audio.SetVolume(FeralisAudioBus.UI, 1.5f);
            Assert.Equal(0.65f, audio.Volume(FeralisAudioBus.Effects));
            Assert.Equal(1f, audio.Volume(FeralisAudioBus.UI));
            // Tier 7 falls back to 1, frame limit 45 to 60 and sync 2 to off, and Unity's quality,
            // vSyncCount and targetFrameRate follow.
            Assert.Equal((1, 60, false), (graphics.Tier, graphics.FrameLimit, graphics.VSync));
            Assert.Equal((1, 0, 60), (QualitySettings.GetQualityLevel(), QualitySettings.vSyncCount, Application.targetFrameRate));
            // An unknown tier is refused, and the tier stays 1.
            graphics.SetTier(3);
            Assert.Equal(1, graphics.Tier);

            settings.View.loginButton.onClick.Invoke();
            settings.View.graphicsTab.onClick.Invoke();
            // Tier 1 is summarised as "Medium".
            Assert.StartsWith("Medium:", settings.Graphics.summary.text);
            // The first frame button caps at 30.
            settings.Graphics.frameButtons[0].onClick.Invoke();
            Assert.Equal(30, Application.targetFrameRate);
            // Vsync on sets vSyncCount 1 and lifts the cap. Off again restores the chosen 30 and
            // re-enables the frame buttons.
            settings.Graphics.syncButton.onClick.Invoke();
            Assert.Equal((1, -1), (QualitySettings.vSyncCount, Application.targetFrameRate));
            Assert.Equal("On", settings.Graphics.syncValue.text);
            settings.Graphics.syncButton.onClick.Invoke();
            Assert.Equal(30, Application.targetFrameRate);
            Assert.True(settings.Graphics.frameButtons[0].interactable);

            // Quitting asks first, telling what closes when no world is open.
            settings.View.quitButton.onClick.Invoke();
            Assert.True(settings.View.quitConfirmation.activeSelf);
            Assert.StartsWith("Your settings will be saved", settings.View.quitDescription.text);
            settings.View.cancelQuit.onClick.Invoke();
            Assert.False(settings.View.quitConfirmation.activeSelf);
            Assert.True(settings.View.IsOpen);
        }

        [Fact]
        public void LanguageLookupIgnoresCaseAndAccentsAndFallsBackToTheOtherLanguage()
        {
            using TestGame game = TestGame.Start();
            LocalizationService.SetSpanish();
            // Lookup trims spaces and ignores case, so " REFRESH " finds the key whose Spanish
            // text is "Actualizar".
            Assert.True(LocalizationService.TryFindKeyForDisplayedText(" REFRESH ", out string key));
            Assert.Equal("Actualizar", LocalizationService.Get(key));
            // Spanish display text resolves to its key too.
            Assert.True(LocalizationService.TryFindKeyForDisplayedText("Pueblo", out key));
            Assert.Equal("area.town", key);
            // Blank text finds no key.
            Assert.False(LocalizationService.TryFindKeyForDisplayedText("  ", out _));
            // Select uses the other language's text when the current one is blank.
            Assert.Equal("Town", LocalizationService.Select(" ", "Town"));
            // Area names are trimmed and matched without case, unknown names come back unchanged,
            // and unknown keys return the key itself.
            Assert.Equal("Bosque", LocalizationService.GetAreaName(" FOREST "));
            Assert.Equal("Mars", LocalizationService.GetAreaName("Mars"));
            Assert.Equal("no.such.key", LocalizationService.Get("no.such.key"));
            LocalizationService.SetEnglish();
            // The format argument "Cañón" shows up without accents.
            Assert.Equal("Travel: Canon", LocalizationService.Get("portal.travel", "Cañón"));
            Assert.Equal("Pueblo", LocalizationService.Select("Pueblo", ""));
        }

        /// <summary>
        /// Holds the audio window and the graphics page of one boot scene.
        /// </summary>
        sealed class Settings
        {
            public FeralisAudioSettingsView View;
            public FeralisGraphicsSettingsView Graphics;
        }

        /// <summary>The settings window of the boot scene with its graphics page.</summary>
        static Settings Boot(TestGame game) => new Settings { View = game.Boot.Settings, Graphics = game.Boot.GraphicsSettings };
    }
}
