/*
 * Maps each definition id to the skill family asset that claims it, so that skill presentation can
 * be looked up by id. The map is built lazily on the first FindSkill call from every
 * FeralisSkillFamilyDefinition under the Resources folder "Skills". FindSkill then asks that
 * family for the skill that fits the given level and evolution stage. InvalidateCache empties the
 * map so the next lookup rebuilds it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SelroFen.Skills
{
    /// <summary>
    /// Client-side presentation lookup.
    /// </summary>
    public static class FeralisSkillCatalog
    {
        private static readonly Dictionary<int, FeralisSkillFamilyDefinition> FamiliesByDefinition = new();
        private static bool _loaded;

        public static FeralisSkillDefinition FindSkill(int definitionId, int level, int evolutionStage)
        {
            EnsureLoaded();
            return FamiliesByDefinition.TryGetValue(definitionId, out FeralisSkillFamilyDefinition family) &&
                   family != null
                ? family.GetAvailableSkill(level, evolutionStage)
                : null;
        }

        /// <summary>
        /// Runs at SubsystemRegistration so the static cache is reset when play mode starts without
        /// a domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        public static void InvalidateCache()
        {
            FamiliesByDefinition.Clear();
            _loaded = false;
        }

        private static void EnsureLoaded()
        {
            if (_loaded)
                return;
            // The flag is set before scanning, so a lookup that finds no assets still counts as
            // loaded until InvalidateCache runs.
            _loaded = true;

            HashSet<int> ambiguous = new();
            FeralisSkillFamilyDefinition[] families =
                Resources.LoadAll<FeralisSkillFamilyDefinition>("Skills");
            foreach (FeralisSkillFamilyDefinition family in families)
            {
                if (family == null || family.compatibleDefinitionIds == null)
                    continue;
                foreach (int definitionId in family.compatibleDefinitionIds)
                {
                    if (definitionId <= 0)
                        continue;
                    // Only an id claimed by two different families is ambiguous; one family
                    // listing the same id twice is not. Example: families A and B both list 7, so
                    // 7 is removed below and FindSkill(7, ...) returns null.
                    if (FamiliesByDefinition.TryGetValue(definitionId, out FeralisSkillFamilyDefinition owner) &&
                        owner != family)
                    {
                        ambiguous.Add(definitionId);
                        continue;
                    }

                    FamiliesByDefinition[definitionId] = family;
                }
            }

            // An invalid design cannot select an arbitrary skill deck at runtime.
            foreach (int definitionId in ambiguous)
            {
                FamiliesByDefinition.Remove(definitionId);
                Debug.LogError(
                    $"Multiple Feralis skill families claim definition {definitionId}; loadout disabled.");
            }
        }
    }
}
