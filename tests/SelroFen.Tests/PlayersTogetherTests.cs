using System;
using System.Linq;
using FishNet;
using FishNet.Managing.Client;
using SelroFen.AccountServer;
using SelroFen.Auth;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace SelroFen.Tests
{
    public sealed class PlayersTogetherTests
    {
        readonly ITestOutputHelper _out;
        public PlayersTogetherTests(ITestOutputHelper o) { _out = o; }

        static bool Wait(Func<bool> done, double seconds = 10)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until) { if (done()) return true; PlayerLoop.Frame(); System.Threading.Thread.Sleep(2); }
            return done();
        }

        [Fact]
        public void Scratch()
        {
            using var svc = new AccountService(47321);
            svc.Start();
            Environment.SetEnvironmentVariable("FERALIS_AUTH_BASE_URL", svc.BaseUrl);
            using TestGame game = TestGame.Start();
            game.RunUntil(() => false, 5);
            game.Boot.UsernameInput.text = "tamer";
            game.Boot.PasswordInput.text = "feralis";
            game.Boot.ContinueButton.onClick.Invoke();
            Assert.True(Wait(() => game.Boot.WorldMenu.gameObject.activeInHierarchy));
            game.Boot.WorldNameInput.text = "w";
            game.Boot.PlayerNameInput.text = "Tamer";
            game.Boot.AllowGuestsToggle.isOn = true;
            game.Boot.CreateButton.onClick.Invoke();
            Assert.True(Wait(() => PlayerShardController.LocalInstance != null));
            var nm = InstanceFinder.NetworkManager;
            ClientManager c2 = nm.CreateAdditionalClient();
            var identity = LocalPlayerIdentity.Load(System.IO.Path.Combine(game.DataPath, "rival"));
            c2.RegisterBroadcast<LocalIdentityChallenge>((ch, _) => c2.Broadcast(identity.Prove(ch.Nonce, "Rival")));
            c2.RegisterBroadcast<GameAuthResponse>((r, _) => _out.WriteLine("auth " + r.Success + " " + r.Message));
            c2.StartConnection();
            c2.Broadcast(new GameAuthRequest { Token = "local-v1" });
            PlayerShardController other = null;
            bool joined = Wait(() => (other = UnityEngine.Object.FindObjectsByType<PlayerShardController>().FirstOrDefault(p => p != PlayerShardController.LocalInstance)) != null);
            _out.WriteLine("joined " + joined);
            game.RunUntil(() => false, 120);
            var host = PlayerShardController.LocalInstance;
            _out.WriteLine($"host {host.Shard} {host.transform.position} {host.PublicInfo.Username}; other {other?.Shard} {other?.transform.position} {other?.PublicInfo.Username} owner {other?.Owner.ClientId} c2 {c2.Connection.ClientId}");
        }
    }
}
