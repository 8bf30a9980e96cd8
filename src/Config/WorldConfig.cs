/*
 * Serializable settings for an area server, read from JSON by WorldConfigLoader. They cover server
 * identity and binding, the areas and channels that ShardManager turns into shards, and capacity
 * and idle-unload timing. Nested groups hold interest management, resource policy, progression and
 * Feralis roster settings. Field initializers are the built-in defaults used when no config file
 * exists.
 */
using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace SelroFen.Config
{
    [Serializable]
    public sealed class WorldConfig
    {
        public string serverName = "Talvania Area Server";
        public string bindAddress = "0.0.0.0";
        public ushort port = 7777;
        public string defaultArea = "town";
        public int defaultChannel;
        public bool loadDefaultAreaSceneOnStart = true;

        public AreaDefinition[] areas = Array.Empty<AreaDefinition>();
        public ChannelDefinition[] channels = Array.Empty<ChannelDefinition>();
        public int maxPlayersPerChannel = 100;
        /// <summary>
        /// Seconds a shard must stay empty before ShardManager unloads it; unloading happens only
        /// when resourcePolicy.mode is unloaded.
        /// </summary>
        public float idleUnloadSeconds = 120f;
        public InterestManagementConfig interestManagement = new InterestManagementConfig();
        public ResourcePolicyConfig resourcePolicy = new ResourcePolicyConfig();
        public ProgressionConfig progression = new ProgressionConfig();
        [InspectorName("Feralis")] public FeralisConfig monbuds = new FeralisConfig();
    }

    [Serializable]
    public sealed class AreaDefinition
    {
        public string id;
        public string displayName;
        public string sceneName;
        public string spawnPointName;
        /// <summary>
        /// Channel numbers for this area. ShardManager creates one shard per area and channel pair,
        /// so an area with no channels gets no shards.
        /// </summary>
        public int[] channels = Array.Empty<int>();
    }

    [Serializable]
    public sealed class ChannelDefinition
    {
        public int id;
        public string displayName;
    }

    [Serializable]
    public sealed class InterestManagementConfig
    {
        public bool sameShardOnly = true;
        public float radius = 80f;
    }

    [Serializable]
    public sealed class ResourcePolicyConfig
    {
        /// <summary>
        /// ShardManager compares this case-insensitively to unloaded; any other value keeps empty
        /// shards loaded.
        /// </summary>
        public string mode = "unloaded";
        public bool pauseSimulationWhenEmpty = true;
    }

    [Serializable]
    public sealed class ProgressionConfig
    {
        public const int DefaultEnemyExperienceCutoffLevelGap = 5;

        public double baseExperience = 100d;
        public double exponent = 1.5;
        [Min(1)] public int enemyExperienceCutoffLevelGap = DefaultEnemyExperienceCutoffLevelGap;
        [Min(0.1f)] [InspectorName("Feralis Health Per Minute")] public double monbudHealthPerMinute = 100d;
        [Min(0.1f)] [InspectorName("Feralis Maximum Recovery Minutes")] public double monbudMaximumRecoveryMinutes = 10d;
        public string profileDataPath = string.Empty;
    }

    [Serializable]
    [MovedFrom(true, "SelroFen.Config", "Assembly-CSharp", "MonbudConfig")]
    public sealed class FeralisConfig
    {
        public const int DefaultStarterDefinitionId = 5;
        [Range(1, 5)] public int maxRosterSize = 5;
        [Range(1, 5)] public int initialUnlockedSlots = 1;
        [Min(1)] public int starterDefinitionId = DefaultStarterDefinitionId;
        /// <summary>
        /// Contains each id from 1 to 80 once, listed in blocks of ten rather than in ascending
        /// order.
        /// </summary>
        public int[] playableDefinitionIds = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 21, 22, 23, 24, 25, 26, 27, 28, 29, 30, 41, 42, 43, 44, 45, 46, 47, 48, 49, 50, 61, 62, 63, 64, 65, 66, 67, 68, 69, 70, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 31, 32, 33, 34, 35, 36, 37, 38, 39, 40, 51, 52, 53, 54, 55, 56, 57, 58, 59, 60, 71, 72, 73, 74, 75, 76, 77, 78, 79, 80 };
    }
}
