/*
 * Defines serializable audio cue entries and a ScriptableObject catalog that finds a cue by its
 * id. The catalog builds an ordinal, case-sensitive dictionary on the first TryGet and keeps it
 * until OnEnable resets it to null. Changes to the cues array after that first lookup are
 * therefore not seen until the asset is enabled again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SelroFen.Audio
{
    [Serializable]
    public sealed class FeralisAudioCue
    {
        public string id;
        public AudioClip[] variations = Array.Empty<AudioClip>();
        public FeralisAudioBus bus = FeralisAudioBus.Effects;
        [Range(0f, 1f)] public float volume = 0.65f;
        [Min(0f)] public float cooldown = 0.08f;
        [Range(0, 256)] public int priority = 100;
        [Min(1f)] public float distance = 28f;
    }

    [CreateAssetMenu(menuName = "SelroFen/Audio/Client Audio Catalog")]
    public sealed class FeralisAudioCatalog : ScriptableObject
    {
        public const string ResourcePath = "Audio/FeralisAudioCatalog";

        public FeralisAudioCue[] cues = Array.Empty<FeralisAudioCue>();
        private Dictionary<string, FeralisAudioCue> _lookup;

        private void OnEnable() => _lookup = null;

        public bool TryGet(string id, out FeralisAudioCue cue)
        {
            if (_lookup == null)
            {
                _lookup = new Dictionary<string, FeralisAudioCue>(StringComparer.Ordinal);
                foreach (var entry in cues)
                {
                    // Null entries and empty ids are skipped. When two entries share an id, the
                    // later one wins because the indexer overwrites the earlier one.
                    if (entry != null && !string.IsNullOrEmpty(entry.id)) _lookup[entry.id] = entry;
                }
            }
            cue = null;
            // A null id returns false here rather than reaching the dictionary, whose TryGetValue
            // throws on a null key.
            return id != null && _lookup.TryGetValue(id, out cue);
        }
    }
}
