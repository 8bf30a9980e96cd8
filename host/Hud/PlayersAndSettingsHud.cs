using SelroFen.Audio;
using SelroFen.Localization;
using SelroFen.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SelroFen.Host
{
    /// <summary>The gameplay HUD's views and named objects for: Players together, progress, settings and tutorial.</summary>
    public static class PlayersAndSettingsHud
    {
        public static void Build(Transform canvas, Transform hud, BootObjects boot)
        {
            BuildChat(hud, boot);
            BuildPlayers(hud, boot);
            BuildProgress(hud, boot);
            BuildSettings(canvas, boot);
        }

        /// <summary>
        /// "Chat", named as ChatService binds it: the message list ("Scroll" with "Content" and
        /// its "ChatContent" line template of "TextType" and "Text"), the input row ("ChatInput"
        /// with "Input" and the send "Button"), the filter "Tabs" (the Chat tab holds the
        /// "Tab_Focus" marker), the "Settings" button and the friend and party route bar
        /// ("SocialRoute" with "Recipient" and "Party").
        /// </summary>
        private static void BuildChat(Transform hud, BootObjects boot)
        {
            Transform chat = HudViews.Path(hud, "Chat");
            boot.Chat = chat.gameObject;

            ScrollRect scroll = HudViews.Add<ScrollRect>(chat, "Scroll");
            scroll.viewport = (RectTransform)HudViews.Path(chat, "Scroll/Viewport");
            scroll.content = (RectTransform)HudViews.Path(chat, "Scroll/Viewport/Content");
            boot.ChatMessages = scroll.content;
            HudViews.Add<TextMeshProUGUI>(scroll.content, "ChatContent/TextType");
            HudViews.Add<TextMeshProUGUI>(scroll.content, "ChatContent/Text");

            boot.ChatInput = HudViews.Input(chat, "ChatInput/Input");
            boot.ChatSend = HudViews.Button(chat, "ChatInput/Button", ">");

            foreach (string tab in new[] { "Chat", "Social", "Events", "Actions", "Chest" })
                HudViews.Button(chat, "Tabs/" + tab, tab);
            HudViews.Add<Image>(chat, "Tabs/Chat/Tab_Focus");
            HudViews.Button(chat, "Settings", "");
            HudViews.Button(chat, "SocialRoute/Recipient", "");
            HudViews.Button(chat, "SocialRoute/Party", "Party");
        }

        /// <summary>
        /// The views between players: nameplates, target card and duel panels (the nameplate
        /// template carries its achievement ornament), friends and party with their invitation
        /// toast, and the tamer appearance picker with its preview.
        /// </summary>
        private static void BuildPlayers(Transform hud, BootObjects boot)
        {
            boot.PlayerInteraction = HudViews.Build<PlayerInteractionView>(hud, view =>
            {
                AchievementNameplate plate = view.nameplateTemplate.AddComponent<AchievementNameplate>();
                plate.playerName = HudViews.Add<TextMeshProUGUI>(plate.transform, "Name");
                plate.title = HudViews.Add<TextMeshProUGUI>(plate.transform, "Title");
                plate.badge = HudViews.Add<Image>(plate.transform, "Badge");
                plate.leftWing = HudViews.Add<Image>(plate.transform, "LeftWing");
                plate.rightWing = HudViews.Add<Image>(plate.transform, "RightWing");
                plate.underline = HudViews.Add<Image>(plate.transform, "Underline");
            });

            boot.Social = HudViews.Build<SocialView>(hud, view =>
            {
                HudViews.Keep(view, "tabs", 3);
                HudViews.Keep(view, "actions", 4);
                // The chat's Social tab shows the pending requests.
                view.chatRequestsLabel.transform.SetParent(boot.Chat.transform.Find("Tabs/Social"), false);
            });

            // The toast layer covers the screen; the toast panel slides in under its top edge, or
            // under the HUD's chest reward tooltip while that shows.
            boot.SocialToast = HudViews.Build<SocialInvitationToast>(hud, view =>
            {
                ((RectTransform)view.transform).sizeDelta = new Vector2(1920f, 1080f);
                view.panel.sizeDelta = new Vector2(360f, 120f);
                Object.DestroyImmediate(view.chest.gameObject);
                view.chest = boot.ChestRewards;
            });

            boot.TamerSelection = HudViews.Build<TamerSelectionView>(hud, view =>
            {
                HudViews.Keep(view, "rows", 4);
                HudViews.Keep(view, "rowLabels", 4);
                HudViews.Keep(view, "portraits", 4);
            });
        }

        /// <summary>
        /// The tamer's own progress: the market (offers, my listings and post tabs), the reward
        /// track (character, Feralis and season tabs, five cards a page) and the achievements
        /// (six category tabs, six rows a page, with the name ornament preview).
        /// </summary>
        private static void BuildProgress(Transform hud, BootObjects boot)
        {
            boot.Market = HudViews.Build<MarketView>(hud, view =>
            {
                // The tab labels are the tab buttons' own labels.
                HudViews.Keep(view, "tabs", 3);
                HudViews.Keep(view, "tabLabels", 0);
                view.tabLabels = System.Array.ConvertAll(view.tabs, tab => tab.GetComponentInChildren<TMP_Text>(true));
            });

            boot.Rewards = HudViews.Build<ProgressRewardsView>(hud, view =>
            {
                HudViews.Keep(view, "tabs", 3);
                HudViews.Keep(view, "cards", 5);
            });

            boot.Achievements = HudViews.Build<AchievementView>(hud);
        }

        /// <summary>
        /// What the login screen shares with the game, on the canvas itself: the audio service
        /// (its own root object, kept across scenes), the settings window with its graphics page
        /// (its login button on the start screen), the language picker on the login panel, the
        /// tutorial coordinator and the glossary.
        /// </summary>
        private static void BuildSettings(Transform canvas, BootObjects boot)
        {
            boot.AudioService = new GameObject("FeralisAudio").AddComponent<FeralisAudioService>();

            boot.Settings = HudViews.Build<FeralisAudioSettingsView>(canvas, view =>
                view.loginButton.transform.SetParent(boot.LoginPanel.transform, false));
            boot.GraphicsSettings = HudViews.Build<FeralisGraphicsSettingsView>(boot.Settings.graphicsPage.transform, view =>
            {
                HudViews.Keep(view, "qualityButtons", 3);
                HudViews.Keep(view, "qualityMarkers", 3);
                HudViews.Keep(view, "frameButtons", 4);
            });
            boot.LanguageSelector = HudViews.Build<LanguageSelector>(boot.LoginPanel.transform);

            boot.Tutorial = HudViews.Build<TutorialCoordinator>(canvas);
            boot.Glossary = HudViews.Build<AdventureGlossaryView>(canvas);
        }
    }
}
