/*
 * A trigger zone that slowly heals players' Feralis on the server and shows healing feedback on
 * the client. On the server, Update ticks every tickSeconds, finds each player whose shard area
 * and channel match and whose position lies inside the box collider, and asks
 * PlayerProgressionService to heal them; it also logs players entering and leaving. On clients,
 * the same shard and bounds test drives a healing sound and a glow on the local companion's avatar
 * while the active Feralis is hurt. Batch-mode builds skip the visuals, map icon and client
 * effect.
 */
using System;
using System.Collections.Generic;
using SelroFen.Core;
using SelroFen.Audio;
using SelroFen.Feralis;
using SelroFen.Networking;
using SelroFen.UI;
using SelroFen.Visuals;
using FishNet;
using UnityEngine;

namespace SelroFen.Progression
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(BoxCollider))]
    public sealed class HealingArea : MonoBehaviour
    {
        [Header("Shard")]
        [SerializeField] private string area = "town";
        /// <summary>
        /// Channels of the area this zone applies to; a player on any other channel is ignored.
        /// </summary>
        [SerializeField] private int[] channels = { 0, 1, 2 };

        [Header("Healing")]
        [SerializeField, Min(1f)] private float healthPerMinute = 100f;
        [SerializeField, Range(0.1f, 5f)] private float tickSeconds = 0.5f;
        [SerializeField] private bool healEntireRoster = true;

        [Header("Presentation")]
        [SerializeField] private GameObject visualRoot;
        [Header("Map And Minimap")]
        [SerializeField] private bool showMapIcon = true;
        [Tooltip("Optional. When empty, a generated healing cross is used.")]
        [SerializeField] private Sprite mapIcon;
        [SerializeField, Min(.25f)] private float mapIconSize = 1f;
        [SerializeField] private Color mapIconColor = new Color(0.2f, 1f, 0.55f, 1f);
        [SerializeField] private string mapTitleSpanish = "Área de curación";
        [SerializeField] private string mapTitleEnglish = "Healing Area";
        [SerializeField, TextArea(1,3)] private string mapDescriptionSpanish = "Recupera gradualmente la vida de tus Feralis.";
        [SerializeField, TextArea(1,3)] private string mapDescriptionEnglish = "Gradually restores your Feralis' health.";
        [Header("Feralis Model Healing Highlight")]
        [SerializeField] private bool showHealingShaderEffect = true;
        [SerializeField, ColorUsage(true,true)] private Color healingGlowColor = new Color(.15f,1f,.55f,1f);
        [SerializeField, Min(0f)] private float minimumHealingGlow = .8f;
        [SerializeField, Min(0f)] private float maximumHealingGlow = 3.5f;
        [SerializeField, Min(.01f)] private float healingPulseSpeed = 1.35f;

        /// <summary>
        /// Client ids seen inside on the previous tick, kept only to log entry and exit.
        /// </summary>
        private readonly HashSet<int> _playersInside = new HashSet<int>();
        private BoxCollider _bounds;
        /// <summary>
        /// Stays zero until the first server tick, which only schedules the next one.
        /// </summary>
        private float _nextTick;
        private FeralisHealingShaderEffect _clientHealingEffect;

        private void Awake()
        {
            _bounds = GetComponent<BoxCollider>();
            // The collider is set as a trigger so the box never blocks movement; membership is
            // tested by Contains, not by trigger events.
            _bounds.isTrigger = true;
            if (Application.isBatchMode && visualRoot != null)
                visualRoot.SetActive(false);
        }

        private void Start()
        {
            if (!Application.isBatchMode) ConfigureMapIcon();
        }

        private void ConfigureMapIcon()
        {
            var icon = GetComponent<MinimapIcon>();
            // With the icon turned off, an existing MinimapIcon is hidden rather than removed, and
            // none is added.
            if (!showMapIcon)
            {
                icon?.SetVisible(false);
                return;
            }
            if (icon == null) icon = gameObject.AddComponent<MinimapIcon>();
            icon.Configure(MinimapIconKind.Healing, mapIcon, mapIconColor, mapIconSize, false, false,
                mapTitleSpanish, mapTitleEnglish, mapDescriptionSpanish, mapDescriptionEnglish);
        }

        private void Update()
        {
            if (!Application.isBatchMode) UpdateClientHealingEffect();
            // Healing runs only on a started server, at most once per interval, and uses unscaled
            // time so the time scale does not change the rate.
            if (!InstanceFinder.IsServerStarted || Time.unscaledTime < _nextTick) return;
            // The heal uses the nominal tickSeconds, not the real time since the last tick, so a
            // long frame does not grant extra health; the very first tick heals nothing.
            var elapsed = _nextTick > 0f ? tickSeconds : 0f;
            _nextTick = Time.unscaledTime + tickSeconds;
            if (elapsed <= 0f || PlayerProgressionService.Instance == null) return;

            var currentPlayers = new HashSet<int>();
            foreach (var player in PlayerShardController.ServerPlayers)
            {
                if (player == null || !MatchesShard(player.Shard) || !Contains(player.transform.position, player.Shard.Channel)) continue;
                var clientId = player.Owner.ClientId;
                currentPlayers.Add(clientId);
                if (_playersInside.Add(clientId)) Debug.Log($"Player {clientId} entered healing area '{name}' in {player.Shard}.", this);

                // With 100 per minute and 0.5-second ticks, each player gets 100 × 0.5 / 60 ≈ 0.83
                // health per tick.
                var amount = healthPerMinute * elapsed / 60.0;
                PlayerProgressionService.Instance.TryHealFeralis(player.Owner, amount, healEntireRoster);
            }

            // Ids present last tick but not now are removed after the loop so the set is not
            // changed while it is being iterated.
            var missing = new List<int>();
            foreach (var clientId in _playersInside) if (!currentPlayers.Contains(clientId)) missing.Add(clientId);
            foreach (var clientId in missing)
            {
                _playersInside.Remove(clientId);
                Debug.Log($"Player {clientId} left healing area '{name}'.", this);
            }
        }

        private void UpdateClientHealingEffect()
        {
            var player = PlayerShardController.LocalInstance;
            var active = showHealingShaderEffect && player != null && MatchesShard(player.Shard)
                && Contains(player.transform.position, player.Shard.Channel)
                && ActiveFeralisNeedsHealing();
            // The sound is toggled every frame, even when no local player exists, so it stops as
            // soon as the conditions fail.
            FeralisAudioDirector.Healing(GetEntityId(), active);
            if (player == null)
            {
                ClearClientHealingEffect();
                return;
            }
            var companion = player.GetComponent<FeralisCompanionView>();
            if (companion == null)
            {
                ClearClientHealingEffect();
                return;
            }
            var avatar = companion.Avatar;
            // When the companion avatar changes, the source is removed from the old avatar's
            // effect before attaching to the new one.
            if (_clientHealingEffect != null && _clientHealingEffect.gameObject != avatar.gameObject)
                ClearClientHealingEffect();

            // An existing effect component on the avatar is reused, and SetSource is called every
            // frame with the current active flag rather than only on changes.
            _clientHealingEffect = avatar.TryGetComponent(out FeralisHealingShaderEffect existingEffect)
                ? existingEffect : avatar.gameObject.AddComponent<FeralisHealingShaderEffect>();
            _clientHealingEffect.SetSource(GetEntityId(), active, healingGlowColor, minimumHealingGlow,
                maximumHealingGlow, healingPulseSpeed);
        }

        private static bool ActiveFeralisNeedsHealing()
        {
            var members = FeralisRosterState.Members;
            if (members.Length == 0) return false;
            var index = Mathf.Clamp(FeralisRosterState.ActiveIndex, 0, members.Length - 1);
            var active = members[index];
            // A Feralis at zero health or at full health counts as not needing healing, so the
            // client glow and sound stay off for it.
            return active.CurrentHealth > 0 && active.CurrentHealth < active.MaximumHealth;
        }

        /// <summary>
        /// Stops the sound and detaches the glow so neither stays on after the zone is disabled.
        /// </summary>
        private void OnDisable()
        {
            FeralisAudioDirector.Healing(GetEntityId(), false);
            ClearClientHealingEffect();
        }

        private void ClearClientHealingEffect()
        {
            if (_clientHealingEffect != null) _clientHealingEffect.RemoveSource(GetEntityId());
            _clientHealingEffect = null;
        }

        private bool MatchesShard(ShardId shard)
        {
            if (!string.Equals(shard.Area, area, StringComparison.OrdinalIgnoreCase)) return false;
            for (var i = 0; i < channels.Length; i++) if (channels[i] == shard.Channel) return true;
            return false;
        }

        private bool Contains(Vector3 worldPosition, int channel)
        {
            if (_bounds == null) _bounds = GetComponent<BoxCollider>();
            // Each channel sits at its own world offset, so the position is shifted back onto this
            // zone's copy before testing; without a ServerBootstrap no shift is applied.
            if (ServerBootstrap.Instance != null) worldPosition -= ServerBootstrap.Instance.Shards.ChannelOffset(channel);
            // The test runs in the collider's local space, so the transform's rotation and scale
            // count; a point is inside when it lies within half the size of the collider center on
            // every axis.
            var local = _bounds.transform.InverseTransformPoint(worldPosition) - _bounds.center;
            var half = _bounds.size * 0.5f;
            return Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y && Mathf.Abs(local.z) <= half.z;
        }

        private void OnValidate()
        {
            healthPerMinute = Mathf.Max(1f, healthPerMinute);
            tickSeconds = Mathf.Clamp(tickSeconds, .1f, 5f);
            mapIconSize = Mathf.Max(.25f, mapIconSize);
            minimumHealingGlow = Mathf.Max(0f, minimumHealingGlow);
            // Keeps the glow range ordered, so the maximum is never below the minimum.
            maximumHealingGlow = Mathf.Max(minimumHealingGlow, maximumHealingGlow);
            healingPulseSpeed = Mathf.Max(.01f, healingPulseSpeed);
            _bounds = GetComponent<BoxCollider>();
            if (_bounds != null) _bounds.isTrigger = true;
        }
    }
}
