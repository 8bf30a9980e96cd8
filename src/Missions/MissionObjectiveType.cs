/*
 * Names the objective kinds: defeat a Monbud, visit a location or talk to an NPC.
 */
namespace SelroFen.Missions
{
    public enum MissionObjectiveType : byte
    {
        DefeatMonbud,
        VisitLocation,
        TalkToNpc
    }
}
