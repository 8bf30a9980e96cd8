/*
 * Names an achievement request; the service treats Browse as read-only.
 */
namespace SelroFen.Progression
{
    public enum AchievementAction : byte
    {
        None,
        Browse,
        Claim,
        ClaimAll,
        Equip
    }
}
