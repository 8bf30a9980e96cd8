/*
 * Holds the item definitions assigned to this Unity asset and answers lookups by item ID through a
 * lazily built dictionary.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SelroFen.Items
{
    /// <summary>Referencia única de cada artículo: prefab de mundo, icono, datos y efectos.</summary>
    public sealed class WorldItemCatalog : ScriptableObject
    {
        public const string ResourcePath = "Items/WorldItemCatalog";

        public WorldItemDefinition[] definitions = Array.Empty<WorldItemDefinition>();

        /// <summary>
        /// Null until the first TryGet. OnEnable and OnValidate reset it, so edits to definitions
        /// take effect on the next lookup.
        /// </summary>
        private Dictionary<string, WorldItemDefinition> _byId;

        public bool TryGet(string id, out WorldItemDefinition definition)
        {
            if (_byId == null) Rebuild();
            definition = null;
            return !string.IsNullOrWhiteSpace(id) && _byId.TryGetValue(id, out definition);
        }

        /// <summary>
        /// Null entries and blank IDs are skipped, and IDs compare case-sensitively. When an ID
        /// appears twice, every copy becomes unfindable, not only the later one.
        /// </summary>
        public void Rebuild()
        {
            _byId = new Dictionary<string, WorldItemDefinition>(StringComparer.Ordinal);
            var duplicates = new HashSet<string>(StringComparer.Ordinal);
            foreach (var definition in definitions)
            {
                if (definition == null || string.IsNullOrWhiteSpace(definition.itemId)) continue;
                if (!_byId.TryAdd(definition.itemId, definition)) duplicates.Add(definition.itemId);
            }
            foreach (var id in duplicates)
            {
                // A duplicated ID cannot identify one unambiguous server definition.
                _byId.Remove(id);
                Debug.LogError("Duplicate item ID in catalog: " + id, this);
            }
        }

        private void OnEnable() => _byId = null;
        private void OnValidate() => _byId = null;
    }
}
