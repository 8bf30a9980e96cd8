using System;
using System.Collections.Generic;
using System.Linq;
using SelroFen.AccountServer;
using SelroFen.Items;
using SelroFen.Progression;
using SelroFen.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Xunit.Abstractions;

namespace SelroFen.Tests
{
    public sealed class ItemsAndInventoryTests
    {
        private readonly ITestOutputHelper _out;
        public ItemsAndInventoryTests(ITestOutputHelper output) { _out = output; }

        static WorldItemDefinition Item(string id)
        {
            Resources.Load<WorldItemCatalog>(WorldItemCatalog.ResourcePath).TryGet(id, out WorldItemDefinition d);
            return d;
        }

        static WorldItemSpawn PlaceChest(string spawnId, Vector3 position, params (string id, long quantity, double chance)[] contents)
        {
            var go = new GameObject(spawnId);
            go.SetActive(false);
            go.transform.position = position;
            var spawn = go.AddComponent<WorldItemSpawn>();
            spawn.spawnId = spawnId;
            spawn.contents = contents.Select(c => new WorldItemStack { definition = Item(c.id), quantity = c.quantity, chancePercent = c.chance }).ToList();
            SceneManager.MoveGameObjectToScene(go, SceneManager.GetSceneByName("Area_Town"));
            go.SetActive(true);
            return spawn;
        }

        static T Child<T>(Transform parent, string name) where T : Component
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go.AddComponent<T>();
        }

        sealed class Panel { public InventoryPanelController View; public Button All, Usable, Quest, Feralis; public TMP_InputField Search; public ScrollRect Scroll; public TMP_Text Name; }

        static Panel BuildInventoryPanel(GameObject hud)
        {
            var p = new Panel();
            var root = new GameObject("Inventory", typeof(RectTransform));
            root.SetActive(false);
            root.transform.SetParent(hud.transform, false);
            p.View = root.AddComponent<InventoryPanelController>();
            var window = Child<Image>(root.transform, "Window").gameObject;
            ((RectTransform)window.transform).sizeDelta = new Vector2(600, 500);
            p.Scroll = Child<ScrollRect>(window.transform, "Scroll");
            ((RectTransform)p.Scroll.transform).sizeDelta = new Vector2(430, 200);
            p.Scroll.viewport = (RectTransform)Child<Image>(p.Scroll.transform, "Viewport").transform;
            p.Scroll.viewport.sizeDelta = new Vector2(430, 200);
            var grid = Child<GridLayoutGroup>(p.Scroll.viewport, "Content");
            grid.cellSize = new Vector2(90, 90); grid.spacing = new Vector2(10, 10); grid.padding = new RectOffset(10, 10, 10, 10);
            p.Scroll.content = (RectTransform)grid.transform;
            var slot = Child<InventorySlotView>(grid.transform, "Slot");
            slot.count = Child<TextMeshProUGUI>(slot.transform, "Count");
            slot.icon = Child<Image>(slot.transform, "Icon");
            p.All = Child<Button>(window.transform, "AllTab"); p.Usable = Child<Button>(window.transform, "UsableTab");
            p.Quest = Child<Button>(window.transform, "QuestTab"); p.Feralis = Child<Button>(window.transform, "FeralisTab");
            p.Search = Child<TMP_InputField>(window.transform, "Search");
            p.Name = Child<TextMeshProUGUI>(window.transform, "DetailName");
            var v = p.View;
            v.panel = window; v.scroll = p.Scroll; v.template = slot; v.catalog = Resources.Load<WorldItemCatalog>(WorldItemCatalog.ResourcePath);
            v.allTab = p.All; v.consumableTab = p.Usable; v.questTab = p.Quest; v.feralisTab = p.Feralis; v.searchField = p.Search;
            v.detailName = p.Name;
            root.SetActive(true);
            return p;
        }

        [Fact]
        public void Explore()
        {
            using var accounts = new AccountService(18091);
            accounts.Start();
            Environment.SetEnvironmentVariable("FERALIS_AUTH_BASE_URL", accounts.BaseUrl);
            using TestGame game = TestGame.Start();
            var interactions = new GameObject("Interactions"); interactions.transform.SetParent(game.Boot.GameplayHud.transform, false);
            var open = new GameObject("Open"); open.transform.SetParent(interactions.transform, false); open.AddComponent<Button>(); open.SetActive(false);
            Panel inv = BuildInventoryPanel(game.Boot.GameplayHud);
            game.RunUntil(() => false, 5);
            game.Boot.ContinueButton.onClick.Invoke();
            game.Boot.UsernameInput.text = "tamer";
            game.Boot.PasswordInput.text = "feralis";
            game.Boot.LoginButton.onClick.Invoke();
            game.RunUntil(() => game.Boot.WorldMenu.gameObject.activeInHierarchy, 600);
            game.Boot.WorldNameInput.text = "w";
            game.Boot.PlayerNameInput.text = "Tam";
            game.Boot.CreateButton.onClick.Invoke();
            game.RunUntil(() => PlayerShardController.LocalInstance != null && InventoryState.Revision >= 0, 600);
            var p = PlayerShardController.LocalInstance;
            PlaceChest("supplies", new Vector3(0, 0, -2.5f), ("healing_potion", 3, 100), ("swift_tonic", 1, 100), ("might_draught", 1, 100), ("berry_snack", 2, 100),
                ("lost_letter", 1, 100), ("portal_compass", 1, 100), ("iron_ore", 5, 100), ("data_emberpup", 2, 100));
            game.RunUntil(() => false, 20);
            Keyboard.current[Key.O].Press(); game.RunUntil(() => false, 1); Keyboard.current[Key.O].Release();
            game.RunUntil(() => InventoryState.Entries.Count > 0, 60);
            _out.WriteLine("inv " + InventoryState.Revision + " " + string.Join(",", InventoryState.Entries.Select(e => e.ItemId + "x" + e.Quantity)));
            game.RunUntil(() => false, 5);
            _out.WriteLine("panel " + inv.View.panel.activeSelf + " slots " + string.Join(",", inv.Scroll.content.GetComponentsInChildren<InventorySlotView>().Select(s => s.name + ":" + s.count.text)));
            Keyboard.current[Key.I].Press(); game.RunUntil(() => false, 1); Keyboard.current[Key.I].Release(); game.RunUntil(() => false, 1);
            _out.WriteLine("panel after I " + inv.View.panel.activeSelf);
            Keyboard.current[Key.I].Press(); game.RunUntil(() => false, 1); Keyboard.current[Key.I].Release(); game.RunUntil(() => false, 1);
            var service = PlayerProgressionService.Instance;
            var conn = p.Owner;
            service.TryDamageActiveFeralis(conn, 30, out _);
            service.TryGetProfile(conn, out var profile);
            _out.WriteLine("health " + profile.monbuds[0].currentHealth);
            Transform menu = inv.View.panel.transform.Find("ItemActions");
            Button use = menu.Find("Use").GetComponent<Button>(), discard = menu.Find("Discard").GetComponent<Button>();
            TMP_Text message = menu.Find("Message").GetComponent<TMP_Text>();
            void Click(string id) { var slot = inv.Scroll.content.GetComponentsInChildren<InventorySlotView>().First(s => s.ItemId == id); slot.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left }); }
            Click("healing_potion");
            _out.WriteLine("menu " + menu.gameObject.activeSelf + " use " + use.IsInteractable() + " name " + menu.Find("Name").GetComponent<TMP_Text>().text);
            use.onClick.Invoke(); game.RunUntil(() => false, 10);
            _out.WriteLine("health " + profile.monbuds[0].currentHealth + " inv " + string.Join(",", InventoryState.Entries.Select(e => e.ItemId + "x" + e.Quantity)) + " menu " + menu.gameObject.activeSelf + " msg " + message.text);
            Click("swift_tonic"); use.onClick.Invoke(); game.RunUntil(() => false, 20);
            _out.WriteLine("speed " + service.GetServerMovementSpeedMultiplier(conn, false) + " msg " + message.text);
            Click("might_draught"); use.onClick.Invoke(); game.RunUntil(() => false, 20);
            service.TryGetActiveCombatant(conn, out _, out _, out var stats);
            _out.WriteLine("attack " + stats.Attack + " msg " + message.text);
            Click("berry_snack"); _out.WriteLine("label " + use.GetComponentInChildren<TMP_Text>().text); use.onClick.Invoke(); game.RunUntil(() => false, 20);
            _out.WriteLine("feed msg " + message.text + " menu " + menu.gameObject.activeSelf + " reserved " + p.HasReservedFood("berry_snack"));
            game.RunUntil(() => false, 900);
            _out.WriteLine("after eat inv " + string.Join(",", InventoryState.Entries.Select(e => e.ItemId + "x" + e.Quantity)) + " health " + profile.monbuds[0].currentHealth);
            Click("lost_letter"); _out.WriteLine("discard interactable " + discard.IsInteractable()); discard.onClick.Invoke(); discard.onClick.Invoke(); game.RunUntil(() => false, 20);
            _out.WriteLine("discard msg " + message.text);
            Click("iron_ore"); menu.Find("Quantity").GetComponent<TMP_InputField>().text = "2"; discard.onClick.Invoke(); discard.onClick.Invoke(); game.RunUntil(() => false, 20);
            _out.WriteLine("after discard " + string.Join(",", InventoryState.Entries.Select(e => e.ItemId + "x" + e.Quantity)));
            Click("portal_compass"); use.onClick.Invoke(); game.RunUntil(() => false, 20);
            _out.WriteLine("compass menu " + menu.gameObject.activeSelf + " msg " + message.text);
        }
    }
}
