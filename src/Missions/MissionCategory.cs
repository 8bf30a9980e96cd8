/*
 * Names the mission categories, each stored as a single byte.
 */
namespace SelroFen.Missions
{
    public enum MissionCategory : byte
    {
        Main,
        Side,
        Event,
        Daily
    }
}
