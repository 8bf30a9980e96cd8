/*
 * Decides whether a defeated enemy satisfies a defeat objective's target and temperament variant.
 */
using SelroFen.Enemies;

namespace SelroFen.Missions
{
    public static class MissionDefeatTarget
    {
        public static bool Matches(
            string targetId,
            MissionEnemyVariant variant,
            string habitatId,
            int definitionId,
            EnemyTemperament temperament)
        {
            if (string.IsNullOrWhiteSpace(targetId)) return false;
            // A blank targetId never matches. A numeric targetId names an enemy definition and
            // must be positive and equal to definitionId: "12" matches 12, while "0" or "-3" never
            // match. Any other text is compared to habitatId ignoring case, so "forest" matches
            // "Forest".
            bool matchesArchetype = int.TryParse(targetId, out int expectedId)
                ? expectedId > 0 && expectedId == definitionId
                : string.Equals(targetId, habitatId, System.StringComparison.OrdinalIgnoreCase);
            if (!matchesArchetype) return false;
            // A variant value not listed here yields false.
            return variant switch
            {
                MissionEnemyVariant.Any => true,
                MissionEnemyVariant.Passive => temperament == EnemyTemperament.Passive,
                MissionEnemyVariant.Aggressive => temperament == EnemyTemperament.Aggressive,
                _ => false
            };
        }
    }
}
