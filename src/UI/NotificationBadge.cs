/*
 * Shows a pending-count badge on a button. Attach creates the badge once, or reuses an existing
 * one. Update polls Read every 0.4 s of unscaled time and passes the result to SetCount, which
 * hides the badge at zero, caps the text at "99+" and starts a short scale pulse when the count
 * rises. Read derives counts from the local player's notification summary, social requests or
 * client mission snapshots.
 */
using SelroFen.Missions;
using SelroFen.Social;
using SelroFen.Progression;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SelroFen.UI
{
    [DisallowMultipleComponent]
    public sealed class NotificationBadge : MonoBehaviour
    {
        public NotificationTopic topic;
        public Image diamond;
        public TMP_Text number;
        public CanvasGroup visibility;
        public Color rewardColor = new(0.06f, 0.64f, 0.3f);
        public Color invitationColor = new(0.86f, 0.09f, 0.16f);
        /// <summary>
        /// Starts below any valid count, so the first positive count counts as a rise.
        /// </summary>
        int _count = -1;
        /// <summary>
        /// Starting far in the past means no pulse plays until a count first rises.
        /// </summary>
        float _changed = -10f;
        /// <summary>
        /// Unscaled time of the next poll.
        /// </summary>
        float _refresh;

        /// <summary>Attaches a notification badge to a button.</summary>
        /// <param name="button">Button that receives the badge as a child.</param>
        /// <param name="topic">Aggregate notification category.</param>
        /// <returns>Existing or newly created badge; null in headless playback.</returns>
        public static NotificationBadge Attach(Button button, NotificationTopic topic)
        {
            if (button == null || Application.isBatchMode) return null;
            // Inactive children are searched too, so repeated Attach calls reuse one badge instead
            // of stacking copies.
            var badge = button.GetComponentInChildren<NotificationBadge>(true);
            if (badge == null)
            {
                var template = Resources.Load<NotificationBadge>("UI/NotificationBadge");
                if (template == null) return null;
                badge = Instantiate(template, button.transform, false);
                badge.name = "PendingNotifications";
                var rect = (RectTransform)badge.transform;
                // Buttons narrower than 90 units get a 22-unit badge with 12-point text and no
                // offset; wider ones get 30 units, 16-point text and a (4, 4) offset.
                var compact = ((RectTransform)button.transform).rect.width < 90f;
                rect.sizeDelta = Vector2.one * (compact ? 22 : 30);
                rect.anchoredPosition = compact ? Vector2.zero : new Vector2(4, 4);
                badge.number.fontSize = compact ? 12 : 16;
            }
            badge.topic = topic;
            // The badge starts hidden until the next poll reads a real count.
            badge.SetCount(0);
            return badge;
        }

        /// <summary>
        /// Zeroing the poll time makes the first Update after enabling poll at once.
        /// </summary>
        void OnEnable() => _refresh = 0f;

        void Update()
        {
            // With topic None no polling happens, and only direct SetCount calls change the badge.
            if (topic != NotificationTopic.None && Time.unscaledTime >= _refresh)
            {
                _refresh = Time.unscaledTime + 0.4f;
                SetCount(Read(topic));
            }
            var pulseAge = Time.unscaledTime - _changed;
            // The pulse is a half sine over 0.35 s. At an age of 0.175 s the scale peaks at 1.12,
            // and it returns to 1 at 0.35 s.
            var pulse = pulseAge < 0.35f ? Mathf.Sin(Mathf.Clamp01(pulseAge / 0.35f) * Mathf.PI) * 0.12f : 0f;
            transform.localScale = Vector3.one * (1f + pulse);
        }

        public void SetCount(int count)
        {
            count = Mathf.Max(0, count);
            // Only increases restart the pulse; decreases and equal counts do not.
            if (count > _count && count > 0) _changed = Time.unscaledTime;
            _count = count;
            visibility.alpha = count > 0 ? 1 : 0;
            // The badge never takes input, so clicks pass through to the button underneath.
            visibility.interactable = visibility.blocksRaycasts = false;
            number.text = count > 99 ? "99+" : count.ToString();
            diamond.color = topic == NotificationTopic.Social || topic == NotificationTopic.Party
                ? invitationColor : rewardColor;
        }

        /// <summary>Computes a category count from existing server snapshots.</summary>
        /// <param name="topic">Requested badge category.</param>
        /// <returns>Current count without creating state.</returns>
        public static int Read(NotificationTopic topic)
        {
            var player = PlayerShardController.LocalInstance;
            if (player == null || !player.IsClientInitialized) return 0;
            var summary = player.Notifications;
            switch (topic)
            {
                case NotificationTopic.RewardsAndAchievements: return summary.Rewards + summary.Achievements;
                case NotificationTopic.Character: return summary.Character;
                case NotificationTopic.Feralis: return summary.Feralis;
                case NotificationTopic.Season: return summary.Season;
                case NotificationTopic.Achievements: return summary.Achievements;
                case NotificationTopic.Market: return summary.Market;
                case NotificationTopic.Social:
                case NotificationTopic.Party:
                    // Party counts only party invites. Social counts incoming requests and party
                    // invites through a flag mask.
                    var mask = topic == NotificationTopic.Party
                        ? SocialRelation.PartyInvite
                        : SocialRelation.Incoming | SocialRelation.PartyInvite;
                    return SocialView.Instance?.State.Requests?.Count(r => (r.Relation & mask) != 0) ?? 0;
                case NotificationTopic.Missions:
                    var service = MissionService.Instance;
                    if (service == null) return 0;
                    // Counts unclaimed missions that are either completed or standing on their
                    // last objective when that objective is a final NPC turn-in. For example, with
                    // ObjectiveCount 3 that means ObjectiveIndex 2.
                    return service.ClientMissions.Values.Count(m =>
                        !m.RewardClaimed && (m.Completed || service.TryGetDefinition(m.MissionId, out var definition) && definition.HasFinalNpcTurnInObjective && m.ObjectiveIndex == m.ObjectiveCount - 1));
                default: return 0;
            }
        }
    }
}
