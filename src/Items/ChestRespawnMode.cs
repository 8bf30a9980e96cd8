/*
 * Declares the enum type for a chest's respawn mode.
 */
namespace SelroFen.Items
{
    public enum ChestRespawnMode
    {
    }
}
