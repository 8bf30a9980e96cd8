// Stand-in for the Unity engine: AudioSource, AudioClip, AudioListener and AudioMixerGroup; nothing is heard, play state is kept.
namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1
    }

    public enum AudioDataLoadState
    {
        Unloaded = 0,
        Loaded = 2,
        Failed = 3
    }

    /// <summary>A sound asset: its length and whether its data is loaded.</summary>
    public sealed class AudioClip : Object
    {
        AudioClip()
        {
        }

        public float length { get; private set; }

        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Loaded;

        public bool LoadAudioData()
        {
            loadState = AudioDataLoadState.Loaded;
            return true;
        }

        public bool UnloadAudioData()
        {
            loadState = AudioDataLoadState.Unloaded;
            return true;
        }
    }

    /// <summary>
    /// Holds its settings. Play starts the clip's playback time, which runs on unscaled time by
    /// pitch; a clip that does not loop stops at its end. Disabling the source stops it.
    /// </summary>
    public sealed class AudioSource : Behaviour
    {
        bool m_Playing;
        float m_PlayedSeconds;

        public AudioClip clip { get; set; }

        public float volume { get; set; } = 1f;

        public float pitch { get; set; } = 1f;

        public bool loop { get; set; }

        public bool playOnAwake { get; set; } = true;

        public float spatialBlend { get; set; }

        public float dopplerLevel { get; set; } = 1f;

        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;

        public float minDistance { get; set; } = 1f;

        public float maxDistance { get; set; } = 500f;

        public int priority { get; set; } = 128;

        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        public bool isPlaying
        {
            get
            {
                if (!m_Playing || clip == null || !isActiveAndEnabled) return false;
                if (loop) return true;
                return m_PlayedSeconds < clip.length;
            }
        }

        public void Play()
        {
            if (clip == null || !isActiveAndEnabled) return;
            m_Playing = true;
            m_PlayedSeconds = 0f;
        }

        public void Stop()
        {
            m_Playing = false;
            m_PlayedSeconds = 0f;
        }

        internal override void EngineUpdate(float deltaTime)
        {
            if (!m_Playing) return;
            m_PlayedSeconds += Time.unscaledDeltaTime * Mathf.Abs(pitch);
            if (!loop && clip != null && m_PlayedSeconds >= clip.length) m_Playing = false;
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static bool pause { get; set; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
