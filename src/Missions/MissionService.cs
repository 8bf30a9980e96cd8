/*
 * Tracks missions on both sides of a FishNet session. On the server it keeps a MissionRuntimeState
 * dictionary per connection, keyed by client id, advances those states from the Report methods,
 * auto-assigns newly unlocked missions, and broadcasts a MissionSnapshot to the owning client
 * after each change, or a MissionRemoved message on abandon. On the client the same component
 * caches received snapshots in ClientMissions, raises ClientMissionsChanged, and answers state
 * queries for UI and NPC dialogue from that cache plus the local level. Definitions come from a
 * Resources catalog loaded in Awake, and server-side mutations do nothing until the FishNet server
 * has started.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Connection;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Transporting;
using SelroFen.Enemies;
using SelroFen.Progression;
using SelroFen.UI;
using UnityEngine;

namespace SelroFen.Missions
{
    /// <summary>
    /// The -450 order places this component's Unity callbacks ahead of scripts left at the default
    /// order of 0.
    /// </summary>
    [DefaultExecutionOrder(-450)]
    public sealed class MissionService : MonoBehaviour
    {
        /// <summary>
        /// Definitions and each player's mission dictionary compare ids case-insensitively, so ids
        /// differing only in letter case name the same mission.
        /// </summary>
        private readonly Dictionary<string, MissionDefinition> _definitions =
            new Dictionary<string, MissionDefinition>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Server-side state keyed by FishNet ClientId and then by mission id; an entry is created
        /// lazily by GetOrCreatePlayerState and dropped by UnregisterPlayer.
        /// </summary>
        private readonly Dictionary<int, Dictionary<string, MissionRuntimeState>> _playerMissions =
            new Dictionary<int, Dictionary<string, MissionRuntimeState>>();
        /// <summary>
        /// Client-side cache holding the latest snapshot per mission id; the client-facing queries
        /// read mission progress only from here.
        /// </summary>
        private readonly Dictionary<string, MissionSnapshot> _clientMissions =
            new Dictionary<string, MissionSnapshot>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Client ids whose ReportProgress loop is running. EvaluateUnlocks does not run for these
        /// ids and records them in _pendingUnlockEvaluation, because assigning a mission would add
        /// to the dictionary being enumerated and break the loop.
        /// </summary>
        private readonly HashSet<int> _playersReportingProgress = new HashSet<int>();
        private readonly HashSet<int> _pendingUnlockEvaluation = new HashSet<int>();
        private const string CatalogResourcesPath = "Missions/MissionCatalog";

        private ClientManager _clientManager;
        private ServerManager _serverManager;
        private MissionCatalog _catalog;

        public static MissionService Instance { get; private set; }
        public static event Action ClientMissionsChanged;
        /// <summary>
        /// Each of these server-side events is raised after the matching snapshot or removal has
        /// been broadcast to the client.
        /// </summary>
        public event Action<NetworkConnection, MissionDefinition> MissionAssigned;
        public event Action<NetworkConnection, MissionDefinition, MissionRuntimeState> MissionProgressed;
        public event Action<NetworkConnection, MissionDefinition> MissionCompleted;
        public event Action<NetworkConnection> MissionAbandoned;
        public IReadOnlyDictionary<string, MissionSnapshot> ClientMissions => _clientMissions;

        public bool TryGetDefinition(string missionId, out MissionDefinition definition)
        {
            return _definitions.TryGetValue(missionId, out definition);
        }

        /// <summary>
        /// Server-side view: an existing runtime state maps to Claimed, then Completed, then Active
        /// in that order of precedence; without one, the mission is Available only if the level and
        /// prerequisite checks pass.
        /// </summary>
        public MissionState GetMissionState(NetworkConnection player, string missionId)
        {
            if (player == null || !_definitions.TryGetValue(missionId, out var definition))
                return MissionState.Locked;

            // Because this call creates the player's dictionary on demand, querying an
            // unregistered connection leaves an empty entry for it.
            var states = GetOrCreatePlayerState(player.ClientId);
            if (states.TryGetValue(missionId, out var state))
            {
                if (state.IsRewardClaimed)
                    return MissionState.Claimed;

                return state.IsCompleted ? MissionState.Completed : MissionState.Active;
            }

            return MeetsUnlockRequirements(player, definition, states)
                ? MissionState.Available
                : MissionState.Locked;
        }

        /// <summary>
        /// Client-side counterpart built from cached snapshots and the local
        /// TamerProgressState.Level instead of server profiles; every prerequisite needs a cached
        /// snapshot with its reward claimed, and a null prerequisite entry locks the mission.
        /// </summary>
        public MissionState GetClientMissionState(string missionId)
        {
            if (!_definitions.TryGetValue(missionId, out var definition))
                return MissionState.Locked;

            if (_clientMissions.TryGetValue(missionId, out var snapshot))
            {
                if (snapshot.RewardClaimed)
                    return MissionState.Claimed;

                return snapshot.Completed ? MissionState.Completed : MissionState.Active;
            }

            if (TamerProgressState.Level < definition.MinimumLevel)
                return MissionState.Locked;

            foreach (var prerequisite in definition.PrerequisiteMissions)
            {
                if (prerequisite == null ||
                    !_clientMissions.TryGetValue(prerequisite.MissionId, out var prerequisiteSnapshot) ||
                    !prerequisiteSnapshot.RewardClaimed)
                {
                    return MissionState.Locked;
                }
            }

            return MissionState.Available;
        }

        /// <summary>
        /// Picks one mission for an NPC to present. For each state in priority order, it first
        /// checks missions whose current TalkToNpc objective targets this NPC, then missions where
        /// the NPC has the matching role (turn-in, giver or related). Catalog order breaks ties and
        /// the first match wins; e.g. if one mission can be turned in here and another offered, the
        /// turn-in is returned because Completed is checked first.
        /// </summary>
        public bool TryGetPrimaryNpcMission(string npcId, out string missionId, out MissionState state)
        {
            missionId = string.Empty;
            state = MissionState.Locked;
            if (_catalog == null || string.IsNullOrWhiteSpace(npcId)) return false;

            // Priority: completed turn-ins, then offers, then current objective dialogue.
            foreach (var candidateState in new[] { MissionState.Completed, MissionState.Available, MissionState.Active })
            {
                foreach (var mission in _catalog.Missions)
                {
                    if (mission == null ||
                        !TryGetCurrentNpcObjectiveState(mission, npcId, out var objectiveState) ||
                        objectiveState != candidateState) continue;

                    missionId = mission.MissionId;
                    state = objectiveState;
                    return true;
                }

                foreach (var mission in _catalog.Missions)
                {
                    if (mission == null ||
                        !MatchesNpcRole(mission, npcId, candidateState) ||
                        GetClientMissionState(mission.MissionId) != candidateState) continue;

                    missionId = mission.MissionId;
                    state = candidateState;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Translates an active TalkToNpc objective on this NPC into a dialogue priority: Completed
        /// when it is the last objective and the NPC is the turn-in point, otherwise Available.
        /// Example: with ObjectiveCount 3, index 2 at a turn-in NPC gives Completed, while index 1
        /// gives Available.
        /// </summary>
        private bool TryGetCurrentNpcObjectiveState(MissionDefinition definition, string npcId, out MissionState state)
        {
            state = MissionState.Locked;
            if (GetClientMissionState(definition.MissionId) != MissionState.Active ||
                !_clientMissions.TryGetValue(definition.MissionId, out var snapshot) ||
                snapshot.ObjectiveType != MissionObjectiveType.TalkToNpc ||
                !string.Equals(snapshot.TargetId, npcId, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            bool finalTurnIn = snapshot.ObjectiveCount > 0 &&
                               snapshot.ObjectiveIndex == snapshot.ObjectiveCount - 1 &&
                               definition.IsTurnedInAt(npcId);
            state = finalTurnIn ? MissionState.Completed : MissionState.Available;
            return true;
        }

        /// <summary>
        /// Creates the persistent service object after the first scene loads, unless an instance
        /// already exists; DontDestroyOnLoad keeps it across scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            if (Instance != null) return;

            var serviceObject = new GameObject("MissionService");
            DontDestroyOnLoad(serviceObject);
            serviceObject.AddComponent<MissionService>();
        }

        private void Awake()
        {
            // A later duplicate destroys its own GameObject before touching Instance or loading
            // the catalog, leaving the first instance in place.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            LoadCatalog();
        }

        private void Start()
        {
            RegisterNetworking();
        }

        /// <summary>
        /// The FishNet managers are re-checked every frame because they can appear or be replaced
        /// after Start; client handlers are re-subscribed only when the client manager instance
        /// changes.
        /// </summary>
        private void Update()
        {
            RegisterNetworking();
        }

        private void OnDestroy()
        {
            // Only the registered instance triggers the progression flush, so destroying a
            // duplicate does not.
            if (Instance == this)
                PlayerProgressionService.Instance?.FlushLocalWorld();

            if (_clientManager != null)
            {
                _clientManager.UnregisterBroadcast<MissionSnapshot>(OnMissionSnapshot);
                _clientManager.UnregisterBroadcast<MissionRemoved>(OnMissionRemoved);
                _clientManager.OnClientConnectionState -= OnClientConnectionState;
            }
            if (Instance == this)
                Instance = null;
        }

        /// <summary>
        /// Server only. A mission that already has state can be re-assigned only if it is
        /// repeatable and its reward was claimed, in which case the old state is replaced by a
        /// fresh one at objective 0. A mission with no state must pass the unlock checks instead.
        /// On success the client gets a snapshot before MissionAssigned fires.
        /// </summary>
        public bool AssignMission(NetworkConnection player, string missionId)
        {
            if (!IsServerReady() ||
                player == null ||
                !player.IsActive ||
                !_definitions.TryGetValue(missionId, out var definition) ||
                !definition.IsValid)
            {
                return false;
            }

            var states = GetOrCreatePlayerState(player.ClientId);
            if (states.TryGetValue(definition.MissionId, out var existing))
            {
                // Example: a claimed non-repeatable mission, or any mission still in progress,
                // returns false here and keeps its state.
                if (!existing.IsRewardClaimed || !definition.Repeatable)
                    return false;

                states.Remove(definition.MissionId);
            }
            else if (!MeetsUnlockRequirements(player, definition, states))
            {
                Debug.LogWarning($"Mission '{definition.MissionId}' is still locked for client {player.ClientId}.");
                return false;
            }

            var state = new MissionRuntimeState(definition.MissionId);
            states.Add(definition.MissionId, state);
            SendSnapshot(player, definition, state);
            MissionAssigned?.Invoke(player, definition);

            Debug.Log($"Mission '{definition.MissionId}' assigned to client {player.ClientId}.");
            return true;
        }

        /// <summary>
        /// ClaimReward is the last condition, so it runs only after every other check passes and
        /// sets the flag at most once. MissionCompleted fires on this claim, not when the
        /// objectives finish. Unlocks are re-evaluated at the end because a claimed reward can
        /// satisfy another mission's prerequisite.
        /// </summary>
        public bool ClaimMissionRewards(NetworkConnection player, string missionId)
        {
            if (!IsServerReady() ||
                player == null ||
                !player.IsActive ||
                !_definitions.TryGetValue(missionId, out var definition) ||
                !_playerMissions.TryGetValue(player.ClientId, out var states) ||
                !states.TryGetValue(missionId, out var state) ||
                !state.ClaimReward())
            {
                return false;
            }

            SendSnapshot(player, definition, state);
            MissionCompleted?.Invoke(player, definition);
            // Only the first player object owned by this connection celebrates.
            foreach (var playerObject in PlayerShardController.ServerPlayers)
            {
                if (playerObject.Owner == player)
                {
                    playerObject.ServerCelebrateMission();
                    break;
                }
            }

            Debug.Log($"Mission '{missionId}' rewards claimed by client {player.ClientId}.");
            EvaluateUnlocks(player);
            return true;
        }

        /// <summary>
        /// Lets a turn-in NPC finish a mission whose last objective is talking to that same NPC and
        /// claim it in one step; a mission that is already completed skips straight to the claim.
        /// </summary>
        public bool CompleteFinalNpcObjectiveAndClaim(
            NetworkConnection player,
            string missionId,
            string npcId)
        {
            if (!IsServerReady() ||
                player == null ||
                !player.IsActive ||
                string.IsNullOrWhiteSpace(npcId) ||
                !_definitions.TryGetValue(missionId, out var definition) ||
                !definition.IsTurnedInAt(npcId) ||
                !_playerMissions.TryGetValue(player.ClientId, out var states) ||
                !states.TryGetValue(missionId, out var state) ||
                state.IsRewardClaimed)
            {
                return false;
            }

            if (!state.IsCompleted)
            {
                // Example: with 3 objectives the state must be at index 2, and that objective must
                // be TalkToNpc targeting npcId.
                int finalIndex = definition.Objectives.Count - 1;
                if (state.ObjectiveIndex != finalIndex)
                    return false;

                var objective = definition.Objectives[finalIndex];
                if (objective.Type != MissionObjectiveType.TalkToNpc ||
                    !string.Equals(objective.TargetId, npcId, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // Fills progress to the required amount and advances past the final index, which
                // marks the state completed so the following claim can succeed.
                state.SetProgress(finalIndex, objective.RequiredAmount);
                AdvanceObjective(definition, state);
                SendSnapshot(player, definition, state);
                MissionProgressed?.Invoke(player, definition, state);
            }

            return ClaimMissionRewards(player, missionId);
        }

        /// <summary>
        /// Removes the stored state for this id whatever its status, and tells the client to drop
        /// its cached snapshot; MissionAbandoned carries only the connection, not the mission id.
        /// </summary>
        public bool AbandonMission(NetworkConnection player, string missionId)
        {
            if (!IsServerReady() ||
                player == null ||
                !_playerMissions.TryGetValue(player.ClientId, out var states) ||
                !states.Remove(missionId))
            {
                return false;
            }

            _serverManager.Broadcast(
                player,
                new MissionRemoved { MissionId = missionId });
            MissionAbandoned?.Invoke(player);
            return true;
        }

        public bool ReportDefeat(
            NetworkConnection player,
            string monbudId,
            int amount = 1)
        {
            // A non-numeric id leaves legacyId at 0, which is passed as the definition id, with
            // Passive temperament, to the defeat matcher.
            _ = int.TryParse(monbudId, out int legacyId);
            return ReportProgress(
                player,
                MissionObjectiveType.DefeatMonbud,
                monbudId,
                amount,
                legacyId,
                EnemyTemperament.Passive);
        }

        public bool ReportDefeat(
            NetworkConnection player,
            string habitatId,
            int definitionId,
            EnemyTemperament temperament,
            int amount = 1)
        {
            return ReportProgress(
                player,
                MissionObjectiveType.DefeatMonbud,
                habitatId,
                amount,
                definitionId,
                temperament);
        }

        /// <summary>
        /// Visits and NPC talks report an amount of 1, and ReportProgress sets their progress to 1
        /// rather than adding to it.
        /// </summary>
        public bool ReportVisit(NetworkConnection player, string locationId)
        {
            return ReportProgress(player, MissionObjectiveType.VisitLocation, locationId, 1);
        }

        public bool ReportNpcTalk(NetworkConnection player, string npcId)
        {
            return ReportProgress(player, MissionObjectiveType.TalkToNpc, npcId, 1);
        }

        /// <summary>
        /// A player with no stored missions is given the catalog's starting missions. Every
        /// existing state is then re-sent as a snapshot so the client cache is rebuilt, and unlocks
        /// are evaluated last.
        /// </summary>
        public void RegisterPlayer(NetworkConnection player)
        {
            if (player == null) return;

            var states = GetOrCreatePlayerState(player.ClientId);
            if (states.Count == 0 && _catalog != null)
            {
                foreach (var definition in _catalog.StartingMissions)
                {
                    if (definition != null)
                        AssignMission(player, definition.MissionId);
                }
            }

            foreach (var state in states.Values)
            {
                if (_definitions.TryGetValue(state.MissionId, out var definition))
                    SendSnapshot(player, definition, state);
            }

            EvaluateUnlocks(player);
        }

        /// <summary>
        /// Discards all server-side mission state for the connection; anything not exported
        /// beforehand is lost.
        /// </summary>
        public void UnregisterPlayer(NetworkConnection player)
        {
            if (player != null)
                _playerMissions.Remove(player.ClientId);
        }

        public IReadOnlyCollection<MissionRuntimeState> GetPlayerMissions(NetworkConnection player)
        {
            if (player != null && _playerMissions.TryGetValue(player.ClientId, out var states))
                return states.Values;

            return Array.Empty<MissionRuntimeState>();
        }

        /// <summary>
        /// Returns an empty list when the player has no state, because TryExportPlayerState creates
        /// the list before checking.
        /// </summary>
        public List<MissionSaveData> ExportPlayerState(NetworkConnection player)
        {
            TryExportPlayerState(player, out var missions);
            return missions;
        }

        /// <summary>
        /// Each entry is written with StateVersion 1, which tells RestorePlayerState to use the
        /// stored RewardClaimed flag.
        /// </summary>
        public bool TryExportPlayerState(NetworkConnection player, out List<MissionSaveData> result)
        {
            result = new List<MissionSaveData>();
            if (player == null || !_playerMissions.TryGetValue(player.ClientId, out var states))
                return false;

            foreach (var state in states.Values)
            {
                result.Add(new MissionSaveData
                {
                    MissionId = state.MissionId,
                    ObjectiveIndex = state.ObjectiveIndex,
                    Progress = state.Progress,
                    Completed = state.IsCompleted,
                    RewardClaimed = state.IsRewardClaimed,
                    StateVersion = 1
                });
            }

            return true;
        }

        /// <summary>
        /// Replaces rather than merges: the player's dictionary is cleared first, entries with
        /// unknown mission ids are skipped, and each restored mission is sent to the client.
        /// </summary>
        public void RestorePlayerState(NetworkConnection player, IEnumerable<MissionSaveData> savedMissions)
        {
            if (!IsServerReady() || player == null || savedMissions == null) return;

            var states = GetOrCreatePlayerState(player.ClientId);
            states.Clear();

            foreach (var saved in savedMissions)
            {
                if (!_definitions.TryGetValue(saved.MissionId, out var definition))
                    continue;

                int savedIndex = Math.Max(0, saved.ObjectiveIndex);
                // Clamps the index into the definition's objectives and the progress into
                // 0..RequiredAmount of that objective; e.g. saved index 5 on a 3-objective mission
                // becomes 2, and saved progress 12 against 10 required restores 10.
                int objectiveIndex = Math.Min(savedIndex, Math.Max(0, definition.Objectives.Count - 1));
                int requiredAmount = definition.Objectives[objectiveIndex].RequiredAmount;
                int restoredProgress = Math.Min(Math.Max(0, saved.Progress), requiredAmount);

                var state = new MissionRuntimeState(
                    definition.MissionId,
                    objectiveIndex,
                    restoredProgress,
                    saved.Completed,
                    saved.StateVersion <= 0 ? saved.Completed : saved.RewardClaimed);
                states[definition.MissionId] = state;
                SendSnapshot(player, definition, state);
            }

            EvaluateUnlocks(player);
        }

        /// <summary>
        /// Auto-assigns each definition flagged ActivateAutomaticallyWhenUnlocked that the player
        /// lacks and now qualifies for, repeating the pass until one assigns nothing. During a
        /// ReportProgress loop for the same player, the request is only recorded and runs after
        /// that loop.
        /// </summary>
        public void EvaluateUnlocks(NetworkConnection player)
        {
            if (!IsServerReady() || player == null || !player.IsActive)
                return;

            // Queue the pass instead of mutating missions now.
            if (_playersReportingProgress.Contains(player.ClientId))
            {
                _pendingUnlockEvaluation.Add(player.ClientId);
                return;
            }

            var states = GetOrCreatePlayerState(player.ClientId);
            bool assignedAny;
            do
            {
                assignedAny = false;
                // The loop enumerates _definitions rather than the player's states, so
                // AssignMission adding entries to states does not disturb the enumeration.
                foreach (var definition in _definitions.Values)
                {
                    if (definition.ActivateAutomaticallyWhenUnlocked &&
                        !states.ContainsKey(definition.MissionId) &&
                        MeetsUnlockRequirements(player, definition, states))
                    {
                        // The |= keeps assignedAny true once any assignment in this pass has
                        // succeeded.
                        assignedAny |= AssignMission(player, definition.MissionId);
                    }
                }
            } while (assignedAny);
        }

        /// <summary>
        /// Advances every uncompleted mission whose current objective matches the type and target,
        /// so one report can move several missions. Defeat targets are checked with
        /// MissionDefeatTarget.Matches using the variant, definition id and temperament; other
        /// types compare ids case-insensitively.
        /// </summary>
        private bool ReportProgress(
            NetworkConnection player,
            MissionObjectiveType type,
            string targetId,
            int amount,
            int definitionId = 0,
            EnemyTemperament temperament = EnemyTemperament.Passive)
        {
            if (!IsServerReady() ||
                player == null ||
                !player.IsActive ||
                string.IsNullOrWhiteSpace(targetId) ||
                amount <= 0 ||
                !_playerMissions.TryGetValue(player.ClientId, out var states))
            {
                return false;
            }

            bool changed = false;
            // The id stays marked for the whole loop and is cleared in finally, even if an
            // exception is thrown, so an EvaluateUnlocks call from event handlers during the loop
            // is deferred instead of changing states mid-enumeration.
            _playersReportingProgress.Add(player.ClientId);
            try
            {
                foreach (var state in states.Values)
                {
                    if (state.IsCompleted ||
                        !_definitions.TryGetValue(state.MissionId, out var definition) ||
                        state.ObjectiveIndex >= definition.Objectives.Count)
                    {
                        continue;
                    }

                    var objective = definition.Objectives[state.ObjectiveIndex];
                    if (objective.Type != type)
                        continue;

                    bool targetMatches = type == MissionObjectiveType.DefeatMonbud
                        ? MissionDefeatTarget.Matches(
                            objective.TargetId, objective.DefeatVariant, targetId, definitionId, temperament)
                        : string.Equals(
                            objective.TargetId,
                            targetId,
                            StringComparison.OrdinalIgnoreCase);

                    if (!targetMatches)
                        continue;

                    // Defeats accumulate and are capped at the required amount, e.g. progress 4
                    // plus 3 with 5 required gives 5 and advances; other types are set to 1 in one
                    // report.
                    int newProgress = type == MissionObjectiveType.DefeatMonbud
                        ? Math.Min(objective.RequiredAmount, state.Progress + amount)
                        : 1;
                    state.SetProgress(state.ObjectiveIndex, newProgress);
                    if (newProgress >= objective.RequiredAmount)
                        AdvanceObjective(definition, state);
                    SendSnapshot(player, definition, state);
                    MissionProgressed?.Invoke(player, definition, state);
                    if (state.IsCompleted)
                        Debug.Log($"Mission '{definition.MissionId}' objectives completed by client {player.ClientId}; waiting for NPC turn-in.");
                    changed = true;
                }
            }
            finally
            {
                _playersReportingProgress.Remove(player.ClientId);
            }

            // Unlocks are re-checked after the loop if anything progressed or an evaluation was
            // deferred during it.
            if (changed || _pendingUnlockEvaluation.Remove(player.ClientId))
                EvaluateUnlocks(player);

            return changed;
        }

        /// <summary>
        /// Moves to the next objective with progress reset to 0, or marks the mission completed
        /// when the current objective was the last. Example: with 2 objectives, advancing from
        /// index 1 completes the mission and leaves the index at 1.
        /// </summary>
        private static void AdvanceObjective(
            MissionDefinition definition,
            MissionRuntimeState state)
        {
            int nextObjectiveIndex = state.ObjectiveIndex + 1;
            if (nextObjectiveIndex >= definition.Objectives.Count)
            {
                state.Complete();
                return;
            }

            state.SetProgress(nextObjectiveIndex, 0);
        }

        /// <summary>
        /// Does nothing until a server manager has been found. When the mission is completed or the
        /// index is past the end, no objective is sent: the description falls back to a fixed text,
        /// progress and required amount are both 1, and type, target and variant take defaults.
        /// </summary>
        private void SendSnapshot(
            NetworkConnection player,
            MissionDefinition definition,
            MissionRuntimeState state)
        {
            if (_serverManager == null) return;

            var objective = state.IsCompleted ||
                            state.ObjectiveIndex >= definition.Objectives.Count
                ? null
                : definition.Objectives[state.ObjectiveIndex];

            _serverManager.Broadcast(
                player,
                new MissionSnapshot
                {
                    MissionId = definition.MissionId,
                    DisplayName = definition.DisplayName,
                    Category = definition.Category,
                    ObjectiveDescription = objective?.Description ?? "Completada",
                    ObjectiveIndex = state.ObjectiveIndex,
                    ObjectiveCount = definition.Objectives.Count,
                    Progress = state.IsCompleted ? 1 : state.Progress,
                    RequiredAmount = state.IsCompleted ? 1 : objective?.RequiredAmount ?? 1,
                    Completed = state.IsCompleted,
                    RewardClaimed = state.IsRewardClaimed,
                    ObjectiveType = objective?.Type ?? MissionObjectiveType.DefeatMonbud,
                    TargetId = objective?.TargetId ?? string.Empty,
                    DefeatVariant = objective?.DefeatVariant ?? MissionEnemyVariant.Any
                });
        }

        /// <summary>
        /// Level defaults to 1 when no progression profile is found, and must reach MinimumLevel.
        /// Each prerequisite must also be present in this player's states with its reward claimed,
        /// and a null prerequisite entry fails the check.
        /// </summary>
        private static bool MeetsUnlockRequirements(
            NetworkConnection player,
            MissionDefinition definition,
            IReadOnlyDictionary<string, MissionRuntimeState> states)
        {
            int level = 1;
            PlayerProgressProfile profile = null;
            if (PlayerProgressionService.Instance?.TryGetProfile(player, out profile) == true && profile != null)
                level = profile.level;
            if (level < definition.MinimumLevel)
                return false;

            foreach (var prerequisite in definition.PrerequisiteMissions)
            {
                if (prerequisite == null ||
                    !states.TryGetValue(prerequisite.MissionId, out var prerequisiteState) ||
                    !prerequisiteState.IsRewardClaimed)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Binds the client broadcast handlers to the current FishNet client manager, unhooking the
        /// previous manager first, so each manager is subscribed once; the server manager reference
        /// is refreshed on every call.
        /// </summary>
        private void RegisterNetworking()
        {
            var currentClient = InstanceFinder.ClientManager;
            if (currentClient != null && currentClient != _clientManager)
            {
                if (_clientManager != null)
                {
                    _clientManager.UnregisterBroadcast<MissionSnapshot>(OnMissionSnapshot);
                    _clientManager.UnregisterBroadcast<MissionRemoved>(OnMissionRemoved);
                    _clientManager.OnClientConnectionState -= OnClientConnectionState;
                }

                _clientManager = currentClient;
                _clientManager.RegisterBroadcast<MissionSnapshot>(OnMissionSnapshot);
                _clientManager.RegisterBroadcast<MissionRemoved>(OnMissionRemoved);
                _clientManager.OnClientConnectionState += OnClientConnectionState;
            }

            _serverManager = InstanceFinder.ServerManager;
        }

        /// <summary>
        /// Each snapshot replaces the cached entry for its id; snapshots with a blank id are
        /// ignored.
        /// </summary>
        private void OnMissionSnapshot(
            MissionSnapshot snapshot,
            Channel channel)
        {
            if (string.IsNullOrWhiteSpace(snapshot.MissionId))
                return;

            _clientMissions[snapshot.MissionId] = snapshot;
            ClientMissionsChanged?.Invoke();
        }

        private void OnMissionRemoved(
            MissionRemoved removed,
            Channel channel)
        {
            if (_clientMissions.Remove(removed.MissionId))
                ClientMissionsChanged?.Invoke();
        }

        /// <summary>
        /// Empties the cache when a client connection starts, so snapshots from an earlier session
        /// are not carried into the new one; the event fires only if something was cleared.
        /// </summary>
        private void OnClientConnectionState(ClientConnectionStateArgs args)
        {
            if (args.ConnectionState == LocalConnectionState.Starting && _clientMissions.Count > 0)
            {
                _clientMissions.Clear();
                ClientMissionsChanged?.Invoke();
            }
        }

        /// <summary>
        /// New player dictionaries use the same case-insensitive comparer as the definitions.
        /// </summary>
        private Dictionary<string, MissionRuntimeState> GetOrCreatePlayerState(int clientId)
        {
            if (!_playerMissions.TryGetValue(clientId, out var states))
            {
                states = new Dictionary<string, MissionRuntimeState>(StringComparer.OrdinalIgnoreCase);
                _playerMissions.Add(clientId, states);
            }

            return states;
        }

        /// <summary>
        /// Gates the server-side mutations and broadcasts; this returns false before a server
        /// manager is found or while its server is not started.
        /// </summary>
        private bool IsServerReady()
        {
            return _serverManager != null && _serverManager.Started;
        }

        /// <summary>
        /// Maps the state being searched for to the NPC role that shows it: the turn-in NPC for
        /// Completed, the giver for Available, and any related NPC for Active.
        /// </summary>
        private static bool MatchesNpcRole(
            MissionDefinition definition,
            string npcId,
            MissionState state)
        {
            return state switch
            {
                MissionState.Completed => definition.IsTurnedInAt(npcId),
                MissionState.Available => definition.IsGivenBy(npcId),
                MissionState.Active => definition.IsRelatedToNpc(npcId),
                _ => false
            };
        }

        /// <summary>
        /// Valid definitions are indexed by id; null entries are skipped, invalid ones are logged
        /// and ignored, and a duplicate id keeps the first definition and logs an error. A missing
        /// catalog leaves _catalog null and no definitions, a case that the NPC lookup and
        /// starting-mission paths check for.
        /// </summary>
        private void LoadCatalog()
        {
            _catalog = Resources.Load<MissionCatalog>(CatalogResourcesPath);
            if (_catalog == null)
            {
                Debug.Log($"Mission catalog not found at Resources/{CatalogResourcesPath}. The mission service will remain empty until a catalog is created.");
                return;
            }

            foreach (var definition in _catalog.Missions)
            {
                if (definition == null)
                    continue;

                if (!definition.IsValid)
                {
                    Debug.LogError($"Invalid mission definition '{definition.name}' was ignored.", definition);
                    continue;
                }

                if (!_definitions.TryAdd(definition.MissionId, definition))
                    Debug.LogError($"Duplicate mission ID '{definition.MissionId}' in mission catalog.");
            }

            Debug.Log($"Mission catalog loaded: {_definitions.Count} definitions, " +
                      $"{_catalog.StartingMissions.Count} starting missions.");
        }
    }
}
