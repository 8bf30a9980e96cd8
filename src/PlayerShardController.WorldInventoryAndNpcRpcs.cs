/*
 * Network RPC handlers that carry player requests to the server and push the resulting state back
 * to clients. Server RPCs check movement input, rate-limit item pickups and inventory actions, and
 * pass channel switches, area transfers, world sync, respawn and NPC requests to the
 * ServerBootstrap or PlayerProgressionService singletons. Observer and target RPCs send back
 * companion snapshots, respawn and death effects, inventory results and authoritative placement.
 * The bootstrap reference is cached in _server on first use. Per-player timestamps and flags gate
 * how often and when commands take effect.
 */
using System.Runtime.CompilerServices;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Transporting;
using SelroFen.Audio;
using SelroFen.Enemies;
using SelroFen.Gameplay;
using SelroFen.Interest;
using SelroFen.Localization;
using SelroFen.Missions;
using SelroFen.Networking;
using SelroFen.Progression;
using SelroFen.UI;
using SelroFen.Visuals;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using TMPro;
using IOPath = System.IO.Path;

namespace SelroFen
{
    public sealed partial class PlayerShardController : NetworkBehaviour, IShardEntity
    {
        /// <summary>
        /// BufferLast keeps the most recent call, so observers that join later still receive the
        /// latest companion snapshot.
        /// </summary>
        [ObserversRpc(BufferLast = true)]
        private void ApplyCompanionSnapshotObserversRpc(
            Vector3 position,
            Vector3 movementDirection,
            FeralisCompanionOrder order,
            bool moving,
            bool tamerDefeated,
            float mealElapsed,
            float mealDuration
        )
        {
            // A batch-mode process has no views to update, so the snapshot is ignored there.
            if (Application.isBatchMode)
            {
                return;
            }

            // The companion view gets the configured snapshot interval and the meal progress,
            // while tamerDefeated goes only to the tamer view.
            EnsureCompanionView().ApplySnapshot(
                position,
                movementDirection,
                order,
                moving,
                companionSnapshotInterval,
                mealElapsed,
                mealDuration
            );
            _tamerView?.SetDefeated(tamerDefeated, position);
            // An Attack order with a living tamer confirms the local attack route. Any other order
            // clears the route only once that confirmation has arrived, unless the order is
            // Defeated or the tamer is down. For example, a stale Follow snapshot that arrives
            // before the server applies the attack leaves the route in place.
            if (_isLocalPlayer && _clientAttackCommandTarget != null)
            {
                if (order == FeralisCompanionOrder.Attack && !tamerDefeated)
                {
                    _attackRouteAwaitingSnapshot = false;
                }
                else if ((!_attackRouteAwaitingSnapshot || order == FeralisCompanionOrder.Defeated)
                         || tamerDefeated)
                {
                    ClearAttackCommandRoute();
                }
            }
        }

        [ServerRpc]
        private void MoveServerRpc(Vector2 input)
        {
            // Inside a domain the server stops the player and discards the input.
            if (ServerInDomain)
            {
                StopServerMovement(true);
                return;
            }

            // A NaN or infinite component replaces the whole input with zero before it can be
            // stored.
            if (!float.IsFinite(input.x) || !float.IsFinite(input.y))
            {
                input = Vector2.zero;
            }

            // While a portal is pending, the input is dropped without stopping the current
            // movement.
            if (ServerPortalPending)
            {
                return;
            }

            // A fallen tamer submits no new movement commands.
            if (PlayerProgressionService.Instance?.IsActiveFeralisDefeated(Owner) ?? false)
            {
                // A defeated tamer advances grief handling instead of moving.
                TickServerGrief();
                return;
            }

            // Input is capped at unit length, so (3, 4) becomes (0.6, 0.8) while (0.3, 0.4) passes
            // unchanged.
            Vector2 clampedInput = Vector2.ClampMagnitude(input, 1f);
            // Movement stays stopped until the client sends a near-zero input (length up to about
            // 0.0316). Only after that does later input move the player again.
            if (_serverAwaitingNeutralMoveInput)
            {
                StopServerMovement(true);
                if (clampedInput.sqrMagnitude <= 0.001f)
                {
                    _serverAwaitingNeutralMoveInput = false;
                }
                return;
            }

            // Zero input is still stored, but only non-zero input cancels a click route.
            _serverMoveInput = clampedInput;
            if (_serverMoveInput.sqrMagnitude > 0.001f)
            {
                // A WASD command supersedes any click route.
                CancelServerClickMovement(true);
            }
            _lastServerMoveInputTime = Time.time;
        }

        [ServerRpc]
        public void RequestChannelSwitchServerRpc(int channel)
        {
            // If no bootstrap exists, the request is silently ignored.
            _server ??= ServerBootstrap.Instance;
            _server?.TrySwitchChannel(Owner, channel);
        }

        [ServerRpc]
        public void RequestAreaTransferServerRpc(string area, int channel)
        {
            _server ??= ServerBootstrap.Instance;
            _server?.TryTransferArea(Owner, area, channel);
        }

        [ServerRpc]
        private void RequestInitialWorldSyncServerRpc(int[] knownEnemyObjectIds)
        {
            _server ??= ServerBootstrap.Instance;
            // The enemy ids the client already knows go to the world sync, and the player's world
            // item claims are sent afterwards.
            _server?.SynchronizeClientWorld(this, knownEnemyObjectIds);
            PlayerProgressionService.Instance?.SendWorldItemClaims(Owner);
        }

        [ServerRpc]
        private void RequestWorldItemPickupServerRpc(string spawnId)
        {
            // Pickups within 0.2 unscaled seconds of the previous accepted one are dropped with no
            // reply.
            if (Time.unscaledTime < _nextItemPickupTime) return;
            _nextItemPickupTime = Time.unscaledTime + 0.2f;
            PlayerProgressionService.Instance?.TryCollectWorldItem(Owner, spawnId);
        }

        [ServerRpc]
        private void RequestInventoryActionServerRpc(string itemId, long quantity, long revision, bool use)
        {
            // An action sent too soon gets an explicit failure that echoes its revision, so the
            // inventory panel can match the reply.
            if (Time.unscaledTime < _nextInventoryActionTime)
            {
                TargetInventoryActionResult(
                    Owner,
                    revision,
                    false,
                    "Espera un momento antes de repetir la accion."
                );
                return;
            }

            _nextInventoryActionTime = Time.unscaledTime + 0.2f;
            // This message remains, with success false, when the progression service is absent.
            string message = "Inventario no disponible.";
            bool success = PlayerProgressionService.Instance != null
                && PlayerProgressionService.Instance.TryItemAction(
                    Owner,
                    itemId,
                    quantity,
                    revision,
                    use,
                    out message
                );
            TargetInventoryActionResult(Owner, revision, success, message);
        }

        [TargetRpc]
        private void TargetInventoryActionResult(
            NetworkConnection connection,
            long revision,
            bool success,
            string message
        )
        {
            InventoryPanelController.Instance?.OnActionResult(
                revision,
                success,
                message
            );
        }

        [TargetRpc]
        private void TargetResetNavigationAfterPlacement(
            NetworkConnection connection,
            Vector3 authoritativePosition,
            Quaternion authoritativeRotation
        )
        {
            // Only the owning client applies the placement: it snaps the transform, then resyncs
            // the navigation agent and resets local movement.
            if (!_isLocalPlayer) return;
            transform.SetPositionAndRotation(authoritativePosition, authoritativeRotation);
            SynchronizeAgentAfterPlacement();
            ResetLocalMovementAfterLifeStateChange();
        }

        [ServerRpc]
        private void RequestRespawnServerRpc()
        {
            PlayerProgressionService service = PlayerProgressionService.Instance;
            // A missing service or a refused respawn ends the request without a reply.
            if (service == null || !service.TryRespawnActiveFeralis(Owner))
            {
                return;
            }

            _server ??= ServerBootstrap.Instance;
            // The current position is used when no bootstrap is available.
            Vector3 spawn = _server != null ? _server.Shards.GetSpawnPosition(Shard) : transform.position;
            ServerPlaceInShard(Shard, spawn);
            PlayRespawnObserversRpc();
            Debug.Log($"Player {OwnerId} respawned in {Shard} at {spawn}.", this);
        }

        [ObserversRpc]
        private void PlayRespawnObserversRpc()
        {
            if (Application.isBatchMode)
            {
                return;
            }

            FeralisCompanionView view = EnsureCompanionView();
            view.PlayRespawn();

            if (_isLocalPlayer)
            {
                FeralisAudioService.Play("Game_Respawn");
            }
            // Clears the tamer's defeated state at the current position.
            _tamerView?.SetDefeated(false, transform.position);
            if (_isLocalPlayer)
            {
                ResetLocalMovementAfterLifeStateChange();
            }
        }

        [ObserversRpc]
        private void PlayDeathObserversRpc()
        {
            FeralisCompanionView view = EnsureCompanionView();
            view.PlayDeath();

            if (_isLocalPlayer)
            {
                FeralisAudioService.Play("Game_Defeat");
            }
            if (_isLocalPlayer)
            {
                ResetLocalMovementAfterLifeStateChange();
            }
        }

        /// <summary>Client asks the server to talk to the nearby NPC.</summary>
        [ServerRpc]
        private void RequestNpcTalkServerRpc(string npcId)
        {
            // A talk is reported only when the NPC id resolves to a valid interaction target.
            if (TryResolveNpcInteraction(npcId, out MissionNpcTarget target))
            {
                target.ServerReportTalk(this);
            }
        }

        /// <summary>The player picked one of the NPC's quests.</summary>
        [ServerRpc]
        private void RequestNpcMissionAcceptServerRpc(string npcId, string missionId)
        {
            // The mission id goes unchanged to the NPC, which decides whether to accept it.
            if (TryResolveNpcInteraction(npcId, out MissionNpcTarget target))
            {
                target.ServerTryAcceptMission(this, missionId);
            }
        }
    }
}
