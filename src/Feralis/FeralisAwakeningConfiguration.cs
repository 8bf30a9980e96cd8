/*
 * Defines the one-step awakening of a base-stage Feralis into a stage-one form. Each recipe names
 * a source, a target, a minimum level and item costs. The catalog asset finds the recipe for a
 * source species. A recipe counts only when IsValid confirms that the target is one of the
 * source's evolution targets within the same evolution line.
 */
using System;
using System.Linq;
using SelroFen.Items;
using UnityEngine;

namespace SelroFen.Feralis
{
    [Serializable]
    public sealed class FeralisAwakeningCost
    {
        public WorldItemDefinition item;
        [Min(1)]
        public int quantity = 1;
    }

    [Serializable]
    public sealed class FeralisAwakeningRecipe
    {
        public FeralisDefinition source;
        public FeralisDefinition target;
        [Range(1, 200)]
        public int minimumLevel = 25;
        public FeralisAwakeningCost[] costs = Array.Empty<FeralisAwakeningCost>();

        public bool IsValid
        {
            get
            {
                // The level must lie between 1 and the experience curve's maximum. An empty cost
                // list is rejected, so every valid awakening consumes at least one item with a
                // non-blank id and a positive quantity.
                return source != null &&
                    target != null &&
                    source.id != target.id &&
                    source.evolutionStage == 0 &&
                    target.evolutionStage == 1 &&
                    source.evolutionTargetIds != null &&
                    source.evolutionTargetIds.Contains(target.id) &&
                    source.evolutionLineId == target.evolutionLineId &&
                    minimumLevel >= 1 &&
                    minimumLevel <= Progression.ExperienceCurve.MaximumLevel &&
                    costs != null &&
                    costs.Length > 0 &&
                    costs.All(c => c != null && c.item != null && !string.IsNullOrWhiteSpace(c.item.itemId) && c.quantity > 0);
            }
        }
    }

    [CreateAssetMenu(menuName = "SelroFen/Feralis/Despertar mágico", fileName = "FeralisAwakening")]
    public sealed class FeralisAwakeningCatalog : ScriptableObject
    {
        public const string ResourcePath = "Feralis/FeralisAwakening";
        public FeralisAwakeningRecipe[] recipes = Array.Empty<FeralisAwakeningRecipe>();

        public FeralisAwakeningRecipe Find(int sourceId)
        {
            FeralisAwakeningRecipe result = null;
            foreach (var recipe in recipes)
            {
                // Recipes for other sources are skipped. If the first recipe for this source is
                // invalid, or a second one appears, the whole lookup returns null.
                if (recipe == null || recipe.source == null || recipe.source.id != sourceId) continue;
                if (result != null || !recipe.IsValid) return null;
                result = recipe;
            }
            return result;
        }
    }
}
