using UnityEngine;
using SelroFen.Feralis;

namespace SelroFen.Missions
{
    /// <summary>
    /// Mission NPC with an optional Feralis exchange definition and its recipe catalog.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(MissionNpcTarget))]
    public sealed class FeralisConverterNpc : MonoBehaviour
    {
        [Tooltip("Presentación y recetas opcionales de este NPC. Vacío usa el intercambio Feralis normal.")]
        public FeralisExchangeDefinition exchange;

        /// <summary>
        /// Null when no exchange is assigned, meaning this NPC uses the standard Feralis exchange.
        /// </summary>
        public FeralisAcquisitionCatalog RecipeCatalog =>
            exchange != null ? exchange.recipeCatalog : null;
    }
}
