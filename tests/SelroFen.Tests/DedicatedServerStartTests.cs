using System.Linq;
using FishNet;
using FishNet.Transporting;
using SelroFen.Config;
using SelroFen.Core;
using SelroFen.Gameplay;
using Xunit;
using UnitySceneManager = UnityEngine.SceneManagement.SceneManager;

namespace SelroFen.Tests
{
    /// <summary>Job 3: the dedicated server starts in batch mode from world.json.</summary>
    public sealed class DedicatedServerStartTests
    {
        [Fact]
        public void BatchModeStartsServerOnWorldPortAndLoadsDefaultArea()
        {
            using TestGame game = TestGame.Start("-batchmode");
            WorldConfig world = game.Boot.ConfigLoader.Config;
            AreaDefinition home = world.areas.Single(a => a.id == world.defaultArea);

            bool ready = game.RunUntil(() =>
                InstanceFinder.IsServerStarted && UnitySceneManager.GetSceneByName(home.sceneName).isLoaded);

            Assert.True(ready, "the server did not start or the default area scene did not load");
            Assert.Equal((ushort)7777, world.port);
            Assert.Equal(world.port, game.Boot.Transport.GetPort());
            Assert.Equal(world.bindAddress, game.Boot.Transport.GetServerBindAddress(IPAddressType.IPv4));
            Assert.True(game.Boot.ShardManager.IsValidShard(new ShardId(home.id, 1)));
            Assert.True(PlayerSpawnPoint.TryGet(home.id, out PlayerSpawnPoint spawn));
            Assert.Equal(home.sceneName, spawn.gameObject.scene.name);
            Assert.False(game.Boot.Canvas.gameObject.activeSelf, "batch mode keeps the UI off");
        }
    }
}
