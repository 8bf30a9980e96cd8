/*
 * Names whether a chest is available, open or hidden.
 */
namespace SelroFen.Items
{
    public enum ChestPhase
    {
        Available,
        Open,
        Hidden
    }
}
