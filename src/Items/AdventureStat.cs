/*
 * Names the four stats that a timed adventure boost can change.
 */
namespace SelroFen.Items
{
    public enum AdventureStat
    {
        Attack,
        Defense,
        MaximumHealth,
        Speed
    }
}
