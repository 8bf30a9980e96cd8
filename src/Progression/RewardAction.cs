/*
 * Byte-backed set of five reward actions. Ready is zero, so an unset value reads as Ready.
 */
namespace SelroFen.Progression
{
    public enum RewardAction : byte
    {
        Ready,
        Browse,
        Claim,
        ClaimAll,
        Unlock
    }
}
