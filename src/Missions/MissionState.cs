/*
 * Names a mission's states, from locked through to claimed.
 */
namespace SelroFen.Missions
{
    public enum MissionState
    {
        Locked,
        Available,
        Active,
        Completed,
        Claimed
    }
}
