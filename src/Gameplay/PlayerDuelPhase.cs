/*
 * Names the phases of a duel between two players, stored as a byte.
 */
namespace SelroFen.Gameplay
{
    public enum PlayerDuelPhase : byte
    {
        Idle,
        Outgoing,
        Incoming,
        Countdown,
        Fighting,
        Result
    }
}
