/*
 * Defines a designer asset that sets a free-battle domain's identity, timings, level rules, roster
 * and rewards. It also offers a validity check and a way to look up each reward step. DomainReward
 * is one entry in the reward list. Reward steps cycle through the list, and Multiplier goes up by
 * one each time the list wraps.
 */
using System;
using System.Linq;
using SelroFen.Progression;
using UnityEngine;

namespace SelroFen.Gameplay
{
    /// <summary>Designer-authored Free Battle Domain identity and post-combat reward.</summary>
    [Serializable]
    public sealed class DomainReward
    {
        public string spanishName;
        public string englishName;
        public Sprite icon;
        /// <summary>
        /// Gems and items together form one reward. IsValid requires at least one of the two to be
        /// present.
        /// </summary>
        [Min(0)] public long gems;
        public RewardItem[] items = Array.Empty<RewardItem>();
    }

    [CreateAssetMenu(menuName = "Feralis/Domain/Rules and rewards")]
    public sealed class DomainDefinition : ScriptableObject
    {
        public const float PreparationSeconds = 3f;
        public const float ResultSeconds = 1.5f;
        public string id = "town-alba";
        public string area = "town";
        public string spanishName = "Santuario del Alba";
        public string englishName = "Dawn Sanctuary";
        [Min(30f)] public float rewardSeconds = 120f;
        [Min(3f)] public float intermissionSeconds = 8f;
        [Min(30f)] public float roundSeconds = 180f;
        [Min(1)] public int minimumLevel = 3;
        [Min(1)] public int levelsPerMinute = 2;
        public int[] species = { 10, 1, 2, 9, 11, 20 };
        public string[] trainerNames = { "Lyra", "Orion", "Nara", "Kael" };
        public DomainReward[] rewards = Array.Empty<DomainReward>();
        public Sprite mapIcon;
        /// <summary>
        /// Rejects missing ids, durations below their minimums or infinite, levels outside the
        /// experience curve, and empty or invalid species, names and rewards. It also guarantees a
        /// non-empty rewards array, which Reward and Multiplier rely on for their division.
        /// </summary>
        public bool IsValid => !string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(area) && rewardSeconds >= 30f && !float.IsInfinity(rewardSeconds)
            && intermissionSeconds >= 3f && !float.IsInfinity(intermissionSeconds) && roundSeconds >= 30f && !float.IsInfinity(roundSeconds)
            && minimumLevel >= ExperienceCurve.MinimumLevel && minimumLevel <= ExperienceCurve.MaximumLevel && levelsPerMinute >= 1
            && species != null && species.Length > 0 && species.All(id => id > 0) && trainerNames != null && trainerNames.Length > 0 && trainerNames.All(n => !string.IsNullOrWhiteSpace(n))
            && rewards != null && rewards.Length > 0 && rewards.All(r => r != null && r.gems >= 0 && r.items != null && (r.gems > 0 || r.items.Length > 0) && r.items.All(i => i != null && i.item != null && i.quantity > 0));

        /// <summary>
        /// With 3 rewards, steps 0 to 2 give 1, steps 3 to 5 give 2, and step 7 gives 1 + 7/3 = 3.
        /// Negative steps count as step 0.
        /// </summary>
        public long Multiplier(int step) => 1 + Math.Max(0, step) / Math.Max(1, rewards.Length);
        /// <summary>
        /// Steps wrap around the list, so step 7 with 3 rewards returns rewards[1].
        /// </summary>
        public DomainReward Reward(int step) => rewards[Math.Max(0, step) % rewards.Length];
    }
}
