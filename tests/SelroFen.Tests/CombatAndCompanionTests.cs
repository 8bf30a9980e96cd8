using System;
using System.Linq;
using FishNet;
using SelroFen.AccountServer;
using SelroFen.Progression;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace SelroFen.Tests
{
    public sealed class CombatAndCompanionTests
    {
        readonly ITestOutputHelper _out;
        public CombatAndCompanionTests(ITestOutputHelper o) { _out = o; }

        static bool Wait(Func<bool> done, double seconds = 10)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until) { if (done()) return true; PlayerLoop.Frame(); System.Threading.Thread.Sleep(2); }
            return done();
        }

        static SelroFen.Enemies.EnemySpawnArea PlaceEnemy(string sceneName, int definitionId, SelroFen.Enemies.EnemyTemperament temperament, int level, Vector3 center, Vector3 size)
        {
            GameObject prefab = PlayerLoop.CreatePrefab("NetworkEnemy");
            prefab.AddComponent<FishNet.Object.NetworkObject>();
            prefab.AddComponent<UnityEngine.AI.NavMeshAgent>();
            var enemyPrefab = prefab.AddComponent<SelroFen.Enemies.NetworkEnemyController>();
            var go = new GameObject("EnemyArea");
            go.SetActive(false);
            go.transform.position = center;
            go.AddComponent<BoxCollider>().size = size;
            var area = go.AddComponent<SelroFen.Enemies.EnemySpawnArea>();
            SelroFen.Host.SerializedFields.Set(area, "definitionId", definitionId);
            SelroFen.Host.SerializedFields.Set(area, "enemyPrefab", enemyPrefab);
            SelroFen.Host.SerializedFields.Set(area, "area", "town");
            SelroFen.Host.SerializedFields.Set(area, "channels", new[] { 0 });
            SelroFen.Host.SerializedFields.Set(area, "enemies", new[] { new SelroFen.Enemies.EnemySpawnSettings { label = "foe", definitionId = definitionId, level = level, temperament = temperament, count = 1 } });
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(go, UnityEngine.SceneManagement.SceneManager.GetSceneByName(sceneName));
            go.SetActive(true);
            return area;
        }

        [Fact]
        public void Scratch()
        {
            using var svc = new AccountService(47311);
            svc.Start();
            Environment.SetEnvironmentVariable("FERALIS_AUTH_BASE_URL", svc.BaseUrl);
            using TestGame game = TestGame.Start();
            game.RunUntil(() => false, 5);
            game.Boot.UsernameInput.text = "tamer";
            game.Boot.PasswordInput.text = "feralis";
            game.Boot.ContinueButton.onClick.Invoke();
            bool menu = Wait(() => game.Boot.WorldMenu.gameObject.activeInHierarchy);
            _out.WriteLine("menu " + menu + " status " + game.Boot.StatusText.text + "|" + game.Boot.ErrorMessage.text + "|" + game.Boot.UsernameError.text + "| login " + game.Boot.LoginPanel.activeInHierarchy + " start " + game.Boot.StartScreen.gameObject.activeInHierarchy + " hud " + game.Boot.GameplayHud.activeInHierarchy + " menuobj " + game.Boot.WorldMenu.gameObject.activeSelf + " li " + game.Boot.LoginButton.IsInteractable());
            game.Boot.WorldNameInput.text = "w";
            game.Boot.PlayerNameInput.text = "Tamer";
            game.Boot.CreateButton.onClick.Invoke();
            bool inWorld = Wait(() => PlayerShardController.LocalInstance != null);
            _out.WriteLine("inWorld " + inWorld + " " + game.Boot.WorldMenuStatus.text);
            game.RunUntil(() => false, 60);
            var p = PlayerShardController.LocalInstance;
            var def = FeralisCatalog.LoadDefault().LoadById(1);
            if (def.worldModelPrefab == null) { var model = PlayerLoop.CreatePrefab("Model"); model.AddComponent<MeshRenderer>(); def.worldModelPrefab = model; }
            var enemy = PlaceEnemy("Area_Town", 1, SelroFen.Enemies.EnemyTemperament.Aggressive, 1, new Vector3(0f, 0f, 0f), new Vector3(20f, 2f, 20f));
            bool spawned = game.RunUntil(() => UnityEngine.Object.FindObjectsByType<SelroFen.Enemies.NetworkEnemyController>().Any(e => e != null && e.IsTargetable), 600);
            var foe = UnityEngine.Object.FindObjectsByType<SelroFen.Enemies.NetworkEnemyController>().FirstOrDefault();
            _out.WriteLine($"spawned {spawned} foe {foe?.name} at {foe?.transform.position} hp {foe?.CurrentHealth}/{foe?.MaximumHealth}");
            game.RunUntil(() => false, 5);
            var cam = Camera.main;
            for (int click = 0; click < 2; click++)
            {
                Vector3 screen = cam.WorldToScreenPoint(foe.transform.position);
                UnityEngine.InputSystem.Mouse.current.position.Set(new Vector2(screen.x, screen.y));
                UnityEngine.InputSystem.Mouse.current.leftButton.Press();
                game.RunUntil(() => false, 1);
                UnityEngine.InputSystem.Mouse.current.leftButton.Release();
                game.RunUntil(() => false, 1);
                _out.WriteLine($"click {click} screen {screen} cam {cam.transform.position} selected {SelroFen.UI.EnemyTargetController.TryGetSelectedObjectId(out int s0)} {s0}");
            }
            for (int i = 0; i < 30; i++) {
                if (i == 4) { UnityEngine.InputSystem.Keyboard.current[UnityEngine.InputSystem.Key.Digit1].Press(); game.RunUntil(() => false, 1); UnityEngine.InputSystem.Keyboard.current[UnityEngine.InputSystem.Key.Digit1].Release(); }
                game.RunUntil(() => false, 30);
                var m = SelroFen.Feralis.FeralisRosterState.Members[0];
                _out.WriteLine($"t={Time.time:F1} comp hp {m.CurrentHealth}/{m.MaximumHealth} xp {m.CurrentExperience} lvl {m.Level} foe hp {(foe ? foe.CurrentHealth : -1)} alive {(foe ? foe.IsAlive : false)} tamer lvl {SelroFen.UI.TamerProgressState.Level} xp {SelroFen.UI.TamerProgressState.CurrentExperience}");
            }
            var r = SelroFen.Feralis.FeralisRosterState.Members[0];
            _out.WriteLine($"after 5s: companion hp {r.CurrentHealth}/{r.MaximumHealth} foe {foe?.transform.position} selected {SelroFen.UI.EnemyTargetController.TryGetSelectedObjectId(out int sel)} {sel}");
            _out.WriteLine($"shard {p?.Shard} pos {p?.transform.position} roster {SelroFen.Feralis.FeralisRosterState.Members.Length}");
        }
    }
}
