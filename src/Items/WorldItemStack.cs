/*
 * A serializable reward entry: an item definition, a quantity and a drop chance in percent,
 * defaulting to one certain drop. Copy returns a new instance holding the same three values.
 */
using System;
using UnityEngine;

namespace SelroFen.Items
{
    [Serializable]
    public sealed class WorldItemStack
    {
        public WorldItemDefinition definition;
        [Min(1)] public long quantity = 1;
        public double chancePercent = 100;

        public WorldItemStack Copy() => new()
            { definition = definition, quantity = quantity, chancePercent = chancePercent };
    }
}
