/*
 * Tracks one ShardState per area and channel, seeded from the config by Initialize, and manages
 * each shard's lifecycle as players join and leave. AddSession resumes a shard when its first
 * player arrives. RemoveSession starts an idle timer, and may pause simulation, when the last
 * player leaves. Update unloads shards idle past idleUnloadSeconds when the policy mode is
 * unloaded. Listeners learn of these changes through the three events. Spawn positions come from
 * spawn points, then a named marker, then a per-channel offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelroFen.Config;
using SelroFen.Gameplay;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SelroFen.Core
{
    public sealed class ShardState
    {
        public ShardId Id { get; }
        public HashSet<PlayerSession> Sessions { get; } = new HashSet<PlayerSession>();
        public int PlayerCount => Sessions.Count;
        public bool IsSimulationPaused { get; set; }
        public bool IsLoaded { get; set; }
        public Scene LoadedScene { get; set; }
        /// <summary>
        /// A value of -1 means no idle timer is running; otherwise it is the realtime at which the
        /// shard last became empty.
        /// </summary>
        public float EmptySince { get; set; } = -1f;

        public ShardState(ShardId id)
        {
            Id = id;
        }
    }

    public sealed class ShardManager : MonoBehaviour
    {
        public event Action<ShardId> ShardResumed;
        public event Action<ShardId> ShardBecameEmpty;
        public event Action<ShardId> ShardUnloaded;

        private readonly Dictionary<ShardId, ShardState> _states =
            new Dictionary<ShardId, ShardState>();

        private WorldConfig _config;

        public void Initialize(WorldConfig config)
        {
            _states.Clear();
            _config = config;

            foreach (AreaDefinition area in config.areas)
            {
                foreach (int channel in area.channels)
                {
                    ShardId id = new ShardId(area.id, channel);
                    // TryAdd keeps the first entry when an area lists a channel twice, or when two
                    // areas share an id ignoring case.
                    _states.TryAdd(id, new ShardState(id));
                }
            }
        }

        private void Update()
        {
            if (_config == null)
                return;

            foreach (ShardState state in _states.Values)
            {
                if (state.PlayerCount > 0 || state.EmptySince < 0f)
                    continue;

                // Example: with idleUnloadSeconds at 120, a shard emptied at 500 s unloads on the
                // first frame at or after 620 s.
                if (Time.realtimeSinceStartup - state.EmptySince < _config.idleUnloadSeconds)
                    continue;

                // Under any other mode the timer stays set, so the shard is rechecked each frame
                // but never unloaded.
                if (!string.Equals(_config.resourcePolicy.mode, "unloaded", StringComparison.OrdinalIgnoreCase))
                    continue;

                UnloadShard(state);
            }
        }

        public bool TryGetArea(string areaId, out AreaDefinition area)
        {
            area = _config.areas.FirstOrDefault(a =>
                string.Equals(a.id, areaId, StringComparison.OrdinalIgnoreCase));

            return area != null;
        }

        public bool IsValidShard(ShardId id)
        {
            return _states.ContainsKey(id);
        }

        public bool HasCapacity(ShardId id)
        {
            return _states.TryGetValue(id, out ShardState state) &&
                   state.PlayerCount < _config.maxPlayersPerChannel;
        }

        public int GetPlayerCount(ShardId id)
        {
            return _states.TryGetValue(id, out ShardState state) ? state.PlayerCount : 0;
        }

        /// <summary>
        /// Shards not in the config are added on demand; after that, IsValidShard reports them as
        /// valid.
        /// </summary>
        public ShardState GetOrCreate(ShardId id)
        {
            if (!_states.TryGetValue(id, out ShardState state))
            {
                state = new ShardState(id);
                _states.Add(id, state);
            }

            return state;
        }

        /// <summary>
        /// AddSession does not leave the previous shard. Call RemoveSession first, because
        /// RemoveSession finds the shard through session.CurrentShard, which this method
        /// overwrites.
        /// </summary>
        public void AddSession(PlayerSession session, ShardId shardId)
        {
            ShardState state = GetOrCreate(shardId);
            // Only the transition from zero to one player resumes the shard and raises
            // ShardResumed.
            bool wasEmpty = state.PlayerCount == 0;

            state.Sessions.Add(session);
            session.CurrentShard = shardId;
            state.EmptySince = -1f;

            if (wasEmpty)
                ResumeShard(state);
        }

        public void RemoveSession(PlayerSession session)
        {
            if (!_states.TryGetValue(session.CurrentShard, out ShardState state))
                return;

            // A session that is not in its shard's set changes nothing, so a repeated removal has
            // no effect.
            if (!state.Sessions.Remove(session))
                return;

            if (state.PlayerCount != 0)
                return;

            state.EmptySince = Time.realtimeSinceStartup;

            if (_config.resourcePolicy.pauseSimulationWhenEmpty)
                state.IsSimulationPaused = true;

            Debug.Log($"Shard empty: {state.Id}");
            ShardBecameEmpty?.Invoke(state.Id);
        }

        public Vector3 GetSpawnPosition(ShardId shardId)
        {
            if (!TryGetArea(shardId.Area, out AreaDefinition area))
                return Vector3.zero;

            if (PlayerSpawnPoint.TryGet(area.id, out PlayerSpawnPoint spawn))
                return spawn.transform.position;

            GameObject marker = GameObject.Find(area.spawnPointName);

            if (marker != null)
                return marker.transform.position;

            Debug.LogWarning($"No PlayerSpawnPoint for area '{area.id}' and no legacy marker named '{area.spawnPointName}' was found. Using channel origin.");
            // The last resort spreads channels along x; for example, channel 2 gives (360, 0, 0).
            return ChannelOffset(shardId.Channel);
        }

        public Vector3 ChannelOffset(int channel)
        {
            return new Vector3(channel * 180f, 0f, 0f);
        }

        private void ResumeShard(ShardState shard)
        {
            shard.IsSimulationPaused = false;
            shard.EmptySince = -1f;
            shard.IsLoaded = true;

            Debug.Log($"Shard resumed: {shard.Id}");
            ShardResumed?.Invoke(shard.Id);
        }

        private void UnloadShard(ShardState shard)
        {
            // The IsLoaded guard and the cleared EmptySince keep a shard from being unloaded or
            // announced twice until players return.
            if (!shard.IsLoaded)
                return;

            shard.IsLoaded = false;
            shard.IsSimulationPaused = true;
            shard.EmptySince = -1f;

            Debug.Log($"Shard unloaded or simulation disabled: {shard.Id}");
            ShardUnloaded?.Invoke(shard.Id);

            // Unloads the scene only when a valid, loaded one is recorded; otherwise only the
            // state and the event change.
            if (shard.LoadedScene.IsValid() && shard.LoadedScene.isLoaded)
                SceneManager.UnloadSceneAsync(shard.LoadedScene);
        }
    }
}
