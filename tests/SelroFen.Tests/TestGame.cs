using System;
using System.IO;
using SelroFen.AccountServer;
using SelroFen.Host;
using UnityEngine;

namespace SelroFen.Tests
{
    /// <summary>
    /// Starts the game the way the host does, on a clean player loop, a temporary
    /// persistentDataPath and an account service of its own, and clears them again when disposed.
    /// </summary>
    internal sealed partial class TestGame : IDisposable
    {
        public string DataPath { get; }
        public BootObjects Boot { get; }
        public AccountService Accounts { get; }

        private TestGame(string dataPath, BootObjects boot, AccountService accounts)
        {
            DataPath = dataPath;
            Boot = boot;
            Accounts = accounts;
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
            var accounts = StartAccounts();
            return new TestGame(dataPath, GameHost.Start(args), accounts);
        }

        /// <summary>Starts the game again on the same persistentDataPath, as a player reopening it.</summary>
        public TestGame Restart(params string[] args)
        {
            PlayerLoop.Reset();
            Application.SetPersistentDataPath(DataPath);
            var accounts = StartAccounts();
            return new TestGame(DataPath, GameHost.Start(args), accounts);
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
            Accounts.Dispose();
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
