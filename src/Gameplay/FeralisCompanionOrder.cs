/*
 * Names the states or orders of a Feralis companion, stored as a byte.
 */
namespace SelroFen.Gameplay
{
    public enum FeralisCompanionOrder : byte
    {
        Follow,
        Run,
        Chase,
        Attack,
        Eat,
        Defeated
    }
}
