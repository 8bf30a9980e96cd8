/*
 * Holds per-species data recipes and the shiny odds used at birth as a Unity asset. TryGet answers
 * by species through a dictionary that is built lazily on first use and discarded on OnEnable and
 * OnValidate, so edited recipes are picked up. TryGetDrop scans the recipes by enemy id on every
 * call. RollAppearance takes all its randomness from a caller-supplied function.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SelroFen.Feralis
{
    [CreateAssetMenu(menuName = "SelroFen/Feralis/Data y nacimiento", fileName = "FeralisAcquisition")]
    public sealed class FeralisAcquisitionCatalog : ScriptableObject
    {
        public const string ResourcePath = "Feralis/FeralisAcquisition";
        [Min(1)][Tooltip("Una posibilidad entre N, evaluada solo por el servidor al nacer.")] public int shinyOneIn = 5000;
        [Min(1)] public int reserveCapacity = 500;
        public FeralisDataRecipe[] recipes = Array.Empty<FeralisDataRecipe>();
        private Dictionary<int, FeralisDataRecipe> _bySpecies;

        public bool TryGet(int definitionId, out FeralisDataRecipe recipe)
        {
            if (_bySpecies == null)
            {
                _bySpecies = new Dictionary<int, FeralisDataRecipe>();
                var duplicates = new HashSet<int>();
                foreach (var candidate in recipes)
                {
                    if (candidate == null || !candidate.IsValid) continue;
                    if (!_bySpecies.TryAdd(candidate.definitionId, candidate)) duplicates.Add(candidate.definitionId);
                }
                // A species listed by more than one valid recipe is removed entirely, so TryGet
                // fails for it rather than picking one of them.
                foreach (var id in duplicates) _bySpecies.Remove(id);
            }
            return _bySpecies.TryGetValue(definitionId, out recipe);
        }

        public bool TryGetDrop(int enemyId, out FeralisDataRecipe recipe)
        {
            recipe = null;
            foreach (var candidate in recipes)
            {
                if (candidate == null || !candidate.IsValid) continue;
                // A recipe with no enemy ids drops only from the enemy of its own species.
                // Otherwise it drops from any enemy it lists.
                bool matches = candidate.enemyDefinitionIds.Length == 0
                    ? candidate.definitionId == enemyId
                    : Array.IndexOf(candidate.enemyDefinitionIds, enemyId) >= 0;
                if (!matches) continue;
                // A second matching recipe makes the drop ambiguous, so the lookup fails with null
                // instead of choosing one.
                if (recipe != null) { recipe = null; return false; }
                recipe = candidate;
            }
            return recipe != null;
        }
        private void OnEnable() { _bySpecies = null; }
        private void OnValidate() { _bySpecies = null; }

        /// <summary>Evaluates the shiny roll at birth.</summary>
        public FeralisAppearanceData RollAppearance(Func<int, int> next)
        {
            // Taking next(n) as a draw in 0..n-1, only a result of 0 makes the Feralis shiny. With
            // shinyOneIn 5000 that is 1 in 5000, and values below 1 are treated as 1.
            if (next(Math.Max(1, shinyOneIn)) != 0) return default;
            // Hue magnitude spans 35 to 180 (35 + 145000/1000) and a coin toss flips its sign.
            // Saturation spans 0.75–1.4 and brightness 0.9–1.25, all inside what
            // FeralisAppearanceData.IsValid accepts.
            float hue = 35f + next(145001) / 1000f;
            if (next(2) == 0) hue = -hue;
            return new FeralisAppearanceData
            {
                isShiny = true,
                hueShift = hue,
                saturation = 0.75f + next(65001) / 100000f,
                brightness = 0.9f + next(35001) / 100000f
            };
        }
    }
}
