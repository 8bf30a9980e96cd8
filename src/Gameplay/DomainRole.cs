/*
 * Names a player's role in a domain, stored as a byte.
 */
namespace SelroFen.Gameplay
{
    public enum DomainRole : byte
    {
        None,
        /// <summary>
        /// Visitor shares None's value, so the two compare equal.
        /// </summary>
        Visitor = None,
        Queued,
        Challenger,
        Defender
    }
}
