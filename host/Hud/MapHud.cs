using SelroFen.UI;
using TMPro;
using UnityEngine;

namespace SelroFen.Host
{
    /// <summary>
    /// The gameplay HUD's minimap corner ("MiniMap") and full map panel ("Map"), named as
    /// MinimapController binds them, the map action menu under the map panel, and the world atlas.
    /// </summary>
    public static class MapHud
    {
        public static void Build(Transform canvas, Transform hud, BootObjects boot)
        {
            boot.MiniMap = HudViews.Path(hud, "MiniMap").gameObject;
            ((RectTransform)HudViews.Path(hud, "MiniMap/MinimapImage")).sizeDelta = new Vector2(200f, 200f);
            HudViews.Add<TextMeshProUGUI>(hud, "MiniMap/Coords");
            HudViews.Button(hud, "MiniMap/PlusButton", "+");
            HudViews.Button(hud, "MiniMap/MinusButton", "-");
            HudViews.Button(hud, "MiniMap/MapButton", "Mapa");

            boot.MapPanel = HudViews.Path(hud, "Map").gameObject;
            ((RectTransform)HudViews.Path(hud, "Map/Map")).sizeDelta = new Vector2(900f, 600f);
            HudViews.Add<TextMeshProUGUI>(hud, "Map/Coords");
            HudViews.Button(hud, "Map/ZoomIn", "+");
            HudViews.Button(hud, "Map/ZoomOut", "-");
            HudViews.Button(hud, "Map/Buttons/Volver", "Volver");
            boot.MapActionMenu = HudViews.Build<MapActionMenu>(boot.MapPanel.transform);

            boot.WorldAtlas = HudViews.Build<WorldAtlasView>(hud);
        }
    }
}
