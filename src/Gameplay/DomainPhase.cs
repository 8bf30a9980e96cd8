/*
 * Names the phases a domain can be in, each stored as a byte.
 */
namespace SelroFen.Gameplay
{
    public enum DomainPhase : byte
    {
        Idle,
        Closed,
        Vacant,
        Rest,
        Countdown,
        Fighting,
        Result
    }
}
