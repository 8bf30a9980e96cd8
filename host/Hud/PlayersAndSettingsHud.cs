using UnityEngine;

namespace SelroFen.Host
{
    /// <summary>The gameplay HUD's views and named objects for: Players together, progress, settings and tutorial (jobs 17-27).</summary>
    public static class PlayersAndSettingsHud
    {
        public static void Build(Transform canvas, Transform hud, BootObjects boot)
        {
        }
    }
}
