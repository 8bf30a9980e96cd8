/*
 * Handles the player's portal, reward, social, chat and tamer-appearance RPCs. Each server RPC
 * throttles its caller with its own deadline in unscaled time, checks the arguments, and passes
 * the work to the server bootstrap or the progression service. It answers only the owner, through
 * a matching target RPC that carries the request number back. Most target RPCs ignore the call in
 * batch mode or on instances that are not the local player, and otherwise raise an event or update
 * local UI.
 */
using System;
using SelroFen.Enemies;
using SelroFen.Interest;
using SelroFen.Networking;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;
using UnityEngine.AI;
using SelroFen.Audio;
using SelroFen.Progression;
using SelroFen.Trading;
using SelroFen.UI;
using SelroFen.Social;
using SelroFen.Visuals;
using TMPro;
using SelroFen.Inputs;
using Random = UnityEngine.Random;

namespace SelroFen
{
    public sealed partial class PlayerShardController : NetworkBehaviour, IShardEntity
    {
        [TargetRpc]
        private void TargetMarketResponse(NetworkConnection connection, MarketSnapshot snapshot)
        {
            if (!Application.isBatchMode && _isLocalPlayer) MarketResponse?.Invoke(snapshot);
        }

        [TargetRpc]
        private void TargetNotificationSummary(NetworkConnection connection, NotificationSummary summary)
        {
            if (!Application.isBatchMode && IsOwner) Notifications = summary;
        }

        [ServerRpc]
        private void RequestPortalTravelServerRpc(string portalId)
        {
            // Calls made while a portal is pending or within a second of the last accepted call
            // are dropped without any reply.
            if (ServerPortalPending || Time.unscaledTime < _nextPortalRequest) return;
            _nextPortalRequest = Time.unscaledTime + 1f;
            // The bootstrap reference is fetched once and reused by later calls.
            if (_server is null) _server = ServerBootstrap.Instance;
            // A missing bootstrap or a refused portal is reported as neither pending nor
            // successful, with the unavailable message key.
            if (_server == null || !_server.TryUsePortal(this, portalId))
                TargetPortalTravelState(Owner, false, false, "portal.unavailable");
        }

        [TargetRpc]
        public void TargetPortalTravelState(NetworkConnection connection, bool pending, bool success, string messageKey)
        {
            if (!_isLocalPlayer) return;
            // The sound is picked from the state: pending plays the enter sound, a finished
            // success plays the arrive sound, and anything else plays the error sound.
            FeralisAudioService.Play(pending ? "Game_PortalEnter" : success ? "Game_PortalArrive" : "UI_Error");
            GameInputContext.SetAreaTransferOpen(pending);
            // A pending state only resets movement and shows the waiting screen; it returns before
            // the loading screen is completed or the result is reported.
            if (pending)
            {
                ResetLocalMovementAfterLifeStateChange();
                LoadingScreenController.Instance?.ShowWaitingForPortal();
                return;
            }
            LoadingScreenController.Instance?.CompletePortalLoading(success);
            PortalInteractionController.NotifyResult(messageKey);
        }

        [ServerRpc]
        private void RewardsServerRpc(int request, int page, RewardTrack track, RewardAction action, string id, long revision)
        {
            // Calls within 0.2 s of the last accepted one are dropped and get no reply.
            if (Time.unscaledTime < _nextRewardsRequest) return;
            _nextRewardsRequest = Time.unscaledTime + .2f;
            // This Invalid default with an empty entry array is what the client receives whenever
            // validation fails or the service is absent.
            RewardPageSnapshot response = new RewardPageSnapshot { Status = RewardStatus.Invalid, Entries = Array.Empty<RewardEntrySnapshot>() };
            // Enum values are checked because a client can send any underlying integer.
            if (id != null && id.Length <= 64 && Enum.IsDefined(typeof(RewardTrack), track) && Enum.IsDefined(typeof(RewardAction), action)
                && PlayerProgressionService.Instance != null)
                response = PlayerProgressionService.Instance.RewardRequest(Owner, page, track, action, id, revision);
            // The request number is echoed so the client can match the reply to its call.
            response.RequestId = request;
            TargetRewardsResponse(Owner, response);
        }

        [TargetRpc]
        private void TargetRewardsResponse(NetworkConnection player, RewardPageSnapshot response)
        {
            if (!Application.isBatchMode && _isLocalPlayer) RewardsResponse?.Invoke(response);
        }

        [ServerRpc]
        private void SocialServerRpc(int request, SocialAction action, int code)
        {
            // Unlike reward calls, throttled social calls still get a Wait reply with their
            // request number.
            if (Time.unscaledTime < _nextSocialAction) { TargetSocial(Owner, new SocialSnapshot { Request = request, Status = SocialStatus.Wait }); return; }
            _nextSocialAction = Time.unscaledTime + .25f;
            // Codes from 0 to 99999 inclusive are accepted.
            SocialSnapshot response = Enum.IsDefined(typeof(SocialAction), action) && code >= 0 && code <= 99999 && PlayerProgressionService.Instance != null
                ? PlayerProgressionService.Instance.SocialRequest(Owner, action, code)
                : new SocialSnapshot { Status = SocialStatus.Invalid };
            response.Request = request;
            TargetSocial(Owner, response);
        }

        [TargetRpc]
        private void TargetSocial(NetworkConnection owner, SocialSnapshot response)
        {
            if (_isLocalPlayer && !Application.isBatchMode) SocialReceived?.Invoke(response);
        }

        [ServerRpc]
        private void SocialChatServerRpc(int recipient, bool party, string message)
        {
            if (Time.unscaledTime < _nextSocialChat)
            {
                // Request -1 marks replies to chat, which carry no request number.
                TargetSocial(Owner, new SocialSnapshot { Request = -1, Status = SocialStatus.Wait });
                return;
            }
            _nextSocialChat = Time.unscaledTime + .6f;
            // This check runs after the cooldown is set, so a rejected message still uses up the
            // 0.6 s window and gets no reply.
            if (message == null || message.Length > 180 || recipient < 0 || recipient > 99999) return;
            SocialStatus status = PlayerProgressionService.Instance?.SendSocialChat(Owner, recipient, party, message) ?? SocialStatus.Unavailable;
            // A delivered message gets no reply; only failure statuses are sent back.
            if (status != SocialStatus.Done) TargetSocial(Owner, new SocialSnapshot { Request = -1, Status = status });
        }

        [TargetRpc]
        public void TargetSocialChat(NetworkConnection owner, SocialChat message)
        {
            if (_isLocalPlayer && !Application.isBatchMode) SocialChatReceived?.Invoke(message);
        }

        [TargetRpc]
        public void TargetPartyExperience(NetworkConnection owner, string feralisName, long amount)
        {
            // Experience amounts of zero or less are not reported.
            if (_isLocalPlayer && !Application.isBatchMode && amount > 0) ChatService.ReportExperience(feralisName, amount);
        }

        [ServerRpc]
        private void TamerServerRpc(int request, bool save, TamerAppearance appearance, bool purchase, long revision, int price)
        {
            // Throttled calls reply Busy; a missing service yields a default-constructed response.
            TamerResponse response = new TamerResponse { status = TamerSaveStatus.Busy };
            if (Time.unscaledTime >= _nextTamerRequest)
            {
                _nextTamerRequest = Time.unscaledTime + .5f;
                response = PlayerProgressionService.Instance == null ? new TamerResponse() : PlayerProgressionService.Instance.TamerRequest(Owner, save, appearance, purchase, revision, price);
            }
            response.request = request;
            TargetTamerResponse(Owner, response);
        }

        [TargetRpc]
        private void TargetTamerResponse(NetworkConnection connection, TamerResponse response)
        {
            if (!Application.isBatchMode && _isLocalPlayer) TamerResponseReceived?.Invoke(response);
        }

        /// <summary>
        /// Buffering the last call lets observers who join later receive the current appearance,
        /// and RunLocally applies it on the calling side as well.
        /// </summary>
        [ObserversRpc(BufferLast = true, RunLocally = true)]
        private void ObserversTamer(TamerAppearance appearance)
        {
            if (!Application.isBatchMode && _tamerView != null) _tamerView.ApplyAppearance(appearance);
        }
    }
}
