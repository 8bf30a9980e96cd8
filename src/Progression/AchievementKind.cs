/*
 * Names what an achievement counts: levels, species, quality, prismatic and family collections,
 * conversions, missions, visits or domain rewards.
 */
namespace SelroFen.Progression
{
    public enum AchievementKind
    {
        CharacterLevel,
        FeralisLevel,
        Species,
        Quality,
        Prismatic,
        PrismaticPerfect,
        Family,
        FamilyPerfect,
        FamilyPrismatic,
        FamilyPrismaticPerfect,
        Conversions,
        Missions,
        Visit,
        DomainRewards
    }
}
