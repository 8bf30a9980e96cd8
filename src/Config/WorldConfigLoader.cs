/*
 * Finds and reads the world JSON at startup. A -worldConfig command-line argument wins, then the
 * fixed external path if that file exists, then the copy under StreamingAssets. Load stores the
 * result in Config and falls back to defaults when the chosen file is missing.
 */
using System;
using System.IO;
using UnityEngine;

namespace SelroFen.Config
{
    public sealed class WorldConfigLoader : MonoBehaviour
    {
        public const string DefaultLinuxPath =
            "/home/deploy/talvania/apps/unity-area-server/config/world.json";

        [SerializeField] private string configFileName = "world.json";
        [SerializeField] private bool preferExternalLinuxPath = true;

        public WorldConfig Config { get; private set; }

        public WorldConfig Load()
        {
            string path = ResolveConfigPath();

            if (!File.Exists(path))
            {
                Debug.LogWarning($"World config not found at {path}. Using built-in defaults.");
                Config = new WorldConfig();
                return Config;
            }

            string json = File.ReadAllText(path);
            Config = JsonUtility.FromJson<WorldConfig>(json);

            Debug.Log($"Loaded world config '{Config.serverName}' from {path}.");
            return Config;
        }

        private string ResolveConfigPath()
        {
            string[] args = Environment.GetCommandLineArgs();

            // The loop stops before the last argument so args[i + 1] always exists. A path given
            // this way is returned even if missing, and Load then uses defaults rather than trying
            // the other locations.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], "-worldConfig", StringComparison.Ordinal))
                    return args[i + 1];
            }

            if (preferExternalLinuxPath && File.Exists(DefaultLinuxPath))
                return DefaultLinuxPath;

            return Path.Combine(Application.streamingAssetsPath, "config", configFileName);
        }
    }
}
