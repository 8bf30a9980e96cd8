/*
 * Tests for chests and loose world items, their loot rolls and server claims, and the client
 * inventory with its item effects. The scene tests log in, host a world that allows guests, place
 * `WorldItemSpawn` objects in "Area_Town", and open them with the O key. Other tests work on the
 * catalog, the claim repository, `WorldItemClientState`, `InventoryState` pages and item effects
 * directly. Before each, `ResetGame` resets the loop and re-runs the game's subsystem-registration
 * initializers so static state starts fresh. `InventoryState` and `ChestLootNotifications` are
 * static, so an event handler added to `InventoryState` is removed in a `finally`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SelroFen.Core;
using SelroFen.Feralis;
using SelroFen.Host;
using SelroFen.Items;
using SelroFen.Localization;
using SelroFen.Progression;
using SelroFen.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace SelroFen.Tests
{
    /// <summary>World items and chests with their loot; the inventory and each item effect.</summary>
    public sealed class ItemsAndInventoryTests
    {
        // ---- World items and chests ----

        [Fact]
        public void ChestOpensOnceByKeyAndShowsItsLoot()
        {
            using TestGame game = TestGame.Start();
            // UI references are read from the boot objects before entering the world.
            GameObject prompt = game.Boot.OpenPrompt.gameObject;
            ChestRewardTooltip tooltip = game.Boot.ChestRewards;
            Transform chat = game.Boot.ChatMessages;
            PlayerShardController player = EnterWorld(game);
            // The chest sits just behind the spawn point. Each entry is (item id, quantity, chance
            // percent). A renderer is added so the test can see the chest's model hidden once it
            // is opened.
            Renderer look = PlaceChest("town_chest", new Vector3(0f, 0f, -2.5f),
                ("healing_potion", 2, 100), ("berry_snack", 1, 50), ("portal_compass", 1, 25)).gameObject.AddComponent<MeshRenderer>();

            Assert.True(TestGame.Wait(() => prompt.activeSelf), "no open prompt beside the chest");
            // The revision rising past this value is how the test knows the chest's grant arrived.
            long revision = InventoryState.Revision;
            Press(Key.O);
            Assert.True(TestGame.Wait(() => InventoryState.Revision > revision), "the chest gave nothing");
            // Only the 100% potion is certain, so only its quantity is checked here.
            Assert.Equal(2, Quantity("healing_potion"));
            Assert.True(TestGame.Wait(() => tooltip.IsVisible), "no reward tooltip");
            // The tooltip's first reward row shows the localized name and "x2", and the chat shows
            // them joined as one line.
            Transform row = tooltip.scroll.content.Find("Reward/Visual");
            Assert.Equal(Item("healing_potion").LocalizedDisplayName, row.Find("Name").GetComponent<TMP_Text>().text);
            Assert.Equal("x2", row.Find("Quantity").GetComponent<TMP_Text>().text);
            Assert.Contains(Item("healing_potion").LocalizedDisplayName + " x2",
                chat.GetComponentsInChildren<TMP_Text>().Where(t => t.name == "Text").Select(t => t.text));
            // Straight after opening, the client sees the chest as Open, and later the prompt and
            // the model are hidden.
            Assert.Equal(ChestPhase.Open, WorldItemClientState.GetPhase(player.Shard, "town_chest"));
            Assert.True(TestGame.Wait(() => !prompt.activeSelf && !look.enabled), "the opened chest stayed in view");

            // Pressing again gives nothing more; another player is refused the same chest but not a fresh one.
            revision = InventoryState.Revision;
            Press(Key.O);
            game.RunUntil(() => false, 30);
            Assert.Equal(revision, InventoryState.Revision);
            // The second player can join because `EnterWorld` hosts with guests allowed. It waits
            // for the player's portal move to finish before the server is asked.
            TestGame.SecondPlayer rival = game.JoinSecondPlayer();
            Assert.True(TestGame.Wait(() => !rival.Controller.ServerPortalPending));
            PlayerProgressionService service = PlayerProgressionService.Instance;
            // The rival is refused the chest the first player opened but gets a fresh chest, whose
            // single 100% entry is all its inventory holds.
            Assert.False(service.TryCollectWorldItem(rival.Controller.Owner, "town_chest"));
            PlaceChest("second_chest", new Vector3(0.5f, 0f, -3f), ("iron_ore", 1, 100));
            Assert.True(service.TryCollectWorldItem(rival.Controller.Owner, "second_chest"));
            Assert.True(service.TryGetProfile(rival.Controller.Owner, out PlayerProgressProfile profile));
            Assert.Equal(new[] { "iron_ore" }, profile.inventory.stacks.Select(s => s.itemId));
        }

        [Fact]
        public void ChestLootFollowsEachEntryChance()
        {
            // Only the loop is reset here, so the spawn's roll works without a running game.
            PlayerLoop.Reset();
            WorldItemCatalog catalog = Catalog();
            WorldItemSpawn chest = new GameObject("Chest").AddComponent<WorldItemSpawn>();
            chest.contents = Stacks(("healing_potion", 2, 100), ("berry_snack", 1, 50), ("portal_compass", 1, 25));
            // Rolls come from a queue, one per `Dequeue`. After a successful roll the queue must
            // be empty, which shows exactly one roll was used per entry below 100%.
            string[] Roll(params double[] rolls)
            {
                var queue = new Queue<double>(rolls);
                Assert.True(chest.TryRollLoot(catalog, queue.Dequeue, out List<InventoryStack> loot));
                Assert.Empty(queue);
                return loot.Select(s => s.itemId + ":" + s.quantity).ToArray();
            }

            // A 100% entry takes no roll; an entry passes when its roll is below its chance.
            Assert.Equal(new[] { "healing_potion:2", "berry_snack:1" }, Roll(0.49, 0.25));
            Assert.Equal(new[] { "healing_potion:2", "portal_compass:1" }, Roll(0.5, 0.2499));
            // A 0% entry takes no roll and never drops; nothing passing is an empty chest.
            chest.contents[0].chancePercent = 0;
            // With the potion at 0%, both 0.9 rolls fail and the roll still succeeds, with empty
            // loot.
            Assert.Equal(Array.Empty<string>(), Roll(0.9, 0.9));
            // A bad chance or roll, or a definition that is not the catalog's, fails the chest.
            int rolls = 0;
            chest.contents[1].chancePercent = 101;
            Assert.False(chest.TryRollLoot(catalog, () => { rolls++; return 0d; }, out _));
            Assert.Equal(0, rolls);
            chest.contents[1].chancePercent = 50;
            Assert.False(chest.TryRollLoot(catalog, () => 1d, out _));
            chest.contents[2].definition = ScriptableObject.CreateInstance<WorldItemDefinition>();
            chest.contents[2].definition.itemId = "portal_compass";
            Assert.False(chest.TryRollLoot(catalog, () => 0d, out _));
            // A loose item without a content list yields its whole stack.
            WorldItemSpawn loose = new GameObject("Ore").AddComponent<WorldItemSpawn>();
            loose.definition = Item("iron_ore");
            loose.quantity = 3;
            // The roll source throws if called, so this shows a loose item with no content list
            // draws no roll and yields its quantity of 3.
            Assert.True(loose.TryRollLoot(catalog, () => throw new InvalidOperationException(), out List<InventoryStack> ore));
            Assert.Equal("iron_ore:3", ore.Select(s => s.itemId + ":" + s.quantity).Single());
        }

        [Fact]
        public void ClaimsHoldOneOwnerPerCycleAcrossRestarts()
        {
            // A fresh folder, so the second repository instance later reloads only what this test
            // saved. The folder is deleted at the end.
            string folder = TestGame.NewDataPath();
            var repository = new WorldItemClaimRepository(folder);
            var town = new ShardId("town", 0);
            var loot = new[] { new InventoryStack { itemId = "healing_potion", quantity = 2 } };
            const long now = 1_700_000_000_000;

            // "a" reserves until now + 600 000. "b" is refused and gets back the existing claim,
            // while "a" asking again gets the same receipt. Channel 1 of town is a separate claim.
            Assert.True(repository.TryReserveCycle(town, "chest", "a", loot, now, now + 600_000, out WorldItemClaim first));
            Assert.False(repository.TryReserveCycle(town, "chest", "b", loot, now + 1000, now + 700_000, out WorldItemClaim taken));
            Assert.Equal(first.receipt, taken.receipt);
            Assert.True(repository.TryReserveCycle(town, "chest", "a", loot, now + 1000, now + 700_000, out WorldItemClaim again));
            Assert.Equal(first.receipt, again.receipt);
            Assert.True(repository.TryReserveCycle(new ShardId("town", 1), "chest", "b", loot, now, now + 600_000, out _));
            // A respawn no more than two seconds away is refused; 0 never respawns, and an empty chest is kept.
            Assert.False(repository.TryReserveCycle(town, "soon", "a", loot, now, now + 2000, out _));
            Assert.True(repository.TryReserveCycle(town, "empty", "a", Array.Empty<InventoryStack>(), now, 0, out WorldItemClaim empty));
            Assert.True(empty.TryGetItems(out List<InventoryStack> nothing));
            Assert.Empty(nothing);

            // A new repository on the same folder still refuses "b" before the respawn time and
            // still refuses the never-respawning chest. At exactly now + 600 000 "b" gets
            // generation 2 with a new receipt.
            var restarted = new WorldItemClaimRepository(folder);
            Assert.False(restarted.TryReserveCycle(town, "chest", "b", loot, now + 2000, now + 800_000, out _));
            Assert.False(restarted.TryReserveCycle(town, "empty", "b", loot, now + 10_000_000, now + 20_000_000, out _));
            Assert.True(restarted.TryReserveCycle(town, "chest", "b", loot, now + 600_000, now + 1_300_000, out WorldItemClaim next));
            Assert.Equal(2, next.generation);
            Assert.NotEqual(first.receipt, next.receipt);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ClientSeesChestOpenThenHiddenUntilRespawn()
        {
            ResetGame();
            var town = new ShardId("town", 0);
            const long server = 1_700_000_000_000;
            // Builds a one-entry snapshot whose chest was collected at the fixed server time, with
            // the given snapshot time, generation and respawn time.
            WorldItemClaimsSnapshot Snapshot(long serverTime, long generation, long respawnAt) => new WorldItemClaimsSnapshot
            {
                Area = "town", Channel = 0, ServerUtcMilliseconds = serverTime,
                Entries = new[] { new WorldItemClaimState { SpawnId = "chest", Generation = generation, CollectedAtUtcMilliseconds = server, RespawnAtUtcMilliseconds = respawnAt } }
            };

            // Applied at local time 100, with collection at the snapshot's own server time. The
            // chest shows Open until just before 102 and Hidden until 600 000 ms later, local 700.
            // Channel 1 was never claimed.
            WorldItemClientState.ApplyAt(Snapshot(server, 1, server + 600_000), 100d);
            Assert.Equal(ChestPhase.Open, WorldItemClientState.GetPhase(town, "chest", 101.9d));
            Assert.Equal(ChestPhase.Hidden, WorldItemClientState.GetPhase(town, "chest", 102d));
            Assert.Equal(ChestPhase.Hidden, WorldItemClientState.GetPhase(town, "chest", 699d));
            Assert.Equal(ChestPhase.Available, WorldItemClientState.GetPhase(town, "chest", 700d));
            Assert.Equal(ChestPhase.Available, WorldItemClientState.GetPhase(new ShardId("town", 1), "chest", 101d));
            // An older snapshot of the same cycle does not roll the state back; a bad entry voids a snapshot.
            WorldItemClientState.ApplyAt(Snapshot(server - 5000, 1, server + 900_000), 100d);
            Assert.Equal(ChestPhase.Available, WorldItemClientState.GetPhase(town, "chest", 700d));
            // A generation 2 snapshot that also holds an entry with an empty spawn id is rejected
            // whole, so the valid entry in it is not applied either.
            WorldItemClaimsSnapshot bad = Snapshot(server + 1000, 2, server + 900_000);
            bad.Entries = bad.Entries.Append(new WorldItemClaimState { SpawnId = "", Generation = 1, CollectedAtUtcMilliseconds = server }).ToArray();
            WorldItemClientState.ApplyAt(bad, 100d);
            Assert.Equal(ChestPhase.Available, WorldItemClientState.GetPhase(town, "chest", 700d));
        }

        [Fact]
        public void LootNoticeIsTakenOncePerReceiptAndAnEmptyChestIsShown()
        {
            using TestGame game = TestGame.Start();
            EnterWorld(game);
            ChestRewardTooltip tooltip = game.Boot.ChestRewards;
            int heard = 0;
            // Counts each accepted notice through the static `Received` event.
            ChestLootNotifications.Received += _ => heard++;
            InventoryEntrySnapshot Entry(string id, long quantity) => new InventoryEntrySnapshot { ItemId = id, Quantity = quantity };

            // Repeated ids in one result and a zero quantity are refused. The first valid "r1" is
            // taken and a repeat of it is refused, so exactly one notice is heard. The test
            // expects the tooltip still hidden after these.
            Assert.False(ChestLootNotifications.Apply(new ChestLootResult { Receipt = "r1", Entries = new[] { Entry("iron_ore", 1), Entry("iron_ore", 2) } }));
            Assert.False(ChestLootNotifications.Apply(new ChestLootResult { Receipt = "r1", Entries = new[] { Entry("iron_ore", 0) } }));
            Assert.True(ChestLootNotifications.Apply(new ChestLootResult { Receipt = "r1", Entries = new[] { Entry("iron_ore", 1) } }));
            Assert.False(ChestLootNotifications.Apply(new ChestLootResult { Receipt = "r1", Entries = new[] { Entry("iron_ore", 1) } }));
            Assert.Equal(1, heard);
            Assert.False(tooltip.IsVisible);

            // A new receipt with no entries is accepted and opens the tooltip with the localized
            // empty message. It must close on its own within 400 frames.
            Assert.True(ChestLootNotifications.Apply(new ChestLootResult { Receipt = "r2", Entries = Array.Empty<InventoryEntrySnapshot>() }));
            Assert.True(PlayerLoop.RunUntil(() => tooltip.IsVisible, 60), "an empty chest showed nothing");
            Assert.True(tooltip.emptyMessage.gameObject.activeSelf);
            Assert.Equal(LocalizationService.Get("chest.empty"), tooltip.emptyMessage.text);
            Assert.True(PlayerLoop.RunUntil(() => !tooltip.IsVisible, 400), "the tooltip did not close by itself");
        }

        // ---- Inventory and item effects ----

        [Fact]
        public void InventoryBrowsesSearchesUsesAndDiscards()
        {
            using TestGame game = TestGame.Start();
            InventoryPanelController inventory = game.Boot.Inventory;
            PlayerShardController player = EnterWorld(game);
            FillInventory(game);
            PlayerProgressionService service = PlayerProgressionService.Instance;
            Assert.True(service.TryGetProfile(player.Owner, out PlayerProgressProfile profile));

            // The inventory shows from the start; I closes and opens it.
            GameObject window = inventory.panel;
            Assert.True(window.activeInHierarchy);
            Press(Key.I);
            Assert.False(window.activeSelf);
            // In a window sized down to a viewport of two columns and one row, the rarest item
            // comes first; ordered lowest rarity first, it is on a later page until the list is
            // scrolled.
            inventory.scroll.viewport.sizeDelta = new Vector2(230f, 100f);
            Press(Key.I);
            Assert.True(window.activeSelf);
            Assert.Contains("portal_compass", Shown(inventory));
            Assert.DoesNotContain("lost_letter", Shown(inventory));
            inventory.rarityOrder.value = 1;
            Assert.DoesNotContain("portal_compass", Shown(inventory));
            Assert.Contains("lost_letter", Shown(inventory));
            // Moves the content down and invokes the scroll handler directly, after which the
            // later slots, including the compass, are the ones shown.
            inventory.scroll.content.anchoredPosition = new Vector2(0f, 200f);
            inventory.scroll.onValueChanged.Invoke(Vector2.zero);
            Assert.Contains("portal_compass", Shown(inventory));
            Assert.DoesNotContain("lost_letter", Shown(inventory));
            inventory.questTab.onClick.Invoke();
            Assert.Equal(new[] { "lost_letter" }, Shown(inventory));
            inventory.allTab.onClick.Invoke();
            // Five characters from index 2 of the snack's localized name, upper-cased, must match
            // only the snack, so search is case-insensitive on part of the name. This needs a name
            // of at least 7 characters.
            inventory.searchField.text = Item("berry_snack").LocalizedDisplayName.Substring(2, 5).ToUpperInvariant();
            Assert.Equal(new[] { "berry_snack" }, Shown(inventory));
            inventory.searchField.text = string.Empty;

            // A healing potion heals the hurt companion and is used up.
            Assert.True(service.TryDamageActiveFeralis(player.Owner, 30, out _));
            int hurt = profile.monbuds[0].currentHealth;
            Transform menu = window.transform.Find("ItemActions");
            Button use = menu.Find("Use").GetComponent<Button>(), discard = menu.Find("Discard").GetComponent<Button>();
            ClickSlot(inventory, "healing_potion");
            Assert.True(menu.gameObject.activeSelf);
            use.onClick.Invoke();
            Assert.True(TestGame.Wait(() => Quantity("healing_potion") == 2), "the potion was not used");
            Assert.Equal(hurt + 30, profile.monbuds[0].currentHealth);
            Assert.False(menu.gameObject.activeSelf);

            // A quest item cannot be discarded, even when the request is sent.
            game.RunUntil(() => false, 20);
            ClickSlot(inventory, "lost_letter");
            // The discard button is not interactable for the quest letter, yet its handler is
            // invoked twice, as for the ore below. The refusal message appears and the letter
            // stays.
            Assert.False(discard.IsInteractable());
            discard.onClick.Invoke();
            discard.onClick.Invoke();
            Assert.True(TestGame.Wait(() => menu.Find("Message").GetComponent<TMP_Text>().text ==
                LocalizationService.Select("No se puede descartar este item.", "This item cannot be discarded.")));
            Assert.Equal(1, Quantity("lost_letter"));
            game.RunUntil(() => false, 20);
            ClickSlot(inventory, "iron_ore");
            // Discarding 2 of the 5 ore leaves 3.
            menu.Find("Quantity").GetComponent<TMP_InputField>().text = "2";
            discard.onClick.Invoke();
            discard.onClick.Invoke();
            Assert.True(TestGame.Wait(() => Quantity("iron_ore") == 3), "the ore was not discarded");

            // The travel compass opens the atlas instead of being spent.
            inventory.scroll.content.anchoredPosition = new Vector2(0f, 200f);
            inventory.scroll.onValueChanged.Invoke(Vector2.zero);
            ClickSlot(inventory, "portal_compass");
            use.onClick.Invoke();
            game.RunUntil(() => false, 20);
            Assert.False(menu.gameObject.activeSelf);
            Assert.True(game.Boot.WorldAtlas.IsOpen, "the compass did not open the atlas");
            Assert.Equal(1, Quantity("portal_compass"));
        }

        [Fact]
        public void EachItemEffectAppliesOnTheServer()
        {
            using TestGame game = TestGame.Start();
            PlayerShardController player = EnterWorld(game);
            FillInventory(game);
            PlayerProgressionService service = PlayerProgressionService.Instance;
            Assert.True(service.TryGetProfile(player.Owner, out PlayerProgressProfile profile));
            // `Act` wraps the server item action and defaults to the profile's current revision.
            // `Count` reads the server profile and gives 0 for a missing stack.
            bool Act(string item, bool use, out string message, long quantity = 1, long? revision = null) =>
                service.TryItemAction(player.Owner, item, quantity, revision ?? profile.inventory.revision, use, out message);
            long Count(string item) => profile.inventory.stacks.FirstOrDefault(s => s.itemId == item)?.quantity ?? 0;

            // At full health a potion has no effect and is kept; a stale revision is refused.
            Assert.False(Act("healing_potion", true, out string message));
            Assert.Equal(LocalizationService.Select("El item no tiene efecto en este momento.", "The item has no effect right now."), message);
            Assert.False(Act("iron_ore", false, out _, 1, profile.inventory.revision - 1));
            Assert.Equal(3, Count("healing_potion"));
            Assert.Equal(5, Count("iron_ore"));

            // The tonic speeds the tamer alone; the pack tonic speeds the tamer and the companion.
            Assert.Equal(1f, service.GetServerMovementSpeedMultiplier(player.Owner, false));
            Assert.True(Act("swift_tonic", true, out _));
            Assert.Equal(1.3f, service.GetServerMovementSpeedMultiplier(player.Owner, false), 3);
            Assert.Equal(1f, service.GetServerMovementSpeedMultiplier(player.Owner, true));
            Assert.Equal(0, Count("swift_tonic"));
            // The pack tonic was not in the supplies chest, so it is granted to the server profile
            // here.
            Assert.True(profile.inventory.TryGrant("pack_swift_tonic", 1, "test-tonic", out InventoryData stocked));
            profile.inventory = stocked;
            Assert.True(Act("pack_swift_tonic", true, out _));
            Assert.Equal(1.3f, service.GetServerMovementSpeedMultiplier(player.Owner, false), 3);
            Assert.Equal(1.25f, service.GetServerMovementSpeedMultiplier(player.Owner, true), 3);

            Assert.True(service.TryGetActiveCombatant(player.Owner, out _, out _, out FeralisStats plain));
            Assert.True(Act("might_draught", true, out _));
            Assert.True(service.TryGetActiveCombatant(player.Owner, out _, out _, out FeralisStats boosted));
            // Attack rises by 20% rounded half away from zero, and defense is unchanged.
            Assert.Equal((int)Math.Round(plain.Attack * 1.2, MidpointRounding.AwayFromZero), boosted.Attack);
            Assert.Equal(plain.Defense, boosted.Defense);

            // The compass only prompts for the atlas; a quest item is never discarded.
            Assert.False(Act("portal_compass", true, out message));
            Assert.Equal(LocalizationService.Select("Elige un destino en el atlas.", "Choose a destination in the atlas."), message);
            Assert.False(Act("lost_letter", false, out _));
            Assert.Equal(1, Count("portal_compass"));
            Assert.Equal(1, Count("lost_letter"));

            // Food is offered to the companion and spent once it has eaten, healing it.
            Assert.True(service.TryDamageActiveFeralis(player.Owner, 50, out _));
            int hurt = profile.monbuds[0].currentHealth;
            // The snack is reserved, and a second offer is refused while one is pending. It is
            // spent only after eating (at most 1800 frames) and heals 20.
            Assert.True(Act("berry_snack", true, out _));
            Assert.True(player.HasReservedFood("berry_snack"));
            Assert.False(Act("berry_snack", true, out message));
            Assert.Equal("Tu Feralis ya tiene comida pendiente.", message);
            Assert.True(game.RunUntil(() => Count("berry_snack") == 1, 1800), "the companion did not eat the food");
            Assert.Equal(hurt + 20, profile.monbuds[0].currentHealth);
        }

        [Fact]
        public void InventoryPagesApplyOnlyWhenTheTransferIsComplete()
        {
            // Clears static state so the inventory starts with no entries.
            ResetGame();
            var gains = new List<string>();
            // Records each acquisition as "id:quantity" to check which changes count as gains.
            Action<InventoryEntrySnapshot[]> acquired = entries => gains.AddRange(entries.Select(e => e.ItemId + ":" + e.Quantity));
            InventoryState.Acquired += acquired;
            InventoryPageSnapshot Page(string transfer, long revision, int page, int count, params (string id, long quantity)[] entries) => new InventoryPageSnapshot
            {
                TransferId = transfer, Revision = revision, Page = page, PageCount = count,
                Entries = entries.Select(e => new InventoryEntrySnapshot { ItemId = e.id, Quantity = e.quantity }).ToArray()
            };
            string[] Shown() => InventoryState.Entries.Select(e => e.ItemId + ":" + e.Quantity).ToArray();
            try
            {
                // Page 1 before page 0 is refused. Page 0 is accepted but shows nothing until the
                // transfer is complete, and a repeat of page 0 is refused. Page 1 then completes
                // revision 3 with both entries, and this first load raises no gains.
                Assert.False(InventoryState.ApplyPage(Page("t1", 3, 1, 2, ("iron_ore", 1))));
                Assert.True(InventoryState.ApplyPage(Page("t1", 3, 0, 2, ("healing_potion", 2))));
                Assert.Empty(InventoryState.Entries);
                Assert.False(InventoryState.ApplyPage(Page("t1", 3, 0, 2, ("healing_potion", 2))));
                Assert.True(InventoryState.ApplyPage(Page("t1", 3, 1, 2, ("iron_ore", 1))));
                Assert.Equal(new[] { "healing_potion:2", "iron_ore:1" }, Shown());
                Assert.Equal(3, InventoryState.Revision);
                Assert.Empty(gains);

                // An older revision is ignored; an id repeated across pages drops the whole transfer.
                Assert.False(InventoryState.ApplyPage(Page("t0", 2, 0, 1, ("lost_letter", 1))));
                Assert.True(InventoryState.ApplyPage(Page("t2", 4, 0, 2, ("iron_ore", 4))));
                Assert.False(InventoryState.ApplyPage(Page("t2", 4, 1, 2, ("iron_ore", 1))));
                Assert.False(InventoryState.ApplyPage(Page("t2", 4, 1, 2, ("healing_potion", 2))));
                Assert.Equal(3, InventoryState.Revision);

                // A single-page transfer: the potion falls from 2 to 1, which is not a gain,
                // iron_ore goes from 1 to 4, a gain of 3, and berry_snack is new, a gain of 1.
                Assert.True(InventoryState.ApplyPage(Page("t3", 5, 0, 1, ("healing_potion", 1), ("iron_ore", 4), ("berry_snack", 1))));
                Assert.Equal(new[] { "iron_ore:3", "berry_snack:1" }, gains);
            }
            finally
            {
                // The event is static, so the handler is removed even when an assert fails.
                InventoryState.Acquired -= acquired;
            }
        }

        [Fact]
        public void ItemUseChangesNothingUnlessTheConsumptionIsSaved()
        {
            // The heal gives 10 plus 7.5% of the maximum, and the stat effect grants Defense.
            var heal = ScriptableObject.CreateInstance<HealAnimalEffect>();
            heal.amount = 10;
            heal.maximumHealthPercent = 7.5f;
            var stat = ScriptableObject.CreateInstance<AdventureStatEffect>();
            stat.stat = AdventureStat.Defense;
            var potion = ScriptableObject.CreateInstance<ConsumableItemType>();
            potion.effects = new List<ItemEffectDefinition> { heal, stat };
            var context = new UseContext { Health = 20, Maximum = 50 };

            // 7.5% of 50 rounds up to 4, plus 10.
            Assert.True(potion.TryPrepare(context, out PreparedItemUse failed, out _));
            Assert.False(failed.TryCommit(() => false));
            Assert.Equal(20, context.Health);
            Assert.Empty(context.Granted);
            Assert.False(failed.TryCommit(() => true));
            Assert.True(potion.TryPrepare(context, out PreparedItemUse used, out _));
            Assert.True(used.TryCommit(() => true));
            Assert.Equal(34, context.Health);
            Assert.Equal(new[] { "Defense" }, context.Granted);
            // From 48, the 14 points cap at the maximum of 50.
            context.Health = 48;
            Assert.True(potion.TryPrepare(context, out used, out _));
            Assert.True(used.TryCommit(() => true));
            Assert.Equal(50, context.Health);

            // Nothing is prepared for a defeated companion; two effects on one key make the item unusable.
            context.Health = 0;
            Assert.False(potion.TryPrepare(context, out _, out _));
            context.Health = 10;
            potion.effects.Add(stat);
            Assert.False(potion.TryPrepare(context, out _, out _));
        }

        sealed class UseContext : IAdventureItemUseContext
        {
            public int Health, Maximum;
            public readonly List<string> Granted = new List<string>();
            public string ItemId => "potion";
            public string ActiveAnimalId => "animal";
            public int AnimalHealth { get => Health; set => Health = value; }
            public int MaximumAnimalHealth => Maximum;
            public void GrantMovementSpeed(string key, MovementEffectTarget target, float percent, float seconds) => Granted.Add(target.ToString());
            public void GrantAdventureStat(AdventureStat stat, float percent, float seconds) => Granted.Add(stat.ToString());
        }

        // ---- The scene parts these jobs need, as the game's scenes hold them ----

        /// <summary>A clean loop and the game's static state as a new run of the player starts it.</summary>
        static void ResetGame()
        {
            PlayerLoop.Reset();
            Application.SetCommandLineArgs();
            PlayerLoop.RunRuntimeInitializeMethods(RuntimeInitializeLoadType.SubsystemRegistration, GameHost.GameAssemblies);
        }


        static PlayerShardController EnterWorld(TestGame game)
        {
            game.LogIn();
            // Guests are allowed so a second player can join. The wait needs a non-negative
            // inventory revision and the player's portal move finished.
            PlayerShardController player = game.HostNewWorld("Item World", allowGuests: true);
            Assert.True(TestGame.Wait(() => InventoryState.Revision >= 0 && !player.ServerPortalPending), "the inventory never arrived");
            game.FirstVisit();
            return player;
        }

        /// <summary>Opens a chest beside the player that holds one of each item the inventory tests use.</summary>
        static void FillInventory(TestGame game)
        {
            // Eight distinct items, all at 100%, so the wait for exactly eight entries assumes the
            // inventory began empty. Ten frames let the chest register before O is pressed.
            PlaceChest("supplies", new Vector3(0f, 0f, -2.5f), ("healing_potion", 3, 100), ("swift_tonic", 1, 100),
                ("might_draught", 1, 100), ("berry_snack", 2, 100), ("lost_letter", 1, 100), ("portal_compass", 1, 100),
                ("iron_ore", 5, 100), ("data_emberpup", 2, 100));
            game.RunUntil(() => false, 10);
            Press(Key.O);
            Assert.True(TestGame.Wait(() => InventoryState.Entries.Count == 8), "the supplies chest did not open");
        }

        /// <summary>
        /// The catalog is loaded from Resources at its own path, and `Item` asserts each id exists
        /// in it.
        /// </summary>
        static WorldItemCatalog Catalog() => Resources.Load<WorldItemCatalog>(WorldItemCatalog.ResourcePath);

        static WorldItemDefinition Item(string id)
        {
            Assert.True(Catalog().TryGet(id, out WorldItemDefinition definition), id);
            return definition;
        }

        static List<WorldItemStack> Stacks(params (string id, long quantity, double chance)[] contents) =>
            contents.Select(c => new WorldItemStack { definition = Item(c.id), quantity = c.quantity, chancePercent = c.chance }).ToList();

        /// <summary>
        /// The chest is built inactive, given its id and contents, moved into "Area_Town", and then
        /// activated, so it starts with its fields set and in the right scene.
        /// </summary>
        static WorldItemSpawn PlaceChest(string spawnId, Vector3 position, params (string id, long quantity, double chance)[] contents)
        {
            var chest = new GameObject(spawnId);
            chest.SetActive(false);
            chest.transform.position = position;
            WorldItemSpawn spawn = chest.AddComponent<WorldItemSpawn>();
            spawn.spawnId = spawnId;
            spawn.contents = Stacks(contents);
            SceneManager.MoveGameObjectToScene(chest, SceneManager.GetSceneByName("Area_Town"));
            chest.SetActive(true);
            return spawn;
        }

        static long Quantity(string id) => InventoryState.Entries.FirstOrDefault(e => e.ItemId == id).Quantity;

        /// <summary>
        /// Unlike the combat tests' key helper, a frame runs after the release too.
        /// </summary>
        static void Press(Key key)
        {
            Keyboard.current[key].Press();
            PlayerLoop.Frame();
            Keyboard.current[key].Release();
            PlayerLoop.Frame();
        }

        /// <summary>
        /// Lists the item ids of the slots in the scroll content, skipping empty slots, in
        /// hierarchy order.
        /// </summary>
        static string[] Shown(InventoryPanelController inventory) => inventory.scroll.content.GetComponentsInChildren<InventorySlotView>()
            .Where(s => !string.IsNullOrEmpty(s.ItemId)).Select(s => s.ItemId).ToArray();

        static void ClickSlot(InventoryPanelController inventory, string itemId)
        {
            // Fails if the item has no slot in the content, so the slot must be on the current
            // page. The click is a synthesized left-button pointer event.
            InventorySlotView slot = inventory.scroll.content.GetComponentsInChildren<InventorySlotView>().First(s => s.ItemId == itemId);
            slot.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
        }
    }
}
