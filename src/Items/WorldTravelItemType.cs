/*
 * A consumable item definition for a reusable travel tool that cannot be discarded. It reports
 * itself as usable with a localized summary. TryPrepare always returns false with no prepared use,
 * giving only a localized message that asks the player to choose a destination in the atlas.
 */
using SelroFen.Localization;
using UnityEngine;

namespace SelroFen.Items
{
    [CreateAssetMenu(menuName = "Taltatra/Items/World travel tool")]
    public sealed class WorldTravelItemType : ItemTypeDefinition, IUsableItem
    {
        public override ItemCategory Category => ItemCategory.Consumable;
        public override bool AllowsDiscard => false;
        public bool IsUsable => true;
        public string UseSummary => LocalizationService.Select(
            "Abre el atlas. Viaje reutilizable fuera de combate.",
            "Opens the atlas. Reusable travel outside combat.");

        public bool TryPrepare(IItemUseContext context, out PreparedItemUse use, out string message)
        {
            use = null;
            message = LocalizationService.Select("Elige un destino en el atlas.", "Choose a destination in the atlas.");
            return false;
        }
    }
}
