/*
 * Merges areas from the shipped config into a saved one, adding only those whose id the saved
 * config lacks, and returns how many were added.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SelroFen.Config
{
    public static class WorldContentEvolution
    {
        public static int AddMissingLocalAreas(WorldConfig saved, WorldConfig shipped)
        {
            if (saved?.areas == null || shipped?.areas == null)
                return 0;

            HashSet<string> known = saved.areas
                .Where(a => a != null)
                .Select(a => a.id)
                .ToHashSet(System.StringComparer.OrdinalIgnoreCase);

            // known.Add also drops later duplicates within shipped. Each addition is a JSON
            // round-trip clone restricted to channel 0.
            AreaDefinition[] additions = shipped.areas.Where(a => a != null && !string.IsNullOrWhiteSpace(a.id) && known.Add(a.id)).Select(a =>
            {
                AreaDefinition copy = JsonUtility.FromJson<AreaDefinition>(JsonUtility.ToJson(a));
                copy.channels = new[] { 0 };
                return copy;
            }).ToArray();

            if (additions.Length > 0)
                saved.areas = saved.areas.Concat(additions).ToArray();

            return additions.Length;
        }
    }
}
