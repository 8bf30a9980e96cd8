/*
 * Eight visual states that share their first five names and numbers with FeralisAnimationType, but
 * use Death instead of Dead at five.
 */
namespace SelroFen.Visuals
{
    public enum FeralisVisualState
    {
        Idle,
        Walk,
        Run,
        Attack,
        Hit,
        Death,
        Activity,
        Eating
    }
}
