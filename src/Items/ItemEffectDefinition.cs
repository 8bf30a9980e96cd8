/*
 * Base asset for item effects. Each supplies a Key, a validity check, a summary and a TryPrepare
 * that yields a prepared effect.
 */
using UnityEngine;

namespace SelroFen.Items
{
    public abstract class ItemEffectDefinition : ScriptableObject, IItemEffect
    {
        public abstract string Key { get; }
        public abstract bool IsValid { get; }
        public abstract string Summary { get; }
        public abstract bool TryPrepare(IItemUseContext context, out IPreparedItemEffect effect,
            out string message);
    }
}
