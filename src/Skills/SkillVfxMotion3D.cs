/*
 * Two-value enum whose default, zero, is TravelToImpact rather than Source.
 */
namespace SelroFen.Skills
{
    public enum SkillVfxMotion3D
    {
        TravelToImpact,
        Source
    }
}
