/*
 * Names which enemy variant a defeat objective counts; Any is the default.
 */
namespace SelroFen.Missions
{
    public enum MissionEnemyVariant : byte
    {
        Any,
        Passive,
        Aggressive
    }
}
