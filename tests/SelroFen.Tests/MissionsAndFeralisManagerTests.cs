/*
 * Integration tests that start the game, host a local world and drive it with simulated keys,
 * mouse clicks and button invokes, checking missions, the Feralis manager and the Feralis
 * converter NPC. The placement helpers create objects inactive in a chosen scene, set their
 * serialized fields and only then activate them, so each component starts with its fields already
 * set. Five tests share StartInWorld and free the game through using. PlayerLoop.Frame advances
 * the loop so that requests between the local player controller and the services settle before
 * each assertion. The Theory test and the conversion test call MissionDefeatTarget.Matches and
 * FeralisAcquisitionTransaction directly, with no world.
 */
using System;
using System.Linq;
using SelroFen.Host;
using SelroFen.Localization;
using SelroFen.Missions;
using SelroFen.UI;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace SelroFen.Tests
{
    /// <summary>Missions, the Feralis manager and the Feralis converter NPC.</summary>
    public sealed class MissionsAndFeralisManagerTests
    {
        /// <summary>Starts the game, logs in, hosts a local world and makes a new tamer's first choices, in English.</summary>
        static TestGame StartInWorld()
        {
            // Start stays outside the try: if it throws, there is no game yet to dispose.
            TestGame game = TestGame.Start();
            // Later assertions compare English texts such as "Loose embers" and "Changes saved.",
            // so the language is fixed before any UI is built.
            LocalizationService.SetEnglish();
            try
            {
                // The steps run in this order: log in, host a world named "Missions", then make
                // the first-visit choices.
                game.LogIn();
                game.HostNewWorld("Missions");
                game.FirstVisit();
                return game;
            }
            catch
            {
                // The caller's using never receives a game that failed to set up, so it is
                // disposed here before the exception is rethrown.
                game.Dispose();
                throw;
            }
        }

        [Fact]
        public void GuideMissionIsAcceptedVisitedAndTurnedInForItsRewardWithJournalAndHud()
        {
            using TestGame game = StartInWorld();
            PlayerShardController player = PlayerShardController.LocalInstance;
            Scene town = player.gameObject.scene;
            // One unit to the right is close enough for the Talk prompt to target the guide.
            PlaceNpc(town, "npc_guide", player.transform.position + Vector3.right);
            // The lookout sits three units along +z with a 2-unit box, the direction W moves the
            // player in the next test.
            PlaceLocation(town, "forest_lookout", player.transform.position + new Vector3(0f, 0f, 3f));
            MissionService missions = MissionService.Instance;

            // The guide offers its missions in catalog order: the Emberpups first, then the lookout
            // (its dialogue skipped: Skip ends it and the mission is taken all the same).
            TalkThrough(game.Boot);
            PlayerLoop.Frame();
            game.Boot.TalkPrompt.onClick.Invoke();
            Assert.True(game.Boot.NpcPanel.activeSelf, "the NPC dialogue did not open");
            game.Boot.NpcSkip.onClick.Invoke();
            Assert.False(game.Boot.NpcPanel.activeSelf, "Skip did not end the dialogue");
            PlayerLoop.Frame();
            // Both missions are active. The HUD shows the Emberpups mission, the first one taken,
            // so its progress reads 0/2.
            Assert.Equal(MissionState.Active, missions.GetClientMissionState("mission_defeat_emberpups"));
            Assert.Equal(MissionState.Active, missions.GetClientMissionState("mission_visit_lookout"));
            Assert.Equal("forest_lookout", missions.ClientMissions["mission_visit_lookout"].TargetId);
            Assert.True(game.Boot.MissionTitle.gameObject.activeInHierarchy);
            Assert.Equal("Loose embers", game.Boot.MissionTitle.text);
            Assert.Equal("Defeat 2 Emberpups.", game.Boot.MissionObjective.text);
            Assert.Equal("0/2", game.Boot.MissionProgress.text);

            // W is held until the visit moves the objective index to 2, or until the wait limit of
            // 5 runs out. The key is released before the assertion so it is never left held.
            Keyboard.current.wKey.Press();
            bool visited = TestGame.Wait(() => missions.ClientMissions["mission_visit_lookout"].ObjectiveIndex == 2, 5);
            Keyboard.current.wKey.Release();
            Assert.True(visited, "walking into the lookout did not count as the visit");

            // Experience is read just before the turn-in, so the assertion can require exactly 60
            // more.
            long experience = TamerProgressState.CurrentExperience;
            // Talking to the guide again turns in the finished visit. The unfinished Emberpups
            // mission stays active.
            TalkThrough(game.Boot);
            Assert.Equal(MissionState.Claimed, missions.GetClientMissionState("mission_visit_lookout"));
            Assert.Equal(experience + 60, TamerProgressState.CurrentExperience);
            Assert.Equal(MissionState.Active, missions.GetClientMissionState("mission_defeat_emberpups"));

            // J is held for a single frame, enough for the journal toggle to fire.
            Keyboard.current[Key.J].Press();
            PlayerLoop.Frame();
            Keyboard.current[Key.J].Release();
            Assert.True(game.Boot.MissionJournal.gameObject.activeInHierarchy, "J did not open the journal");
            // Journal rows are named after their mission id, which lets the test find this row by
            // name.
            GameObject row = GameObject.Find("Journal_mission_visit_lookout");
            Assert.NotNull(row);
            // The Meta label of a claimed mission ends with "Completed".
            Assert.EndsWith("Completed", row.transform.Find("Meta").GetComponent<TMP_Text>().text);
            // A mission without an icon of its own shows the journal art's fallback.
            Assert.Equal("MissionIcon_Fallback", row.transform.Find("Icon").GetComponent<Image>().sprite?.name);
        }

        [Fact]
        public void NpcsGiveAndTakeOnlyTheirOwnMissionsAndOnlyTheCurrentObjectiveCounts()
        {
            using TestGame game = StartInWorld();
            PlayerShardController player = PlayerShardController.LocalInstance;
            Scene town = player.gameObject.scene;
            Vector3 start = player.transform.position;
            PlaceNpc(town, "npc_guide", start + Vector3.right);
            // The ranger stands six units behind the start, far enough that the guide is out of
            // reach beside it.
            PlaceNpc(town, "npc_ranger", start + new Vector3(0f, 0f, -6f));
            PlaceLocation(town, "forest_lookout", start + new Vector3(0f, 0f, 3f));
            MissionService missions = MissionService.Instance;
            // Experience is captured now. No step in this test may change it, as the last
            // assertion checks.
            long experience = TamerProgressState.CurrentExperience;

            // A visit before the mission is taken counts for nothing.
            Keyboard.current.wKey.Press();
            // The walk goes past the lookout at z+3, then back near the start so the guide is in
            // reach again.
            TestGame.Wait(() => player.transform.position.z > start.z + 3f, 5);
            Keyboard.current.wKey.Release();
            Keyboard.current.sKey.Press();
            TestGame.Wait(() => player.transform.position.z <= start.z + 0.5f, 5);
            Keyboard.current.sKey.Release();
            // Three conversations accept the guide's missions one at a time.
            TalkThrough(game.Boot);
            TalkThrough(game.Boot);
            TalkThrough(game.Boot);
            // The index is still 1, while a counted visit moves it to 2, as in the first test.
            Assert.Equal(1, missions.ClientMissions["mission_visit_lookout"].ObjectiveIndex);

            // The lookout of another area's scene is no visit, even where it overlaps the player's spot in town.
            PlaceLocation(SceneManager.CreateScene("Area_Forest"), "forest_lookout", start + new Vector3(3f, 0f, 0f));
            Keyboard.current.dKey.Press();
            TestGame.Wait(() => player.transform.position.x > start.x + 3f, 5);
            Keyboard.current.dKey.Release();
            Keyboard.current.aKey.Press();
            TestGame.Wait(() => player.transform.position.x <= start.x + 0.5f, 5);
            Keyboard.current.aKey.Release();
            Assert.Equal(1, missions.ClientMissions["mission_visit_lookout"].ObjectiveIndex);

            // The guide takes nothing unfinished.
            player.RequestNpcMissionCompletion("npc_guide", "mission_defeat_emberpups");
            player.RequestNpcMissionCompletion("npc_guide", "mission_visit_lookout");
            PlayerLoop.Frame();
            Assert.Equal(MissionState.Active, missions.GetClientMissionState("mission_defeat_emberpups"));
            Assert.Equal(MissionState.Active, missions.GetClientMissionState("mission_visit_lookout"));

            // Beside the ranger, the guide is out of reach and the ranger gives none of the guide's missions.
            Keyboard.current.sKey.Press();
            // Past z-4 the player is beside the ranger at z-6, more than four units from the
            // guide.
            TestGame.Wait(() => player.transform.position.z < start.z - 4f, 5);
            Keyboard.current.sKey.Release();
            player.RequestNpcMissionAccept("npc_guide", "mission_meet_ranger");
            player.RequestNpcMissionAccept("npc_ranger", "mission_meet_ranger");
            PlayerLoop.Frame();
            // The mission stays Available after both requests, and no experience was granted
            // anywhere in the test.
            Assert.Equal(MissionState.Available, missions.GetClientMissionState("mission_meet_ranger"));
            Assert.Equal(experience, TamerProgressState.CurrentExperience);
        }

        /// <summary>
        /// The rows show the following. A numeric target matches that species number ("1" matches
        /// species 1 but not species 2). "0" does not match species 0. "Training_Dummy" matches
        /// habitat "training_dummy" despite the case. A Passive variant rejects an aggressive enemy
        /// and an Aggressive variant accepts it. An empty target matches nothing, even an empty
        /// habitat.
        /// </summary>
        [Theory]
        [InlineData("1", MissionEnemyVariant.Any, "forest", 1, SelroFen.Enemies.EnemyTemperament.Aggressive, true)]
        [InlineData("1", MissionEnemyVariant.Any, "forest", 2, SelroFen.Enemies.EnemyTemperament.Passive, false)]
        [InlineData("0", MissionEnemyVariant.Any, "forest", 0, SelroFen.Enemies.EnemyTemperament.Passive, false)]
        [InlineData("Training_Dummy", MissionEnemyVariant.Any, "training_dummy", 0, SelroFen.Enemies.EnemyTemperament.Passive, true)]
        [InlineData("forest", MissionEnemyVariant.Passive, "forest", 1, SelroFen.Enemies.EnemyTemperament.Aggressive, false)]
        [InlineData("forest", MissionEnemyVariant.Aggressive, "forest", 1, SelroFen.Enemies.EnemyTemperament.Aggressive, true)]
        [InlineData("", MissionEnemyVariant.Any, "", 0, SelroFen.Enemies.EnemyTemperament.Passive, false)]
        public void DefeatTargetsMatchBySpeciesNumberOrHabitatAndTemperament(string target, MissionEnemyVariant variant,
            string habitat, int species, SelroFen.Enemies.EnemyTemperament temperament, bool matches)
        {
            // The matcher is a static call, so no world is started.
            Assert.Equal(matches, MissionDefeatTarget.Matches(target, variant, habitat, species, temperament));
        }

        [Fact]
        public void FeralisManagerPagesSearchesFavouritesSortsAndSummonsFromTheReserve()
        {
            using TestGame game = StartInWorld();
            FeralisManagerView manager = game.Boot.FeralisManager;
            // The Leader button is found by its child name under the manager.
            Button leader = manager.transform.Find("Leader").GetComponent<Button>();
            PlayerShardController player = PlayerShardController.LocalInstance;
            // The save holds eleven Feralis in the reserve besides the starter in the team.
            Assert.True(SelroFen.Progression.PlayerProgressionService.Instance.TryGetProfile(player.Owner, out var profile));
            // Indices 0 to 2 become species 1 named Ember0 to Ember2, and indices 3 to 10 become
            // species 2 named Ripple3 to Ripple10. Levels run 1 to 11 and health is 10.
            for (int i = 0; i < 11; i++)
            {
                var animal = SelroFen.Feralis.FeralisInstanceData.Create(i < 3 ? 1 : 2, (i < 3 ? "Ember" : "Ripple") + i);
                animal.level = i + 1;
                animal.currentHealth = 10;
                profile.feralisReserve.Add(animal);
            }

            // The inventory, shown from the start, is closed first: one menu opens at a time.
            Press(Key.I);
            Press(Key.C);
            Assert.True(manager.gameObject.activeInHierarchy, "C did not open the Feralis manager");
            // The manager opens asynchronously, so the test waits for a first response with
            // nothing pending.
            Assert.True(TestGame.Wait(() => manager.HasResponse && !manager.Pending));
            // It opens on the page holding the companion: by level, the starter is on the second.
            Assert.Equal(2, manager.VisibleCount);
            Assert.StartsWith("2 / 2", manager.page.text);
            Assert.True(manager.SelectedIsActive);
            // Click waits for the manager's answer before the next assertions read the page.
            Click(manager, manager.previousPage);
            Assert.Equal(10, manager.VisibleCount);
            Assert.StartsWith("1 / 2", manager.page.text);
            // The order is by descending level, so Ripple10, at level 11, heads page 1.
            Assert.Equal("Ripple10", manager.rows[0].title.text);

            // Setting the field's text starts the search, which matches case-insensitively and
            // keeps the level order: Ember2 (3), Ember1 (2), Ember0 (1).
            manager.search.text = "ember";
            Assert.True(TestGame.Wait(() => manager.VisibleCount == 3 && !manager.Pending));
            Assert.Equal(new[] { "Ember2", "Ember1", "Ember0" }, manager.rows.Take(3).Select(r => r.title.text));

            // Row 1 is Ember1, so that is the Feralis marked as a favourite.
            Click(manager, manager.rows[1].favoriteButton);
            Assert.Equal("Changes saved.", manager.message.text);
            Click(manager, manager.favorites);
            Assert.Equal(1, manager.VisibleCount);
            Assert.Equal("Ember1", manager.rows[0].title.text);
            // Going back to all keeps the "ember" search. The sort control then reverses the order
            // to Ember0, Ember1, Ember2.
            Click(manager, manager.all);
            Click(manager, manager.sort);
            Assert.Equal(new[] { "Ember0", "Ember1", "Ember2" }, manager.rows.Take(3).Select(r => r.title.text));

            // Ember2 leaves the reserve for the team.
            manager.rows[2].button.onClick.Invoke();
            // The instance id is taken before the summon, because the reserve loses the entry
            // afterwards.
            string summoned = profile.feralisReserve.Single(m => m.nickname == "Ember2").instanceId;
            // Leader opens a confirmation, and only confirm carries out the summon.
            leader.onClick.Invoke();
            Assert.True(manager.confirmRoot.activeSelf);
            Click(manager, manager.confirm);
            Assert.Equal("Changes saved.", manager.message.text);
            Assert.DoesNotContain(profile.feralisReserve, m => m.instanceId == summoned);
            // The team roster state updates a little later than the profile, so it is polled for
            // up to 2.
            Assert.True(TestGame.Wait(() => SelroFen.Feralis.FeralisRosterState.Members.Any(m => m.InstanceId == summoned), 2));

            // A change made elsewhere since the last page (say, at the converter) refuses the action.
            profile.collectionRevision++;
            Click(manager, manager.favorite);
            Assert.Equal("Collection refreshed. Please try again.", manager.message.text);
            // Across team and reserve, no Feralis other than Ember1 is a favourite, so the refused
            // favourite changed nothing.
            Assert.DoesNotContain(profile.monbuds.Concat(profile.feralisReserve), m => m.favorite && m.nickname != "Ember1");
        }

        /// <summary>Clicks a manager control and waits for the manager's answer.</summary>
        static void Click(FeralisManagerView manager, Button button)
        {
            int answers = 0;
            // The handler counts ManagerResponse events. It is subscribed before the click so an
            // answer raised during Invoke is not missed.
            Action<SelroFen.Progression.FeralisManagerPage> count = _ => answers++;
            PlayerShardController.ManagerResponse += count;
            button.onClick.Invoke();
            bool answered = TestGame.Wait(() => answers > 0 && !manager.Pending, 3);
            // The handler is removed before the assertion, so a failure does not leave it attached
            // to the static event.
            PlayerShardController.ManagerResponse -= count;
            Assert.True(answered, "the manager got no answer");
        }

        [Fact]
        public void ConverterNpcExchangesFeralisDataForANewFeralis()
        {
            using TestGame game = StartInWorld();
            PlayerShardController player = PlayerShardController.LocalInstance;
            // A converter NPC with no exchange profile of its own offers the standard exchange.
            MissionNpcTarget npc = PlaceNpc(player.gameObject.scene, "npc_converter", player.transform.position + Vector3.right, typeof(FeralisConverterNpc));
            // A range of 30 keeps the converter in reach even if the player moves during the
            // fights.
            SerializedFields.Set(npc, "interactionRange", 30f);
            var progression = SelroFen.Progression.PlayerProgressionService.Instance;
            progression.TryGetProfile(player.Owner, out var profile);
            // Emberpups always leave their Data: three defeats give the three the recipe asks.
            Season(player);
            // Three species-1 enemies spawn around the player, and each Defeat call removes one.
            PlaceEnemies(player.gameObject.scene, player.transform.position, 1, 3);
            for (int i = 0; i < 3; i++) Defeat();
            Assert.Equal(3, profile.inventory.stacks.Single(s => s.itemId == "data_emberpup").quantity);
            // The companion stays busy for three seconds after its last fight.
            PlayerLoop.RunUntil(() => false, 200);

            // One frame lets the Talk prompt pick up the converter before it is clicked.
            PlayerLoop.Frame();
            game.Boot.TalkPrompt.onClick.Invoke();
            FeralisConverterPanel converter = game.Boot.Converter;
            Assert.True(converter.IsConverterOpen);
            Assert.True(TestGame.Wait(() => converter.action.interactable, 3), "the exchange was not offered");
            // Only three recipes exist, so the fourth row stays hidden.
            Assert.Equal(new[] { "Emberpup", "Rippletail", "Pebbleback" }, converter.rows.Take(3).Select(r => r.title.text));
            Assert.False(converter.rows[3].gameObject.activeSelf);
            // The label shows owned against required: 3 of the 3 Data.
            Assert.Equal("3 / 3", converter.ownedQuantity.text);

            converter.action.onClick.Invoke();
            // The new Feralis goes to the reserve, and the status text reports it as obtained.
            Assert.True(TestGame.Wait(() => profile.feralisReserve.Count == 1 && converter.statusText.text.Contains("obtained"), 3), converter.statusText.text);
            Assert.Equal(1, profile.feralisReserve[0].definitionId);
            // All three Data are spent, so the stack is removed rather than left at zero.
            Assert.DoesNotContain(profile.inventory.stacks, s => s.itemId == "data_emberpup");
            Assert.Equal(1, profile.achievements.conversions);
            // With no Data left, the action is disabled and the count reads 0 / 3.
            Assert.True(TestGame.Wait(() => !converter.action.interactable && converter.ownedQuantity.text == "0 / 3", 2));
        }

        [Fact]
        public void ConversionsAndWithdrawalsChangeTheProfileWhollyOrNotAtAll()
        {
            var recipes = Resources.Load<SelroFen.Feralis.FeralisAcquisitionCatalog>(SelroFen.Feralis.FeralisAcquisitionCatalog.ResourcePath);
            Assert.True(recipes.TryGet(1, out var emberpup));
            Assert.True(recipes.TryGet(2, out var rippletail));
            var species = FeralisCatalog.LoadDefault();
            // The profile starts at collection revision 4, which the later calls must quote to
            // pass the revision check.
            var profile = new SelroFen.Progression.PlayerProgressProfile { collectionRevision = 4 };
            // TryGrant hands back a new inventory through out, so it is assigned back to the
            // profile.
            Assert.True(profile.inventory.TryGrant("data_emberpup", 5, "test", out var inventory));
            profile.inventory = inventory;
            // This is the inventory revision after the grant, the value a current request must
            // quote.
            long items = profile.inventory.revision;
            Func<SelroFen.Feralis.FeralisAppearanceData> plain = () => default;
            // save does nothing, while failing throws IOException to stand for a failed write.
            Action<SelroFen.Progression.PlayerProgressProfile> save = _ => { }, failing = _ => throw new System.IO.IOException();
            // The local function fixes the profile, the species definition and a default
            // appearance, so each call varies only revisions, capacity and saver.
            SelroFen.Progression.FeralisConversionStatus Convert(SelroFen.Feralis.FeralisDataRecipe recipe, long inventoryRevision, long revision, int capacity,
                Action<SelroFen.Progression.PlayerProgressProfile> saver) => SelroFen.Progression.FeralisAcquisitionTransaction.Convert(profile, recipe,
                species.LoadById(recipe.definitionId), inventoryRevision, revision, capacity, plain, saver, out _);

            // Collection revision 3 against 4, then inventory revision one behind, both give
            // Stale.
            Assert.Equal(SelroFen.Progression.FeralisConversionStatus.Stale, Convert(emberpup, items, 3, 10, save));
            Assert.Equal(SelroFen.Progression.FeralisConversionStatus.Stale, Convert(emberpup, items - 1, 4, 10, save));
            // The Rippletail recipe needs Data the profile does not have.
            Assert.Equal(SelroFen.Progression.FeralisConversionStatus.InsufficientData, Convert(rippletail, items, 4, 10, save));
            // A throwing saver gives SaveFailed. The four assertions after it show the profile is
            // left exactly as it was.
            Assert.Equal(SelroFen.Progression.FeralisConversionStatus.SaveFailed, Convert(emberpup, items, 4, 10, failing));
            Assert.Empty(profile.feralisReserve);
            Assert.Equal(5, profile.inventory.stacks.Single().quantity);
            Assert.Equal(4, profile.collectionRevision);
            Assert.Equal(0, profile.achievements.conversions);
            // A successful conversion spends 3 of the 5 Data (5 - 3 = 2) and raises the collection
            // revision from 4 to 5.
            Assert.Equal(SelroFen.Progression.FeralisConversionStatus.Created, Convert(emberpup, items, 4, 10, save));
            Assert.Equal(2, profile.inventory.stacks.Single().quantity);
            Assert.Equal(5, profile.collectionRevision);
            Assert.Equal(1, profile.achievements.conversions);
            // The inventory revision changed with the conversion, so the current one is passed.
            // With capacity 1 and one Feralis already in the reserve, the result is ReserveFull.
            Assert.Equal(SelroFen.Progression.FeralisConversionStatus.ReserveFull, Convert(emberpup, profile.inventory.revision, 5, 1, save));

            // Withdrawing joins a free team slot, or swaps with the companion when the team is full.
            var starter = SelroFen.Feralis.FeralisInstanceData.Create(5, "Sproutling");
            starter.currentHealth = 1;
            profile.monbuds.Add(starter);
            // Two slots with one member leave a free slot for the first withdrawal.
            profile.unlockedMonbudSlots = 2;
            string first = profile.feralisReserve[0].instanceId;
            // A Feralis at zero health cannot be withdrawn and gives Busy.
            profile.feralisReserve[0].currentHealth = 0;
            Assert.Equal(SelroFen.Progression.FeralisConversionStatus.Busy, SelroFen.Progression.FeralisAcquisitionTransaction.Withdraw(profile, first, 5, save));
            profile.feralisReserve[0].currentHealth = 1;
            // The profile is at revision 5, so 4 is Stale.
            Assert.Equal(SelroFen.Progression.FeralisConversionStatus.Stale, SelroFen.Progression.FeralisAcquisitionTransaction.Withdraw(profile, first, 4, save));
            Assert.Equal(SelroFen.Progression.FeralisConversionStatus.Withdrawn, SelroFen.Progression.FeralisAcquisitionTransaction.Withdraw(profile, first, 5, save));
            // The withdrawn Feralis joins after the starter, and the revision moves to 6.
            Assert.Equal(new[] { starter.instanceId, first }, profile.monbuds.Select(m => m.instanceId));
            Assert.Empty(profile.feralisReserve);
            var second = SelroFen.Feralis.FeralisInstanceData.Create(2, "Rippletail");
            second.currentHealth = 1;
            profile.feralisReserve.Add(second);
            // The team is full. A failed save leaves the team unchanged, and revision 6 is still
            // accepted on the next try.
            Assert.Equal(SelroFen.Progression.FeralisConversionStatus.SaveFailed, SelroFen.Progression.FeralisAcquisitionTransaction.Withdraw(profile, second.instanceId, 6, failing));
            Assert.Equal(new[] { starter.instanceId, first }, profile.monbuds.Select(m => m.instanceId));
            Assert.Equal(SelroFen.Progression.FeralisConversionStatus.Withdrawn, SelroFen.Progression.FeralisAcquisitionTransaction.Withdraw(profile, second.instanceId, 6, save));
            // The second Feralis takes index 0, where the starter stood, and the starter moves to
            // the reserve.
            Assert.Equal(new[] { second.instanceId, first }, profile.monbuds.Select(m => m.instanceId));
            Assert.Equal(starter.instanceId, profile.feralisReserve.Single().instanceId);
        }

        [Fact]
        public void DefeatsCountForTheCurrentDefeatAndFeralisTargetObjectives()
        {
            using TestGame game = StartInWorld();
            PlayerShardController player = PlayerShardController.LocalInstance;
            Scene town = player.gameObject.scene;
            Vector3 start = player.transform.position;
            MissionNpcTarget guide = PlaceNpc(town, "npc_guide", start + Vector3.right);
            // A range of 30 keeps the guide in reach from where the fights happen.
            SerializedFields.Set(guide, "interactionRange", 30f);
            MissionService missions = MissionService.Instance;
            // Three conversations make three missions active, the training mission among them.
            TalkThrough(game.Boot);
            TalkThrough(game.Boot);
            TalkThrough(game.Boot);
            Assert.Equal(MissionState.Active, missions.GetClientMissionState("mission_training_dummy"));

            Season(player);
            // Two Emberpups, then the training Feralis: a Rippletail whose defeat only its target counts.
            PlaceEnemies(town, start, 1, 2);
            // An Emberpup advances only the Emberpups mission. The training mission stays on
            // objective 1.
            Defeat();
            Assert.Equal(1, missions.ClientMissions["mission_defeat_emberpups"].Progress);
            Assert.Equal(1, missions.ClientMissions["mission_training_dummy"].ObjectiveIndex);
            Defeat();
            Assert.Equal(2, missions.ClientMissions["mission_defeat_emberpups"].ObjectiveIndex);
            // One species-2 enemy, eight units along z, carries the target "training_dummy" on its
            // prefab.
            PlaceEnemies(town, start + new Vector3(0f, 0f, 8f), 2, 1, "training_dummy");
            Defeat();
            Assert.Equal(2, missions.ClientMissions["mission_training_dummy"].ObjectiveIndex);

            // Two conversations turn in both finished missions.
            TalkThrough(game.Boot);
            TalkThrough(game.Boot);
            Assert.Equal(MissionState.Claimed, missions.GetClientMissionState("mission_defeat_emberpups"));
            Assert.Equal(MissionState.Claimed, missions.GetClientMissionState("mission_training_dummy"));
            long experience = TamerProgressState.CurrentExperience;
            // A second completion request for a claimed mission grants no experience.
            player.RequestNpcMissionCompletion("npc_guide", "mission_training_dummy");
            PlayerLoop.Frame();
            Assert.Equal(experience, TamerProgressState.CurrentExperience);
            Assert.Equal(MissionState.Active, missions.GetClientMissionState("mission_visit_lookout"));
        }

        /// <summary>The save holds a seasoned companion, so fights in a row do not wear it down.</summary>
        static void Season(PlayerShardController player)
        {
            SelroFen.Progression.PlayerProgressionService.Instance.TryGetProfile(player.Owner, out var profile);
            // The companion is the team member at activeMonbudIndex.
            var companion = profile.monbuds[profile.activeMonbudIndex];
            companion.level = 20;
            // Health is set to the maximum the stat calculator gives for level 20 of this species.
            companion.currentHealth = SelroFen.Feralis.FeralisStatCalculator.Calculate(
                FeralisCatalog.LoadDefault().LoadById(companion.definitionId), companion).MaximumHealth;
        }

        /// <summary>
        /// An enemy spawn volume of the area scene spawning species as the networked enemy prefab;
        /// with a target id the prefab also carries the mission Feralis target.
        /// </summary>
        static void PlaceEnemies(Scene scene, Vector3 center, int species, int count, string targetId = null)
        {
            // The enemy prefab needs the NetworkObject and NavMeshAgent alongside the controller.
            GameObject prefab = PlayerLoop.CreatePrefab("NetworkEnemy");
            prefab.AddComponent<FishNet.Object.NetworkObject>();
            prefab.AddComponent<UnityEngine.AI.NavMeshAgent>();
            var enemy = prefab.AddComponent<SelroFen.Enemies.NetworkEnemyController>();
            // Only a prefab with a target id gets MissionFeralisTarget, with that id as its
            // monbudId.
            if (targetId != null) SerializedFields.Set(prefab.AddComponent<MissionFeralisTarget>(), "monbudId", targetId);
            // Place returns the object inactive, so the spawn area sees its fields only once the
            // fields are set and the object is activated at the end.
            GameObject go = Place(scene, "EnemySpawnArea", center, typeof(BoxCollider), typeof(SelroFen.Enemies.EnemySpawnArea));
            go.GetComponent<BoxCollider>().size = new Vector3(4f, 2f, 4f);
            var area = go.GetComponent<SelroFen.Enemies.EnemySpawnArea>();
            SerializedFields.Set(area, "definitionId", species);
            SerializedFields.Set(area, "enemyPrefab", enemy);
            // Every spawned enemy gets the habitat "town_meadow".
            SerializedFields.Set(area, "habitatId", "town_meadow");
            SerializedFields.Set(area, "channels", new[] { 0 });
            // A respawn time of 600 seconds applies to each defeated enemy.
            SerializedFields.Set(area, "enemies", new[] { new SelroFen.Enemies.EnemySpawnSettings
                { definitionId = species, count = count, respawnSeconds = 600f } });
            go.SetActive(true);
        }

        /// <summary>Targets a living enemy by clicking it, attacks it with a second click and waits for its defeat.</summary>
        static void Defeat()
        {
            SelroFen.Enemies.NetworkEnemyController enemy = null;
            // The lambda stores the first targetable enemy in enemy, waiting up to 600 for one to
            // appear.
            Assert.True(PlayerLoop.RunUntil(() => (enemy = UnityEngine.Object.FindObjectsByType<SelroFen.Enemies.NetworkEnemyController>()
                .FirstOrDefault(e => e.IsTargetable)) != null, 600), "no enemy appeared");
            for (int click = 0; click < 2; click++)
            {
                // The screen point is recomputed for each click, because the enemy may have moved.
                Vector3 screen = Camera.main.WorldToScreenPoint(enemy.transform.position);
                Mouse.current.position.Set(new Vector2(screen.x, screen.y));
                Mouse.current.leftButton.Press();
                PlayerLoop.Frame();
                Mouse.current.leftButton.Release();
                PlayerLoop.Frame();
                PlayerLoop.Frame();
            }
            // Key 1 is pressed for one frame after the two clicks.
            Keyboard.current[Key.Digit1].Press();
            PlayerLoop.Frame();
            Keyboard.current[Key.Digit1].Release();
            // living counts every live enemy, so the wait ends when any one of them falls, not
            // only the clicked one.
            Func<int> living = () => UnityEngine.Object.FindObjectsByType<SelroFen.Enemies.NetworkEnemyController>().Count(e => e.IsAlive);
            int before = living();
            // The failure message gathers roster health, the selected target id, the enemy id and
            // both positions for diagnosis.
            Assert.True(PlayerLoop.RunUntil(() => living() < before, 60 * 60), "the enemy was not defeated " + string.Join(",", SelroFen.Feralis.FeralisRosterState.Members.Select(m => m.CurrentHealth + "/" + m.MaximumHealth)) + " sel " + EnemyTargetController.TryGetSelectedObjectId(out int sel) + sel + " enemy " + enemy.ObjectId + " " + enemy.transform.position + " player " + PlayerShardController.LocalInstance.transform.position + " alive " + before);
            // The condition never holds, so exactly the limit of 5 passes before returning.
            PlayerLoop.RunUntil(() => false, 5);
        }

        // ---- Scene and HUD building ----

        /// <summary>Clicks Talk near an NPC, then Next until the dialogue ends with its mission action.</summary>
        static void TalkThrough(BootObjects boot)
        {
            // One frame lets the Talk prompt reflect the nearby NPC before it is clicked.
            PlayerLoop.Frame();
            boot.TalkPrompt.onClick.Invoke();
            Assert.True(boot.NpcPanel.activeSelf, "the NPC dialogue did not open");
            // Next is clicked at most 20 times, stopping as soon as the panel closes. The
            // assertion after it fails any dialogue longer than that.
            for (int i = 0; i < 20 && boot.NpcPanel.activeSelf; i++) boot.NpcNext.onClick.Invoke();
            Assert.False(boot.NpcPanel.activeSelf);
            // Two frames let the mission action reach the client mission state before the caller
            // asserts on it.
            PlayerLoop.Frame();
            PlayerLoop.Frame();
        }

        static GameObject Place(Scene scene, string name, Vector3 at, params Type[] components)
        {
            var go = new GameObject(name);
            // The object is made inactive before components are added, so they do not start until
            // the caller has set their fields and activates it.
            go.SetActive(false);
            go.transform.position = at;
            foreach (Type type in components) go.AddComponent(type);
            // A new GameObject is created in the active scene, so it is moved into the requested
            // scene.
            SceneManager.MoveGameObjectToScene(go, scene);
            return go;
        }

        static MissionNpcTarget PlaceNpc(Scene scene, string npcId, Vector3 at, params Type[] extra)
        {
            // MissionNpcTarget always comes first, followed by any extra components.
            GameObject go = Place(scene, npcId, at, new[] { typeof(MissionNpcTarget) }.Concat(extra).ToArray());
            SerializedFields.Set(go.GetComponent<MissionNpcTarget>(), "npcId", npcId);
            go.SetActive(true);
            return go.GetComponent<MissionNpcTarget>();
        }

        static void PlaceLocation(Scene scene, string locationId, Vector3 at)
        {
            GameObject go = Place(scene, locationId, at, typeof(BoxCollider), typeof(MissionLocationTrigger));
            // A 2x2x2 box marks the area that counts as reaching the location.
            go.GetComponent<BoxCollider>().size = new Vector3(2f, 2f, 2f);
            SerializedFields.Set(go.GetComponent<MissionLocationTrigger>(), "locationId", locationId);
            go.SetActive(true);
        }

        static void Press(Key key)
        {
            // The key is down for one frame and up for one frame, so the press is seen once.
            Keyboard.current[key].Press();
            PlayerLoop.Frame();
            Keyboard.current[key].Release();
            PlayerLoop.Frame();
        }
    }
}
