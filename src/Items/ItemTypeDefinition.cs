/*
 * Base asset for item types; each declares a category, and discarding is allowed unless
 * overridden.
 */
using UnityEngine;

namespace SelroFen.Items
{
    public abstract class ItemTypeDefinition : ScriptableObject, IItemType
    {
        public abstract ItemCategory Category { get; }
        public virtual bool AllowsDiscard => true;
    }
}
