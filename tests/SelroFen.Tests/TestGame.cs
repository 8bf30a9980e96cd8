using System;
using System.IO;
using SelroFen.Host;
using UnityEngine;

namespace SelroFen.Tests
{
    /// <summary>
    /// Starts the game the way the host does, on a clean player loop and a temporary
    /// persistentDataPath, and clears both again when disposed.
    /// </summary>
    internal sealed partial class TestGame : IDisposable
    {
        public string DataPath { get; }
        public BootObjects Boot { get; }

        private TestGame(string dataPath, BootObjects boot)
        {
            DataPath = dataPath;
            Boot = boot;
        }

        /// <summary>Arguments as the program gets them, e.g. "-batchmode" for the dedicated server.</summary>
        public static TestGame Start(params string[] args)
        {
            PlayerLoop.Reset();
            string dataPath = NewDataPath();
            Application.SetPersistentDataPath(dataPath);
            // A new process on new saves starts in the default language; the service's static
            // state outlives one test here, so it is put back.
            SelroFen.Localization.LocalizationService.SetLanguage(SelroFen.Localization.GameLanguage.Spanish);
            return new TestGame(dataPath, GameHost.Start(args));
        }

        /// <summary>Starts the game again on the same persistentDataPath, as a player reopening it.</summary>
        public TestGame Restart(params string[] args)
        {
            PlayerLoop.Reset();
            Application.SetPersistentDataPath(DataPath);
            return new TestGame(DataPath, GameHost.Start(args));
        }

        public static string NewDataPath()
        {
            string path = Path.Combine(Path.GetTempPath(), "selrofen-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Runs frames until done() holds; false when maxFrames ran out first.</summary>
        public bool RunUntil(Func<bool> done, int maxFrames = 600) => PlayerLoop.RunUntil(done, maxFrames);

        public void Dispose()
        {
            PlayerLoop.Reset();
            try
            {
                Directory.Delete(DataPath, true);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
