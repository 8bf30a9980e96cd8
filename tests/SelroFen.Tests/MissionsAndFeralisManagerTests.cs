using System;
using System.Linq;
using FishNet;
using SelroFen.AccountServer;
using SelroFen.Host;
using SelroFen.Missions;
using SelroFen.Progression;
using SelroFen.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Xunit;
using Xunit.Abstractions;

namespace SelroFen.Tests
{
    public sealed class MissionsAndFeralisManagerTests
    {
        readonly ITestOutputHelper _out;
        public MissionsAndFeralisManagerTests(ITestOutputHelper o) { _out = o; }

        static bool Wait(Func<bool> done, double seconds = 10)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until) { if (done()) return true; PlayerLoop.Frame(); System.Threading.Thread.Sleep(2); }
            return done();
        }

        [Fact]
        public void Scratch()
        {
            using var svc = new AccountService(47331);
            svc.Start();
            Environment.SetEnvironmentVariable("FERALIS_AUTH_BASE_URL", svc.BaseUrl);
            using TestGame game = TestGame.Start();
            game.RunUntil(() => false, 5);
            game.Boot.UsernameInput.text = "tamer";
            game.Boot.PasswordInput.text = "feralis";
            game.Boot.LoginButton.onClick.Invoke(); if (!game.Boot.WorldMenu.gameObject.activeInHierarchy) game.Boot.LoginController.Login();
            bool menu = Wait(() => game.Boot.WorldMenu.gameObject.activeInHierarchy);
            _out.WriteLine($"menu {menu} status '{game.Boot.StatusText.text}' err '{game.Boot.ErrorMessage.text}' login {game.Boot.LoginPanel.activeSelf}");
            Assert.True(menu);
            game.Boot.WorldNameInput.text = "w";
            game.Boot.PlayerNameInput.text = "Tamer";
            game.Boot.CreateButton.onClick.Invoke();
            Assert.True(Wait(() => PlayerShardController.LocalInstance != null));
            game.RunUntil(() => false, 30);
            var p = PlayerShardController.LocalInstance;
            _out.WriteLine($"shard {p.Shard} pos {p.transform.position} scene {p.gameObject.scene.name}");
            _out.WriteLine($"missions svc {MissionService.Instance != null} npc ctl {NpcInteractionController.Instance != null}");

            // HUD: NpcInteraction panel under GameplayHud
            Transform hud = game.Boot.GameplayHud.transform;
            GameObject panel = new GameObject("NpcInteraction");
            panel.transform.SetParent(hud, false);
            GameObject normal = new GameObject("Normal"); normal.transform.SetParent(panel.transform, false);
            GameObject chat = new GameObject("Chat"); chat.transform.SetParent(normal.transform, false);
            var text = new GameObject("Text"); text.transform.SetParent(chat.transform, false);
            var dialogue = text.AddComponent<TextMeshProUGUI>();
            GameObject buttons = new GameObject("Buttons"); buttons.transform.SetParent(panel.transform, false);
            Button next = NewButton(buttons.transform, "Next");
            Button skip = NewButton(buttons.transform, "Skip");
            Button close = NewButton(buttons.transform, "Close");
            panel.SetActive(false);
            GameObject interactions = new GameObject("Interactions"); interactions.transform.SetParent(hud, false);
            Button talk = NewButton(interactions.transform, "Talk");
            // rebind: scene load does it; here call via reflection? use SceneManager event: simulate by loading? 
            typeof(NpcInteractionController).GetMethod("BindPanel", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(NpcInteractionController.Instance, null);

            // NPC in the area scene
            Scene area = p.gameObject.scene;
            var npcGo = new GameObject("Guide");
            npcGo.SetActive(false);
            npcGo.transform.position = p.transform.position + new Vector3(1f, 0, 0);
            var npc = npcGo.AddComponent<MissionNpcTarget>();
            SerializedFields.Set(npc, "npcId", "npc_guide");
            SceneManager.MoveGameObjectToScene(npcGo, area);
            npcGo.SetActive(true);
            game.RunUntil(() => false, 3);
            _out.WriteLine($"talk prompt {talk.gameObject.activeSelf} primary {npc.TryGetPrimaryMission(out var mid, out var st)} {mid} {st}");
            for (int m = 0; m < 4; m++)
            {
                talk.onClick.Invoke();
                for (int i = 0; i < 6 && panel.activeSelf; i++) next.onClick.Invoke();
                game.RunUntil(() => false, 3);
            }
            foreach (var kv in MissionService.Instance.ClientMissions) _out.WriteLine($"{kv.Key} idx {kv.Value.ObjectiveIndex} {kv.Value.Progress}/{kv.Value.RequiredAmount} {kv.Value.ObjectiveType} {kv.Value.TargetId}");
            UnityEngine.InputSystem.Keyboard.current.wKey.Press();
            game.RunUntil(() => false, 60);
            UnityEngine.InputSystem.Keyboard.current.wKey.Release();
            game.RunUntil(() => false, 10);
            _out.WriteLine($"pos after W {p.transform.position}");
            var ranger = PlaceNpc(area, "npc_ranger", p.transform.position + new Vector3(-1f, 0, 0));
            var lookout = new GameObject("Lookout"); lookout.SetActive(false);
            lookout.transform.position = p.transform.position + new Vector3(0, 0, 3f);
            lookout.AddComponent<BoxCollider>().size = new Vector3(2, 2, 2);
            SerializedFields.Set(lookout.AddComponent<MissionLocationTrigger>(), "locationId", "forest_lookout");
            SceneManager.MoveGameObjectToScene(lookout, area); lookout.SetActive(true);
            game.RunUntil(() => false, 3);
            _out.WriteLine($"nearest {(MissionNpcTarget.TryGetNearest(p.transform.position, out var nn) ? nn.NpcId : "-")} ranger primary {ranger.TryGetPrimaryMission(out mid, out st)} {mid} {st}");
            NpcInteractionController.Instance.OpenInteraction(ranger);
            for (int i = 0; i < 6 && panel.activeSelf; i++) next.onClick.Invoke();
            game.RunUntil(() => false, 3);
            UnityEngine.InputSystem.Keyboard.current.wKey.Press();
            Wait(() => MissionService.Instance.ClientMissions["mission_visit_lookout"].ObjectiveIndex == 2, 5);
            UnityEngine.InputSystem.Keyboard.current.wKey.Release();
            game.RunUntil(() => false, 3);
            foreach (var kv in MissionService.Instance.ClientMissions) _out.WriteLine($"{kv.Key} idx {kv.Value.ObjectiveIndex} {kv.Value.Progress}/{kv.Value.RequiredAmount} {kv.Value.ObjectiveType} {kv.Value.TargetId} done {kv.Value.Completed} claimed {kv.Value.RewardClaimed}");
            _out.WriteLine($"pos {p.transform.position} level {TamerProgressState.Level} exp {TamerProgressState.CurrentExperience}");
        }

        static MissionNpcTarget PlaceNpc(Scene area, string id, Vector3 at)
        {
            var npcGo = new GameObject(id);
            npcGo.SetActive(false);
            npcGo.transform.position = at;
            var npc = npcGo.AddComponent<MissionNpcTarget>();
            SerializedFields.Set(npc, "npcId", id);
            SceneManager.MoveGameObjectToScene(npcGo, area);
            npcGo.SetActive(true);
            return npc;
        }

        static Button NewButton(Transform parent, string name)
        {
            var go = new GameObject(name); go.transform.SetParent(parent, false);
            go.AddComponent<Image>();
            var b = go.AddComponent<Button>();
            var label = new GameObject("Label"); label.transform.SetParent(go.transform, false); label.AddComponent<TextMeshProUGUI>();
            return b;
        }
    }
}
