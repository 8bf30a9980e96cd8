/*
 * Byte-backed choice among three reward tracks. Character is zero and so is the default.
 */
namespace SelroFen.Progression
{
    public enum RewardTrack : byte
    {
        Character,
        Feralis,
        Season
    }
}
