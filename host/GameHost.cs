using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using FishNet.Managing;
using SelroFen.Config;
using SelroFen.Networking;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SelroFen.Host
{
    /// <summary>
    /// Does what the Unity player does for a build of the game: sets Application's arguments and
    /// paths and the build's scene list, runs the [RuntimeInitializeOnLoadMethod] methods around
    /// the boot scene, builds the boot scene, then runs frames until the game quits. Tests start
    /// the game through Start exactly as Main does, and drive frames themselves.
    /// </summary>
    public static class GameHost
    {
        /// <summary>Argument naming the folder for Application.persistentDataPath (optional).</summary>
        public const string PersistentDataPathArgument = "-persistentDataPath";

        private const float DefaultFrameRate = 60f;

        private static int s_QuitAsked;

        /// <summary>The assemblies whose RuntimeInitializeOnLoadMethods the player runs: FishNet's, then the game's.</summary>
        public static Assembly[] GameAssemblies => new[]
        {
            typeof(NetworkManager).Assembly,
            typeof(ServerBootstrap).Assembly
        };

        /// <summary>
        /// Starts the game as the player does, up to (not including) the first frame: with
        /// "-batchmode" the dedicated server starts in that frame, without it the client shows
        /// the login screen.
        /// </summary>
        public static BootObjects Start(params string[] args)
        {
            args ??= Array.Empty<string>();

            Application.SetCommandLineArgs(args);
            string dataPath = ArgumentValue(args, PersistentDataPathArgument);
            if (!string.IsNullOrWhiteSpace(dataPath))
                Application.SetPersistentDataPath(Path.GetFullPath(dataPath));

            WorldConfig shippedWorld = ReadShippedWorldConfig();
            SceneManager.SetBuildScenes(BuildScenes(shippedWorld));
            AreaScenes.Install(shippedWorld);
            TutorialScene.Install();

            Assembly[] assemblies = GameAssemblies;
            PlayerLoop.RunRuntimeInitializeMethods(RuntimeInitializeLoadType.SubsystemRegistration, assemblies);
            PlayerLoop.RunRuntimeInitializeMethods(RuntimeInitializeLoadType.AfterAssembliesLoaded, assemblies);
            PlayerLoop.RunRuntimeInitializeMethods(RuntimeInitializeLoadType.BeforeSplashScreen, assemblies);
            PlayerLoop.RunRuntimeInitializeMethods(RuntimeInitializeLoadType.BeforeSceneLoad, assemblies);

            BootObjects boot = BootScene.Build(shippedWorld);

            PlayerLoop.RunRuntimeInitializeMethods(RuntimeInitializeLoadType.AfterSceneLoad, assemblies);
            return boot;
        }

        /// <summary>
        /// Runs frames in real time (Application.targetFrameRate, else 60 per second) until
        /// Application.Quit has gone through or Ctrl+C (or SIGTERM, as the player takes it) asked
        /// for it. The first Ctrl+C asks the game to quit (it may first log out); a second one
        /// ends the process at once.
        /// </summary>
        public static void Run()
        {
            Interlocked.Exchange(ref s_QuitAsked, 0);
            Console.CancelKeyPress += OnCancelKeyPress;
            using PosixSignalRegistration terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnTerminate);
            try
            {
                Stopwatch clock = Stopwatch.StartNew();
                double lastFrame = 0d;
                float deltaTime = 1f / DefaultFrameRate;

                while (!Application.isQuitRequested)
                {
                    // The quit itself runs on the loop's thread, as every script message does.
                    if (Interlocked.Exchange(ref s_QuitAsked, 0) == 1)
                        Application.Quit();

                    if (Application.isQuitRequested)
                        break;

                    PlayerLoop.Frame(deltaTime);

                    float frameRate = Application.targetFrameRate > 0 ? Application.targetFrameRate : DefaultFrameRate;
                    double frameSeconds = 1d / frameRate;
                    double elapsed = clock.Elapsed.TotalSeconds - lastFrame;
                    if (elapsed < frameSeconds)
                        Thread.Sleep(TimeSpan.FromSeconds(frameSeconds - elapsed));

                    double now = clock.Elapsed.TotalSeconds;
                    deltaTime = (float)(now - lastFrame);
                    lastFrame = now;
                }
            }
            finally
            {
                Console.CancelKeyPress -= OnCancelKeyPress;
            }
        }

        private static void OnCancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            // A second Ctrl+C while the first is still pending is not held back.
            if (Interlocked.Exchange(ref s_QuitAsked, 1) == 0)
                e.Cancel = true;
        }

        private static void OnTerminate(PosixSignalContext context)
        {
            if (Interlocked.Exchange(ref s_QuitAsked, 1) == 0)
                context.Cancel = true;
        }

        /// <summary>
        /// The world.json shipped in StreamingAssets/config: the build's own areas. (The game
        /// reads its running config itself through WorldConfigLoader, which may be another file.)
        /// </summary>
        public static WorldConfig ReadShippedWorldConfig()
        {
            string path = Path.Combine(Application.streamingAssetsPath, "config", "world.json");
            if (!File.Exists(path))
            {
                UnityEngine.Debug.LogWarning($"No world.json at {path}; the build has only the boot scene.");
                return new WorldConfig();
            }

            return JsonUtility.FromJson<WorldConfig>(File.ReadAllText(path)) ?? new WorldConfig();
        }

        /// <summary>
        /// The build's scene list: the boot scene first, the tutorial scene the help opens, then
        /// each area's scene once.
        /// </summary>
        public static string[] BuildScenes(WorldConfig world)
        {
            List<string> scenes = new List<string> { ScenePath(BootScene.SceneName), ScenePath(SelroFen.UI.TutorialCoordinator.SceneName) };
            if (world?.areas != null)
            {
                foreach (AreaDefinition area in world.areas)
                {
                    if (area == null || string.IsNullOrWhiteSpace(area.sceneName))
                        continue;

                    string path = ScenePath(area.sceneName);
                    if (!scenes.Contains(path))
                        scenes.Add(path);
                }
            }

            return scenes.ToArray();
        }

        private static string ScenePath(string sceneName) => "Assets/Scenes/" + sceneName + ".unity";

        private static string ArgumentValue(string[] args, string name)
        {
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], name, StringComparison.Ordinal))
                    return args[i + 1];
            }

            return null;
        }
    }
}
