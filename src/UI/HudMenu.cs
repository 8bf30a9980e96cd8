/*
 * HUD menu choices, with None as the zero default.
 */
namespace SelroFen.UI
{
    public enum HudMenu
    {
        None,
        Inventory,
        Feralis,
        Map,
        Missions
    }
}
