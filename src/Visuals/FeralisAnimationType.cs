/*
 * Six animation types, Idle through Dead, numbered zero to five in order.
 */
namespace SelroFen.Visuals
{
    public enum FeralisAnimationType
    {
        Idle,
        Walk,
        Run,
        Attack,
        Hit,
        Dead
    }
}
