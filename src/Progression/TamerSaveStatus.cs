/*
 * Byte-backed save outcome codes. None is zero, so an unset status reads as None.
 */
namespace SelroFen.Progression
{
    public enum TamerSaveStatus : byte
    {
        None,
        Ready,
        Saved,
        Busy,
        Stale,
        Locked,
        NotEnoughGems,
        Invalid,
        SaveFailed
    }
}
