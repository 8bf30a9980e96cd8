/*
 * Holds authored journal art for each mission, a banner plus a portrait for each objective, and
 * looks entries up by mission id. Find builds a case-insensitive dictionary on its first call
 * after OnEnable and reuses it, so edits to entries made after a lookup are seen only once the
 * asset is enabled again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SelroFen.Missions
{
    [Serializable]
    public sealed class MissionObjectiveArt
    {
        public string objectiveId;
        public string areaId;
        public Sprite portrait;
    }

    [Serializable]
    public sealed class MissionJournalEntry
    {
        public string missionId;
        public string areaId;
        public Sprite banner;
        public MissionObjectiveArt[] objectives = Array.Empty<MissionObjectiveArt>();
    }

    public sealed class MissionJournalCatalog : ScriptableObject
    {
        public MissionJournalEntry[] entries = Array.Empty<MissionJournalEntry>();
        public Sprite fallbackIcon;
        public Sprite experienceIcon;
        private Dictionary<string, MissionJournalEntry> _index;

        public MissionJournalEntry Find(string id)
        {
            if (_index == null)
            {
                _index = new Dictionary<string, MissionJournalEntry>(StringComparer.OrdinalIgnoreCase);
                // Null entries and entries with a blank missionId are skipped; when two entries
                // share an id, ignoring case, the later one wins.
                foreach (MissionJournalEntry entry in entries)
                    if (entry != null && !string.IsNullOrEmpty(entry.missionId))
                        _index[entry.missionId] = entry;
            }
            return id != null && _index.TryGetValue(id, out MissionJournalEntry found) ? found : null;
        }

        /// <summary>
        /// Dropping the index makes the next Find rebuild it from the current entries.
        /// </summary>
        private void OnEnable() => _index = null;
    }
}
