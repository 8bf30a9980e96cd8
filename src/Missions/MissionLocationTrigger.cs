/*
 * Detects, on the server, players standing inside this trigger's collider and reports each one to
 * MissionService.ReportVisit with this location's id. There are two paths: OnTriggerEnter reports
 * at the moment of entry, and Update polls every server player once per checkIntervalSeconds, so a
 * player who stays inside is reported again on every poll. Both paths require a started server, a
 * non-blank locationId, a player with an owning connection, a matching area scene and a position
 * inside the collider once the channel offset is removed.
 */
using System;
using SelroFen.UI;
using FishNet;
using FishNet.Connection;
using FishNet.Managing.Server;
using FishNet.Object;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using SelroFen.Networking;

namespace SelroFen.Missions
{
    [RequireComponent(typeof(Collider))]
    public sealed class MissionLocationTrigger : MonoBehaviour
    {
        [SerializeField]
        private string locationId = string.Empty;
        [SerializeField, Range(0.1f, 1f)]
        private float checkIntervalSeconds = 0.25f;

        private Collider _bounds;
        private float _nextCheckTime;

        public string LocationId => locationId;

        private void Awake()
        {
            _bounds = GetComponent<Collider>();
            // The collider is forced into trigger mode at runtime, in Reset and in OnValidate, so
            // it never blocks movement and OnTriggerEnter fires.
            _bounds.isTrigger = true;
        }

        private void Reset()
        {
            GetComponent<Collider>().isTrigger = true;
        }

        private void Update()
        {
            if (!InstanceFinder.IsServerStarted || string.IsNullOrWhiteSpace(locationId) || Time.unscaledTime < _nextCheckTime)
                return;
            // Unscaled time keeps the poll rate independent of Time.timeScale; the default 0.25
            // gives four checks per second.
            _nextCheckTime = Time.unscaledTime + checkIntervalSeconds;

            foreach (PlayerShardController player in PlayerShardController.ServerPlayers)
            {
                if (player == null || player.Owner == null || !MatchesArea(player.Shard.Area))
                    continue;
                if (Contains(player.transform.position, player.Shard.Channel))
                    MissionService.Instance?.ReportVisit(player.Owner, locationId);
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            PlayerShardController player = other.GetComponentInParent<PlayerShardController>();
            if (!InstanceFinder.IsServerStarted || string.IsNullOrWhiteSpace(locationId) || player == null || player.Owner == null)
                return;
            if (!MatchesArea(player.Shard.Area) || !Contains(player.transform.position, player.Shard.Channel))
                return;
            MissionService.Instance?.ReportVisit(player.Owner, locationId);
        }

        /// <summary>
        /// Objects in scenes whose names lack the "Area_" prefix match every player; in a scene
        /// named "Area_Forest" only players whose Shard.Area equals "Forest", ignoring case, match.
        /// </summary>
        private bool MatchesArea(string playerArea)
        {
            string scene = gameObject.scene.name;
            if (!scene.StartsWith("Area_", StringComparison.OrdinalIgnoreCase))
                return true;
            string sceneArea = scene.Substring("Area_".Length);
            return string.Equals(sceneArea, playerArea, StringComparison.OrdinalIgnoreCase);
        }

        private bool Contains(Vector3 worldPosition, int channel)
        {
            if (_bounds == null) _bounds = GetComponent<Collider>();
            // Removes the offset ServerBootstrap assigns to the player's channel, so a position
            // from any channel is tested against this one collider.
            if (ServerBootstrap.Instance != null) worldPosition -= ServerBootstrap.Instance.Shards.ChannelOffset(channel);
            // ClosestPoint returns the point itself when it lies inside, so a squared gap of at
            // most 0.0001, a distance of 0.01, counts as contained.
            return (_bounds.ClosestPoint(worldPosition) - worldPosition).sqrMagnitude <= 0.0001f;
        }

        private void OnValidate()
        {
            // Keeps values typed into the inspector inside the same 0.1 to 1 second range the
            // Range attribute shows.
            checkIntervalSeconds = Mathf.Clamp(checkIntervalSeconds, 0.1f, 1f);
            _bounds = GetComponent<Collider>();
            if (_bounds != null) _bounds.isTrigger = true;
        }
    }
}
