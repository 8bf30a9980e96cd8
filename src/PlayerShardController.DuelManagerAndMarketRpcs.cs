/*
 * Handles a player's duel, companion manager and NPC market requests on the server, and applies
 * duel, food and public-info updates on clients. Each server RPC first checks the client's
 * arguments and the player's current state, such as duel, domain, pending attacks and feeding
 * combat. The manager and market RPCs also rate-limit with per-player next-request timestamps.
 * Accepted work goes to `FinishDuel`, `PlayerProgressionService` or duel setup, and results return
 * through target RPCs to the owner or observers RPCs to every client. Client-side handlers return
 * early in batch mode, so headless builds skip all presentation.
 */
using System;
using SelroFen.Core;
using SelroFen.Gameplay;
using SelroFen.Interest;
using SelroFen.Missions;
using SelroFen.Progression;
using SelroFen.Skills;
using SelroFen.Trading;
using SelroFen.UI;
using SelroFen.Visuals;
using FishNet.Component.Animating;
using FishNet.Component.Transforming;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace SelroFen
{
    public sealed partial class PlayerShardController : NetworkBehaviour, IShardEntity
    {
        [ServerRpc]
        private void AnswerDuelServerRpc(string invitationId, bool accept)
        {
            Duel duel = _serverDuel;
            // Only the invited player B may answer, and only while the duel is still pending and
            // the id matches; stale or foreign answers are dropped without a reply.
            if (duel == null || duel.Accepted || duel.B != this || invitationId != duel.Id) return;
            // Expiry is checked before the answer is read, so a late accept ends as Expired
            // instead of starting the duel.
            if (Time.unscaledTime >= duel.Deadline)
            {
                FinishDuel(duel, null, PlayerDuelResult.Expired);
                return;
            }
            if (!accept)
            {
                FinishDuel(duel, null, PlayerDuelResult.Declined);
                return;
            }
            // Both players must be duel-ready, on the same shard and within 20 units, or the duel
            // is cancelled.
            if (!duel.A.DuelReady() || !DuelReady() || !duel.A.Shard.Equals(Shard) || Vector3.Distance(duel.A.transform.position, transform.position) > 20f)
            {
                FinishDuel(duel, null, PlayerDuelResult.Cancelled);
                return;
            }
            NavMeshPath p = new NavMeshPath();
            // A partial or invalid navmesh path between the two combat positions counts as
            // unavailable, so each companion can reach the other.
            if (!NavMesh.CalculatePath(duel.A.ServerCombatPosition, ServerCombatPosition, NavMesh.AllAreas, p) || p.status != NavMeshPathStatus.PathComplete)
            {
                FinishDuel(duel, null, PlayerDuelResult.Unavailable);
                return;
            }
            duel.Accepted = true;
            // `Deadline` changes meaning here, from invitation expiry to fight limit. For example,
            // accepting at t=100 gives a start at 103 after a 3-second countdown and a deadline of
            // 283.
            duel.StartsAt = Time.unscaledTime + 3f;
            duel.Deadline = duel.StartsAt + 180f;
            duel.Center = (duel.A.transform.position + transform.position) * .5f;
            PrepareDuelFeralis(duel.A);
            PrepareDuelFeralis(this);
            SendDuelState(duel);
        }

        [ServerRpc]
        private void DuelSkillServerRpc(int slot)
        {
            // Inside a domain, only slot 0 is used, and it just flags the domain fighter; the duel
            // checks below are skipped.
            if (_domain != null)
            {
                if (slot == 0 && _domainFighter != null) _domainFighter.SkillRequested = true;
                return;
            }
            // Only slot 0 is accepted, and only after the countdown (unscaled time) and the skill
            // cooldown (scaled `Time.time`); the slot is stored rather than acted on here.
            if (!ServerInDuel || slot != 0 || Time.unscaledTime < _serverDuel.StartsAt || Time.time < _nextDuelSkill) return;
            _duelSkillSlot = slot;
        }

        [ObserversRpc(ExcludeOwner = false, BufferLast = true, RunLocally = true)]
        private void PublicInfoObserversRpc(PlayerPublicInfo info)
        {
            PublicInfo = info;
            // Clients that are neither server nor owner take their shard from the broadcast; an
            // empty area leaves `Shard` unchanged. `BufferLast` replays the latest info to late
            // joiners.
            if (!IsServerInitialized && !IsOwner && !string.IsNullOrEmpty(info.Area))
                Shard = new ShardId(info.Area, info.Channel);
        }

        [TargetRpc]
        private void TargetDuel(NetworkConnection _, PlayerDuelSnapshot snapshot)
        {
            if (Application.isBatchMode) return;
            ClientDuel = snapshot;
            DuelChanged?.Invoke(snapshot);
        }

        [ObserversRpc(ExcludeOwner = false, BufferLast = false, RunLocally = true)]
        private void DuelAttackObserversRpc(NetworkObject target, float duration, bool skill, int definition, int level, int stage)
        {
            // The target object may already be gone by the time clients receive this.
            if (Application.isBatchMode || target == null) return;
            PlayerShardController victim = target.GetComponent<PlayerShardController>();
            if (victim == null) return;
            Transform victimTransform = victim.EnsureCompanionView().PresentationTransform;
            FeralisCompanionView attacker = EnsureCompanionView();
            // Both the attack and the skill visual aim half a unit above the victim's presentation
            // transform.
            attacker.PlayAttack(duration, victimTransform, victimTransform.position + Vector3.up * .5f);
            if (skill) FeralisSkillVisualPlayer.Play(definition, level, stage, attacker.PresentationTransform, victimTransform, victimTransform.position + Vector3.up * .5f, duration, false);
        }

        [ObserversRpc(ExcludeOwner = false, BufferLast = true, RunLocally = true)]
        private void ApplyFoodSnapshotObserversRpc(bool visible, string itemId, Vector3 position, Vector3 origin, bool bitten)
        {
            if (Application.isBatchMode) return;
            // The food view is created lazily, only when a visible snapshot arrives; a hidden
            // snapshot with no view does nothing.
            if (_foodView == null)
            {
                if (!visible) return;
                _foodView = gameObject.AddComponent<CompanionFoodView>();
            }
            _foodView.Apply(visible, itemId, position, origin, bitten);
        }

        [TargetRpc]
        private void TargetFeedingNotice(NetworkConnection _, string message)
        {
            ChatService.ReportSystemNotice(message);
        }

        [ServerRpc]
        private void ManagerServerRpc(int requestId, int page, string search, bool favorites, int sort,
            FeralisManagerAction action, string instanceId, string nickname, bool favorite, long revision,
            long inventoryRevision)
        {
            PlayerProgressionService progression = PlayerProgressionService.Instance;
            if (progression == null) return;
            // Requests inside the 0.2-second window are dropped with no response, unlike the
            // market RPC.
            if (Time.unscaledTime < _nextManagerRequest) return;
            _nextManagerRequest = Time.unscaledTime + .2f;
            // The nickname length limit depends on the action: 128 characters for Feed, 24
            // otherwise. `sort` must be 0–2.
            if (search == null || search.Length > 64 || instanceId == null || instanceId.Length > 64
                || nickname == null || nickname.Length > (action == FeralisManagerAction.Feed ? 128 : 24)
                || sort < 0 || sort > 2 || !Enum.IsDefined(typeof(FeralisManagerAction), action))
            {
                TargetManagerResponse(Owner, new FeralisManagerPage
                {
                    RequestId = requestId, Entries = Array.Empty<FeralisManagerEntry>(),
                    Status = FeralisManagerStatus.Invalid
                });
                return;
            }
            FeralisManagerStatus permission = FeralisManagerStatus.Ready;
            // Summon and Awaken are refused as Busy while an attack command, a pending companion
            // attack, feeding combat or a meal is active.
            if ((action == FeralisManagerAction.Summon || action == FeralisManagerAction.Awaken)
                && (_serverAttackCommandTargetId >= 0 || _pendingCompanionAttack != null
                    || Time.time < _feedingCombatUntil || _meal != null))
                permission = FeralisManagerStatus.Busy;
            // Browse never changes anything; any other action is applied only while permission is
            // still Ready.
            if (permission == FeralisManagerStatus.Ready && action != FeralisManagerAction.Browse)
                permission = progression.ManageFeralis(Owner, instanceId, action, nickname, favorite, revision, inventoryRevision);
            // A page is fetched even when the action failed, so the client always gets fresh data.
            // Any failing permission then overrides the page's status.
            FeralisManagerPage response = progression.GetManagerPage(
                Owner, page, search.Trim(), favorites, sort, instanceId);
            response.RequestId = requestId;
            if (permission != FeralisManagerStatus.Ready) response.Status = permission;
            TargetManagerResponse(Owner, response);
        }

        [TargetRpc]
        private void TargetManagerResponse(NetworkConnection _, FeralisManagerPage response)
        {
            if (Application.isBatchMode || !_isLocalPlayer) return;
            ManagerResponse?.Invoke(response);
        }

        [ServerRpc]
        private void MarketServerRpc(int request, string npc, MarketAction action, string id, string give,
            long giveCount, string want, long wantCount, long inventoryRevision, long walletRevision, int page,
            bool mine, string filter)
        {
            // This default, Unavailable with no rows, is what the client receives when validation
            // or any gate below fails.
            MarketSnapshot response = new MarketSnapshot
            {
                Request = request, NpcId = npc, Status = MarketStatus.Unavailable,
                Rows = Array.Empty<MarketRow>()
            };
            // `npc` must be non-null, but the other strings may be null and count as length 0.
            bool valid = npc != null && npc.Length <= 128 && (id?.Length ?? 0) <= 64
                && (give?.Length ?? 0) <= 96 && (want?.Length ?? 0) <= 96
                && (filter?.Length ?? 0) <= 64 && page >= 0 && page <= 10000
                && Enum.IsDefined(typeof(MarketAction), action);
            // A valid but early request gets Wait. The throttle timestamp is only advanced by
            // requests that pass every gate, 0.3 seconds apart.
            if (valid && Time.unscaledTime < _nextMarketRequest)
                response.Status = MarketStatus.Wait;
            else if (valid && TryResolveNpcInteraction(npc, out MissionNpcTarget target)
                && NpcInCurrentArea(target) && target.TryGetComponent<MarketNpc>(out MarketNpc market)
                && market.isActiveAndEnabled && !ServerInDomain && !ServerInDuel
                && _serverAttackCommandTargetId < 0 && _pendingCompanionAttack == null
                && Time.time >= _feedingCombatUntil
                && PlayerProgressionService.Instance != null)
            {
                _nextMarketRequest = Time.unscaledTime + .3f;
                // Server movement is stopped before the trade is handed to the service.
                StopServerMovement(true);
                response = PlayerProgressionService.Instance.MarketRequest(Owner, action, id,
                    new MarketAsset { id = give, quantity = giveCount },
                    new MarketAsset { id = want, quantity = wantCount }, inventoryRevision, walletRevision,
                    page, mine, filter ?? "");
                // The request number and NPC id are written back so the client can match the reply
                // to its request.
                response.Request = request;
                response.NpcId = npc;
            }
            // The owner always gets a reply here, whether the request succeeded, waited or failed.
            TargetMarketResponse(Owner, response);
        }

    }
}
