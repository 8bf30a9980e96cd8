/*
 * Defines the reward catalog asset and the per-player reward ledger it is checked against. The
 * catalog lists milestone rewards for character and Feralis levels and for one timed season. The
 * ledger records levels, gems, season experience and the claim receipts that Receipt builds.
 * AddExperience feeds both the character level and the active season, and Migrate seeds a ledger
 * for profiles saved before version 8.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SelroFen.Feralis;
using SelroFen.Items;
using UnityEngine;

namespace SelroFen.Progression
{
    /// <summary>
    /// A reward must grant gems or at least one item, has at most 8 item entries, each with an item
    /// ID and a positive quantity, and its requiredLevel must lie within ExperienceCurve's level
    /// range.
    /// </summary>
    [Serializable] public sealed class MilestoneReward
    {
        public string id;
        [Min(1)] public int requiredLevel = 5; [Min(1)] public long requiredExperience = 5000;
        [Min(0)] public long gems;
        public RewardItem[] items = Array.Empty<RewardItem>();
        public bool IsValid => RewardCatalog.ValidId(id) && requiredLevel is >=ExperienceCurve.MinimumLevel and <=ExperienceCurve.MaximumLevel &&
            requiredExperience > 0 && gems >= 0 && items != null && items.Length <= 8 &&
            (gems > 0 || items.Length > 0) && items.All(i => i != null && i.item != null &&
            !string.IsNullOrWhiteSpace(i.item.itemId) && i.quantity > 0);
    }
    [Serializable] public sealed class RewardItem { public WorldItemDefinition item; [Min(1)] public long quantity = 1; }
    [CreateAssetMenu(menuName="Feralis/Progression/Rewards and Season")]
    public sealed class RewardCatalog : ScriptableObject
    {
        public const string ResourcePath = "Progression/RewardCatalog";
        public MilestoneReward[] character = Array.Empty<MilestoneReward>();
        public MilestoneReward[] feralis = Array.Empty<MilestoneReward>();
        [Header("Premium season - set price to zero for free access")]
        public string seasonId = "first-trails-2026"; public string seasonNameSpanish = "Primeros senderos";
        public string seasonNameEnglish = "First trails";
        [Tooltip("UTC date with Z suffix. Expiration is checked by the host.")]
        public string startsUtc = "2026-10-08T00:00:00Z"; [Range(1,365)] public int durationDays = 30;
        [Min(0)] public long gemPrice = 500; public MilestoneReward[] season = Array.Empty<MilestoneReward>();
        public Sprite gemIcon; public Sprite seasonIcon; public Sprite characterIcon; public Sprite feralisIcon;
        /// <summary>
        /// Allows 1 to 64 ASCII letters, digits, '-', '_' or '.'. This applies to milestone and
        /// season IDs, which are embedded in receipt strings.
        /// </summary>
        public static bool ValidId(string id) => !string.IsNullOrEmpty(id) && id.Length <= 64 &&
            id.All(c => c is >= 'a' and <= 'z' || c is >= 'A' and <= 'Z' || c is >= '0' and <= '9' || c is '-' or '_' or '.');
        /// <summary>
        /// Any track other than Feralis or Character, including undefined enum values, maps to the
        /// season array.
        /// </summary>
        public MilestoneReward[] For(RewardTrack track) => track == RewardTrack.Feralis ? feralis :
            (track == RewardTrack.Character ? character : season);
        /// <summary>
        /// Returns Unix milliseconds. The text must end in 'Z' and parse as UTC. The end is
        /// exclusive in SeasonActive, so a 30-day season covers exactly 30 days from its start. A
        /// date so late that AddDays throws makes this return false.
        /// </summary>
        public bool TryDates(out long start, out long end)
        {
            start = end = 0;
            if (durationDays < 1 || durationDays > 365 || string.IsNullOrEmpty(startsUtc) ||
                !startsUtc.EndsWith("Z", StringComparison.Ordinal) ||
                !DateTimeOffset.TryParse(startsUtc, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var date)) return false;
            try { start = date.ToUnixTimeMilliseconds(); end = date.AddDays(durationDays).ToUnixTimeMilliseconds(); return true; }
            catch (ArgumentOutOfRangeException) { return false; }
        }
        public bool SeasonActive(long now) => TryDates(out var start, out var end) && now >= start && now < end;
        /// <summary>
        /// Each of the three arrays must hold 1 to 100 valid rewards with IDs unique within that
        /// array. IDs may repeat across tracks because receipts include the track name.
        /// </summary>
        public bool IsValid => gemPrice >= 0 && ValidId(seasonId) && TryDates(out _, out _) &&
            new[] { character, feralis, season }.All(a => a != null && a.Length > 0 && a.Length <= 100 &&
            a.All(r => r != null && r.IsValid) && a.Select(r => r.id).Distinct(StringComparer.Ordinal).Count() == a.Length);
        /// <summary>
        /// Example: track Season, seasonId 's1' and id 'm1' give 'milestone:Season:s1:m1', while
        /// Character gives 'milestone:Character:m1'. Receipts from seasons with different IDs
        /// therefore cannot collide.
        /// </summary>
        public string Receipt(RewardTrack track, string id) => "milestone:" + track +
            (track == RewardTrack.Season ? ":" + seasonId : "") + ":" + id;
    }
    [Serializable] public sealed class SeasonProgressData { public string id; public long experience; public bool unlocked; }
    [Serializable] public sealed class RewardProgressData
    {
        public long revision; public long gems;
        public int characterLevel = 1, highestFeralisLevel = 1;
        public long characterExperience, characterLifetimeExperience;
        public List<string> claims = new List<string>();
        public List<SeasonProgressData> seasons = new List<SeasonProgressData>();
        public bool IsValid() => revision >= 0 && gems >= 0 && characterLevel is >=ExperienceCurve.MinimumLevel and <=ExperienceCurve.MaximumLevel &&
            highestFeralisLevel is >=ExperienceCurve.MinimumLevel and <=ExperienceCurve.MaximumLevel && characterExperience >= 0 &&
            characterLifetimeExperience >= characterExperience && claims != null && claims.All(s => !string.IsNullOrWhiteSpace(s)) &&
            claims.Distinct(StringComparer.Ordinal).Count() == claims.Count && seasons != null &&
            seasons.All(s => s != null && !string.IsNullOrWhiteSpace(s.id) && s.experience >= 0) &&
            seasons.Select(s => s.id).Distinct(StringComparer.Ordinal).Count() == seasons.Count;
        /// <summary>
        /// Deep copy: the lists and season entries are new objects, so a transaction can edit the
        /// copy and drop it without changing this ledger.
        /// </summary>
        public RewardProgressData Copy() => new RewardProgressData { revision=revision, gems=gems,
            characterLevel=characterLevel, highestFeralisLevel=highestFeralisLevel, characterExperience=characterExperience,
            characterLifetimeExperience=characterLifetimeExperience, claims=new List<string>(claims),
            seasons=seasons.Select(s => new SeasonProgressData{id=s.id,experience=s.experience,unlocked=s.unlocked}).ToList() };
        /// <summary>
        /// Appends a new entry when the ID is absent, so calling this changes the ledger. Read-only
        /// checks use seasons.Find instead.
        /// </summary>
        public SeasonProgressData Season(string id)
        {
            var s = seasons.Find(x => x.id == id);
            if (s == null) seasons.Add(s = new SeasonProgressData { id = id });
            return s;
        }
        /// <summary>
        /// Builds a ledger from the profile's level fields when the profile is below version 8 or
        /// has no ledger. It then raises highestFeralisLevel to the highest level among active and
        /// reserve Feralis and never lowers it.
        /// </summary>
        public static void Migrate(PlayerProgressProfile profile)
        {
            if (profile.version < 8 || profile.rewards == null)
                profile.rewards = new RewardProgressData { characterLevel = profile.level,
                    characterExperience = profile.currentExperience, characterLifetimeExperience = profile.lifetimeExperience };
            foreach (var monbud in profile.monbuds.Concat(profile.feralisReserve))
                profile.rewards.highestFeralisLevel = Math.Max(profile.rewards.highestFeralisLevel, monbud.level);
        }
        /// <summary>
        /// Lifetime experience always grows. Level progress stops at the maximum level, where
        /// current experience is held at zero. Example: level 1 with 0 experience gaining 250, with
        /// a curve requiring 100 and then 200, ends at level 2 with 150. Season experience grows
        /// only while a valid catalog's season is active.
        /// </summary>
        public void AddExperience(long amount,
            ExperienceCurve curve, RewardCatalog catalog, long now)
        {
            if (amount <= 0) return;
            characterLifetimeExperience = Add(characterLifetimeExperience, amount);
            if (characterLevel < ExperienceCurve.MaximumLevel)
            {
                characterExperience = Add(characterExperience, amount);
                while (characterLevel < ExperienceCurve.MaximumLevel &&
                    characterExperience >= curve.RequiredForNextLevel(characterLevel))
                    characterExperience -= curve.RequiredForNextLevel(characterLevel++);
                if (characterLevel == ExperienceCurve.MaximumLevel) characterExperience = 0;
            }
            if (catalog != null && catalog.IsValid && catalog.SeasonActive(now))
            {
                var season = Season(catalog.seasonId);
                season.experience = Add(season.experience, amount);
            }
        }
        /// <summary>
        /// Saturating add for non-negative b: a sum above long.MaxValue is clamped to it.
        /// </summary>
        private static long Add(long a, long b) => a <= long.MaxValue - b ? a + b : long.MaxValue;
    }
}
