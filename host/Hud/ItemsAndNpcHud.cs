using UnityEngine;

namespace SelroFen.Host
{
    /// <summary>The gameplay HUD's views and named objects for: Items, missions and NPCs (jobs 10-16).</summary>
    public static class ItemsAndNpcHud
    {
        public static void Build(Transform canvas, Transform hud, BootObjects boot)
        {
        }
    }
}
