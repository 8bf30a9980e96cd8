/*
 * Asset type for quest items, placed in the Quest category and excluded from discarding.
 */
using UnityEngine;

namespace SelroFen.Items
{
    [CreateAssetMenu(menuName = "SelroFen/Items/Tipos/Mision", fileName = "Mision")]
    public sealed class QuestItemType : ItemTypeDefinition
    {
        public override ItemCategory Category => ItemCategory.Quest;
        public override bool AllowsDiscard => false;
    }
}
