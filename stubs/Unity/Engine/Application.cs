// Stand-in for the Unity engine: Application (paths, batch mode, quit) set up by the host.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        static string s_PersistentDataPath;
        static string[] s_CommandLineArgs;
        static bool s_QuitRequested;

        /// <summary>
        /// Where PlayerPrefs and the game's saves live. Default: $XDG_DATA_HOME (or ~/.local/share)/SelroFen.
        /// </summary>
        public static string persistentDataPath
        {
            get
            {
                if (string.IsNullOrEmpty(s_PersistentDataPath))
                {
                    string root = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
                    if (string.IsNullOrEmpty(root))
                    {
                        root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
                    }
                    s_PersistentDataPath = Path.Combine(root, "SelroFen");
                }
                Directory.CreateDirectory(s_PersistentDataPath);
                return s_PersistentDataPath;
            }
        }

        /// <summary>Set by the host (and tests) before the game runs; PlayerPrefs reload from the new folder.</summary>
        public static void SetPersistentDataPath(string path)
        {
            s_PersistentDataPath = path;
            PlayerPrefs.ClearCache();
        }

        /// <summary>StreamingAssets beside the program.</summary>
        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");

        /// <summary>The program's folder.</summary>
        public static string dataPath => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        /// <summary>The player's arguments; Environment.GetCommandLineArgs() until the host sets them.</summary>
        internal static string[] GetCommandLineArgs() => (string[])(s_CommandLineArgs ?? Environment.GetCommandLineArgs()).Clone();

        public static void SetCommandLineArgs(params string[] args)
        {
            s_CommandLineArgs = args;
        }

        public static bool isBatchMode
        {
            get
            {
                foreach (string arg in GetCommandLineArgs())
                {
                    if (string.Equals(arg, "-batchmode", StringComparison.OrdinalIgnoreCase)) return true;
                }
                return false;
            }
        }

        public static bool isPlaying => true;
        public static bool isFocused => true;
        public static bool isMobilePlatform => false;
        public static string version { get; set; } = "1.0";
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>The player checks these before quitting; any handler returning false cancels the quit.</summary>
        public static event Func<bool> wantsToQuit;

        public static event Action quitting;

        public static event LogCallback logMessageReceived;

        internal static void RaiseLogMessage(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }

        /// <summary>Set once Application.Quit went through; the host stops its loop when it sees it.</summary>
        public static bool isQuitRequested => s_QuitRequested;

        public static void Quit() => Quit(0);

        public static void Quit(int exitCode)
        {
            if (s_QuitRequested) return;
            Func<bool> handlers = wantsToQuit;
            if (handlers != null)
            {
                foreach (Func<bool> handler in handlers.GetInvocationList())
                {
                    bool allowed;
                    try
                    {
                        allowed = handler();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                        allowed = true;
                    }
                    if (!allowed) return;
                }
            }
            s_QuitRequested = true;
            Lifecycle.SendApplicationQuit();
            try
            {
                quitting?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            PlayerPrefs.Save();
        }

        internal static void ResetQuit()
        {
            s_QuitRequested = false;
        }

        public static bool CanStreamedLevelBeLoaded(string levelName) => SceneManagement.SceneManager.IsInBuild(levelName);
    }
}
