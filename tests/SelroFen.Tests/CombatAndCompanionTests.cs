/*
 * Integration tests for enemy combat, companion defeat and respawn, healing, and companion
 * handling, plus direct tests of the progression rules these rely on. The scene tests boot the
 * game, log in, host a new world, and build scene objects in "Area_Town". They then drive
 * simulated mouse and keyboard input and step the player loop until a condition holds within a
 * frame budget. `Active` reads the client's replicated roster, while server-side changes go
 * through `PlayerProgressionService`. The last four tests call the experience curve, health
 * recovery, food consumption and meal progress directly, with fixed numbers whose expected results
 * are worked out beside them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Object;
using SelroFen.Enemies;
using SelroFen.Feralis;
using SelroFen.Gameplay;
using SelroFen.Host;
using SelroFen.Items;
using SelroFen.Progression;
using SelroFen.UI;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace SelroFen.Tests
{
    /// <summary>Fight enemies, die and respawn, heal, and the companion.</summary>
    public sealed class CombatAndCompanionTests
    {
        // ---- Scene pieces, placed as the scenes hold them ----

        /// <summary>
        /// An enemy spawn volume in the area scene with its serialized fields, and the networked
        /// enemy prefab it spawns.
        /// </summary>
        static EnemySpawnArea PlaceEnemyArea(string scene, Vector3 center, float size, EnemySpawnSettings settings)
        {
            // The prefab carries a `NetworkObject`, a `NavMeshAgent` and the enemy controller, and
            // the controller component is what the spawn area receives as its `enemyPrefab`
            // reference.
            GameObject prefab = PlayerLoop.CreatePrefab("NetworkEnemy");
            prefab.AddComponent<NetworkObject>();
            prefab.AddComponent<NavMeshAgent>();
            var enemyPrefab = prefab.AddComponent<NetworkEnemyController>();

            var go = new GameObject("EnemySpawnArea");
            // The object stays inactive while its components are added and their serialized fields
            // set. Unity runs `Awake` and `OnEnable` only when it is activated at the end, by
            // which time the fields and the scene are already in place.
            go.SetActive(false);
            go.transform.position = center;
            // The box volume is `size` by `size` on the ground and 2 units high, centred on
            // `center`.
            go.AddComponent<BoxCollider>().size = new Vector3(size, 2f, size);
            var area = go.AddComponent<EnemySpawnArea>();
            SerializedFields.Set(area, "definitionId", settings.definitionId);
            SerializedFields.Set(area, "enemyPrefab", enemyPrefab);
            SerializedFields.Set(area, "area", "town");
            // The area serves only channel 0 of "town", the same area name the healing area uses.
            SerializedFields.Set(area, "channels", new[] { 0 });
            SerializedFields.Set(area, "enemies", new[] { settings });
            // The object is moved into the named area scene before activation, so it belongs to
            // that scene rather than to whichever scene is active.
            SceneManager.MoveGameObjectToScene(go, SceneManager.GetSceneByName(scene));
            go.SetActive(true);
            return area;
        }

        /// <summary>A healing area in the area scene with its serialized fields.</summary>
        static void PlaceHealingArea(string scene, Vector3 center, float size, float healthPerMinute)
        {
            var go = new GameObject("HealingArea");
            go.SetActive(false);
            go.transform.position = center;
            // Healing volumes are 4 units high, taller than the 2-unit enemy volume.
            go.AddComponent<BoxCollider>().size = new Vector3(size, 4f, size);
            var area = go.AddComponent<HealingArea>();
            SerializedFields.Set(area, "area", "town");
            SerializedFields.Set(area, "healthPerMinute", healthPerMinute);
            SceneManager.MoveGameObjectToScene(go, SceneManager.GetSceneByName(scene));
            go.SetActive(true);
        }

        /// <summary>
        /// Polls each frame, for up to 600 frames, for any enemy controller reporting
        /// `IsTargetable`. The assignment inside the lambda keeps the found enemy for the caller,
        /// and the assert fails with a message if none appears.
        /// </summary>
        static NetworkEnemyController WaitForTargetableEnemy()
        {
            NetworkEnemyController enemy = null;
            Assert.True(PlayerLoop.RunUntil(() => (enemy = UnityEngine.Object.FindObjectsByType<NetworkEnemyController>()
                .FirstOrDefault(e => e.IsTargetable)) != null, 600), "no enemy appeared");
            return enemy;
        }

        static void ClickAt(Vector3 world)
        {
            // Converts the world point through the main camera and places the virtual mouse there.
            // The button is held for one frame and released for another, so both the press and the
            // release are processed.
            Vector3 screen = Camera.main.WorldToScreenPoint(world);
            Mouse.current.position.Set(new Vector2(screen.x, screen.y));
            Mouse.current.leftButton.Press();
            PlayerLoop.Frame();
            Mouse.current.leftButton.Release();
            PlayerLoop.Frame();
        }

        /// <summary>
        /// Unlike the click helper, no frame runs after the release, so the release is seen on
        /// whatever frame the caller runs next.
        /// </summary>
        static void PressKey(Key key)
        {
            Keyboard.current[key].Press();
            PlayerLoop.Frame();
            Keyboard.current[key].Release();
        }

        /// <summary>Sends a team panel request (send does what the player does) and waits for the server's answer.</summary>
        static void Answered(FeralisManagerView manager, Action send)
        {
            // Counts `ManagerResponse` events and waits until at least one arrived and the view is
            // no longer pending. The handler is removed before the assert, so a failed wait does
            // not leave it attached to the static event for later tests.
            int answers = 0;
            Action<FeralisManagerPage> count = _ => answers++;
            PlayerShardController.ManagerResponse += count;
            send();
            bool answered = TestGame.Wait(() => answers > 0 && !manager.Pending, 3);
            PlayerShardController.ManagerResponse -= count;
            Assert.True(answered, "the team panel got no answer");
        }

        /// <summary>
        /// A new tamer's first steps (appearance chosen, guide declined), then a frame with the keys
        /// at rest, after which they move the player again.
        /// </summary>
        static void FirstSteps(TestGame game)
        {
            // The extra frame lets input settle after the first visit, as the summary above
            // describes.
            game.FirstVisit();
            PlayerLoop.Frame();
        }

        /// <summary>
        /// Indexes the replicated member array at the replicated active index, so it throws if the
        /// roster has not arrived yet.
        /// </summary>
        static MonbudRosterMemberSnapshot Active => FeralisRosterState.Members[FeralisRosterState.ActiveIndex];

        // ---- Fighting enemies ----

        [Fact]
        public void TargetedEnemyFightsBackFallsToBasicAndSkillAttacksAndItsExperienceRaisesTheLevel()
        {
            using TestGame game = TestGame.Start();
            // UI references are taken from the boot objects before login, while the panels still
            // exist inactive.
            GameObject targetPanel = game.Boot.TargetPanel;
            LevelUpCelebration banner = game.Boot.LevelUpBanner;
            game.LogIn();
            game.HostNewWorld("Combat");
            FirstSteps(game);
            // A passive Rippletail that pays exactly the experience level 1 needs (100 at base 100).
            PlaceEnemyArea("Area_Town", Vector3.zero, 20f, new EnemySpawnSettings
                { label = "Rippletail", definitionId = 2, level = 1, temperament = EnemyTemperament.Passive, count = 1, experienceReward = 100 });
            // The companion's maximum health is the starting point for the lowest health seen
            // during the fight.
            NetworkEnemyController enemy = WaitForTargetableEnemy();
            int companionHealth = Active.MaximumHealth;

            // One click targets it; a second click at once starts the companion's attack.
            ClickAt(enemy.transform.position);
            PlayerLoop.Frame();
            Assert.True(targetPanel.activeSelf);
            Assert.Equal("Rippletail", game.Boot.TargetSpecies.text);
            Assert.Equal($"{enemy.MaximumHealth}/{enemy.MaximumHealth}", game.Boot.TargetHealth.text);
            // The second click on the same enemy starts the companion's attack.
            ClickAt(enemy.transform.position);

            // Once the first basic attack lands, the skill key orders the skill.
            var hits = new List<int>();
            int last = enemy.CurrentHealth;
            bool dashes = false;
            // Run once per frame by `RunUntil`. It notes whether the dash route object ever
            // existed, records each health drop as one hit, and keeps the lowest companion health.
            // It returns true once the enemy is dead, which ends the loop early.
            bool Fight()
            {
                dashes |= GameObject.Find("CompanionAttackDashes") != null;
                if (enemy.CurrentHealth != last) { hits.Add(last - enemy.CurrentHealth); last = enemy.CurrentHealth; }
                companionHealth = Math.Min(companionHealth, Active.CurrentHealth);
                return !enemy.IsAlive;
            }
            // Waits up to 60 * 20 frames for the first hit (or a kill) before pressing Digit1, so
            // the skill order follows a basic attack whose damage is `hits[0]`.
            Assert.True(PlayerLoop.RunUntil(() => Fight() || hits.Count > 0, 60 * 20), "the companion did not attack");
            PressKey(Key.Digit1);
            bool defeated = PlayerLoop.RunUntil(Fight, 60 * 60);

            Assert.True(defeated, "the enemy was not defeated: " + string.Join(",", hits));
            Assert.True(dashes, "no route to the attacked enemy");
            Assert.NotNull(GameObject.Find("Feralis hit effects (pooled)")?.GetComponentInChildren<SelroFen.Visuals.FeralisHitVfx>(true));
            // The last hit is cut to the health left; before it one hit was the stronger skill.
            Assert.True(hits.Count > 2 && hits.Take(hits.Count - 1).Max() > hits[0], "no skill hit harder than the basic attack: " + string.Join(",", hits));
            // A lowest companion health below the maximum means the passive enemy struck back once
            // attacked.
            Assert.True(companionHealth < Active.MaximumHealth, "the enemy never fought back");
            // A condition that is never true just runs 60 frames, so the level and experience
            // updates can replicate.
            PlayerLoop.RunUntil(() => false, 60);
            // The reward of 100 equals level 1's requirement, so the companion reaches level 2
            // with 0 experience left. The tamer's level follows to 2, and both the HUD text and
            // the banner end in " 2".
            Assert.Equal(2, Active.Level);
            Assert.Equal(0, Active.CurrentExperience);
            Assert.Equal(2, TamerProgressState.Level);
            Assert.EndsWith(" 2", game.Boot.TamerLevel.text);
            Assert.True(banner.panel.gameObject.activeSelf);
            Assert.EndsWith(" 2", banner.level.text);
            // The target selection is cleared once the enemy is defeated.
            Assert.False(EnemyTargetController.TryGetSelectedObjectId(out _));

            // The spawn area refills its slot once the respawn time has passed.
            Assert.True(PlayerLoop.RunUntil(() => UnityEngine.Object.FindObjectsByType<NetworkEnemyController>()
                .Any(e => e != enemy && e.IsTargetable), 60 * 15), "the enemy did not respawn");
        }

        // ---- Dying, respawning and healing ----

        [Fact]
        public void DefeatedCompanionRespawnsFromTheHudAndAHealingAreaHealsItOverTime()
        {
            using TestGame game = TestGame.Start();
            GameObject respawnPanel = game.Boot.RespawnPanel;
            Button respawn = game.Boot.RespawnButton;
            game.LogIn();
            PlayerShardController player = game.HostNewWorld("Respawn");
            FirstSteps(game);
            // The healing area is centred on the spawn point, 6 units wide, at 600 health per
            // minute, so a respawned companion heals there.
            PlaceHealingArea("Area_Town", AreaScenes.SpawnPosition, 6f, 600f);
            // A strong, watchful Emberpup a few steps north of the spawn point.
            PlaceEnemyArea("Area_Town", new Vector3(0f, 0f, 9f), 12f, new EnemySpawnSettings
            {
                label = "Emberpup", definitionId = 1, level = 10, temperament = EnemyTemperament.Aggressive, count = 1,
                visionRange = 12f, visionAngle = 360f, attackPower = 3f
            });
            WaitForTargetableEnemy();
            Assert.False(respawnPanel.activeSelf);

            // W is held until the tamer passes z = 7 (at most 900 frames). That walk is not
            // asserted itself, since the respawn panel check below is what matters.
            Keyboard.current.wKey.Press();
            PlayerLoop.RunUntil(() => player.transform.position.z > 7f, 900);
            Keyboard.current.wKey.Release();
            // The failure message adds the positions and health needed to tell whether the tamer
            // never got close or the enemy never attacked.
            Assert.True(PlayerLoop.RunUntil(() => respawnPanel.activeSelf, 60 * 30), $"the companion was not defeated {player.transform.position} {Active.CurrentHealth} {player.ServerCombatPosition} {UnityEngine.Object.FindObjectsByType<NetworkEnemyController>()[0].transform.position}");
            Assert.Equal(0, Active.CurrentHealth);
            Assert.True(respawn.IsInteractable());

            // The button's handler is invoked directly rather than clicked, after checking it is
            // interactable.
            respawn.onClick.Invoke();
            Assert.True(PlayerLoop.RunUntil(() => !respawnPanel.activeSelf, 120), "the respawn was refused");
            // The revived companion has some health but not full; the rule test below expects
            // exactly 1 point from a respawn.
            Assert.True(Active.CurrentHealth > 0 && Active.CurrentHealth < Active.MaximumHealth);
            Assert.True(Vector3.Distance(player.transform.position, AreaScenes.SpawnPosition) < 1f, "not back at the spawn point");
            int revived = Active.CurrentHealth;
            // After 120 frames in the healing area, health must have risen by at least 1 yet still
            // be short of full, showing gradual healing rather than an instant refill.
            PlayerLoop.RunUntil(() => false, 120);
            Assert.InRange(Active.CurrentHealth, revived + 1, Active.MaximumHealth - 1);
            // The healing effect is looked for under the companion's avatar while it heals.
            Assert.NotNull(player.GetComponent<SelroFen.Visuals.FeralisCompanionView>().Avatar.GetComponentInChildren<SelroFen.Visuals.FeralisHealingVfx>());
            Assert.True(PlayerLoop.RunUntil(() => Active.CurrentHealth == Active.MaximumHealth, 60 * 30), "the healing area did not heal");
        }
    
        // ---- The companion ----

        [Fact]
        public void CompanionIsChosenFromTheTeamRenamedOrderedToRunAndFedFromTheInventory()
        {
            using TestGame game = TestGame.Start();
            FeralisManagerView manager = game.Boot.FeralisManager;
            Transform team = game.Boot.TeamPanel.transform;
            // Team panel fields are found by their child paths in the scene hierarchy, spelled as
            // they are there.
            TMP_Text nickname = team.Find("NickNameText").GetComponent<TMP_Text>();
            TMP_Text species = team.Find("SpecieText").GetComponent<TMP_Text>();
            TMP_Text health = team.Find("StatsPanel/Hp/Value").GetComponent<TMP_Text>();
            TMP_Text level = team.Find("StatsPanel/Level&MunbudActive/LeveltText").GetComponent<TMP_Text>();
            // The first HUD slot's slider shows the companion's health as a fraction.
            Slider firstSlot = game.Boot.FeralisSlotHealth[0];
            game.LogIn();
            PlayerShardController player = game.HostNewWorld("Companion");
            Assert.True(PlayerLoop.RunUntil(() => game.Boot.GameplayHud.activeInHierarchy, 60), "the HUD did not show");
            FirstSteps(game);

            // The saved profile holds a second Feralis and some food, as a longer game would.
            PlayerProgressionService service = PlayerProgressionService.Instance;
            // The server profile is changed directly. A Rippletail at its computed full health is
            // added, a second slot is unlocked, and two berry snacks are granted. `TryGrant`
            // returns the new inventory through `out`, so it is assigned back.
            Assert.True(service.TryGetProfile(player.Owner, out PlayerProgressProfile profile));
            FeralisInstanceData rippletail = FeralisInstanceData.Create(2, "Rippletail");
            rippletail.currentHealth = FeralisStatCalculator.Calculate(FeralisCatalog.LoadDefault().LoadById(2), rippletail).MaximumHealth;
            profile.monbuds.Add(rippletail);
            profile.unlockedMonbudSlots = 2;
            Assert.True(profile.inventory.TryGrant("berry_snack", 2, "test-food", out InventoryData stocked));
            profile.inventory = stocked;
            // The starter's id is kept to check later that choosing another member does not
            // reorder the roster.
            string starterId = Active.InstanceId;

            // The team panel opens from the HUD slot on the companion; a blank name is refused.
            Assert.True(game.Boot.FeralisSlots[0].gameObject.activeInHierarchy, "the HUD shows no team slot");
            game.Boot.FeralisSlots[0].onClick.Invoke();
            Assert.True(team.gameObject.activeSelf);
            Assert.True(TestGame.Wait(() => manager.HasResponse && !manager.Pending), "the team panel got no answer");
            Assert.Equal("Sproutling", species.text);
            // The four button captions are read by child name. The "Leader" button's caption is
            // expected to read "Sacar".
            Assert.Equal(new[] { "Anterior", "Siguiente", "Volver", "Sacar" },
                new[] { "Anterior", "Siguiente", "Volver", "Leader" }.Select(button => team.Find(button + "/Text")?.GetComponent<TMP_Text>().text));
            Assert.Equal($"{Active.CurrentHealth}/{Active.MaximumHealth}", health.text);
            Assert.Equal($"{SelroFen.Localization.LocalizationService.Get("common.level_short")} {Active.Level}", level.text);
            // A blank name goes first and must be refused, then "Leafy". Each is sent through
            // `onEndEdit` and waits for the server's answer, so the final nickname proves the
            // blank one changed nothing.
            foreach (string name in new[] { "  ", "Leafy" })
            {
                manager.nickname.text = name;
                Answered(manager, () => manager.nickname.onEndEdit.Invoke(name));
            }
            Assert.Equal("Leafy", nickname.text);
            // The roster only shows two members once an update carrying the server-side addition
            // has arrived.
            Assert.True(PlayerLoop.RunUntil(() => FeralisRosterState.Members.Length == 2, 30), "the roster did not follow the rename");
            Assert.Equal("Leafy", Active.Nickname);

            // The other member (listed first: same level, lower species id) is brought out.
            team.Find("Anterior").GetComponent<Button>().onClick.Invoke();
            Assert.Equal("Rippletail", species.text);
            // Its health was set to its maximum, so the panel shows the same number twice.
            Assert.Equal($"{rippletail.currentHealth}/{rippletail.currentHealth}", health.text);
            // "Leader" first opens a confirmation, and only the confirm button sends the request.
            team.Find("Leader").GetComponent<Button>().onClick.Invoke();
            Assert.True(manager.confirmRoot.activeSelf);
            Answered(manager, () => manager.confirm.onClick.Invoke());
            // The active index becomes 1 while the starter stays at index 0, so choosing changes
            // the index, not the order.
            Assert.True(PlayerLoop.RunUntil(() => FeralisRosterState.ActiveIndex == 1, 30));
            Assert.Equal(rippletail.instanceId, Active.InstanceId);
            Assert.Equal(starterId, FeralisRosterState.Members[0].InstanceId);

            team.Find("Volver").GetComponent<Button>().onClick.Invoke();
            Assert.False(team.gameObject.activeSelf);

            // Ordered to run, the companion runs after the tamer.
            var companion = player.GetComponent<SelroFen.Visuals.FeralisCompanionView>();
            // R orders running, then W is held until the companion's animator reports the Run
            // state (at most 300 frames).
            PressKey(Key.R);
            Keyboard.current.wKey.Press();
            Assert.True(PlayerLoop.RunUntil(() => companion.GetComponentInChildren<SelroFen.Visuals.FeralisModel3DAnimator>()?.State
                == SelroFen.Visuals.FeralisVisualState.Run, 300), "the companion did not run");
            Keyboard.current.wKey.Release();

            // Fed from the inventory, it eats, the food is spent and its health shows on the HUD.
            Assert.True(service.TryDamageActiveFeralis(player.Owner, 30, out _));
            PlayerLoop.RunUntil(() => false, 5);
            int hurt = Active.CurrentHealth;
            Assert.True(firstSlot.value < 1f);
            // Asks to use one snack at the current inventory revision. The food is first reserved,
            // not spent.
            player.RequestInventoryAction("berry_snack", 1, profile.inventory.revision, true);
            Assert.True(player.HasReservedFood("berry_snack"));
            // While it eats, the offered food lies beside it, whole and then bitten.
            Transform food = null;
            // Child 0 of the offered food is its whole form and child 1 its bitten form. The
            // captured transform is reused by the next wait, which also needs it within 1.5 units
            // of the companion.
            Assert.True(PlayerLoop.RunUntil(() => (food = player.transform.Find("OfferedFeralisFood")) != null && food.GetChild(0).gameObject.activeSelf, 60), "no food shown when offered");
            Assert.True(PlayerLoop.RunUntil(() => food != null && food.GetChild(1).gameObject.activeSelf
                && Vector3.Distance(food.position, companion.PresentationTransform.position) < 1.5f, 60 * 20), "the food was not shown bitten beside the eating companion");
            Assert.True(PlayerLoop.RunUntil(() => Active.CurrentHealth > hurt, 60 * 20), "the companion did not eat");
            // One snack heals exactly 20, and one of the two snacks is left.
            Assert.Equal(hurt + 20, Active.CurrentHealth);
            Assert.Equal(1, profile.inventory.stacks.Single(stack => stack.itemId == "berry_snack").quantity);
            // The slider matches health over maximum to 3 decimal places.
            Assert.Equal(Active.CurrentHealth / (float)Active.MaximumHealth, firstSlot.value, 3);

            // Hurt again, it is fed the last snack from the team panel's Items tab.
            Assert.True(service.TryDamageActiveFeralis(player.Owner, 30, out _));
            PlayerLoop.RunUntil(() => false, 5);
            hurt = Active.CurrentHealth;
            game.Boot.FeralisSlots[0].onClick.Invoke();
            Assert.True(TestGame.Wait(() => manager.HasResponse && !manager.Pending), "the team panel got no answer");
            // Tab index 3 is the Items tab. Its use label is the Spanish or English word for the
            // active language.
            manager.tabs[3].onClick.Invoke();
            Assert.Equal(SelroFen.Localization.LocalizationService.Select("Alimentar", "Feed"), manager.itemUseLabel.text);
            Answered(manager, () => manager.itemUse.onClick.Invoke());
            // Using food from the panel closes it, and the spent last snack leaves no stack
            // behind.
            Assert.False(team.gameObject.activeSelf);
            Assert.True(PlayerLoop.RunUntil(() => Active.CurrentHealth > hurt, 60 * 20), "the companion did not eat from the team panel");
            Assert.DoesNotContain(profile.inventory.stacks, stack => stack.itemId == "berry_snack");
        }
    
        // ---- The rules the jobs rest on ----

        [Fact]
        public void EnemyExperienceCarriesAcrossLevelThresholdsAndStopsAtTheLevelGap()
        {
            using TestGame game = TestGame.StartInLocalWorld();
            PlayerShardController player = PlayerShardController.LocalInstance;
            PlayerProgressionService service = PlayerProgressionService.Instance;
            Assert.True(service.TryGetProfile(player.Owner, out PlayerProgressProfile profile));
            // The starter is the profile's first member, whose level and experience change as
            // rewards are given.
            FeralisInstanceData animal = profile.monbuds[0];
            // Wraps the server reward call with the player's shard and position and returns the
            // experience actually granted. `blocked` and `gap` report the level-gap cutoff.
            long Award(long experience, int enemyLevel, out bool blocked, out int gap) =>
                service.AwardEnemyExperience(player, player.Shard, player.transform.position, experience, 1, enemyLevel, out blocked, out gap);

            // Base 100, exponent 1.5: level 1 needs 100, level 2 needs 283, level 4 needs 800.
            var curve = new ExperienceCurve(100, 1.5);
            // Each requirement is 100 × level^1.5 rounded: 2^1.5 ≈ 2.828 gives 283, 3^1.5 ≈ 5.196
            // gives 520, and 4^1.5 = 8 gives 800. The maximum level needs 0.
            Assert.Equal(new long[] { 100, 283, 520, 800 }, Enumerable.Range(1, 4).Select(curve.RequiredForNextLevel));
            Assert.Equal(0, curve.RequiredForNextLevel(ExperienceCurve.MaximumLevel));
            // 99 is one short of level 1's 100, so the level stays 1.
            Assert.Equal(99, Award(99, 1, out _, out _));
            Assert.Equal(1, animal.level);
            // The award is 291. With the 99 already held that makes 390, which is 100 to reach
            // level 2, 283 to reach level 3, and 7 carried over. The tamer's character level
            // follows to 3.
            Assert.Equal(100 + 283 - 99 + 7, Award(100 + 283 - 99 + 7, 1, out bool blocked, out _));
            Assert.False(blocked);
            Assert.Equal(3, animal.level);
            Assert.Equal(7, animal.currentExperience);
            Assert.Equal(3, profile.rewards.characterLevel);

            // Four levels above the enemy still earn; five (the cutoff) earn nothing.
            animal.level = 6;
            Assert.Equal(10, Award(10, 2, out blocked, out int gap));
            Assert.False(blocked);
            Assert.Equal(0, Award(10, 1, out blocked, out gap));
            Assert.True(blocked);
            Assert.Equal(5, gap);
            Assert.Equal(17, animal.currentExperience);
        }

        [Fact]
        public void RenamingChoosingAndRespawningRefuseWhatTheRulesForbid()
        {
            using TestGame game = TestGame.StartInLocalWorld();
            PlayerShardController player = PlayerShardController.LocalInstance;
            PlayerProgressionService service = PlayerProgressionService.Instance;
            Assert.True(service.TryGetProfile(player.Owner, out PlayerProgressProfile profile));
            FeralisInstanceData starter = profile.monbuds[0];
            FeralisInstanceData second = FeralisInstanceData.Create(2, "Rippletail");
            // A second member at 50 health, added straight to the server profile.
            second.currentHealth = 50;
            profile.monbuds.Add(second);

            // Names are trimmed and hold 1 to 24 characters; an unknown Feralis is refused.
            Assert.True(service.TryRenameFeralis(player.Owner, starter.instanceId, "  Leafy  "));
            Assert.Equal("Leafy", starter.nickname);
            Assert.True(service.TryRenameFeralis(player.Owner, starter.instanceId, new string('a', 24)));
            Assert.False(service.TryRenameFeralis(player.Owner, starter.instanceId, new string('b', 25)));
            Assert.False(service.TryRenameFeralis(player.Owner, starter.instanceId, " "));
            Assert.False(service.TryRenameFeralis(player.Owner, "no-such-feralis", "Ghost"));
            Assert.Equal(new string('a', 24), starter.nickname);

            // Only another existing member can be chosen, and not while the active one is defeated.
            Assert.False(service.TrySelectActiveFeralis(player.Owner, 0));
            Assert.False(service.TrySelectActiveFeralis(player.Owner, 2));
            Assert.False(service.TrySelectActiveFeralis(player.Owner, -1));
            // A respawn is refused while the active companion is still alive.
            Assert.False(service.TryRespawnActiveFeralis(player.Owner));
            // Damage far above its health clamps at 0 and reports the death. After that, more
            // damage, choosing another member, and a heal call with `false` as its last argument
            // are all refused.
            Assert.True(service.TryDamageActiveFeralis(player.Owner, 10_000, out bool died));
            Assert.True(died);
            Assert.Equal(0, starter.currentHealth);
            Assert.False(service.TryDamageActiveFeralis(player.Owner, 1, out _));
            Assert.False(service.TrySelectActiveFeralis(player.Owner, 1));
            Assert.False(service.TryHealFeralis(player.Owner, 500, false));

            // A respawn revives with one point; then the switch is allowed.
            Assert.True(service.TryRespawnActiveFeralis(player.Owner));
            Assert.Equal(1, starter.currentHealth);
            Assert.True(service.TrySelectActiveFeralis(player.Owner, 1));
            Assert.Equal(1, profile.activeMonbudIndex);
        }

        [Fact]
        public void HealthRecoveryHealsOnlyTheLivingKeepsFractionsAndStopsAtTheMaximum()
        {
            // At 0 health, a heal without the revive flag is refused. With the flag and 0 healing
            // it still revives to 1.
            var animal = new FeralisInstanceData { currentHealth = 0 };
            Assert.False(FeralisHealthRecovery.Heal(animal, 100, 50, false));
            Assert.Equal(0, animal.currentHealth);
            Assert.True(FeralisHealthRecovery.Heal(animal, 100, 0, true));
            Assert.Equal(1, animal.currentHealth);

            // 100 per minute in half-second ticks is 0.83 a tick: the fractions add up.
            for (int tick = 0; tick < 6; tick++)
                FeralisHealthRecovery.Heal(animal, 100, 100 * 0.5 / 60, false);
            Assert.Equal(6, animal.currentHealth);
            // 500 is capped at the maximum of 100, and the remainder is cleared. Another heal at
            // full health returns false.
            Assert.True(FeralisHealthRecovery.Heal(animal, 100, 500, false));
            Assert.Equal(100, animal.currentHealth);
            Assert.Equal(0d, animal.healthRecoveryRemainder);
            Assert.False(FeralisHealthRecovery.Heal(animal, 100, 5, false));

            // Time away heals at the configured rate, or faster so any maximum is full within
            // the window; a defeated Feralis is revived only when asked.
            var away = new FeralisInstanceData { currentHealth = 10 };
            // The expected values fit 100 per minute over 30 seconds: 10 + 50 = 60. For a maximum
            // of 3000, 60 seconds adds 300, which is 3000 spread over a window of 10. For the
            // defeated one, 6 seconds adds 10 on top of the revived point, giving 11.
            FeralisHealthRecovery.ApplyElapsedRecovery(away, 100, 30, 100, 10, false);
            Assert.Equal(60, away.currentHealth);
            var big = new FeralisInstanceData { currentHealth = 1 };
            FeralisHealthRecovery.ApplyElapsedRecovery(big, 3000, 60, 100, 10, false);
            Assert.Equal(301, big.currentHealth);
            // A huge elapsed time still stops at the maximum of 3000.
            FeralisHealthRecovery.ApplyElapsedRecovery(big, 3000, 1e9, 100, 10, false);
            Assert.Equal(3000, big.currentHealth);
            var defeated = new FeralisInstanceData { currentHealth = 0 };
            FeralisHealthRecovery.ApplyElapsedRecovery(defeated, 100, 6, 100, 10, true);
            Assert.Equal(11, defeated.currentHealth);
        }

        [Fact]
        public void FoodIsSpentOnlyWhenEatenAndTheMealAdvancesOnlyWhileEating()
        {
            var inventory = new InventoryData();
            // `TryGrant` hands back a new inventory through `out`, which replaces the local one.
            Assert.True(inventory.TryGrant("berry_snack", 1, "r1", out inventory));
            var animal = new FeralisInstanceData { currentHealth = 95 };

            // A failed save keeps both the item and the health; a defeated Feralis cannot eat.
            Assert.False(FeralisFoodConsumption.TryCommit(inventory, "berry_snack", animal, 100, 20, _ => false));
            Assert.Equal(95, animal.currentHealth);
            Assert.False(FeralisFoodConsumption.TryCommit(inventory, "berry_snack", new FeralisInstanceData(), 100, 20, _ => true));
            Assert.False(FeralisFoodConsumption.TryCommit(inventory, "healing_potion", animal, 100, 20, _ => true));
            InventoryData saved = null;
            // The save callback captures the inventory it is given. Health rises 20 but caps at
            // 100. The saved inventory is empty while the original still holds its single stack,
            // so the commit builds a new inventory rather than changing the one passed in.
            Assert.True(FeralisFoodConsumption.TryCommit(inventory, "berry_snack", animal, 100, 20, next => (saved = next) != null));
            Assert.Equal(100, animal.currentHealth);
            Assert.Empty(saved.stacks);
            Assert.Single(inventory.stacks);

            // Duration 2 with the bite at half: only eating moves the meal, and it stops at the end.
            var meal = new CompanionMealProgress(2f, 0.5f);
            Assert.Equal(1f, meal.BiteAt);
            // Time spent following, a NaN step, and a negative step all leave the elapsed time at
            // 0.
            meal.Advance(1.5f, CompanionActivity.Follow);
            meal.Advance(float.NaN, CompanionActivity.Eat);
            meal.Advance(-1f, CompanionActivity.Eat);
            Assert.Equal(0f, meal.Elapsed);
            // One eating second reaches the bite point but not the end. A further 5 seconds stops
            // at the duration of 2.
            meal.Advance(1f, CompanionActivity.Eat);
            Assert.True(meal.Bitten);
            Assert.False(meal.Complete);
            meal.Advance(5f, CompanionActivity.Eat);
            Assert.True(meal.Complete);
            Assert.Equal(2f, meal.Elapsed);
            // For a duration of 0.1 with a fraction of 2, the expected bite point is 0.45 to four
            // decimals, not 0.1 × 2.
            Assert.Equal(0.5f * 0.9f, new CompanionMealProgress(0.1f, 2f).BiteAt, 4);
        }
    }
}
