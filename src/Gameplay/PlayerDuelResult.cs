/*
 * Names the outcomes of a player duel; None is the zero default.
 */
namespace SelroFen.Gameplay
{
    public enum PlayerDuelResult : byte
    {
        None,
        Won,
        Lost,
        Draw,
        Declined,
        Expired,
        Cancelled,
        Unavailable
    }
}
