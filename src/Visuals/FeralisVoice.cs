/*
 * Plays short creature voice clips from an audio profile (attack, hurt, defeat, call, idle)
 * through one lazily added 3D AudioSource per creature. A static list shared by all instances caps
 * simultaneous voices at eight, and a cached AudioListener gates playback by distance. Configure
 * resets the timers and enables the component only in play mode, outside batch mode, when the
 * profile has clips. Each trigger applies its own cooldown before Play checks visibility, the
 * listener, the cap and the bus gain.
 */
using System.Collections.Generic;
using SelroFen.Audio;
using SelroFen.Feralis;
using UnityEngine;
namespace SelroFen.Visuals {
    [DisallowMultipleComponent]
    public sealed class FeralisVoice : MonoBehaviour {
        const int MaximumVoices = 8;
        /// <summary>
        /// Shared across instances. Play prunes finished or destroyed entries before checking the
        /// cap.
        /// </summary>
        static readonly List<FeralisVoice> Playing = new(MaximumVoices);
        static AudioListener _listener; static float _listenerRetry;
        /// <summary>
        /// Clears the statics when a play session starts, so no stale voices or listener carry
        /// over.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetSession() { Playing.Clear(); _listener = null; _listenerRetry = 0f; }
        FeralisAudioProfile _profile; FeralisModel3DAnimator _model; AudioSource _source; AudioClip _lastClip;
        float _nextAttack, _nextHurt, _nextIdle; bool _visible = true;
        public void Configure(FeralisAudioProfile profile, FeralisModel3DAnimator model) {
            Silence(); _profile = profile; _model = model; _visible = true; _nextAttack = _nextHurt = 0f; ScheduleIdle();
            enabled = Application.isPlaying && !Application.isBatchMode && profile != null && profile.HasClips;
        }
        /// <summary>
        /// The attack cooldown is at least 0.2 s and the hurt cooldown is a fixed 1.5 s. Hurt and
        /// defeat interrupt the current clip.
        /// </summary>
        public void Attack() { if (_profile == null || Time.time < _nextAttack) return; _nextAttack = Time.time + Mathf.Max(.2f, _profile.attackInterval); Play(_profile.attack, false); }
        public void Hurt() { if (_profile == null || Time.time < _nextHurt) return; _nextHurt = Time.time + 1.5f; Play(_profile.hurt, true); }
        public void Defeat() { Silence(); if (_profile != null) Play(_profile.defeat, true); }
        public void Call() { if (_profile != null) Play(_profile.call, false); }
        public void Silence() { if (_source != null) _source.Stop(); Playing.Remove(this); }
        public void SetVisible(bool visible) { _visible = visible; if (!visible) Silence(); }
        void OnDisable() { Silence(); }
        void Update() {
            // Volume is reapplied every frame so a playing clip follows changes to the Voices bus
            // gain.
            if (_source != null && _profile != null) _source.volume = _profile.volume * FeralisAudioService.Gain(FeralisAudioBus.Voices);
            if (_profile == null || Time.time < _nextIdle) return;
            ScheduleIdle();
            if (_model != null && _model.State == FeralisVisualState.Idle) Play(_profile.idle, false);
        }
        /// <summary>
        /// Example: a profile range of (5, 8) gives minimum 10 and a max of Max(10, 8) = 10, so
        /// idles come every 10 s. Without a profile the delay is 28 to 50 s.
        /// </summary>
        void ScheduleIdle() { var range = _profile != null ? _profile.idleInterval : new Vector2(28f, 50f); var minimum = Mathf.Max(10f, range.x); _nextIdle = Time.time + UnityEngine.Random.Range(minimum, Mathf.Max(minimum, range.y)); }
        void Play(AudioClip[] clips, bool interrupt) {
            if (!enabled || !Application.isPlaying || Application.isBatchMode || _profile == null || clips == null || clips.Length == 0 || !_visible || !gameObject.activeInHierarchy || FeralisAudioService.Gain(FeralisAudioBus.Voices) <= .0001f) return;
            if (_listener == null || !_listener.isActiveAndEnabled) {
                // The scene search runs at most once per second of unscaled time while no active
                // listener is cached.
                if (Time.unscaledTime < _listenerRetry) return;
                _listenerRetry = Time.unscaledTime + 1f; foreach (var candidate in FindObjectsByType<AudioListener>()) if (candidate.isActiveAndEnabled) { _listener = candidate; break; }
            }
            // Compares squared distances, so audibleDistance 20 allows up to 400.
            if (_listener == null || !_listener.isActiveAndEnabled || AudioListener.pause || (_listener.transform.position - transform.position).sqrMagnitude > _profile.audibleDistance * _profile.audibleDistance) return;
            // A non-interrupting clip never cuts off this creature's own current clip.
            if (_source != null && _source.isPlaying && !interrupt) return;
            for (var index = Playing.Count - 1; index >= 0; index--) if (Playing[index] == null || Playing[index]._source == null || !Playing[index]._source.isPlaying) Playing.RemoveAt(index);
            // A creature already in the list may replace its own clip even when the cap is
            // reached.
            if (!Playing.Contains(this) && Playing.Count >= MaximumVoices) return;
            // Avoids repeating the last clip when there are several. With three clips, a pick of 1
            // that matches the last becomes 2.
            var number = UnityEngine.Random.Range(0, clips.Length); if (clips.Length > 1 && clips[number] == _lastClip) number = (number + 1) % clips.Length;
            var clip = clips[number]; if (clip == null) return;
            if (_source == null) { _source = gameObject.AddComponent<AudioSource>(); _source.playOnAwake = false; _source.loop = false; _source.spatialBlend = 1f; _source.dopplerLevel = 0f; _source.rolloffMode = AudioRolloffMode.Linear; _source.minDistance = 2f; _source.priority = 160; }
            // Pitch varies by ±3%. Any voice reschedules the idle timer, so idle chatter never
            // follows right after.
            _source.Stop(); _source.clip = clip; _source.outputAudioMixerGroup = _profile.output; _source.maxDistance = Mathf.Max(2f, _profile.audibleDistance); _source.volume = _profile.volume * FeralisAudioService.Gain(FeralisAudioBus.Voices); _source.pitch = UnityEngine.Random.Range(.97f, 1.03f); _source.Play(); _lastClip = clip; if (!Playing.Contains(this)) Playing.Add(this); ScheduleIdle();
        }
    }
}
