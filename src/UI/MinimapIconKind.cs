/*
 * Seven minimap icon kinds. Player is zero and so is the default.
 */
namespace SelroFen.UI
{
    public enum MinimapIconKind
    {
        Player,
        Npc,
        Mission,
        Portal,
        Shop,
        Enemy,
        Healing
    }
}
