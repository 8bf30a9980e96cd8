/*
 * Sets up the player object's components and input when it wakes, and carries the network calls
 * between the owning client and the server. Server RPCs forward NPC mission claims and companion
 * selection and renaming to server services, using Owner as the requesting connection. Target RPCs
 * update the local player's shard, HUD and loading screen. A buffered observers RPC shows the
 * active companion on every client. Two nested classes hold per-duel and per-meal state.
 */
using System;
using SelroFen.Core;
using SelroFen.Enemies;
using SelroFen.Gameplay;
using SelroFen.Interest;
using SelroFen.Missions;
using SelroFen.Networking;
using SelroFen.Progression;
using SelroFen.UI;
using SelroFen.Visuals;
using SelroFen.Feralis;
using SelroFen.Localization;
using SelroFen.Items;
using FishNet.Connection;
using FishNet.Component.Transforming;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace SelroFen
{
    public sealed partial class PlayerShardController : NetworkBehaviour, IShardEntity
    {
        public override void Awake()
        {
            base.Awake();
            _navMeshAgent = GetComponent<NavMeshAgent>();
            _networkTransform = GetComponent<NetworkTransform>();

            ApplyTownAgentPreset();

            _avatarView = GetComponent<FeralisAvatarView>();
            // Each view component is reused if it is already on the object and added otherwise, so
            // later code can rely on all three existing.
            if (_avatarView == null)
                _avatarView = gameObject.AddComponent<FeralisAvatarView>();
            DisableLegacyPlayerFeralisVisual();
            _companionView = GetComponent<FeralisCompanionView>();
            if (_companionView == null)
                _companionView = gameObject.AddComponent<FeralisCompanionView>();
            _tamerView = GetComponent<TamerAvatarView>();
            if (_tamerView == null)
                _tamerView = gameObject.AddComponent<TamerAvatarView>();
            ConfigureMoveAction();
            ConfigureAttackAction();
            ConfigureRunAction();
            ConfigureSkillActions();
        }

        [ServerRpc]
        private void RequestNpcMissionCompletionServerRpc(string npcId, string missionId)
        {
            // The mission is claimed only when the NPC id resolves; otherwise the request is
            // dropped with no reply.
            if (TryResolveNpcInteraction(npcId, out MissionNpcTarget npc))
                npc.ServerTryClaimMission(this, missionId);
        }

        [ServerRpc]
        private void RequestActiveMonbudServerRpc(int rosterIndex)
        {
            // Owner, not a value sent by the client, names whose roster is changed. The call does
            // nothing when the service is absent.
            PlayerProgressionService.Instance?.TrySelectActiveFeralis(Owner, rosterIndex);
        }

        [ServerRpc]
        private void RequestMonbudNicknameServerRpc(string instanceId, string nickname)
        {
            PlayerProgressionService.Instance?.TryRenameFeralis(Owner, instanceId, nickname);
        }

        [ObserversRpc(BufferLast = true)]
        private void ApplyActiveMonbudObserversRpc(int definitionId, int rosterIndex, FeralisAppearanceData appearance)
        {
            if (Application.isBatchMode) return;
            EnsureCompanionView().SetIndividual(definitionId, appearance);
        }

        [TargetRpc]
        public void TargetApplyShard(NetworkConnection conn, string area, int channel)
        {
            // When the local player's shard actually changes, the click marker and attack route
            // are cleared first so nothing from the old area stays drawn.
            if (_isLocalPlayer && !Shard.Equals(new ShardId(area, channel)))
            {
                ClearClickDestinationMarker();
                ClearAttackCommandRoute();
            }

            // Shard is set on every instance, but only the local player tells the HUD and loading
            // screen.
            Shard = new ShardId(area, channel);
            if (_isLocalPlayer)
            {
                CurrentShardHud.Instance?.SetShard(Shard);
                LoadingScreenController.Instance?.NotifyAreaReady();
            }
        }

        [TargetRpc]
        public void TargetApplyShardPopulation(NetworkConnection conn, int playerCount, int maximumPlayers)
        {
            if (_isLocalPlayer)
                CurrentShardHud.Instance?.SetPopulation(playerCount, maximumPlayers);
        }

        private sealed class Duel
        {
            public PlayerShardController A;
            public PlayerShardController B;
            public bool Accepted;
            public float Deadline;
            public float StartsAt;
            public float NextSnapshot;
            public Vector3 Center;
            /// <summary>
            /// Format N gives 32 hex digits without hyphens, a fresh value for each Duel.
            /// </summary>
            public string Id = Guid.NewGuid().ToString("N");
        }

        private sealed class Meal
        {
            public string ItemId;
            public string AnimalId;
            public IFeralisFood Food;
            public Vector3 Position;
            public Vector3 Origin;
            public Vector3 Approach;
            public Vector3 Facing;
            public float OfferedAt;
            public bool Eating;
            public bool Arrived;
            public bool RotationLocked;
            public bool PreviousUpdateRotation;
            public CompanionMealProgress Progress;
            public float AlignedAt = -1f;
        }
    }
}
