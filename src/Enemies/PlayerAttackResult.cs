/*
 * Read-only result of a player's attack on an enemy: the damage dealt, whether it defeated the
 * enemy, the experience reward, and whether a level gap blocked the reward and by how much.
 */
namespace SelroFen.Enemies
{
    public readonly struct PlayerAttackResult
    {
        /// <summary>
        /// Unless given, the reward counts as not blocked and the gap as 0.
        /// </summary>
        public PlayerAttackResult(
            int damage,
            bool defeated,
            long experienceReward,
            bool experienceBlockedByLevelGap = false,
            int experienceLevelGap = 0)
        {
            Damage = damage;
            Defeated = defeated;
            ExperienceReward = experienceReward;
            ExperienceBlockedByLevelGap = experienceBlockedByLevelGap;
            ExperienceLevelGap = experienceLevelGap;
        }

        public int Damage { get; }
        public bool Defeated { get; }
        public long ExperienceReward { get; }
        public bool ExperienceBlockedByLevelGap { get; }
        public int ExperienceLevelGap { get; }
    }
}
