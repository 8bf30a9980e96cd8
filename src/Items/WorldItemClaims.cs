/*
 * Records which account took each world item spawn as one JSON file per claim, so the first writer
 * wins across processes; it also mirrors claim timing on the client. The repository names files by
 * a SHA-256 of the spawn key. Version 2 claims use one file per spawn, while version 3 claims add
 * a zero-padded generation so that a spawn can be collected again after its respawn time. Publish
 * never overwrites a file and each reservation reads the file back, so racing callers see the same
 * winner. WorldItemClientState converts server UTC snapshot times into local monotonic seconds to
 * report each spawn's phase.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace SelroFen.Items
{
    [Serializable]
    public sealed class WorldItemClaim
    {
        public string area;
        public int channel;
        public string spawnId;
        public string accountId;
        public string itemId;
        public long quantity;
        public string receipt;

        // Legacy files omitted version. Version two persists a complete stack bundle.
        public int version;
        public List<InventoryStack> items;
        /// <summary>
        /// Orders the respawn cycles of one spawn: version 3 records start at 1, and Read sets it
        /// to 0 for other versions.
        /// </summary>
        public long generation;
        // Version 3 requires these fields.
        public long collectedAtUtcMilliseconds;
        public long respawnAtUtcMilliseconds;

        /// <summary>
        /// Version 0 rebuilds a single stack from itemId and quantity, and versions 2 and 3 use the
        /// items list. Any other version passes a null source to TryNormalize.
        /// </summary>
        public bool TryGetItems(out List<InventoryStack> rewards)
        {
            // An empty bundle is accepted only for version 3 records.
            if (version == 3 && items != null && items.Count == 0)
            {
                rewards = new List<InventoryStack>();
                return true;
            }

            IReadOnlyList<InventoryStack> source = version switch
            {
                0 => new[] { new InventoryStack { itemId = itemId, quantity = quantity } },
                2 or 3 => items,
                _ => null
            };
            return ItemBundle.TryNormalize(source, out rewards);
        }
    }

    public sealed class WorldItemClaimRepository
    {
        private readonly string _directory;
        /// <summary>
        /// _claims keeps every loaded record by file name; _latest keeps, for each spawn key, the
        /// record with the highest generation.
        /// </summary>
        private readonly Dictionary<string, WorldItemClaim> _claims = new(StringComparer.Ordinal);
        private readonly Dictionary<string, WorldItemClaim> _latest = new(StringComparer.Ordinal);

        public IEnumerable<WorldItemClaim> Claims => _claims.Values;
        public IEnumerable<WorldItemClaim> LatestClaims => _latest.Values;

        /// <summary>
        /// Loads every claim file at startup. A file that fails validation, or whose name does not
        /// match its contents, throws, and the repository is not created. Temporary files end in
        /// .tmp and are not matched.
        /// </summary>
        public WorldItemClaimRepository(string storageRoot)
        {
            _directory = Path.Combine(storageRoot, "world-item-claims");
            Directory.CreateDirectory(_directory);
            foreach (string path in Directory.GetFiles(_directory, "*.json"))
                Remember(path, Read(path));
        }

        /// <summary>
        /// The area is lower-cased and a null area becomes empty, while spawnId keeps its case. For
        /// example, area "Forest", channel 2 and spawn "chest_a" give "forest:2:chest_a".
        /// </summary>
        public static string Key(Core.ShardId shard, string spawnId) =>
            (shard.Area ?? string.Empty).ToLowerInvariant() + ":" + shard.Channel + ":" + spawnId;

        // Compatibility wrapper for original one-stack world drops.
        public bool TryReserve(Core.ShardId shard, string spawnId, string accountId,
            string itemId, long quantity, out WorldItemClaim claim) =>
            TryReserveBundle(shard, spawnId, accountId,
                new[] { new InventoryStack { itemId = itemId, quantity = quantity } }, out claim);

        /// <summary>
        /// Returns true only when the stored claim belongs to accountId. If another account holds
        /// the spawn, claim is still set to that record and the result is false; invalid input
        /// returns false with claim null.
        /// </summary>
        public bool TryReserveBundle(Core.ShardId shard, string spawnId, string accountId,
            IReadOnlyList<InventoryStack> items, out WorldItemClaim claim)
        {
            claim = null;
            if (string.IsNullOrWhiteSpace(shard.Area) || string.IsNullOrWhiteSpace(spawnId)
                || string.IsNullOrWhiteSpace(accountId) || !ItemBundle.TryNormalize(items, out List<InventoryStack> rewards)) return false;
            string key = Key(shard, spawnId);
            string path = Path.Combine(_directory, Hash(key) + ".json");
            // An existing file is never replaced, so the first claim stands; this path ignores
            // respawn times.
            if (!File.Exists(path))
            {
                var candidate = new WorldItemClaim
                {
                    area = shard.Area.ToLowerInvariant(),
                    channel = shard.Channel,
                    spawnId = spawnId,
                    accountId = accountId,
                    version = 2,
                    items = rewards,
                    // Mirror a singleton bundle for legacy readers.
                    itemId = rewards.Count == 1 ? rewards[0].itemId : string.Empty,
                    quantity = rewards.Count == 1 ? rewards[0].quantity : 0,
                    receipt = "world_item:" + Guid.NewGuid().ToString("N")
                };
                Publish(path, candidate);
            }
            claim = Read(path);
            // Guards against a file at this hash whose contents name a different spawn.
            if (Key(new Core.ShardId(claim.area, claim.channel), claim.spawnId) != key)
                throw new InvalidDataException("World item claim identity mismatch.");
            Remember(path, claim);
            return claim.accountId == accountId;
        }

        /// <summary>
        /// A respawn time of 0 means the spawn never returns; otherwise it must be more than 2000
        /// ms after now. An empty items list is allowed and records a claim with no rewards.
        /// </summary>
        public bool TryReserveCycle(Core.ShardId shard, string spawnId, string accountId,
            IReadOnlyList<InventoryStack> items, long nowUtcMilliseconds, long respawnAtUtcMilliseconds,
            out WorldItemClaim claim)
        {
            claim = null;
            if (string.IsNullOrWhiteSpace(shard.Area) || string.IsNullOrWhiteSpace(spawnId)
                || string.IsNullOrWhiteSpace(accountId) || nowUtcMilliseconds <= 0
                || (respawnAtUtcMilliseconds != 0 && respawnAtUtcMilliseconds <= nowUtcMilliseconds + 2000)
                || items == null) return false;
            var rewards = new List<InventoryStack>();
            if (items.Count > 0 && !ItemBundle.TryNormalize(items, out rewards)) return false;
            string key = Key(shard, spawnId);
            RefreshLatest(key);
            _latest.TryGetValue(key, out WorldItemClaim current);
            // While the latest claim never respawns or has not reached its respawn time, it
            // stands, and only its owner gets true.
            if (current != null && (current.respawnAtUtcMilliseconds == 0
                || nowUtcMilliseconds < current.respawnAtUtcMilliseconds))
            {
                claim = current;
                return claim.accountId == accountId;
            }
            // No generation can be numbered past long.MaxValue, so at that point the spawn stays
            // unavailable.
            if (current != null && current.generation == long.MaxValue) return false;
            var candidate = new WorldItemClaim
            {
                area = shard.Area.ToLowerInvariant(),
                channel = shard.Channel,
                spawnId = spawnId,
                accountId = accountId,
                version = 3,
                items = rewards,
                generation = (current?.generation ?? 0) + 1,
                collectedAtUtcMilliseconds = nowUtcMilliseconds,
                respawnAtUtcMilliseconds = respawnAtUtcMilliseconds,
                receipt = "world_item:" + Guid.NewGuid().ToString("N")
            };
            // If another caller published the same generation first, Publish leaves that file in
            // place and Read returns the winner's record.
            string path = Path.Combine(_directory, FileName(key, candidate));
            Publish(path, candidate);
            claim = Read(path);
            Remember(path, claim);
            return claim.accountId == accountId;
        }

        /// <summary>
        /// When the key is unknown, loads the unsuffixed pre-version-3 file first. It then probes
        /// generation files upward from the latest known one until a file is missing; for example,
        /// known generation 3 checks the name ending in 00000000000000000004.json next.
        /// </summary>
        private void RefreshLatest(string key)
        {
            if (!_latest.ContainsKey(key))
            {
                string loose = Path.Combine(_directory, Hash(key) + ".json");
                if (File.Exists(loose)) Remember(loose, Read(loose));
            }
            long next = _latest.TryGetValue(key, out WorldItemClaim known) ? known.generation : 0;
            while (next < long.MaxValue)
            {
                string path = Path.Combine(_directory,
                    Hash(key) + "." + (next + 1).ToString("D20") + ".json");
                if (!File.Exists(path)) break;
                WorldItemClaim claim = Read(path);
                Remember(path, claim);
                next = claim.generation;
            }
        }

        /// <summary>
        /// Throws when the file name differs from the one derived from the claim's contents.
        /// Because the comparison is &gt;=, reloading the same generation replaces the cached
        /// record.
        /// </summary>
        private void Remember(string path, WorldItemClaim claim)
        {
            string key = Key(new Core.ShardId(claim.area, claim.channel), claim.spawnId);
            string name = Path.GetFileName(path);
            if (name != FileName(key, claim))
                throw new InvalidDataException("World item claim storage key mismatch.");
            _claims[name] = claim;
            if (!_latest.TryGetValue(key, out WorldItemClaim current)
                || claim.generation >= current.generation) _latest[key] = claim;
        }

        /// <summary>
        /// Versions before 3 use "&lt;hash&gt;.json", while version 3 appends the generation as 20
        /// digits, as in "&lt;hash&gt;.00000000000000000001.json".
        /// </summary>
        private static string FileName(string key, WorldItemClaim claim) =>
            Hash(key) + (claim.version == 3 ? "." + claim.generation.ToString("D20") : string.Empty) + ".json";

        /// <summary>
        /// Writes to a uniquely named temporary file, flushes it to disk, then moves it into place.
        /// File.Move throws if the target exists, and that IOException is swallowed only when the
        /// target is present, because then another writer won. The finally block removes the
        /// temporary file on every path.
        /// </summary>
        private static void Publish(string path, WorldItemClaim candidate)
        {
            if (File.Exists(path)) return;
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(JsonUtility.ToJson(candidate));
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                try { File.Move(temporary, path); }
                catch (IOException) when (File.Exists(path)) { }
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        /// <summary>
        /// Rejects records that lack area, spawn, account or receipt, or whose items do not
        /// normalize. Version 3 records also need a positive generation and collection time, and a
        /// respawn time that is either 0 or more than 2000 ms after collection.
        /// </summary>
        private static WorldItemClaim Read(string path)
        {
            var claim = JsonUtility.FromJson<WorldItemClaim>(File.ReadAllText(path));
            if (claim == null || string.IsNullOrWhiteSpace(claim.area)
                || string.IsNullOrWhiteSpace(claim.spawnId) || string.IsNullOrWhiteSpace(claim.accountId)
                || string.IsNullOrWhiteSpace(claim.receipt) || !claim.TryGetItems(out _))
                throw new InvalidDataException("Invalid world item claim: " + path);
            if (claim.version == 3)
            {
                if (claim.generation < 1 || claim.collectedAtUtcMilliseconds <= 0
                    || (claim.respawnAtUtcMilliseconds != 0
                        && claim.respawnAtUtcMilliseconds <= claim.collectedAtUtcMilliseconds + 2000))
                    throw new InvalidDataException("Invalid world item respawn record: " + path);
            }
            else
            {
                // Preserve pre-respawn claims using their persisted collection time as a 15-minute cycle.
                claim.generation = 0;
                // Uses the file's last write time, so anything that rewrites or touches the file
                // shifts this cycle.
                claim.collectedAtUtcMilliseconds = new DateTimeOffset(File.GetLastWriteTimeUtc(path)).ToUnixTimeMilliseconds();
                claim.respawnAtUtcMilliseconds = claim.collectedAtUtcMilliseconds + 900000;
            }
            return claim;
        }

        private static string Hash(string value)
        {
            using SHA256 sha = SHA256.Create();
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// A client-side cache keyed by the same spawn key as the repository, with times held as
    /// seconds of Time.realtimeSinceStartupAsDouble rather than as server UTC.
    /// </summary>
    public static class WorldItemClientState
    {
        private sealed class State
        {
            public long Generation;
            public long ServerTime;
            public double HideAt;
            public double RespawnAt;
        }

        public static event Action Changed;
        private static readonly Dictionary<string, State> Claimed = new(StringComparer.Ordinal);

        public static bool IsClaimed(Core.ShardId shard, string spawnId)
        {
            return GetPhase(shard, spawnId) != ChestPhase.Available;
        }

        /// <summary>
        /// Unknown spawns are available. A known spawn is Open until HideAt, Hidden until
        /// RespawnAt, then Available again; a NaN time means the current realtime clock.
        /// </summary>
        public static ChestPhase GetPhase(Core.ShardId shard,
            string spawnId, double monotonicTime = double.NaN)
        {
            if (!Claimed.TryGetValue(WorldItemClaimRepository.Key(shard, spawnId), out State state))
                return ChestPhase.Available;
            double now = double.IsNaN(monotonicTime) ? Time.realtimeSinceStartupAsDouble : monotonicTime;
            if (now >= state.RespawnAt) return ChestPhase.Available;
            return now < state.HideAt
                ? ChestPhase.Open
                : ChestPhase.Hidden;
        }

        public static void Apply(WorldItemClaimsSnapshot snapshot)
        {
            ApplyAt(snapshot, Time.realtimeSinceStartupAsDouble);
        }

        /// <summary>
        /// Validates every entry first and drops the whole snapshot on any bad entry or on more
        /// than 64 entries, so a snapshot applies all or nothing.
        /// </summary>
        public static void ApplyAt(WorldItemClaimsSnapshot snapshot, double monotonicTime)
        {
            if (string.IsNullOrWhiteSpace(snapshot.Area) || snapshot.ServerUtcMilliseconds <= 0
                || !double.IsFinite(monotonicTime) || snapshot.Entries == null
                || snapshot.Entries.Length > 64) return;
            foreach (var entry in snapshot.Entries)
                if (string.IsNullOrWhiteSpace(entry.SpawnId) || entry.Generation < 0
                    || entry.CollectedAtUtcMilliseconds <= 0
                    || (entry.RespawnAtUtcMilliseconds != 0
                        && entry.RespawnAtUtcMilliseconds <= entry.CollectedAtUtcMilliseconds)) return;
            bool changed = false;
            foreach (var entry in snapshot.Entries)
            {
                string key = WorldItemClaimRepository.Key(new Core.ShardId(snapshot.Area, snapshot.Channel), entry.SpawnId);
                // Only a higher generation, or the same generation from a later server time,
                // replaces the stored state, so an older or repeated snapshot is ignored.
                if (!Claimed.TryGetValue(key, out State current) || current.Generation < entry.Generation
                    || (current.Generation == entry.Generation
                        && current.ServerTime < snapshot.ServerUtcMilliseconds))
                {
                    // For example, take server time 10000 ms, collection at 5000 ms and respawn at
                    // 70000 ms, applied at local time 100. HideAt = 100 − 5 + 2 = 97, which has
                    // already passed, and RespawnAt = 100 + 60 = 160.
                    Claimed[key] = new State
                    {
                        Generation = entry.Generation,
                        ServerTime = snapshot.ServerUtcMilliseconds,
                        // Server clocks may be skewed, but finite intervals are valid.
                        HideAt = monotonicTime + ((double)entry.CollectedAtUtcMilliseconds - snapshot.ServerUtcMilliseconds) / 1000d
                            + 2d,
                        RespawnAt = entry.RespawnAtUtcMilliseconds == 0
                            ? double.PositiveInfinity
                            : monotonicTime + (entry.RespawnAtUtcMilliseconds - (double)snapshot.ServerUtcMilliseconds) / 1000d
                    };
                    changed = true;
                }
            }
            // Fires at most once per snapshot, and only when some entry replaced state.
            if (changed) Changed?.Invoke();
        }

        public static void Clear()
        {
            Claimed.Clear();
            Changed?.Invoke();
        }

        /// <summary>
        /// Runs at Unity's SubsystemRegistration load, before scenes load. Changed is nulled before
        /// Clear, so handlers left from a previous run are not invoked.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            Changed = null;
            Clear();
        }
    }
}
