/*
 * Makes an enemy's renderers pulse with a glow while any incomplete DefeatMonbud mission on the
 * client matches this enemy's habitat, definition and temperament. Configure supplies the
 * renderers and identity. Mission changes and OnEnable re-run the match, and Update writes a
 * sine-pulsed glow intensity each frame while matched. Glow values go through a shared
 * MaterialPropertyBlock, so materials are not duplicated, and a zero glow is written whenever the
 * match ends or the component is disabled.
 */
using System;
using System.Collections.Generic;
using SelroFen.Missions;
using SelroFen.Optimization;
using UnityEngine;

namespace SelroFen.Enemies
{
    /// <summary>
    /// Client-only visual cue for active mission hunt targets.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class EnemyMissionHighlight : MonoBehaviour, IClientVisualUpdateTarget
    {
        /// <summary>
        /// The shader property IDs are resolved once and shared by all instances.
        /// </summary>
        private static readonly int GlowProperty = Shader.PropertyToID("_Glow");
        private static readonly int GlowColorProperty = Shader.PropertyToID("_GlowColor");
        private Renderer[] _renderers = Array.Empty<Renderer>();
        private string _habitatId = string.Empty;
        private MaterialPropertyBlock _properties;
        private FeralisVisualGlobalSettings _settings;
        private int _definitionId;
        private EnemyTemperament _temperament;
        private bool _highlighted;
        private bool _visualUpdatesSuspended;

        private void OnEnable()
        {
            // Registering here and unregistering in OnDisable keeps the mission event subscription
            // paired with the component's enabled state.
            ClientVisualUpdateRegistry.Register(this);
            MissionService.ClientMissionsChanged += RefreshMissionState;
            RefreshMissionState();
        }

        private void OnDisable()
        {
            ClientVisualUpdateRegistry.Unregister(this);
            MissionService.ClientMissionsChanged -= RefreshMissionState;
            // Disabling clears the glow so a pulse does not stay frozen on the model.
            SetGlow(0f);
        }

        private void Update()
        {
            // While updates are suspended no new value is written, so the last glow written stays
            // on the renderers.
            if (_visualUpdatesSuspended || !_highlighted || _renderers.Length == 0) return;
            _settings ??= Resources.Load<FeralisVisualGlobalSettings>(
                "MonsterBases/MonsterVisualGlobalSettings");
            // Without the settings asset, built-in defaults are used for glow, pulse amount and
            // speed.
            var baseGlow = _settings != null ? _settings.missionTargetGlowIntensity : 1.8f;
            var amount = _settings != null ? _settings.missionTargetPulseAmount : .45f;
            var speed = _settings != null ? _settings.missionTargetPulseSpeed : 2.5f;
            // With the defaults, pulse swings between 0.55 and 1.45 two and a half times per
            // second, so the glow ranges from 0.99 to 2.61.
            var pulse = 1f + Mathf.Sin(Time.unscaledTime * speed * Mathf.PI * 2f) * amount;
            // The floor stops a pulse amount above 1 from producing a negative glow.
            SetGlow(Mathf.Max(0f, baseGlow * pulse));
        }

        /// <summary>
        /// Configures the client-only highlight against the original replicated component data.
        /// </summary>
        /// <param name="renderers">Renderers whose selected material exposes the starter glow properties.</param>
        /// <param name="habitatId">The immutable original effective habitat identity.</param>
        /// <param name="definitionId">The immutable original definition identity.</param>
        /// <param name="temperament">The immutable original effective temperament.</param>
        public void Configure(IReadOnlyList<Renderer> renderers, string habitatId, int definitionId,
            EnemyTemperament temperament)
        {
            // The renderers are copied into a private array, so later changes to the caller's list
            // do not affect the highlight.
            _renderers = renderers != null ? CopyRenderers(renderers) : Array.Empty<Renderer>();
            _habitatId = habitatId ?? string.Empty;
            _definitionId = definitionId;
            _temperament = temperament;
            _settings ??= Resources.Load<FeralisVisualGlobalSettings>(
                "MonsterBases/MonsterVisualGlobalSettings");
            // Re-matching here covers Configure being called after OnEnable has already refreshed
            // with empty identity values.
            RefreshMissionState();
        }

        /// <summary>
        /// Combines the bounds of the enabled highlighted renderers.
        /// </summary>
        public bool TryGetVisualBounds(out Bounds bounds)
        {
            var found = false;
            bounds = default;
            for (int index = 0; index < _renderers.Length; index++)
            {
                var renderer = _renderers[index];
                // Destroyed and disabled renderers are left out of the combined world-space box.
                if (renderer == null || !renderer.enabled) continue;
                if (!found)
                {
                    bounds = renderer.bounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }
            // False means no usable renderer was found; bounds is then left at its default.
            return found;
        }

        public void SetVisualUpdatesSuspended(bool suspended)
        {
            _visualUpdatesSuspended = suspended;
        }

        private void RefreshMissionState()
        {
            var highlighted = false;
            var service = MissionService.Instance;
            // With no mission service instance the enemy is treated as unmatched.
            if (service != null)
            {
                foreach (var mission in service.ClientMissions.Values)
                {
                    // Completed missions and other objective types never highlight. The first
                    // matching mission is enough, so the loop stops there.
                    if (mission.Completed || mission.ObjectiveType != MissionObjectiveType.DefeatMonbud) continue;
                    if (!MissionDefeatTarget.Matches(mission.TargetId, mission.DefeatVariant,
                        _habitatId, _definitionId, _temperament)) continue;
                    highlighted = true;
                    break;
                }
            }

            _highlighted = highlighted;
            // Update stops writing once unmatched, so the glow must be zeroed here or the last
            // pulse value would remain.
            if (!_highlighted) SetGlow(0f);
        }

        private void SetGlow(float intensity)
        {
            if (_renderers.Length == 0) return;
            if (_properties == null) _properties = new MaterialPropertyBlock();
            var color = _settings != null ? _settings.missionTargetGlowColor : new Color(1f, .82f, .1f);
            for (int index = 0; index < _renderers.Length; index++)
            {
                var renderer = _renderers[index];
                if (renderer == null) continue;
                // The renderer's existing block is read first so other per-renderer properties
                // survive; only the two glow values are overwritten.
                renderer.GetPropertyBlock(_properties);
                _properties.SetFloat(GlowProperty, intensity);
                _properties.SetColor(GlowColorProperty, color);
                renderer.SetPropertyBlock(_properties);
            }
        }

        private static Renderer[] CopyRenderers(IReadOnlyList<Renderer> source)
        {
            var renderers = new Renderer[source.Count];
            for (int index = 0; index < source.Count; index++) renderers[index] = source[index];
            return renderers;
        }
    }
}
