/*
 * Asset type for plain material items, placed in the General category and discardable by default.
 */
using UnityEngine;

namespace SelroFen.Items
{
    [CreateAssetMenu(menuName = "SelroFen/Items/Tipos/Material", fileName = "Material")]
    public sealed class MaterialItemType : ItemTypeDefinition
    {
        public override ItemCategory Category => ItemCategory.General;
    }
}
