/*
 * Serializable record of one owned Feralis: its identity, progress, health with a recovery
 * remainder, rolled genetics and appearance. Create assigns a new 32-character hex id and rolls
 * genetics immediately. EnsureGenetics rolls them only for records whose geneticsInitialized flag
 * is still false. FeralisGeneticsRoller shares one locked Random, seeded from a new Guid, across
 * all rolls.
 */
using System;
using UnityEngine.Scripting.APIUpdating;

namespace SelroFen.Feralis
{
    [Serializable]
    [MovedFrom(true, sourceAssembly: "Assembly-CSharp", sourceNamespace: "SelroFen.Monbuds", sourceClassName: "MonbudInstanceData")]
    public sealed class FeralisInstanceData
    {
        public string instanceId = string.Empty;
        public int definitionId;
        public string nickname = string.Empty;
        public int level = 1;
        public long currentExperience;
        public long lifetimeExperience;
        public int currentHealth;
        /// <summary>
        /// Fractional health carried between recoveries by FeralisHealthRecovery.
        /// </summary>
        public double healthRecoveryRemainder;
        public FeralisPersonalityType personality;
        public int healthIv;
        public int attackIv;
        public int defenseIv;
        public int speedIv;
        public bool geneticsInitialized;
        public FeralisAppearanceData appearance;
        public bool favorite;

        public static FeralisInstanceData Create(int definitionId, string defaultName)
        {
            var instance = new FeralisInstanceData
            {
                instanceId = Guid.NewGuid().ToString("N"),
                definitionId = definitionId,
                nickname = defaultName ?? string.Empty,
                level = 1,
            };
            instance.GenerateGenetics();
            return instance;
        }

        /// <summary>
        /// Records built without Create, such as deserialized ones whose flag is false, get
        /// genetics here. Once the flag is set, genetics are never rerolled.
        /// </summary>
        public void EnsureGenetics()
        {
            if (!geneticsInitialized) GenerateGenetics();
        }

        private void GenerateGenetics()
        {
            healthIv = FeralisGeneticsRoller.RollIv();
            attackIv = FeralisGeneticsRoller.RollIv();
            defenseIv = FeralisGeneticsRoller.RollIv();
            speedIv = FeralisGeneticsRoller.RollIv();
            personality = FeralisGeneticsRoller.RollPersonality();
            geneticsInitialized = true;
        }
    }

    internal static class FeralisGeneticsRoller
    {
        /// <summary>
        /// System.Random is not thread-safe, so every draw from the shared instance happens under
        /// this lock.
        /// </summary>
        private static readonly object Sync = new object();
        private static readonly Random Random = new Random(Guid.NewGuid().GetHashCode());

        public static int RollIv()
        {
            // The upper bound of Next is exclusive, so IVs fall in 0..MaximumIv inclusive.
            lock (Sync) return Random.Next(0, FeralisStatCalculator.MaximumIv + 1);
        }

        public static FeralisPersonalityType RollPersonality()
        {
            // Draws an index below the count of declared enum values and casts it through byte to
            // the enum type.
            lock (Sync) return (FeralisPersonalityType)(byte)Random.Next(0, Enum.GetValues(typeof(FeralisPersonalityType)).Length);
        }
    }
}
