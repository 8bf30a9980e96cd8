using UnityEngine;

namespace SelroFen.Visuals
{
    /// <summary>
    /// Healing presentation for the active Monbud.
    ///
    /// A registered healing source, or a recovery of the observed health,
    /// creates a brief vitalization; a companion that simply appears at full
    /// health does not flash.
    /// The fade remains deliberately short so it never blocks combat actions.
    /// </summary>
    [DisallowMultipleComponent]
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, "SelroFen.Visuals", "Assembly-CSharp", "MonbudHealingShaderEffect")]
    public sealed class FeralisHealingShaderEffect : MonoBehaviour
    {
        private readonly struct EffectSource
        {
            public EffectSource(Color color, float min, float max, float speed)
            { Color = color; MinimumGlow = min; MaximumGlow = max; PulseSpeed = speed; }
            public Color Color { get; }
            public float MinimumGlow { get; }
            public float MaximumGlow { get; }
            public float PulseSpeed { get; }
        }

        private readonly System.Collections.Generic.Dictionary<EntityId, EffectSource> _sources =
            new System.Collections.Generic.Dictionary<EntityId, EffectSource>();
        private FeralisAvatarView _avatar;
        private FeralisHealingVfx _vfx;
        private string _individual = "";
        private int _health, _maximum, _definition;
        private float _burstUntil;
        private float _strength;

        /// <summary>True while a healing source or a recent health recovery wants feedback.</summary>
        public bool HasHealingFeedback =>
            _sources.Count > 0 || Time.unscaledTime < _burstUntil;

        public void ObserveHealth(string individual, int definition, int health, int maximum)
        {
            if (Application.isBatchMode) return;

            // An empty id never counts as the same companion, so every such observation resets the
            // effect.
            bool sameActive = !string.IsNullOrEmpty(individual) &&
                              individual == _individual &&
                              definition == _definition;
            // Switching companions or reaching zero health drops every source and any burst in
            // progress.
            if (!sameActive || health <= 0) ResetEffect();

            // Do not flash when a companion is simply summoned at full health.
            // The critical case is an actual increase from a previously observed
            // sub-maximum state.
            if (sameActive && _health > 0 && health > _health &&
                (maximum == _maximum || (health == maximum && _health < _maximum)))
                _burstUntil = Time.unscaledTime + 1.65f;

            _individual = individual;
            _definition = definition;
            _health = health;
            _maximum = maximum;
        }

        private void LateUpdate()
        {
            if (Application.isBatchMode) return;
            bool wanted = HasHealingFeedback;
            // Keeps running after feedback ends until the fade reaches zero, then does nothing.
            if (!wanted && _strength <= 0f) return;
            _avatar ??= GetComponent<FeralisAvatarView>();
            // The effect is shown only on 3D models; sprite presentations get no glow.
            if (_avatar == null || !_avatar.IsUsing3DModel) return;

            // Fades in over about 0.22 s and out over about 0.45 s, independent of time scale.
            _strength = Mathf.MoveTowards(
                _strength, wanted ? 1f : 0f,
                Time.unscaledDeltaTime / (wanted ? 0.22f : 0.45f));

            if (_vfx == null)
            {
                // Loaded only when a companion first enters this healing state.
                var prefab = Resources.Load<GameObject>("Feralis/HealingEffect");
                // Without the prefab this retries the load every frame while feedback is wanted.
                if (prefab == null) return;
                _vfx = Instantiate(prefab, transform)
                    .GetComponent<FeralisHealingVfx>();
            }

            var profile = new EffectSource(
                new Color(0.18f, 1f, 0.65f), 0.8f, 2f, 1.2f);
            // Uses whichever registered source the enumeration yields first, otherwise the default
            // green profile.
            foreach (var source in _sources.Values) { profile = source; break; }
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * profile.PulseSpeed * Mathf.PI * 2f);
            // A glow of 0.8 to 2 at pulse 0.5 gives 1.4; the result is kept within 0.2 and 3.5.
            float glow = Mathf.Clamp(
                Mathf.Lerp(profile.MinimumGlow, profile.MaximumGlow, pulse), 0.2f, 3.5f);
            _vfx?.Present(_avatar, _strength, profile.Color, glow);
        }

        /// <summary>
        /// Registers or removes a healing emitter. Sources are kept per entity,
        /// so removing one emitter leaves the effects of the others in place.
        /// </summary>
        public void SetSource(
            EntityId sourceId, bool active, Color color,
            float minimumGlow, float maximumGlow, float pulseSpeed)
        {
            if (Application.isBatchMode) return;
            if (!active) { RemoveSource(sourceId); return; }
            // Negative minimums become 0, the maximum is never below the supplied minimum, and the
            // pulse speed is at least 0.01 Hz.
            _sources[sourceId] = new EffectSource(
                color, Mathf.Max(0f, minimumGlow),
                Mathf.Max(minimumGlow, maximumGlow), Mathf.Max(0.01f, pulseSpeed));
        }

        public void RemoveSource(EntityId sourceId) => _sources.Remove(sourceId);

        private void ResetEffect()
        {
            _sources.Clear();
            _burstUntil = 0f;
            _strength = 0f;
            if (_vfx != null) _vfx.Clear();
        }

        private void OnDisable()
        {
            ResetEffect();
            // Forgetting the observed companion means re-enabling cannot flash from stale health.
            _individual = ""; _health = _maximum = 0;
        }
    }
}
