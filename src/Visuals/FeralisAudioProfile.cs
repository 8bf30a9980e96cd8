/*
 * Holds Feralis voice settings as an asset: clip lists for attack, hurt, defeat, call and idle
 * sounds, plus an output group, a volume, an audible distance and timing values.
 */
using UnityEngine;

namespace SelroFen.Visuals
{
    [CreateAssetMenuAttribute(menuName = "SelroFen/Feralis/Audio Profile")]
    public sealed class FeralisAudioProfile : ScriptableObject
    {
        public UnityEngine.Audio.AudioMixerGroup output;
        /// <summary>
        /// True when any of the five clip lists holds at least one clip.
        /// </summary>
        public bool HasClips => attack.Length + hurt.Length + defeat.Length + call.Length + idle.Length > 0;
        public AudioClip[] attack = System.Array.Empty<AudioClip>();
        public AudioClip[] hurt = System.Array.Empty<AudioClip>();
        public AudioClip[] defeat = System.Array.Empty<AudioClip>();
        public AudioClip[] call = System.Array.Empty<AudioClip>();
        public AudioClip[] idle = System.Array.Empty<AudioClip>();
        [Range(0, 1)] public float volume = .65f;
        [Min(1)]
        public float audibleDistance = 28f;
        [Min(.2f)] public float attackInterval = 4f;
        public Vector2 idleInterval = new Vector2(28, 50);
    }
}
