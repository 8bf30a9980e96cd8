/*
 * Enum with no named members, so even its default zero value has no name.
 */
namespace SelroFen.Skills
{
    public enum FeralisSkillTargeting
    {
    }
}
