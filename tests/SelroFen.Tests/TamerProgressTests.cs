/*
 * Tests the tamer's progress systems: the market, the reward track, achievements, tamer appearance
 * and notification badges. The first five tests drive a running local world through its UI views
 * and the server RPC, and they seed or inspect the server-side profile directly. The last five
 * call the transaction classes on in-memory profiles, with a fixed clock and a save callback. The
 * shared no-op Saved lets transactions succeed, and a throwing callback exercises the save-failure
 * path. Market tests keep their store under a fresh data path and delete that directory at the
 * end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SelroFen.Feralis;
using SelroFen.Host;
using SelroFen.Items;
using SelroFen.Progression;
using SelroFen.Missions;
using SelroFen.Trading;
using SelroFen.UI;
using SelroFen.Visuals;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace SelroFen.Tests
{
    /// <summary>The tamer's own progress: market, reward track, achievements, tamer appearance, badges.</summary>
    public sealed class TamerProgressTests
    {
        /// <summary>
        /// No-op save callback for every transaction that is meant to succeed; tests then read the
        /// mutated profile directly instead of anything saved.
        /// </summary>
        static readonly Action<PlayerProgressProfile> Saved = _ => { };

        /// <summary>
        /// Builds an in-memory profile whose account id is also its username, with gems on the
        /// rewards wallet. Each (id, quantity) pair becomes its own stack, so a repeated id gives
        /// two stacks and Count would see only the first.
        /// </summary>
        static PlayerProgressProfile Profile(string account, long gems = 0, params (string id, long quantity)[] items)
        {
            var profile = new PlayerProgressProfile { accountId = account, username = account };
            profile.rewards.gems = gems;
            foreach (var (id, quantity) in items) profile.inventory.stacks.Add(new InventoryStack { itemId = id, quantity = quantity });
            return profile;
        }

        /// <summary>
        /// Quantity of the first stack with this item id, or 0 when there is none; Profile("buyer",
        /// 0, ("berry_snack", 2)) counts 2 berry snacks.
        /// </summary>
        static long Count(PlayerProgressProfile p, string id) => p.inventory.stacks.FirstOrDefault(s => s.itemId == id)?.quantity ?? 0;

        static MarketAsset Asset(string id, long quantity) => new MarketAsset { id = id, quantity = quantity };

        /// <summary>
        /// Looks up the authoritative profile by the controller's owner. It returns null when the
        /// service holds none, so a later member access throws rather than failing an assertion.
        /// </summary>
        static PlayerProgressProfile ServerProfile(PlayerShardController player) =>
            PlayerProgressionService.Instance.TryGetProfile(player.Owner, out PlayerProgressProfile profile) ? profile : null;

        /// <summary>
        /// The predicate never becomes true, so the wait ends only when the frame budget runs out.
        /// That gives pending replies and the request cooldown time to clear before the next direct
        /// request.
        /// </summary>
        static void Settle(TestGame game, int frames = 40) => game.RunUntil(() => false, frames);

        /// <summary>
        /// End to end: one player posts a gem offer through the market view, a second player buys
        /// it through the server RPC, and the seller collects it, then cancels another offer and
        /// sees a refused request.
        /// </summary>
        [Fact]
        public void MarketListsAnOfferThatAnotherPlayerBuysAndTheSellerCollectsOrCancels()
        {
            using TestGame game = TestGame.StartInLocalWorld(allowGuests: true);
            PlayerShardController player = PlayerShardController.LocalInstance;
            // The trader is built inactive so its npc id and components are set before Unity runs
            // their Awake and OnEnable, which happens when it is activated in the player's scene.
            var npcObject = new GameObject("Trader");
            npcObject.SetActive(false);
            // One unit to the right keeps the trader beside the player, so pressing T opens its
            // market.
            npcObject.transform.position = player.transform.position + Vector3.right;
            // The npc id written here is the same id that the direct buy and publish requests
            // later name.
            SerializedFields.Set(npcObject.AddComponent<MissionNpcTarget>(), "npcId", "npc_trader");
            npcObject.AddComponent<MarketNpc>();
            SceneManager.MoveGameObjectToScene(npcObject, player.gameObject.scene);
            npcObject.SetActive(true);
            game.FirstVisit();
            PlayerProgressProfile seller = ServerProfile(player);
            // Seeds the seller's server wallet with 50 gems, so every later wallet check is
            // counted from 50.
            seller.rewards.gems = 50;
            MarketView view = game.Boot.Market;
            // The badge on the second tab counts sold listings waiting to be collected; it goes to
            // 1 after the sale and back to 0 after collecting.
            NotificationBadge sold = view.tabs[1].GetComponentInChildren<NotificationBadge>(true);
            MarketSnapshot answer = default;
            float answeredAt = 0f;
            // Keeps the latest market snapshot and the time it arrived. Idle waits past that time,
            // and the direct request at the end reads its revisions from the snapshot.
            PlayerShardController.MarketResponse += s => { answer = s; answeredAt = Time.unscaledTime; };
            // Nothing in flight and the server's 0.3 s request cooldown over, as a player pausing between clicks.
            void Idle() => Assert.True(TestGame.Wait(() => view.tabs[0].interactable && Time.unscaledTime > answeredAt + 0.35f));

            // T beside the trader opens the market.
            UnityEngine.InputSystem.Keyboard.current[UnityEngine.InputSystem.Key.T].Press();
            // One frame between press and release lets the input system register the key as
            // pressed.
            PlayerLoop.Frame();
            UnityEngine.InputSystem.Keyboard.current[UnityEngine.InputSystem.Key.T].Release();
            Assert.True(TestGame.Wait(() => view.IsOpen), "T beside the trader did not open the market");
            Assert.True(TestGame.Wait(() => view.wallet.text.EndsWith(" 50")));
            Assert.Equal("", view.message.text);
            // The third tab is the post tab used to create offers.
            view.tabs[2].onClick.Invoke();
            Idle();
            // The post tab opens asking for meat, an item the market trades; that offer is posted.
            Assert.Equal("Trozo de carne", view.wantLabel.text);
            // Offers 5 gems for 1 meat. Publishing takes the 5 gems into escrow, so the wallet
            // text goes from 50 to 45.
            view.giveQuantity.text = "5";
            view.wantQuantity.text = "1";
            Idle();
            Assert.True(view.action.interactable);
            // Posting takes two clicks: action, then confirm.
            view.action.onClick.Invoke();
            view.confirm.onClick.Invoke();
            Assert.True(TestGame.Wait(() => view.wallet.text.EndsWith(" 45")), view.message.text);
            Idle();
            view.tabs[1].onClick.Invoke();
            // The second tab lists the seller's own offers; the single row's id is the offer the
            // rival then buys.
            Assert.True(TestGame.Wait(() => answer.Mine && answer.Rows.Length == 1));
            string offer = answer.Rows[0].Id;

            // Another player pays the asking price and receives the escrowed gems.
            TestGame.SecondPlayer rival = game.JoinSecondPlayer();
            PlayerProgressProfile buyer = ServerProfile(rival.Controller);
            // The buyer's server inventory is given the one meat that the offer asks for.
            buyer.inventory.stacks.Add(new InventoryStack { itemId = "food_meat", quantity = 1 });
            // The second client's controller is not the local player, so its view cannot send; its
            // request reaches the server RPC as the client's would.
            MethodInfo send = typeof(PlayerShardController).GetMethod("MarketServerRpc", BindingFlags.Instance | BindingFlags.NonPublic);
            // Act runs the call as the second client. The buy names only the offer, with empty
            // give and want assets, and passes the buyer's current inventory and wallet revisions
            // so the server does not answer Changed.
            using (rival.Client.Act())
                send.Invoke(rival.Controller, new object[] { 1, "npc_trader", MarketAction.Buy, offer, "", 0L, "", 0L,
                    buyer.inventory.revision, buyer.rewards.revision, 0, false, "" });
            // The checks follow the call with no wait, so the server settled the trade during
            // Invoke. The buyer gets the 5 escrowed gems and its 1 meat goes, leaving 0.
            Assert.Equal(5, buyer.rewards.gems);
            Assert.Equal(0, Count(buyer, "food_meat"));

            // On the seller's side the sold row shows the to-collect state, and the sold tab's
            // badge counts it.
            Assert.True(TestGame.Wait(() => view.rows[0].state.text == "Para recoger"));
            Assert.True(TestGame.Wait(() => sold.number.text == "1"), "the sold listing is not counted as claimable");
            Idle();
            // Selecting the sold row, then action and confirm, collects it. The meat reaches the
            // client's inventory, the row hides and the badge returns to 0.
            view.rows[0].button.onClick.Invoke();
            view.action.onClick.Invoke();
            view.confirm.onClick.Invoke();
            Assert.True(TestGame.Wait(() => InventoryState.Entries.Any(e => e.ItemId == "food_meat" && e.Quantity == 1)));
            Assert.True(TestGame.Wait(() => !view.rows[0].button.gameObject.activeSelf));
            Assert.True(TestGame.Wait(() => sold.number.text == "0"));

            // An unsold offer is cancelled and its gems come back.
            Idle();
            // Posts a second offer from what the post tab holds now; its escrow takes the wallet
            // from 45 to 43.
            view.tabs[2].onClick.Invoke();
            Idle();
            view.action.onClick.Invoke();
            view.confirm.onClick.Invoke();
            Assert.True(TestGame.Wait(() => view.wallet.text.EndsWith(" 43")));
            Idle();
            view.tabs[1].onClick.Invoke();
            // An unsold offer of the player's own shows the "Tu oferta" state, unlike the
            // to-collect state of a sold one.
            Assert.True(TestGame.Wait(() => view.rows[0].button.gameObject.activeSelf && view.rows[0].state.text == "Tu oferta"));
            Idle();
            view.rows[0].button.onClick.Invoke();
            view.action.onClick.Invoke();
            view.confirm.onClick.Invoke();
            // Cancelling returns the escrow, from 43 back to 45, and the own-offers list is left
            // empty.
            Assert.True(TestGame.Wait(() => view.wallet.text.EndsWith(" 45")));
            Assert.Empty(answer.Rows);

            // An asset the market does not trade is refused by the server.
            view.Close();
            Settle(game);
            // Request id 99 picks the reply out of the stream. Revisions come from the last
            // snapshot, so the refusal is caused by lost_letter not being tradable and not by
            // stale state. The seller keeps 45 gems.
            player.RequestMarket(99, "npc_trader", MarketAction.Publish, Guid.NewGuid().ToString("N"), MarketAsset.Gems, 5,
                "lost_letter", 1, answer.InventoryRevision, answer.WalletRevision, 0, true, "");
            Assert.True(TestGame.Wait(() => answer.Request == 99));
            Assert.Equal(MarketStatus.Invalid, answer.Status);
            Assert.Equal(45, seller.rewards.gems);
        }

        /// <summary>
        /// End to end: the reward view claims the reached first level reward. Direct requests then
        /// show that claiming it again is refused, and that a locked level is refused too.
        /// </summary>
        [Fact]
        public void RewardTrackViewClaimsAReachedLevelRewardOnceAndTheServerRefusesALockedOne()
        {
            using TestGame game = TestGame.StartInLocalWorld();
            game.FirstVisit();
            PlayerShardController player = PlayerShardController.LocalInstance;
            ProgressRewardsView view = game.Boot.Rewards;
            RewardPageSnapshot answer = default;
            // Keeps the latest reward snapshot; its Revision feeds the direct requests below.
            PlayerShardController.RewardsResponse += s => answer = s;

            view.entry.onClick.Invoke();
            Assert.True(TestGame.Wait(() => view.cards[0].gameObject.activeSelf));
            // At the starting level, only the first card is claimable and the second is locked.
            Assert.Equal(("RECLAMAR", true), (view.cards[0].actionLabel.text, view.cards[0].claim.interactable));
            Assert.Equal(("BLOQUEADO", false), (view.cards[1].actionLabel.text, view.cards[1].claim.interactable));
            view.cards[0].claim.onClick.Invoke();
            // Claiming the first card marks it claimed, sets the wallet to 50 gems and delivers a
            // portal_compass to the client inventory.
            Assert.True(TestGame.Wait(() => view.cards[0].actionLabel.text == "RECLAMADO"));
            Assert.Equal("50 GEMAS", view.wallet.text);
            Assert.True(TestGame.Wait(() => InventoryState.Entries.Any(e => e.ItemId == "portal_compass")));
            view.close.onClick.Invoke();

            Settle(game);
            // The reply is checked straight after the call, so it arrives during the call.
            // Settling before each request lets the previous one clear.
            player.RequestRewards(90, 0, RewardTrack.Character, RewardAction.Claim, "character-1", answer.Revision);
            Assert.Equal((90, RewardStatus.AlreadyClaimed), (answer.RequestId, answer.Status));
            Settle(game);
            player.RequestRewards(91, 0, RewardTrack.Character, RewardAction.Claim, "character-2", answer.Revision);
            Assert.Equal((91, RewardStatus.Locked), (answer.RequestId, answer.Status));
            // Neither refusal changed the wallet, which still holds the 50 gems from the first
            // claim.
            Assert.Equal(50, ServerProfile(player).rewards.gems);
        }

        /// <summary>
        /// End to end: from the reward track the achievement view opens, shows progress per row and
        /// claims the one achievement that has reached its target.
        /// </summary>
        [Fact]
        public void AchievementViewShowsProgressAndClaimsAReachedAchievement()
        {
            using TestGame game = TestGame.StartInLocalWorld();
            game.FirstVisit();
            PlayerShardController player = PlayerShardController.LocalInstance;
            AchievementView view = game.Boot.Achievements;

            // The reward track's achievements button leads there.
            game.Boot.Rewards.entry.onClick.Invoke();
            game.Boot.Rewards.achievements.onClick.Invoke();
            Assert.True(view.window.activeSelf);
            Assert.False(game.Boot.Rewards.window.activeSelf);
            // The summary reads claimed over total, so no achievement is claimed yet.
            Assert.True(TestGame.Wait(() => view.summary.text == "0 / 8 LOGROS"));
            Assert.Equal(("Amigo de Sproutling", "Listo para reclamar"), (view.rows[0].title.text, view.rows[0].status.text));
            Assert.Equal("1 / 2", view.rows[1].status.text);
            // Selecting a row that has not reached its target, shown as 1 / 2, leaves claim
            // disabled. Selecting the ready row enables it.
            view.rows[1].button.onClick.Invoke();
            Assert.False(view.claim.interactable);
            view.rows[0].button.onClick.Invoke();
            Assert.True(view.claim.interactable);
            // The claim pays 10 gems on the server and records the achievement id, and the summary
            // rises to 1.
            view.claim.onClick.Invoke();
            Assert.True(TestGame.Wait(() => view.summary.text == "1 / 8 LOGROS"));
            Assert.Equal("Recompensas recibidas!", view.message.text);
            PlayerProgressProfile profile = ServerProfile(player);
            Assert.Equal(10, profile.rewards.gems);
            Assert.Contains("sproutling-friend", profile.achievements.claims);
        }

        /// <summary>
        /// End to end: a new tamer must pick a look, which is saved to the profile and worn. The
        /// warden is then refused without gems and bought with them.
        /// </summary>
        [Fact]
        public void TamerIsChosenCustomisedBoughtWithGemsAndSaved()
        {
            using TestGame game = TestGame.StartInLocalWorld();
            PlayerShardController player = PlayerShardController.LocalInstance;
            TamerSelectionView view = game.Boot.TamerSelection;

            // A tamer without a saved look is asked to choose one first.
            Assert.True(TestGame.Wait(() => game.Boot.GameplayHud.activeInHierarchy && view.IsOpen && view.save.interactable));
            Assert.True(view.WaitingForInitialChoice);
            Settle(game);
            // One click each on headgear and expression yields hideHeadgear true and expression 50
            // on the default scout in its field outfit, as the saved appearance shows.
            view.headgear.onClick.Invoke();
            view.expression.onClick.Invoke();
            view.save.onClick.Invoke();
            Assert.True(TestGame.Wait(() => !view.IsOpen));
            PlayerProgressProfile profile = ServerProfile(player);
            Assert.Equal(new TamerAppearance { configured = true, characterId = "tamer_scout", outfitId = "scout_field", hideHeadgear = true, expression = 50 }, profile.tamer);
            // Reads the avatar's private model prefab; its name is "Outfit_" followed by the worn
            // outfit id.
            string Worn() => SerializedFields.Get<GameObject>(player.GetComponent<TamerAvatarView>(), "modelPrefab")?.name;
            Assert.True(TestGame.Wait(() => Worn() == "Outfit_scout_field"));
            game.SkipGuide();

            // The warden costs 100 gems: refused without them, bought and worn with them.
            Settle(game);
            // The second row is the warden. Saving it with the wallet as it stands is refused with
            // the not-enough-gems message.
            view.entry.onClick.Invoke();
            Assert.True(TestGame.Wait(() => view.IsOpen && view.save.interactable));
            view.rows[1].onClick.Invoke();
            view.save.onClick.Invoke();
            Assert.Equal("No tienes suficientes gemas.", view.message.text);
            // After 150 gems are put on the server wallet, the view is reopened so it loads the
            // new balance.
            profile.rewards.gems = 150;
            view.close.onClick.Invoke();
            Settle(game);
            view.entry.onClick.Invoke();
            Assert.True(TestGame.Wait(() => view.IsOpen && view.save.interactable));
            Settle(game);
            view.rows[1].onClick.Invoke();
            view.save.onClick.Invoke();
            // With enough gems, the first save turns into a purchase confirmation and the second
            // click buys: 150 minus 100 leaves 50.
            Assert.Equal("Confirmar compra", view.saveLabel.text);
            view.save.onClick.Invoke();
            Assert.True(TestGame.Wait(() => !view.IsOpen));
            Assert.Equal(("tamer_warden", 50L), (profile.tamer.characterId, profile.rewards.gems));
            Assert.True(TestGame.Wait(() => Worn() == "Outfit_warden_coat"));
        }

        /// <summary>
        /// End to end: the reward entry badge counts claimable rewards and achievements together,
        /// and the achievements button's badge counts achievements alone.
        /// </summary>
        [Fact]
        public void NotificationBadgesCountClaimableRewardsAndAchievements()
        {
            using TestGame game = TestGame.StartInLocalWorld();
            game.FirstVisit();
            ProgressRewardsView view = game.Boot.Rewards;
            NotificationBadge entry = view.entry.GetComponentInChildren<NotificationBadge>(true);
            NotificationBadge achievements = view.achievements.GetComponentInChildren<NotificationBadge>(true);

            // The entry badge starts at 3, the sum of claimable rewards and achievements, and an
            // alpha of 1 makes it visible. Claiming the first reward card lowers it to 2 and
            // leaves the achievement count at 1.
            Assert.True(TestGame.Wait(() => entry.number.text == "3"));
            Assert.Equal((NotificationTopic.RewardsAndAchievements, 1f), (entry.topic, entry.visibility.alpha));
            Assert.Equal(("1", NotificationTopic.Achievements), (achievements.number.text, achievements.topic));
            view.entry.onClick.Invoke();
            Assert.True(TestGame.Wait(() => view.cards[0].claim.interactable));
            view.cards[0].claim.onClick.Invoke();
            Assert.True(TestGame.Wait(() => entry.number.text == "2"));
            Assert.Equal("1", achievements.number.text);
        }

        /// <summary>
        /// Runs MarketTransactions.Apply directly on a file-backed store: refusals, escrow on
        /// publish, buying, collecting, cancelling and reloading the book.
        /// </summary>
        [Fact]
        public void MarketTransactionsEscrowListingsAndRefuseWhatCannotTrade()
        {
            string root = TestGame.NewDataPath();
            var seller = Profile("seller", 50);
            var buyer = Profile("buyer", 0, ("berry_snack", 2));
            var profiles = new Dictionary<string, PlayerProgressProfile> { ["seller"] = seller, ["buyer"] = buyer };
            // The store resolves profiles by account id from the dictionary and ignores its second
            // argument.
            var store = new MarketStore(root, (account, _) => profiles[account]);
            var rules = Resources.Load<MarketRules>(MarketRules.ResourcePath);
            var items = Resources.Load<WorldItemCatalog>(WorldItemCatalog.ResourcePath);
            // A fixed clock keeps offer timestamps fixed.
            long now = 1_000_000;
            // Passes the profile's current revisions, so only the deliberate stale call below gets
            // Changed for a revision mismatch.
            MarketStatus Act(PlayerProgressProfile p, MarketAction action, string id = "", MarketAsset give = null, MarketAsset want = null) =>
                MarketTransactions.Apply(store, p, rules, items, action, id, give, want, p.inventory.revision, p.rewards.revision, now, Saved);
            string Token() => Guid.NewGuid().ToString("N");

            // Browse only reads the book, so the seller gets Ready.
            Assert.Equal(MarketStatus.Ready, Act(seller, MarketAction.Browse));
            // Quest items, undiscardable items and a trade of a thing for itself are refused.
            Assert.Equal(MarketStatus.Invalid, Act(seller, MarketAction.Publish, Token(), Asset(MarketAsset.Gems, 5), Asset("lost_letter", 1)));
            // portal_compass cannot be discarded and gems for gems trades a thing for itself, so
            // both offers are Invalid. Asking the seller to give 60 gems out of 50 is
            // Insufficient.
            Assert.Equal(MarketStatus.Invalid, Act(seller, MarketAction.Publish, Token(), Asset(MarketAsset.Gems, 5), Asset("portal_compass", 1)));
            Assert.Equal(MarketStatus.Invalid, Act(seller, MarketAction.Publish, Token(), Asset(MarketAsset.Gems, 5), Asset(MarketAsset.Gems, 6)));
            Assert.Equal(MarketStatus.Insufficient, Act(seller, MarketAction.Publish, Token(), Asset(MarketAsset.Gems, 60), Asset("berry_snack", 1)));
            // A wallet revision one behind the current one is answered with Changed, and no offer
            // is posted by any of these refusals.
            Assert.Equal(MarketStatus.Changed, MarketTransactions.Apply(store, seller, rules, items, MarketAction.Publish, Token(),
                Asset(MarketAsset.Gems, 10), Asset("berry_snack", 1), seller.inventory.revision, seller.rewards.revision - 1, now, Saved));
            Assert.Empty(store.Book.offers);

            string token = Token();
            // Publishing escrows the 10 gems, leaving 40. Reusing the same token is answered with
            // Changed, so the book still holds a single offer.
            Assert.Equal(MarketStatus.Done, Act(seller, MarketAction.Publish, token, Asset(MarketAsset.Gems, 10), Asset("berry_snack", 1)));
            Assert.Equal(40, seller.rewards.gems);
            Assert.Equal(MarketStatus.Changed, Act(seller, MarketAction.Publish, token, Asset(MarketAsset.Gems, 10), Asset("berry_snack", 1)));
            string offer = Assert.Single(store.Book.offers).id;

            // The seller cannot buy its own offer, which gets Changed, and the buyer cannot cancel
            // someone else's, which is Invalid.
            Assert.Equal(MarketStatus.Changed, Act(seller, MarketAction.Buy, offer));
            Assert.Equal(MarketStatus.Invalid, Act(buyer, MarketAction.Cancel, offer));
            // The buyer gives 1 berry snack, leaving 1 of 2, and receives the 10 escrowed gems.
            Assert.Equal(MarketStatus.Done, Act(buyer, MarketAction.Buy, offer));
            Assert.Equal(10, buyer.rewards.gems);
            Assert.Equal(1, Count(buyer, "berry_snack"));
            // Once sold, a second purchase and a cancel both get Changed. Collecting gives the
            // seller the berry snack and removes the offer from the book.
            Assert.Equal(MarketStatus.Changed, Act(buyer, MarketAction.Buy, offer));
            Assert.Equal(MarketStatus.Changed, Act(seller, MarketAction.Cancel, offer));
            Assert.Equal(MarketStatus.Done, Act(seller, MarketAction.Collect, offer));
            Assert.Equal(1, Count(seller, "berry_snack"));
            Assert.Empty(store.Book.offers);

            // A cancelled listing gives the goods back; an unsold one cannot be collected.
            Assert.Equal(MarketStatus.Done, Act(seller, MarketAction.Publish, Token(), Asset(MarketAsset.Gems, 15), Asset("berry_snack", 1)));
            offer = store.Book.offers.Single().id;
            Assert.Equal(MarketStatus.Changed, Act(seller, MarketAction.Collect, offer));
            Assert.Equal(MarketStatus.Done, Act(seller, MarketAction.Cancel, offer));
            Assert.Equal(40, seller.rewards.gems);

            // The book and the escrow survive a restart of the store.
            Assert.Equal(MarketStatus.Done, Act(seller, MarketAction.Publish, Token(), Asset(MarketAsset.Gems, 20), Asset("berry_snack", 1)));
            Assert.Single(new MarketStore(root, (account, _) => profiles[account]).Book.offers);
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Runs the wandering merchant: it buys nothing from offers that are too young or that ask
        /// too much, and it buys a fair aged offer when its roll succeeds.
        /// </summary>
        [Fact]
        public void WanderingMerchantBuysOnlyAgedFairOffersOncePerInterval()
        {
            string root = TestGame.NewDataPath();
            // The seller starts with 1 gem and 5 healing potions; the store resolves every account
            // to this profile.
            var seller = Profile("seller", 1, ("healing_potion", 5));
            var store = new MarketStore(root, (_, _) => seller);
            var rules = Resources.Load<MarketRules>(MarketRules.ResourcePath);
            var items = Resources.Load<WorldItemCatalog>(WorldItemCatalog.ResourcePath);
            long now = 1_000_000;
            // A fair offer of 5 potions for 10 gems.
            Assert.Equal(MarketStatus.Done, MarketTransactions.Apply(store, seller, rules, items, MarketAction.Publish, Guid.NewGuid().ToString("N"),
                Asset("healing_potion", 5), Asset(MarketAsset.Gems, 10), seller.inventory.revision, seller.rewards.revision, now, Saved));
            // An offer of 1 gem for 50 grand potions. It spends the seller's only gem into escrow,
            // leaving 0.
            Assert.Equal(MarketStatus.Done, MarketTransactions.Apply(store, seller, rules, items, MarketAction.Publish, Guid.NewGuid().ToString("N"),
                Asset(MarketAsset.Gems, 1), Asset("grand_healing_potion", 50), seller.inventory.revision, seller.rewards.revision, now, Saved));

            // Too young: the roll is spent but nothing is bought.
            Assert.False(MarketTransactions.Merchant(store, rules, items, now + 60, () => 0));
            Assert.False(MarketTransactions.Merchant(store, rules, items, now + 120, () => 0));
            // This time is past the minimum offer age plus one merchant interval, and a roll just
            // under merchantChance succeeds, so the merchant buys.
            long later = now + rules.minimumOfferAgeSeconds + rules.merchantIntervalSeconds;
            Assert.True(MarketTransactions.Merchant(store, rules, items, later, () => 0.99 * rules.merchantChance));
            // Only the potion offer is sold, and it is flagged as bought by the merchant.
            MarketOffer sold = store.Book.offers.Single(o => o.sold);
            Assert.True(sold.merchant);
            Assert.Equal("healing_potion", sold.give.id);
            // Two intervals later, with a roll of 0, only the 1-gem offer is left, and the
            // merchant still buys nothing.
            Assert.False(MarketTransactions.Merchant(store, rules, items, later + rules.merchantIntervalSeconds * 2, () => 0));
            // Collecting pays the 10 gems: the 1 starting gem was escrowed, so 0 + 10 = 10.
            Assert.Equal(MarketStatus.Done, MarketTransactions.Apply(store, seller, rules, items, MarketAction.Collect, sold.id, null, null,
                seller.inventory.revision, seller.rewards.revision, later, Saved));
            Assert.Equal(10, seller.rewards.gems);
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Runs RewardTransaction.Apply against the bundled reward catalog on an in-memory profile.
        /// </summary>
        [Fact]
        public void RewardTrackClaimsEachUnlockedMilestoneOnce()
        {
            var catalog = Resources.Load<RewardCatalog>(RewardCatalog.ResourcePath);
            Assert.True(catalog.IsValid);
            var profile = Profile("tamer");
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Sends the profile's current rewards revision unless a test passes its own.
            RewardStatus Claim(RewardTrack track, RewardAction action, string id, long? revision = null) =>
                RewardTransaction.Apply(profile, catalog, track, action, id, revision ?? profile.rewards.revision, now, Saved);

            // At the starting level character-2 is Locked, character-4 is Invalid, and a revision
            // one ahead is Stale.
            Assert.Equal(RewardStatus.Locked, Claim(RewardTrack.Character, RewardAction.Claim, "character-2"));
            Assert.Equal(RewardStatus.Invalid, Claim(RewardTrack.Character, RewardAction.Claim, "character-4"));
            Assert.Equal(RewardStatus.Stale, Claim(RewardTrack.Character, RewardAction.Claim, "character-1", profile.rewards.revision + 1));
            // The first milestone pays 50 gems and one portal compass; a second claim is
            // AlreadyClaimed, and claim-all then finds nothing.
            Assert.Equal(RewardStatus.Claimed, Claim(RewardTrack.Character, RewardAction.Claim, "character-1"));
            Assert.Equal(50, profile.rewards.gems);
            Assert.Equal(1, Count(profile, "portal_compass"));
            Assert.Equal(RewardStatus.AlreadyClaimed, Claim(RewardTrack.Character, RewardAction.Claim, "character-1"));
            Assert.Equal(RewardStatus.NothingAvailable, Claim(RewardTrack.Character, RewardAction.ClaimAll, ""));

            // Levels gate the other milestones; claim-all takes every one reached.
            profile.rewards.characterLevel = 3;
            Assert.Equal(RewardStatus.Claimed, Claim(RewardTrack.Character, RewardAction.ClaimAll, ""));
            Assert.Equal(150, profile.rewards.gems);
            Assert.Equal(3, Count(profile, "healing_potion"));
            Assert.False(RewardTransaction.CanClaim(profile.rewards, catalog, RewardTrack.Character, catalog.character.Last(), now));

            // A Feralis milestone follows the highest Feralis level; the season follows season experience.
            profile.rewards.highestFeralisLevel = 3;
            Assert.Equal(RewardStatus.Claimed, Claim(RewardTrack.Feralis, RewardAction.Claim, "feralis-3"));
            Assert.Equal(RewardStatus.Locked, Claim(RewardTrack.Season, RewardAction.Claim, "season-1"));
            profile.rewards.AddExperience(60, new ExperienceCurve(100, 1.5f), catalog, now);
            Assert.Equal(RewardStatus.Claimed, Claim(RewardTrack.Season, RewardAction.Claim, "season-1"));
            // Claiming season-2 at a clock 400 days later gets Expired.
            Assert.Equal(RewardStatus.Expired, RewardTransaction.Apply(profile, catalog, RewardTrack.Season, RewardAction.Claim, "season-2",
                profile.rewards.revision, now + 400L * 24 * 3600 * 1000, Saved));

            // A failed save leaves gems and claims untouched.
            long gems = profile.rewards.gems;
            Assert.Equal(RewardStatus.SaveFailed, RewardTransaction.Apply(profile, catalog, RewardTrack.Feralis, RewardAction.Claim, "feralis-1",
                profile.rewards.revision, now, _ => throw new IOException()));
            Assert.Equal(gems, profile.rewards.gems);
            Assert.Equal(0, Count(profile, "berry_snack"));
        }

        /// <summary>
        /// Runs AchievementTransaction.Apply against the bundled achievement catalog, with progress
        /// observed from the profile.
        /// </summary>
        [Fact]
        public void AchievementsFollowProgressAndPayOnce()
        {
            var catalog = Resources.Load<AchievementCatalog>(AchievementCatalog.ResourcePath);
            Assert.True(catalog.IsValid);
            var profile = Profile("tamer");
            // A level 5 Sproutling in the party gives sproutling-friend a progress of 1.
            profile.monbuds.Add(FeralisInstanceData.Create(5, "Sproutling"));
            RewardStatus Act(AchievementAction action, string id, long? revision = null) =>
                AchievementTransaction.Apply(profile, catalog, action, id, revision ?? profile.achievements.revision, Saved);
            // Observes the profile first, then reads one achievement's progress from it.
            long Progress(string id) => AchievementProgress.Observe(profile).Progress(catalog.Find(id), profile);

            Assert.Equal(1, Progress("sproutling-friend"));
            Assert.Equal(1, Progress("first-steps"));
            Assert.Equal(0, Progress("forest-explorer"));
            // first-steps has progress 1 but is Locked, so its target is above 1. An unknown id is
            // Invalid, and equipping an unclaimed achievement is Locked.
            Assert.Equal(RewardStatus.Locked, Act(AchievementAction.Claim, "first-steps"));
            Assert.Equal(RewardStatus.Invalid, Act(AchievementAction.Claim, "no-such-achievement"));
            Assert.Equal(RewardStatus.Locked, Act(AchievementAction.Equip, "sproutling-friend"));
            // A revision one ahead is Stale; the valid claim pays 10 gems, and a second claim is
            // AlreadyClaimed.
            Assert.Equal(RewardStatus.Stale, Act(AchievementAction.Claim, "sproutling-friend", profile.achievements.revision + 1));
            Assert.Equal(RewardStatus.Claimed, Act(AchievementAction.Claim, "sproutling-friend"));
            Assert.Equal(10, profile.rewards.gems);
            Assert.Equal(RewardStatus.AlreadyClaimed, Act(AchievementAction.Claim, "sproutling-friend"));
            // Once claimed, the achievement can be equipped, which returns Unlocked and stores it
            // as equipped.
            Assert.Equal(RewardStatus.Unlocked, Act(AchievementAction.Equip, "sproutling-friend"));
            Assert.Equal("sproutling-friend", profile.achievements.equipped);
            Assert.Equal(RewardStatus.NothingAvailable, Act(AchievementAction.ClaimAll, ""));

            // Progress only rises: a level, a visited area and a conversion are each counted, and
            // claim-all pays every one that reached its target.
            profile.rewards.characterLevel = 2;
            profile.hasWorldPosition = true;
            profile.worldArea = "forest";
            profile.achievements.conversions = 1;
            Assert.Equal(RewardStatus.Claimed, Act(AchievementAction.ClaimAll, ""));
            Assert.Equal(10 + 20 + 15 + 25, profile.rewards.gems);
            Assert.Equal(4, profile.achievements.claims.Count);
            // Lowering the level back to 1 still reports 2, so observed progress does not fall.
            profile.rewards.characterLevel = 1;
            Assert.Equal(2, Progress("first-steps"));
        }

        /// <summary>
        /// Runs TamerAppearanceTransaction.Save on an in-memory profile with 60 gems: combination
        /// checks, free looks, purchase checks and ownership after buying.
        /// </summary>
        [Fact]
        public void TamerAppearanceIsBoughtOnceWithEnoughGemsAndFollowsTheOutfit()
        {
            var catalog = Resources.Load<TamerCatalog>(TamerCatalog.ResourcePath);
            var profile = Profile("tamer", 60);
            TamerAppearance Look(string character, string outfit, bool hide = false, byte smile = 0) =>
                new TamerAppearance { configured = true, characterId = character, outfitId = outfit, hideHeadgear = hide, expression = smile };
            // price is the amount the caller expects to pay and defaults to 100. A different price
            // makes the save Stale.
            TamerSaveStatus Save(TamerAppearance look, bool purchase = false, long? revision = null, int price = 100) =>
                TamerAppearanceTransaction.Save(profile, catalog, look, Saved, purchase, revision ?? profile.rewards.revision, price);

            // The casual outfit with hidden headgear or with expression 50, the scout in the
            // warden's coat, and an unconfigured look are each Invalid.
            Assert.Equal(TamerSaveStatus.Invalid, Save(Look("tamer_scout", "scout_casual", hide: true)));
            Assert.Equal(TamerSaveStatus.Invalid, Save(Look("tamer_scout", "scout_casual", smile: 50)));
            Assert.Equal(TamerSaveStatus.Invalid, Save(Look("tamer_scout", "warden_coat")));
            Assert.Equal(TamerSaveStatus.Invalid, Save(Look("tamer_scout", "scout_field") with { configured = false }));
            // The scout in its field outfit with hidden headgear and expression 50 saves for free,
            // leaving 60 gems.
            Assert.Equal(TamerSaveStatus.Saved, Save(Look("tamer_scout", "scout_field", true, 50)));
            Assert.Equal(60, profile.rewards.gems);

            // The warden without a purchase is Locked, and a purchase with 60 gems is
            // NotEnoughGems.
            Assert.Equal(TamerSaveStatus.Locked, Save(Look("tamer_warden", "warden_coat")));
            Assert.Equal(TamerSaveStatus.NotEnoughGems, Save(Look("tamer_warden", "warden_coat"), true));
            profile.rewards.gems = 120;
            // With 120 gems, an expected price of 90 or an old revision is Stale, and the scout
            // stays the saved character.
            Assert.Equal(TamerSaveStatus.Stale, Save(Look("tamer_warden", "warden_coat"), true, price: 90));
            Assert.Equal(TamerSaveStatus.Stale, Save(Look("tamer_warden", "warden_coat"), true, profile.rewards.revision - 1));
            Assert.Equal("tamer_scout", profile.tamer.characterId);
            // A valid purchase costs 100, leaving 20.
            Assert.Equal(TamerSaveStatus.Saved, Save(Look("tamer_warden", "warden_coat"), true));
            Assert.Equal(20, profile.rewards.gems);

            // Switching away and back again costs nothing more.
            Assert.Equal(TamerSaveStatus.Saved, Save(Look("tamer_scout", "scout_casual")));
            Assert.Equal(TamerSaveStatus.Saved, Save(Look("tamer_warden", "warden_coat")));
            Assert.Equal(20, profile.rewards.gems);
            Assert.True(catalog.characters.All(c => TamerAppearanceTransaction.Owns(profile, c)));
        }

        /// <summary>
        /// Runs NotificationSummary.Evaluate on an in-memory profile and checks the per-track and
        /// achievement counts before and after claims.
        /// </summary>
        [Fact]
        public void NotificationSummaryCountsOnlyWhatCanBeClaimedNow()
        {
            var rewards = Resources.Load<RewardCatalog>(RewardCatalog.ResourcePath);
            var achievements = Resources.Load<AchievementCatalog>(AchievementCatalog.ResourcePath);
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var profile = Profile("tamer");
            // A level 5 Sproutling makes one Feralis milestone and one achievement claimable.
            profile.monbuds.Add(FeralisInstanceData.Create(5, "Sproutling"));

            NotificationSummary summary = NotificationSummary.Evaluate(profile, rewards, achievements, now);
            // Rewards is 2, the sum of the character, Feralis and season counts (1 + 1 + 0); the
            // market count is 0.
            Assert.Equal((1, 1, 0, 1, 0), (summary.Character, summary.Feralis, summary.Season, summary.Achievements, summary.Market));
            Assert.Equal(2, summary.Rewards);

            // A reserve Feralis counts for the Feralis track; claimed milestones and achievements drop out.
            profile.feralisReserve.Add(new FeralisInstanceData { definitionId = 1, level = 5 });
            profile.rewards.claims.Add(rewards.Receipt(RewardTrack.Character, "character-1"));
            profile.achievements.claims.Add("sproutling-friend");
            summary = NotificationSummary.Evaluate(profile, rewards, achievements, now);
            // The Feralis count rises to 3 while the character and achievement counts fall to 0.
            // The stored highestFeralisLevel stays 1, so Evaluate reads levels without writing
            // them back, and a second evaluation returns an equal summary.
            Assert.Equal((0, 3, 0), (summary.Character, summary.Feralis, summary.Achievements));
            Assert.Equal(1, profile.rewards.highestFeralisLevel);
            Assert.True(summary.Equals(NotificationSummary.Evaluate(profile, rewards, achievements, now)));
        }
    }
}
