/*
 * On start outside batch mode, looks up this point's area and destination in the world atlas
 * resource. If both are found, it configures a portal-kind minimap icon, adding one when absent.
 * The icon shows the destination's icon, its Spanish and English names, and the minimum level.
 */
using SelroFen.UI;
using UnityEngine;

namespace SelroFen.Gameplay
{
    [DisallowMultipleComponent]
    public sealed class AtlasTravelPoint : MonoBehaviour
    {
        public string areaId;
        public string pointId;

        void Start()
        {
            if (Application.isBatchMode) return;
            var catalog = Resources.Load<WorldAtlasCatalog>("World/WorldAtlas");
            var area = catalog?.Find(areaId);
            var destination = area?.FindDestination(pointId);
            // A missing catalog, area or destination leaves the object's minimap icon untouched.
            if (destination == null) return;

            var icon = GetComponent<MinimapIcon>();
            if (icon == null) icon = gameObject.AddComponent<MinimapIcon>();
            icon.Configure(MinimapIconKind.Portal, destination.icon, new Color(1f, 0.85f, .32f),
                .8f, false, false, destination.spanishName, destination.englishName,
                "Viaje con brujula. Nivel " + destination.minimumLevel,
                "Compass travel. Level " + destination.minimumLevel);
        }
    }
}
