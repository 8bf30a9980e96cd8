using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FishNet;
using FishNet.Managing.Client;
using SelroFen.AccountServer;
using SelroFen.Auth;
using UnityEngine;

namespace SelroFen.Tests
{
    /// <summary>
    /// The way into a world that most jobs start from: log in at the start screen, host a new local
    /// world from the world menu, and let a second player join it, each as a player does it.
    /// </summary>
    internal sealed partial class TestGame
    {
        /// <summary>
        /// Runs frames, with a short real-time pause between them for web requests and file
        /// locks, until done() holds; false when the seconds ran out first.
        /// </summary>
        public static bool Wait(Func<bool> done, double seconds = 10)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                if (done()) return true;
                PlayerLoop.Frame();
                Thread.Sleep(1);
            }
            return done();
        }

        /// <summary>
        /// Starts the account service stand-in on a free loopback port and points the game at it
        /// through FERALIS_AUTH_BASE_URL.
        /// </summary>
        public static AccountService StartAccounts()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var accounts = new AccountService(port);
            accounts.Start();
            Environment.SetEnvironmentVariable(AccountEndpoint.EnvironmentKey, accounts.BaseUrl);
            return accounts;
        }

        /// <summary>Starts the client, logs in and hosts a new local world; the local player is spawned.</summary>
        public static TestGame StartInLocalWorld(bool allowGuests = false)
        {
            TestGame game = Start();
            try
            {
                game.LogIn();
                game.HostNewWorld("Test World", allowGuests);
                return game;
            }
            catch
            {
                game.Dispose();
                throw;
            }
        }

        /// <summary>Enters from the start screen under the local identity; the world menu shows once the session is set.</summary>
        public void LogIn()
        {
            PlayerLoop.Frame();
            Boot.ContinueButton.onClick.Invoke();
            if (!Wait(() => Boot.WorldMenu.gameObject.activeInHierarchy))
                throw new InvalidOperationException("The world menu did not open after logging in.");
        }

        /// <summary>Creates and hosts a new world from the world menu and waits for the local player.</summary>
        public PlayerShardController HostNewWorld(string worldName, bool allowGuests = false)
        {
            Boot.WorldNameInput.text = worldName;
            Boot.PlayerNameInput.text = "Tamer";
            Boot.AllowGuestsToggle.isOn = allowGuests;
            Boot.CreateButton.onClick.Invoke();
            if (!Wait(() => PlayerShardController.LocalInstance != null && PlayerShardController.LocalInstance.Shard.Area != null))
                throw new InvalidOperationException("No local player was spawned: " + Boot.WorldMenuStatus.text);
            return PlayerShardController.LocalInstance;
        }

        /// <summary>Saves the first look the tamer choice offers; a new tamer must choose before playing.</summary>
        public void ChooseFirstTamer()
        {
            SelroFen.UI.TamerSelectionView tamer = Boot.TamerSelection;
            if (!Wait(() => Boot.GameplayHud.activeInHierarchy && tamer.IsOpen && tamer.save.interactable))
                throw new InvalidOperationException("The tamer choice did not open.");
            tamer.save.onClick.Invoke();
            if (!Wait(() => !tamer.IsOpen))
                throw new InvalidOperationException("The tamer choice was not saved.");
        }

        /// <summary>Answers the guide's first invitation with "Not now".</summary>
        public void SkipGuide()
        {
            if (!Wait(() => Boot.Tutorial.IsOpen))
                throw new InvalidOperationException("No tutorial invitation.");
            SelroFen.Host.SerializedFields.Get<UnityEngine.UI.Button>(Boot.Tutorial, "secondary").onClick.Invoke();
        }

        /// <summary>A new tamer's first steps in a world: the look is chosen, then the guide's invitation is put off.</summary>
        public void FirstVisit()
        {
            ChooseFirstTamer();
            SkipGuide();
        }

        /// <summary>
        /// Leaves the hosted world to the world menu (saving it) and hosts it again from its row, as a
        /// returning player does; waits until the world plays again with the loading screen down.
        /// </summary>
        public PlayerShardController LeaveAndResumeWorld(int row = 0)
        {
            SelroFen.Networking.LocalGameSession session = SelroFen.Networking.LocalGameSession.Instance;
            session.Leave();
            if (!Wait(() => session.State == SelroFen.Networking.LocalGameState.Idle))
                throw new InvalidOperationException("Leaving the world did not finish.");
            PlayerLoop.Frame();
            Boot.WorldRows[row].onClick.Invoke();
            if (!Wait(() => session.State == SelroFen.Networking.LocalGameState.Playing
                    && SelroFen.UI.LoadingScreenController.Instance?.IsLoading != true))
                throw new InvalidOperationException("The world did not resume: " + Boot.WorldMenuStatus.text);
            return PlayerShardController.LocalInstance;
        }

        /// <summary>
        /// A second player joining the hosted world from the same process, with an identity of its
        /// own; act as it inside <c>using (Client.Act())</c>.
        /// </summary>
        public sealed class SecondPlayer
        {
            public ClientManager Client;
            public PlayerShardController Controller;
        }

        public SecondPlayer JoinSecondPlayer(string name = "Rival")
        {
            ClientManager client = InstanceFinder.NetworkManager.CreateAdditionalClient();
            LocalPlayerIdentity identity = LocalPlayerIdentity.Load(Path.Combine(DataPath, name));
            client.RegisterBroadcast<LocalIdentityChallenge>((challenge, _) => client.Broadcast(identity.Prove(challenge.Nonce, name)));
            client.StartConnection();
            client.Broadcast(new GameAuthRequest { Token = "local-v1" });
            PlayerShardController controller = null;
            if (!Wait(() => (controller = UnityEngine.Object.FindObjectsByType<PlayerShardController>()
                    .FirstOrDefault(p => p.Owner == client.Connection)) != null))
                throw new InvalidOperationException("The second player did not join.");
            return new SecondPlayer { Client = client, Controller = controller };
        }
    }
}
