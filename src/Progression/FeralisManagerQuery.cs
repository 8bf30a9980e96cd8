/*
 * Builds one ten-entry page of the player's roster and reserve combined, filtered by favorite flag
 * and by a case-insensitive search over nickname or species name, then sorted by the mode in sort.
 */
using System;
using System.Linq;
using SelroFen.Feralis;

namespace SelroFen.Progression
{
    public static class FeralisManagerQuery
    {
        public static FeralisInstanceData[] Select(PlayerProgressProfile profile, int requestedPage,
            string search, bool favorites, int sort, string focusId, Func<int,string> speciesName,
            out int page, out int total)
        {
            var source = profile.monbuds.Concat(profile.feralisReserve).Where(m =>
                (!favorites || m.favorite) && (string.IsNullOrEmpty(search)
                 || (m.nickname ?? "").IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                 || (speciesName(m.definitionId) ?? "").IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0));
            // Sort 1 orders by nickname, 2 by IV sum descending, and any other value by level
            // descending then species id; instanceId breaks ties so pages stay stable between
            // calls.
            var ordered = sort == 1
                ? source.OrderBy(m => m.nickname, StringComparer.OrdinalIgnoreCase).ThenBy(m => m.instanceId, StringComparer.Ordinal)
                : sort == 2
                    ? source.OrderByDescending(m => m.healthIv+m.attackIv+m.defenseIv+m.speedIv).ThenBy(m => m.instanceId, StringComparer.Ordinal)
                    : source.OrderByDescending(m => m.level).ThenBy(m => m.definitionId).ThenBy(m => m.instanceId, StringComparer.Ordinal);
            var values = ordered.ToArray();
            total = values.Length;
            // A negative page jumps to the page holding focusId: index 23 gives page 2, and an
            // unknown id gives page 0.
            if (requestedPage < 0) requestedPage = Math.Max(0, Array.FindIndex(values, m => m.instanceId == focusId)) / 10;
            // With 25 results the last page is 2; with none it is 0.
            page = Math.Clamp(requestedPage, 0, Math.Max(0, (total - 1) / 10));
            return values.Skip(page * 10).Take(10).ToArray();
        }
    }
}
