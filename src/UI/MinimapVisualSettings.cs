/*
 * Holds the tuning asset for the map: player marker look, icon pixel sizes, full-map zoom and
 * drag, tooltip prefab and offset, and how world X/Z is turned into shown coordinates.
 * MinimapIcon.ConfigureAsPlayer reads the player fields; the rest are read elsewhere.
 */
using UnityEngine;

namespace SelroFen.UI
{
    /// <summary>
    /// Adds the asset to the editor's Create menu.
    /// </summary>
    [CreateAssetMenu(fileName = "MinimapVisualSettings", menuName = "MonBuds/Minimap Visual Settings")]
    public sealed class MinimapVisualSettings : ScriptableObject
    {
        [Header("Player Marker")]
        public Sprite playerIcon;
        public Color playerColor = new(0.10f, 0.95f, 1f, 1f);
        /// <summary>
        /// Min only limits inspector input; ConfigureAsPlayer applies the same floor in code.
        /// </summary>
        [Min(0.25f)] public float playerSize = 1.15f;
        public bool rotatePlayerIcon = true;
        public bool hidePlayerWorldRenderers = true;
        /// <summary>
        /// Copied to the marker's renderer sorting order by ConfigureAsPlayer.
        /// </summary>
        public int sortingOrder = 32000;

        [Header("Map UI Icons")]
        [Min(12f)] public float minimapIconPixels = 28f;
        [Min(16f)] public float fullMapIconPixels = 42f;

        [Header("Full Map")]
        [Min(1f)] public float fullMapDefaultZoom = 64f;
        [Min(1f)] public float fullMapMinimumZoom = 20f;
        [Min(1f)] public float fullMapMaximumZoom = 220f;
        [Min(0.5f)] public float fullMapZoomStep = 12f;
        [Min(0.1f)] public float fullMapDragSensitivity = 1f;

        [Header("Tooltip")]
        public MapIconTooltipView tooltipPrefab;
        public Vector2 tooltipOffset = new(18f, -18f);

        [Header("Coordinates")]
        [Tooltip("Posicion X/Z del mundo que se muestra como 0,0. Es fija e independiente del zoom.")]
        public Vector2 coordinateOrigin = Vector2.zero;
        [Tooltip("Unidades de coordenadas por unidad del mundo. 1 muestra las posiciones X/Z originales.")]
        [Min(0.001f)] public float coordinatesPerWorldUnit = 1f;
        [Tooltip("En el mapa grande muestra el punto bajo el cursor; fuera del mapa vuelve al jugador.")]
        public bool fullMapCoordinatesFollowPointer = true;
    }
}
