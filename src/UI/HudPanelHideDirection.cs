/*
 * Four directions a HUD panel can hide toward. Left is zero and so is the default.
 */
namespace SelroFen.UI
{
    public enum HudPanelHideDirection
    {
        Left,
        Right,
        Up,
        Down
    }
}
