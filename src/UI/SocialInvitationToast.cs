/*
 * Shows a timed toast when social snapshots bring a new incoming friend request or party invite, a
 * party that gains a member, or a new friend, checked in that order of priority. Receive compares
 * each snapshot against the sets kept from the previous one, Show records the tab, name and key,
 * and Update drives visibility, fading, sliding and the lifetime bar every frame. Clicking the
 * button opens the social view on the matching tab. State is cleared when the self code changes,
 * the component is disabled, or no local player exists.
 */
using System.Collections.Generic;
using System.Linq;
using SelroFen.Inputs;
using SelroFen.Localization;
using SelroFen.Social;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SelroFen.UI
{
    public sealed class SocialInvitationToast : MonoBehaviour
    {
        [Min(3f)] public float visibleSeconds = 8f;
        public RectTransform panel; public CanvasGroup group; public TMP_Text title, body, action;
        public Button openButton; public Image lifetime; public ChestRewardTooltip chest;

        /// <summary>
        /// Keys, friend codes and member codes from the previous snapshot, used only to detect
        /// additions.
        /// </summary>
        HashSet<string> _invites = new();
        HashSet<int> _friends = new(), _members = new();
        int _self, _tab;
        string _name = "", _key = "";
        bool _pending; float _elapsed;
        readonly Vector3[] _corners = new Vector3[4];

        void Awake() { panel.gameObject.SetActive(false); openButton.onClick.AddListener(Open); }
        void OnEnable() { if (!Application.isBatchMode) { PlayerShardController.SocialReceived += Receive; LocalizationService.LanguageChanged += Refresh; } }
        void OnDisable() { PlayerShardController.SocialReceived -= Receive; LocalizationService.LanguageChanged -= Refresh; Reset(); }
        void Reset() { _self = 0; _pending = false; _invites.Clear(); _friends.Clear(); _members.Clear(); if (panel != null) panel.gameObject.SetActive(false); }

        void Receive(SocialSnapshot state)
        {
            if (state.SelfCode <= 0) return;
            // A different self code means a different player, so all remembered sets are cleared
            // before comparing.
            if (_self != 0 && _self != state.SelfCode) Reset();
            var invites = (state.Requests ?? System.Array.Empty<SocialRow>()).Where(r => (r.Relation & (SocialRelation.Incoming | SocialRelation.PartyInvite)) != 0).ToArray();
            var inviteKeys = invites.Select(Key).ToHashSet();
            var fresh = invites.FirstOrDefault(r => !_invites.Contains(Key(r)));
            var friends = (state.Friends ?? System.Array.Empty<SocialRow>()).Select(r => r.Code).ToHashSet();
            var members = (state.Members ?? System.Array.Empty<SocialRow>()).Select(r => r.Code).ToHashSet();
            // Drops a pending request toast once its key no longer appears among the snapshot's
            // requests.
            if (_pending && _tab == 2 && !inviteKeys.Contains(_key)) _pending = false;
            // Friend and member additions require _self > 0, so the first snapshot after a reset
            // only seeds those sets without showing a toast.
            if (fresh.Code > 0) Show(2, fresh.Name, Key(fresh));
            else if (_self > 0 && members.Count > 1 && members.Except(_members).Any()) Show(1, "", "");
            else if (_self > 0 && friends.Except(_friends).Any()) Show(0, state.Friends.First(r => !_friends.Contains(r.Code)).Name, "");
            // Stored after the comparisons so the next snapshot is compared against this one.
            _self = state.SelfCode; _invites = inviteKeys; _friends = friends; _members = members;
        }

        void Show(int tab, string name, string key) { _tab = tab; _name = name; _key = key; _elapsed = 0; _pending = true; Refresh(); }
        void Refresh()
        {
            if (title == null) return;
            // A key such as "42:party" from Key marks a request toast as a party invite.
            bool party = _tab == 1 || _key.EndsWith(":party");
            title.text = _tab == 2 ? LocalizationService.Select(party ? "INVITACION DE PARTY" : "SOLICITUD DE AMISTAD", party ? "PARTY INVITATION" : "FRIEND REQUEST") : _tab == 1 ? LocalizationService.Select("TU PARTY ESTA LISTA", "YOUR PARTY IS READY") : LocalizationService.Select("NUEVA AMISTAD", "NEW FRIEND");
            body.text = _tab == 1 ? LocalizationService.Select("Una aventura en equipo.", "Adventure is better together.") : _name;
            action.text = LocalizationService.Select("Abrir Social", "Open Social");
        }
        void Open()
        {
            var social = SocialView.Instance; if (social == null) return;
            // If the window did not become active, the toast stays pending and visible.
            social.Open(); if (!social.window.activeSelf) return;
            // _tab indexes the social view's tabs: 0 for a new friend, 1 for party members, 2 for
            // requests.
            social.tabs[_tab].onClick.Invoke(); _pending = false; panel.gameObject.SetActive(false);
        }
        void Update()
        {
            if (Application.isBatchMode) return;
            if (PlayerShardController.LocalInstance == null) { Reset(); return; }
            if (SocialView.Instance != null && SocialView.Instance.window.activeSelf) _pending = false;
            bool interrupted = GameInputContext.HasOtherMenuOpen || GameInputContext.IsNpcInteractionOpen;
            if (!_pending || interrupted) { panel.gameObject.SetActive(false); return; }
            var host = (RectTransform)panel.parent;
            if (!TryGetPresentationTop(host, out float top)) { panel.gameObject.SetActive(false); return; }
            _elapsed += Time.unscaledDeltaTime;
            // With visibleSeconds 8, the toast hides after 8.2 seconds of unscaled time.
            if (_elapsed > visibleSeconds + .2f) { _pending = false; panel.gameObject.SetActive(false); return; }
            panel.gameObject.SetActive(true);
            // Fades in over 0.24 s and out over the last 0.2 s; at 0.12 s alpha is 0.5.
            float alpha = Mathf.Min(Mathf.Clamp01(_elapsed / .24f), Mathf.Clamp01((visibleSeconds + .2f - _elapsed) / .2f));
            group.alpha = alpha; lifetime.fillAmount = Mathf.Clamp01(1f - _elapsed / visibleSeconds);
            float max = Mathf.Max(32f, host.rect.height - panel.rect.height - 32f);
            // As alpha rises, the toast slides from 16 units lower into place, capped so it stays
            // above the host's bottom margin.
            panel.anchoredPosition = new Vector2(0f, -Mathf.Min(top + Mathf.Lerp(16f, 0f, alpha), max));
        }

        bool TryGetPresentationTop(RectTransform host, out float top)
        {
            // Lowest top offset that still leaves a 32-unit bottom margin for the panel.
            float bottom = host.rect.height - panel.rect.height - 32f;
            // Default offset of 236 below the host top, pulled up when the host is too short.
            top = Mathf.Clamp(236f, 32f, Mathf.Max(32f, bottom));
            if (chest != null && chest.IsVisible)
            {
                chest.panel.GetWorldCorners(_corners);
                float chestBottom = host.InverseTransformPoint(_corners[0]).y;
                // Places the toast 16 units under a visible chest tooltip, and gives up if that
                // pushes it past the bottom limit.
                top = host.rect.yMax - chestBottom + 16f;
                if (top > bottom) return false;
            }
            return bottom >= 32f;
        }
        /// <summary>
        /// Builds "code:party" or "code:friend", so one code can hold both a friend request and a
        /// party invite.
        /// </summary>
        internal static string Key(SocialRow r) => r.Code + ":" + (((r.Relation & SocialRelation.PartyInvite) != 0) ? "party" : "friend");
    }
}
