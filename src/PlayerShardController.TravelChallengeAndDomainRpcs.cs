/*
 * Player-controller RPCs for Feralis conversion at an NPC, map and atlas travel, challenge
 * requests, and joining or leaving domain arenas. Server RPCs rate-limit with unscaled-time stamps
 * and check their string arguments. They then hand the work to PlayerProgressionService,
 * ServerBootstrap, HandleChallenge or a DomainRun, and answer the owner through a matching
 * TargetRpc. Target RPCs either raise events for the local, non-batch client or store domain state
 * for the UI. Observers RPCs play the companion's respawn, death and attack animations on every
 * non-batch client.
 */
using System;
using SelroFen.Challenges;
using SelroFen.Feralis;
using SelroFen.Gameplay;
using SelroFen.Interest;
using SelroFen.Items;
using SelroFen.Localization;
using SelroFen.Missions;
using SelroFen.Networking;
using SelroFen.Progression;
using SelroFen.Skills;
using SelroFen.UI;
using SelroFen.Audio;
using SelroFen.Visuals;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Serializing;
using UnityEngine;

namespace SelroFen
{
    public sealed partial class PlayerShardController : NetworkBehaviour, IShardEntity
    {
        [ServerRpc]
        private void ConverterServerRpc(
            string npcId,
            int requestId,
            int page,
            int feedDefinitionId,
            string withdrawInstanceId,
            long inventoryRevision,
            long collectionRevision)
        {
            // A throttled request gets no reply at all, so the client's requestId for it is never
            // answered.
            if (Time.unscaledTime < _nextConversionRequest)
            {
                return;
            }

            // The cooldown is set before validation, so malformed or out-of-range requests also
            // use up the 0.2 second window.
            _nextConversionRequest = Time.unscaledTime + 0.2f;
            PlayerProgressionService service = PlayerProgressionService.Instance;
            if (service == null)
            {
                return;
            }

            FeralisConversionStatus status = FeralisConversionStatus.Ready;
            FeralisInstanceData created = null;
            FeralisAcquisitionCatalog recipes = null;
            // withdrawInstanceId must be non-null but may be empty, and feeding and withdrawing
            // are exclusive. For example, feed 5 with withdraw "" passes, but feed 5 with withdraw
            // "a" is InvalidRequest.
            if (string.IsNullOrWhiteSpace(npcId) || npcId.Length > 128 ||
                withdrawInstanceId == null || withdrawInstanceId.Length > 64 ||
                (feedDefinitionId != 0 && withdrawInstanceId.Length != 0))
            {
                status = FeralisConversionStatus.InvalidRequest;
            }
            else if (!TryResolveNpcInteraction(npcId, out MissionNpcTarget target) ||
                     !target.TryGetComponent(out FeralisConverterNpc converter) ||
                     !converter.isActiveAndEnabled || !NpcInCurrentArea(target))
            {
                status = FeralisConversionStatus.OutOfRange;
            }
            else
            {
                // If the converter has no catalog of its own, the shared one is loaded from
                // Resources on every request.
                recipes = converter.RecipeCatalog != null ? converter.RecipeCatalog : Resources.Load<FeralisAcquisitionCatalog>(FeralisAcquisitionCatalog.ResourcePath);
                // A plain page request (feed 0, empty withdraw) skips this block and keeps status
                // Ready, so it only returns the reserve page.
                if (feedDefinitionId != 0 || withdrawInstanceId.Length != 0)
                {
                    // Converting or withdrawing is refused while a companion attack is commanded
                    // or pending, or before the feeding-combat window ends. That window is
                    // measured in scaled Time.time, unlike the cooldown.
                    if (_serverAttackCommandTargetId >= 0 || _pendingCompanionAttack != null ||
                        Time.time < _feedingCombatUntil)
                    {
                        status = FeralisConversionStatus.Busy;
                    }
                    else if (feedDefinitionId > 0)
                    {
                        status = service.ConvertFeralis(
                            Owner,
                            feedDefinitionId,
                            inventoryRevision,
                            collectionRevision,
                            out created,
                            recipes);
                    }
                    else if (withdrawInstanceId.Length != 0)
                    {
                        status = service.WithdrawFeralis(
                            Owner,
                            withdrawInstanceId,
                            collectionRevision);
                    }
                    else
                    {
                        // Reached only by a negative feedDefinitionId with an empty withdraw id.
                        status = FeralisConversionStatus.InvalidRequest;
                    }
                }
            }

            // Only OutOfRange and InvalidRequest get an empty page; Busy and service failures
            // still receive the real reserve page. After a creation, page int.MaxValue is
            // requested in place of the client's page.
            FeralisReservePage response = status == FeralisConversionStatus.OutOfRange ||
                                          status == FeralisConversionStatus.InvalidRequest
                ? new FeralisReservePage { Members = Array.Empty<MonbudRosterMemberSnapshot>(), AvailableDefinitions = Array.Empty<int>() }
                : service.GetReservePage(Owner, created != null ? int.MaxValue : page, recipes);
            response.NpcId = npcId;
            response.RequestId = requestId;
            response.Status = status;
            if (created != null)
            {
                // The created member's snapshot is added beside the page, with -1 as its second
                // argument.
                response.Created = service.MemberSnapshot(created, -1);
            }
            TargetConverterResponse(Owner, response);
        }

        /// <summary>
        /// Raises ConverterResponse only on an interactive client that owns this player; dedicated
        /// servers in batch mode ignore it.
        /// </summary>
        [TargetRpc]
        private void TargetConverterResponse(NetworkConnection connection, FeralisReservePage result)
        {
            if (!Application.isBatchMode && _isLocalPlayer)
            {
                ConverterResponse?.Invoke(result);
            }
        }

        /// <summary>
        /// Plays the pickup sound for any item id, but the chat notice appears only when the id is
        /// found in the world item catalog.
        /// </summary>
        [TargetRpc]
        public void TargetFeralisDataDrop(NetworkConnection connection, string itemId, int quantity)
        {
            if (Application.isBatchMode || !_isLocalPlayer)
            {
                return;
            }

            FeralisAudioService.Play("Game_ItemPickup");
            // The catalog is loaded from Resources on every drop notice.
            WorldItemCatalog catalog = Resources.Load<WorldItemCatalog>("Items/WorldItemCatalog");
            if (catalog != null && catalog.TryGet(itemId, out WorldItemDefinition definition))
            {
                ChatService.ReportSystemNotice(
                    LocalizationService.Select("Obtuviste ", "Received ")
                    + definition.LocalizedDisplayName
                    + " x" + quantity.ToString());
            }
        }

        /// <summary>
        /// Shares _nextPortalRequest with atlas travel, so either kind of request blocks both for
        /// one second. Only failures are answered here; success is left to TryMapTravel.
        /// </summary>
        [ServerRpc]
        private void MapTravelServerRpc(string area, Vector3 position)
        {
            if (ServerPortalPending || Time.unscaledTime < _nextPortalRequest)
            {
                return;
            }
            _nextPortalRequest = Time.unscaledTime + 1f;
            // Stays "atlas.unavailable" when the area check or the missing bootstrap fails first;
            // otherwise TryMapTravel's out value replaces it.
            string reason = "atlas.unavailable";
            if (string.IsNullOrEmpty(area) || area.Length > 64 ||
                ServerBootstrap.Instance == null ||
                !ServerBootstrap.Instance.TryMapTravel(this, area, position, out reason))
            {
                TargetPortalTravelState(Owner, false, false, reason);
            }
        }

        /// <summary>
        /// Works like map travel but targets a named point, which has the same 1 to 64 character
        /// limit as the area.
        /// </summary>
        [ServerRpc]
        private void AtlasTravelServerRpc(string area, string pointId)
        {
            if (ServerPortalPending || Time.unscaledTime < _nextPortalRequest)
            {
                return;
            }
            _nextPortalRequest = Time.unscaledTime + 1f;
            string reason = "atlas.unavailable";
            if (string.IsNullOrEmpty(area) || area.Length > 64 ||
                string.IsNullOrEmpty(pointId) || pointId.Length > 64 ||
                ServerBootstrap.Instance == null ||
                !ServerBootstrap.Instance.TryAtlasTravel(this, area, pointId, out reason))
            {
                TargetPortalTravelState(Owner, false, false, reason);
            }
        }

        /// <summary>
        /// Has no cooldown of its own; HandleChallenge builds the snapshot, and the client's
        /// request number is copied onto it so the reply can be matched.
        /// </summary>
        [ServerRpc]
        private void ChallengeServerRpc(
            int request,
            string npcId,
            ChallengeAction action,
            string token,
            int revision,
            int card)
        {
            ChallengeSnapshot response = HandleChallenge(npcId, action, token, revision, card);
            response.Request = request;
            TargetChallengeResponse(Owner, response);
        }

        [TargetRpc]
        private void TargetChallengeResponse(NetworkConnection player, ChallengeSnapshot response)
        {
            // Raises ChallengeResponse only for the local player on a non-batch client.
            if (!Application.isBatchMode && _isLocalPlayer)
            {
                ChallengeResponse?.Invoke(response);
            }
        }

        [ServerRpc]
        private void DomainServerRpc(string id, bool leave)
        {
            // Requests within half a second of the last accepted one are dropped without any
            // reply.
            if (Time.unscaledTime < _domainRequestAt)
            {
                return;
            }
            _domainRequestAt = Time.unscaledTime + 0.5f;
            // Unknown arena ids, and players whose shard area differs from the arena's area, are
            // ignored silently.
            if (string.IsNullOrEmpty(id) ||
                !DomainArena.Active.TryGetValue(id, out DomainArena arena) ||
                Shard.Area != arena.rules.area)
            {
                return;
            }
            // Each shard channel gets its own run in the same arena.
            DomainRun run = arena.ForChannel(Shard.Channel);
            if (leave)
            {
                run.Leave(this);
            }
            else if (!run.Join(this))
            {
                // A failed join sends a bilingual hint, and the snapshot below is still sent.
                SendDomainNotice(
                    "Acercate a la entrada con un Feralis listo y fuera de combate.",
                    "Approach the entrance with a ready Feralis, outside combat.");
            }
            // After a leave or a join attempt, the caller always receives the run's current
            // snapshot.
            SendDomain(run.Snapshot(this));
        }

        [ObserversRpc]
        private void ResetDomainVisualObserversRpc()
        {
            if (!Application.isBatchMode)
            {
                // Replays the companion's respawn animation on every non-batch observer.
                EnsureCompanionView().Avatar.PlayRespawn();
            }
        }

        [ObserversRpc]
        private void DomainKnockoutObserversRpc()
        {
            if (!Application.isBatchMode)
            {
                EnsureCompanionView().Avatar.PlayDeath();
            }
        }

        [ObserversRpc]
        private void DomainAttackObserversRpc(
            NetworkObject target,
            Vector3 position,
            float duration,
            bool skill,
            int species,
            int level,
            int stage)
        {
            if (Application.isBatchMode)
            {
                return;
            }
            // The hit point is the target player's companion presentation transform when there is
            // one.
            PlayerShardController targetController =
                target != null ? target.GetComponent<PlayerShardController>() : null;
            Transform targetPart =
                targetController != null ? targetController.EnsureCompanionView().PresentationTransform : null;
            if (targetPart == null)
            {
                // Otherwise it falls back to the first active arena's client-side animal, and may
                // stay null if no arena has one.
                foreach (DomainArena arena in DomainArena.Active.Values)
                {
                    if (arena.ClientAnimal != null) { targetPart = arena.ClientAnimal.transform; break; }
                }
            }
            FeralisCompanionView companionView = EnsureCompanionView();
            // The attack aims at half a unit above the given position; the skill effect uses the
            // same point.
            companionView.PlayAttack(duration, targetPart, position + Vector3.up * 0.5f);
            if (skill)
            {
                FeralisSkillVisualPlayer.Play(
                    species,
                    level,
                    stage,
                    companionView.PresentationTransform,
                    targetPart,
                    position + Vector3.up * 0.5f,
                    duration,
                    false);
            }
        }

        /// <summary>
        /// Stores the snapshot and its arrival time without a batch-mode or local-player check.
        /// </summary>
        [TargetRpc]
        private void TargetDomain(NetworkConnection connection, DomainSnapshot snapshot)
        {
            ClientDomain = snapshot;
            DomainReceivedAt = Time.unscaledTime;
        }

        [TargetRpc]
        private void TargetDomainNotice(NetworkConnection connection, string spanish, string english)
        {
            DomainNotice = LocalizationService.Select(spanish, english);
            // The notice is picked in the client's language and stays visible for six seconds of
            // unscaled time.
            DomainNoticeUntil = Time.unscaledTime + 6f;
        }
    }
}
