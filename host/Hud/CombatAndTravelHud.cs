using UnityEngine;

namespace SelroFen.Host
{
    /// <summary>The gameplay HUD's views and named objects for: Combat, companion and travel (jobs 4-9).</summary>
    public static class CombatAndTravelHud
    {
        public static void Build(Transform canvas, Transform hud, BootObjects boot)
        {
        }
    }
}
