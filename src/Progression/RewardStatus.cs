/*
 * Byte-backed result codes for reward requests. Accepted is zero, so a default-initialized status
 * reads as Accepted.
 */
namespace SelroFen.Progression
{
    public enum RewardStatus : byte
    {
        Accepted,
        Claimed,
        Unlocked,
        AlreadyClaimed,
        Locked,
        NothingAvailable,
        NotEnoughGems,
        Expired,
        Stale,
        Invalid,
        SaveFailed
    }
}
