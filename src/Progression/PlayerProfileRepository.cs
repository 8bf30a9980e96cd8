/*
 * Keeps one JSON profile per account in a profiles folder, naming each file by the SHA-256 hex of
 * the account ID so any ID string maps to a fixed-length file name. LoadOrCreate deserializes with
 * JsonUtility but also parses the raw text with Json.NET, so version-gated ledgers (inventory from
 * 6, rewards from 8, achievements from 9) must really be present in the file rather than filled in
 * by field defaults. Save recomputes achievements, checks the ledgers, writes a flushed temporary
 * file and swaps it in, and restores the changed in-memory fields if any step throws. Callers can
 * hold AcquireLease across a load-modify-save cycle to exclude other openers of the same lock
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SelroFen.Feralis;
using SelroFen.Items;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SelroFen.Progression
{
    public sealed class PlayerProfileRepository
    {
        public const string DataPathEnvironmentVariable = "FERALIS_SERVER_DATA_PATH";
        public const string LegacyDataPathEnvironmentVariable = "MONBUD_SERVER_DATA_PATH";
        private readonly string _profilesDirectory;
        public string StorageRoot => Path.GetDirectoryName(_profilesDirectory);
        /// <summary>
        /// Opens '&lt;profile path&gt;.lock' with FileShare.None, so while the returned stream is
        /// undisposed a second open of the same account's lock file throws IOException. Disposing
        /// the stream releases it, and the lock file stays on disk.
        /// </summary>
        public IDisposable AcquireLease(string accountId)
        {
            return new FileStream(GetProfilePath(accountId) + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }

        /// <summary>
        /// Data root precedence: the first environment variable, then the second if the first is
        /// blank, then configuredDataPath, then Unity's persistentDataPath. Passing useEnvironment
        /// false ignores both variables even when they are set. The 'profiles' subfolder is created
        /// here, so construction throws if it cannot be created.
        /// </summary>
        public PlayerProfileRepository(string configuredDataPath, bool useEnvironment = true)
        {
            string environmentPath = Environment.GetEnvironmentVariable(DataPathEnvironmentVariable);
            if (string.IsNullOrWhiteSpace(environmentPath))
            {
                environmentPath = Environment.GetEnvironmentVariable(LegacyDataPathEnvironmentVariable);
            }

            if (!useEnvironment)
            {
                environmentPath = null;
            }

            string dataPath = !string.IsNullOrWhiteSpace(environmentPath)
                ? environmentPath
                : !string.IsNullOrWhiteSpace(configuredDataPath)
                    ? configuredDataPath
                    : Application.persistentDataPath;

            _profilesDirectory = Path.Combine(dataPath, "profiles");
            Directory.CreateDirectory(_profilesDirectory);
            Debug.Log($"Player profile repository ready at '{_profilesDirectory}'.");
        }

        /// <summary>
        /// A missing file gives a fresh in-memory profile that is not written until Save. Any
        /// failure while reading or validating an existing file, including an account ID mismatch,
        /// is caught below: the file is copied aside and an InvalidDataException is thrown instead
        /// of a reset profile being returned.
        /// </summary>
        public PlayerProgressProfile LoadOrCreate(string accountId, string username)
        {
            string path = GetProfilePath(accountId);
            if (!File.Exists(path))
            {
                return new PlayerProgressProfile { accountId = accountId, username = username };
            }

            try
            {
                string json = File.ReadAllText(path);
                // JsonUtility fills absent fields from the class initializers, for example a new
                // empty RewardProgressData. The raw JObject is kept so a missing ledger can be
                // told apart from an empty one.
                var root = JObject.Parse(json);
                var profile = JsonUtility.FromJson<PlayerProgressProfile>(json);
                if (profile == null ||
                    !string.Equals(profile.accountId, accountId, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("Profile account ID does not match its storage key.");
                }
                // Reads as (version 6+ and inventory absent from the JSON or null) or (inventory
                // present but invalid); the second half applies at every version.
                if (profile.version >= 6 &&
                    (!(root["inventory"] is JObject) || profile.inventory == null) ||
                    profile.inventory != null && !profile.inventory.IsValid())
                {
                    throw new InvalidDataException("Invalid inventory; refusing to reset item quantities or receipts.");
                }

                profile.username = username;
                // Version 8+ files must carry every reward key with the right JSON type and also
                // pass IsValid. Older files skip this check, and RewardProgressData.Migrate can
                // seed their ledger.
                if (profile.version >= 8 &&
                    (!HasCompleteRewardLedger(root["rewards"]) ||
                     profile.rewards == null ||
                     !profile.rewards.IsValid()))
                {
                    throw new InvalidDataException("Invalid reward ledger; refusing to reset claims or gems.");
                }
                profile.missions ??= new List<SelroFen.Missions.MissionSaveData>();
                profile.monbuds ??= new List<SelroFen.Feralis.FeralisInstanceData>();
                // For version 9+, achievements must be an object with claims, species and areas
                // arrays and integer revision and conversions, and the deserialized ledger must
                // report valid.
                if (profile.version >= 9 && !(root["achievements"] is JObject aroot &&
                    aroot["claims"] is JArray && aroot["species"] is JArray && aroot["areas"] is JArray &&
                    aroot["revision"]?.Type == JTokenType.Integer && aroot["conversions"]?.Type == JTokenType.Integer &&
                    profile.achievements?.IsValid == true))
                {
                    throw new InvalidDataException("Invalid achievement ledger; refusing to reset claims.");
                }
                profile.achievements ??= new AchievementProgress();
                return profile;
            }
            catch (Exception exception)
            {
                // The file stays at its path and a copy with a random 32-hex-digit suffix is kept,
                // so each failed load adds one more copy.
                string backupPath = path + ".corrupt-" + Guid.NewGuid().ToString("N");
                File.Copy(path, backupPath);
                throw new InvalidDataException(
                    $"Profile '{accountId}' is invalid; preserved at '{backupPath}'.",
                    exception);
            }
        }

        /// <summary>
        /// Checks raw token types because deserialized values cannot show whether a key was
        /// present. Example: "gems": "5" fails because that token is a String, not an Integer.
        /// </summary>
        private static bool HasCompleteRewardLedger(JToken token)
        {
            if (!(token is JObject ledger) || !(ledger["claims"] is JArray) || !(ledger["seasons"] is JArray seasons))
            {
                return false;
            }
            string[] integers = { "revision", "gems", "characterLevel", "highestFeralisLevel",
                "characterExperience", "characterLifetimeExperience" };
            return Array.TrueForAll(integers, key => ledger[key]?.Type == JTokenType.Integer) &&
                seasons.All(s => s is JObject && s["id"]?.Type == JTokenType.String &&
                    s["experience"]?.Type == JTokenType.Integer && s["unlocked"]?.Type == JTokenType.Boolean);
        }

        /// <summary>
        /// The ledger must already be valid on entry. SaveObserved stamps savedAtUtc before it
        /// writes, so on any failure both achievements and savedAtUtc are put back before the
        /// exception propagates.
        /// </summary>
        public void Save(PlayerProgressProfile profile)
        {
            if (profile.achievements?.IsValid != true)
            {
                throw new InvalidDataException("Refusing to save an invalid achievement ledger.");
            }

            var previousAchievements = profile.achievements;
            var previousSavedAtUtc = profile.savedAtUtc;
            profile.achievements = AchievementProgress.Observe(profile);
            try
            {
                SaveObserved(profile);
            }
            catch
            {
                profile.achievements = previousAchievements;
                profile.savedAtUtc = previousSavedAtUtc;
                throw;
            }
        }

        private void SaveObserved(PlayerProgressProfile profile)
        {
            if (profile.version >= 8 &&
                (profile.rewards == null || !profile.rewards.IsValid()))
            {
                throw new InvalidDataException("Refusing to save an invalid reward ledger.");
            }

            if (profile.inventory == null || !profile.inventory.IsValid())
            {
                throw new InvalidDataException("Refusing to save an invalid inventory.");
            }

            profile.savedAtUtc = DateTime.UtcNow.ToString("O");
            string path = GetProfilePath(profile.accountId);
            string temporaryPath = path + ".tmp";
            string json = JsonUtility.ToJson(profile, true);
            byte[] bytes = new UTF8Encoding(false).GetBytes(json);
            using (var stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }

            // File.Replace needs an existing destination, so an account's first save moves the
            // temporary file into place instead.
            if (!File.Exists(path))
            {
                File.Move(temporaryPath, path);
                return;
            }

            ReplaceWithRetry(temporaryPath, path);
        }

        /// <summary>
        /// Retries an IOException only while both files still exist. Attempts 0, 1 and 2 sleep 15,
        /// 30 and 45 ms; a failure on attempt 3, or any other exception, reaches the caller.
        /// Passing null keeps no backup of the replaced file.
        /// </summary>
        private static void ReplaceWithRetry(string temporaryPath, string path)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    File.Replace(temporaryPath, path, null);
                    return;
                }
                catch (IOException)
                    when (attempt < 3 && File.Exists(temporaryPath) && File.Exists(path))
                {
                    System.Threading.Thread.Sleep(15 * (attempt + 1));
                }
            }
        }

        /// <summary>
        /// SHA-256 gives 32 bytes, written as 64 lowercase hex characters. The same ID always
        /// yields the same path, and the .lock and .tmp names are derived from it.
        /// </summary>
        private string GetProfilePath(string accountId)
        {
            byte[] hash;
            using (var sha256 = SHA256.Create())
            {
                hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(accountId));
            }

            var builder = new StringBuilder(hash.Length * 2);
            foreach (byte value in hash)
            {
                builder.Append(value.ToString("x2"));
            }

            return Path.Combine(_profilesDirectory, builder + ".json");
        }
    }

    [Serializable]
    public sealed class PlayerProgressProfile
    {
        public int version = 9;
        public AchievementProgress achievements = new AchievementProgress();
        public RewardProgressData rewards = new RewardProgressData();
        public string accountId = string.Empty;
        public string username = string.Empty;
        public int level = 1;
        public long currentExperience;
        public long lifetimeExperience;
        public long collectionRevision;
        public int activeMonbudIndex;
        public long offlineRecoveryStartedAtUnixMilliseconds;
        public bool hasWorldPosition;
        public Vector3 worldPosition;
        public Visuals.TamerAppearance tamer;
        public List<SelroFen.Missions.MissionSaveData> missions =
            new List<SelroFen.Missions.MissionSaveData>();
        public List<FeralisInstanceData> monbuds = new List<FeralisInstanceData>();
        public List<FeralisInstanceData> feralisReserve = new List<FeralisInstanceData>();
        public int unlockedMonbudSlots = 1;
        public string savedAtUtc = string.Empty;
        public InventoryData inventory = new InventoryData();
        public string worldArea = string.Empty;
    }
}
