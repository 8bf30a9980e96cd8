using System;
using System.Linq;
using System.Reflection;
using FishNet;
using SelroFen.AccountServer;
using SelroFen.Host;
using SelroFen.Missions;
using SelroFen.Progression;
using SelroFen.Trading;
using SelroFen.UI;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Xunit.Abstractions;

namespace SelroFen.Tests
{
    public sealed class TamerProgressScratch
    {
        readonly ITestOutputHelper _out;
        public TamerProgressScratch(ITestOutputHelper o) { _out = o; }

        static bool Wait(Func<bool> done, double seconds = 10)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until) { if (done()) return true; PlayerLoop.Frame(); System.Threading.Thread.Sleep(1); }
            return done();
        }

        internal static T View<T>(Transform parent, Action<T> arrange = null) where T : MonoBehaviour
        {
            var go = new GameObject(typeof(T).Name, typeof(RectTransform));
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            var view = go.AddComponent<T>();
            Fill(view, go.transform);
            arrange?.Invoke(view);
            go.SetActive(true);
            return view;
        }

        static void Fill(object target, Transform parent)
        {
            foreach (var f in target.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                if (f.GetValue(target) is UnityEngine.Object existing && existing != null) continue;
                object v = Make(f.FieldType, parent, f.Name);
                if (v != null) f.SetValue(target, v);
            }
        }

        static object Make(Type t, Transform parent, string name)
        {
            if (t.IsArray)
            {
                var e = t.GetElementType();
                if (!(typeof(Component).IsAssignableFrom(e) || e == typeof(GameObject) || (e.IsClass && e.GetCustomAttribute<SerializableAttribute>() != null && e.Namespace?.StartsWith("SelroFen") == true))) return null;
                var a = Array.CreateInstance(e, 6);
                for (int i = 0; i < 6; i++) a.SetValue(Make(e, parent, name + i), i);
                return a;
            }
            if (t == typeof(GameObject)) { var g = Child(parent, name); return g; }
            if (typeof(Component).IsAssignableFrom(t) && !t.IsAbstract)
            {
                if (t == typeof(Transform) || t == typeof(RectTransform)) return Child(parent, name).transform;
                if (t.Namespace?.StartsWith("SelroFen") == true && !typeof(MonoBehaviour).IsAssignableFrom(t)) return null;
                var g = Child(parent, name);
                if (t == typeof(Button) || t == typeof(Toggle)) g.AddComponent<Image>();
                var c = g.AddComponent(t);
                if (t == typeof(Button)) Child(g.transform, "Label").AddComponent<TextMeshProUGUI>();
                if (c is TMP_InputField input) { input.textComponent = Child(g.transform, "Text").AddComponent<TextMeshProUGUI>(); input.placeholder = Child(g.transform, "Placeholder").AddComponent<TextMeshProUGUI>(); }
                if (c is ScrollRect sr) { sr.viewport = (RectTransform)Child(g.transform, "Viewport").transform; sr.content = (RectTransform)Child(g.transform, "Content").transform; }
                if (t.Namespace?.StartsWith("SelroFen") == true) Fill(c, g.transform);
                return c;
            }
            if (t == typeof(TMP_Text)) return Child(parent, name).AddComponent<TextMeshProUGUI>();
            if (t == typeof(Graphic)) return Child(parent, name).AddComponent<Image>();
            if (t.IsClass && t.GetCustomAttribute<SerializableAttribute>() != null && t.Namespace?.StartsWith("SelroFen") == true && t.GetConstructor(Type.EmptyTypes) != null)
            {
                var o = Activator.CreateInstance(t);
                Fill(o, Child(parent, name).transform);
                return o;
            }
            return null;
        }

        static GameObject Child(Transform parent, string name)
        {
            var g = new GameObject(name, typeof(RectTransform));
            g.transform.SetParent(parent, false);
            return g;
        }

        [Fact]
        public void Scratch()
        {
            using var svc = new AccountService(new System.Random().Next(41000, 59000));
            svc.Start();
            Environment.SetEnvironmentVariable("FERALIS_AUTH_BASE_URL", svc.BaseUrl);
            using TestGame game = TestGame.Start();
            game.RunUntil(() => false, 5);
            game.Boot.UsernameInput.text = "tamer";
            game.Boot.PasswordInput.text = "feralis";
            game.Boot.ContinueButton.onClick.Invoke();
            Assert.True(Wait(() => game.Boot.WorldMenu.gameObject.activeInHierarchy));
            game.Boot.WorldNameInput.text = "w";
            game.Boot.PlayerNameInput.text = "Tamer"; game.Boot.AllowGuestsToggle.isOn = true;
            game.Boot.CreateButton.onClick.Invoke();
            Assert.True(Wait(() => PlayerShardController.LocalInstance != null));
            var p = PlayerShardController.LocalInstance;
            var hud = game.Boot.GameplayHud.transform;
            NotificationBadge badge = null;
            var rewards = View<ProgressRewardsView>(hud, r => { badge = View<NotificationBadge>(r.entry.transform); });
            var ach = View<AchievementView>(hud);
            var market = View<MarketView>(hud, m => { m.tabs = m.tabs.Take(3).ToArray(); m.tabLabels = m.tabLabels.Take(3).ToArray(); });
            var tamers = Resources.Load<Visuals.TamerCatalog>(Visuals.TamerCatalog.ResourcePath);
            foreach (var o in tamers.characters.SelectMany(c => c.outfits)) o.prefab ??= PlayerLoop.CreatePrefab("Tamer_" + o.id);
            var tamer = View<TamerSelectionView>(hud);
            game.RunUntil(() => false, 200);
            _out.WriteLine($"tamer open {tamer.IsOpen} waiting {tamer.WaitingForInitialChoice} msg {tamer.message.text}");
            _out.WriteLine($"notif {p.Notifications.Character} {p.Notifications.Feralis} {p.Notifications.Season} {p.Notifications.Achievements}");
            tamer.save.onClick.Invoke();
            game.RunUntil(() => false, 60);
            _out.WriteLine($"tamer open {tamer.IsOpen} waiting {tamer.WaitingForInitialChoice} msg {tamer.message.text}");

            rewards.entry.onClick.Invoke();
            game.RunUntil(() => false, 60);
            _out.WriteLine($"rewards open {rewards.window.activeSelf} msg '{rewards.message.text}' progress {rewards.progress.text} card0 {rewards.cards[0].actionLabel.text} {rewards.cards[0].claim.interactable} card1 {rewards.cards[1].actionLabel.text} wallet {rewards.wallet.text}");
            rewards.cards[0].claim.onClick.Invoke();
            game.RunUntil(() => false, 60);
            _out.WriteLine($"rewards msg '{rewards.message.text}' card0 {rewards.cards[0].actionLabel.text} wallet {rewards.wallet.text}");
            rewards.close.onClick.Invoke();
            ach.Open();
            game.RunUntil(() => false, 60);
            _out.WriteLine($"ach open {ach.window.activeSelf} summary {ach.summary.text} row0 {ach.rows[0].title.text} {ach.rows[0].status.text} claim {ach.claim.interactable} msg {ach.message.text}");
            ach.claim.onClick.Invoke();
            game.RunUntil(() => false, 60);
            _out.WriteLine($"ach msg {ach.message.text} summary {ach.summary.text} row0 {ach.rows[0].status.text}");
            ach.close.onClick.Invoke();

            var npcGo = new GameObject("market"); npcGo.SetActive(false); npcGo.transform.position = p.transform.position + Vector3.right;
            var npc = npcGo.AddComponent<MissionNpcTarget>(); SerializedFields.Set(npc, "npcId", "npc_market");
            npcGo.AddComponent<MarketNpc>();
            SceneManager.MoveGameObjectToScene(npcGo, SceneManager.GetSceneByName("Area_Town"));
            npcGo.SetActive(true);
            _out.WriteLine("open market " + market.Open(npc.GetComponent<MarketNpc>()));
            game.RunUntil(() => false, 30);
            _out.WriteLine($"market msg '{market.message.text}' wallet {market.wallet.text} empty {market.empty.text}");
            market.tabs[2].onClick.Invoke();
            game.RunUntil(() => false, 30);
            market.wantPick.onClick.Invoke();
            _out.WriteLine($"picker rows {string.Join(",", market.rows.Where(r => r.button.gameObject.activeSelf).Select(r => r.give.text))}");
            market.rows[0].button.onClick.Invoke();
            market.giveQuantity.text = "5"; market.wantQuantity.text = "1";
            _out.WriteLine($"give {market.giveLabel.text} want {market.wantLabel.text} action {market.action.interactable}");
            market.action.onClick.Invoke(); market.confirm.onClick.Invoke();
            game.RunUntil(() => false, 30);
            _out.WriteLine($"market msg '{market.message.text}' wallet {market.wallet.text}");
            market.tabs[1].onClick.Invoke();
            game.RunUntil(() => false, 30);
            _out.WriteLine($"mine rows {string.Join(",", market.rows.Where(r => r.button.gameObject.activeSelf).Select(r => r.give.text + "/" + r.want.text + "/" + r.state.text))}");
            game.RunUntil(() => false, 200);
            _out.WriteLine($"notif {p.Notifications.Character} {p.Notifications.Feralis} {p.Notifications.Season} {p.Notifications.Achievements} badge {badge.topic} {badge.number.text} {badge.visibility.alpha}");
            // second player buys
            var c2 = game.JoinSecondPlayer();
            Assert.True(PlayerProgressionService.Instance.TryGetProfile(c2.Controller.Owner, out var rival));
            rival.inventory.stacks.Add(new Items.InventoryStack { itemId = "berry_snack", quantity = 2 });
            MarketSnapshot last = default;
            PlayerShardController.MarketResponse += s => last = s;
            var rpc = typeof(PlayerShardController).GetMethod("MarketServerRpc", BindingFlags.Instance | BindingFlags.NonPublic);
            string offerId = null;
            using (c2.Client.Act())
            {
                rpc.Invoke(c2.Controller, new object[] { 1, "npc_market", MarketAction.Browse, "", "", 0L, "", 0L, rival.inventory.revision, rival.rewards.revision, 0, false, "" });
            }
            offerId = PlayerProgressionService.Instance.GetType().GetField("_market", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(PlayerProgressionService.Instance) is MarketStore ms ? ms.Book.offers[0].id : null;
            game.RunUntil(() => false, 30);
            using (c2.Client.Act())
            {
                rpc.Invoke(c2.Controller, new object[] { 2, "npc_market", MarketAction.Buy, offerId, "", 0L, "", 0L, rival.inventory.revision, rival.rewards.revision, 0, false, "" });
            }
            game.RunUntil(() => false, 30);
            _out.WriteLine($"rival gems {rival.rewards.gems} stacks {string.Join(",", rival.inventory.stacks.Select(x => x.itemId + x.quantity))} c2 pos {c2.Controller.transform.position} host {p.transform.position}");
            game.RunUntil(() => false, 300);
            _out.WriteLine($"mine rows {string.Join(",", market.rows.Where(r => r.button.gameObject.activeSelf).Select(r => r.give.text + "/" + r.want.text + "/" + r.state.text))}");
            market.rows[0].button.onClick.Invoke(); market.action.onClick.Invoke(); _out.WriteLine(market.confirmationText.text); market.confirm.onClick.Invoke();
            game.RunUntil(() => false, 30);
            _out.WriteLine($"market msg '{market.message.text}' inv {string.Join(",", Items.InventoryState.Entries.Select(e => e.ItemId + e.Quantity))}");
            market.close.onClick.Invoke();
            // tamer purchase
            tamer.entry.onClick.Invoke();
            game.RunUntil(() => false, 30);
            _out.WriteLine($"tamer open {tamer.IsOpen} rows {tamer.rowLabels[1].text}");
            tamer.rows[1].onClick.Invoke(); tamer.save.onClick.Invoke();
            _out.WriteLine($"tamer msg {tamer.message.text}");
            Assert.True(PlayerProgressionService.Instance.TryGetProfile(p.Owner, out var mine));
            mine.rewards.gems = 150;
            tamer.close.onClick.Invoke(); game.RunUntil(() => false, 30); tamer.entry.onClick.Invoke(); game.RunUntil(() => false, 30);
            tamer.rows[1].onClick.Invoke(); tamer.save.onClick.Invoke();
            _out.WriteLine($"tamer msg {tamer.message.text} label {tamer.saveLabel.text}");
            tamer.save.onClick.Invoke(); game.RunUntil(() => false, 30);
            _out.WriteLine($"tamer open {tamer.IsOpen} msg {tamer.message.text} gems {mine.rewards.gems} tamer {mine.tamer.characterId}");
        }
    }
}
