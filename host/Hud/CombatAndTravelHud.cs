using SelroFen.Gameplay;
using SelroFen.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SelroFen.Host
{
    /// <summary>
    /// The gameplay HUD's views and named objects for combat, the companion and travel:
    /// the tamer and team corner, the enemy target panel, the respawn panel, the level-up banner,
    /// the portal prompt, the area and channel display with its channel buttons, and the canvas's
    /// loading screen. The controllers that drive them find them by name, as named here.
    /// </summary>
    public static class CombatAndTravelHud
    {
        /// <summary>Team slots ("Monbud1".."Monbud3") under MonbudPanel/Buttons.</summary>
        public const int FeralisSlotCount = 3;

        public static void Build(Transform canvas, Transform hud, BootObjects boot)
        {
            BuildTamerPanel(hud, boot);
            BuildFeralisSlots(hud, boot);
            BuildTargetPanel(hud, boot);
            BuildRespawnPanel(hud, boot);
            BuildLevelUpBanner(hud, boot);
            BuildTravelPrompt(hud, boot);
            BuildShardHud(hud, boot);
            BuildLoadingScreen(canvas, boot);
        }

        /// <summary>
        /// "Tamer", as TamerHudController binds it: the tamer's profile ("Perfil": name, level,
        /// experience) and the selected Feralis ("MonbudSelected": name, level, experience and
        /// health, and the portrait button that opens the team panel). The name's object is
        /// called "Nickname/Specie", one name with a slash, as the controller looks it up.
        /// </summary>
        private static void BuildTamerPanel(Transform hud, BootObjects boot)
        {
            Transform profile = HudViews.Path(hud, "Tamer/Perfil");
            HudViews.Add<TextMeshProUGUI>(profile, "Name");
            boot.TamerLevel = HudViews.Add<TextMeshProUGUI>(profile, "Lv");
            HudViews.Add<TextMeshProUGUI>(profile, "Value");
            HudViews.Add<TextMeshProUGUI>(profile, "EXP%");
            HudViews.Add<Slider>(profile, "Exp");

            Transform selected = HudViews.Path(hud, "Tamer/MonbudSelected");
            GameObject name = new GameObject("Nickname/Specie", typeof(RectTransform));
            name.transform.SetParent(selected, false);
            name.AddComponent<TextMeshProUGUI>();
            HudViews.Add<TextMeshProUGUI>(selected, "LeveltTitle");
            HudViews.Add<TextMeshProUGUI>(selected, "LeveltText");
            HudViews.Add<TextMeshProUGUI>(selected, "ExpValue%");
            HudViews.Add<TextMeshProUGUI>(selected, "HpValue%");
            HudViews.Add<Slider>(selected, "Exp");
            HudViews.Add<Slider>(selected, "Hp");
            HudViews.Add<Slider>(selected, "Monbud (1)/HpSlider");
            ImageButton(selected, "Monbud (1)/Button");
            HudViews.Add<Image>(selected, "Monbud (1)/Button/mask/MonbudIcon");
        }

        /// <summary>
        /// "MonbudPanel/Buttons/MonbudN", the team slots FeralisHudController fills: each a portrait
        /// button ("Button" with "mask/MonbudIcon" and the lock "Icon", hidden) and a health bar.
        /// </summary>
        private static void BuildFeralisSlots(Transform hud, BootObjects boot)
        {
            Transform buttons = HudViews.Path(hud, "MonbudPanel/Buttons");
            boot.FeralisSlots = new Button[FeralisSlotCount];
            boot.FeralisSlotHealth = new Slider[FeralisSlotCount];
            for (int i = 0; i < FeralisSlotCount; i++)
            {
                Transform slot = HudViews.Path(buttons, "Monbud" + (i + 1));
                boot.FeralisSlots[i] = ImageButton(slot, "Button");
                HudViews.Add<Image>(slot, "Button/mask/MonbudIcon");
                HudViews.Add<Image>(slot, "Button/Icon").gameObject.SetActive(false);
                boot.FeralisSlotHealth[i] = HudViews.Add<Slider>(slot, "HpSlider");
            }
        }

        /// <summary>
        /// "Target", the selected enemy's panel EnemyTargetController binds: boss badge, species,
        /// level, health value and bar, and the portrait under "mask". Hidden until a target.
        /// </summary>
        private static void BuildTargetPanel(Transform hud, BootObjects boot)
        {
            Transform target = HudViews.Path(hud, "Target");
            HudViews.Add<Image>(target, "BossBadge");
            boot.TargetSpecies = HudViews.Add<TextMeshProUGUI>(target, "Specie");
            HudViews.Add<TextMeshProUGUI>(target, "LeveltText");
            boot.TargetHealth = HudViews.Add<TextMeshProUGUI>(target, "HpValue");
            HudViews.Add<Slider>(target, "Hp");
            HudViews.Add<Image>(target, "mask/MonbudIcon");
            boot.TargetPanel = target.gameObject;
            boot.TargetPanel.SetActive(false);
        }

        /// <summary>
        /// "Respawn", shown by RespawnHudController while the active Feralis is defeated: a card
        /// with the companion's portrait and name (RespawnPanelPresentation) and "RespawnButton".
        /// </summary>
        private static void BuildRespawnPanel(Transform hud, BootObjects boot)
        {
            GameObject panel = HudViews.Path(hud, "Respawn").gameObject;
            RespawnPanelPresentation presentation = panel.AddComponent<RespawnPanelPresentation>();
            Transform card = HudViews.Path(panel.transform, "Card");
            SerializedFields.Set(presentation, "card", (RectTransform)card);
            SerializedFields.Set(presentation, "fade", panel.AddComponent<CanvasGroup>());
            SerializedFields.Set(presentation, "portrait", HudViews.Add<Image>(card, "Portrait"));
            SerializedFields.Set(presentation, "companionName", HudViews.Add<TextMeshProUGUI>(card, "Name"));
            boot.RespawnButton = HudViews.Button(card, "RespawnButton", "Respawn");
            boot.RespawnPanel = panel;
            panel.SetActive(false);
        }

        /// <summary>"LevelUp": the level-up banner with the panel, fade group and texts its inspector sets.</summary>
        private static void BuildLevelUpBanner(Transform hud, BootObjects boot)
        {
            LevelUpCelebration banner = HudViews.Add<LevelUpCelebration>(hud, "LevelUp");
            Transform panel = HudViews.Path(banner.transform, "Panel");
            banner.panel = (RectTransform)panel;
            banner.group = panel.gameObject.AddComponent<CanvasGroup>();
            banner.heading = HudViews.Add<TextMeshProUGUI>(panel, "Heading");
            banner.level = HudViews.Add<TextMeshProUGUI>(panel, "Level");
            banner.hint = HudViews.Add<TextMeshProUGUI>(panel, "Hint");
            banner.halo = (RectTransform)HudViews.Add<Image>(panel, "Halo").transform;
            boot.LevelUpBanner = banner;
        }

        /// <summary>
        /// "Interactions/Travel", the prompt PortalInteractionController shows by a portal: a
        /// button with its text under "Visual". Hidden until a portal is in reach.
        /// </summary>
        private static void BuildTravelPrompt(Transform hud, BootObjects boot)
        {
            Button travel = ImageButton(hud, "Interactions/Travel");
            HudViews.Add<TextMeshProUGUI>(travel.transform, "Visual/Text");
            boot.TravelPrompt = travel.gameObject;
            boot.TravelPrompt.SetActive(false);
        }

        /// <summary>
        /// The area and channel display: CurrentShardHud and ChannelSwitchService on GameplayHud,
        /// with the texts CurrentShardHud binds in the minimap corner ("AreaAndChannel",
        /// "ServerStatus") and the full map ("Area"), and a button for each channel it offers.
        /// </summary>
        private static void BuildShardHud(Transform hud, BootObjects boot)
        {
            boot.ShardHud = hud.gameObject.AddComponent<CurrentShardHud>();
            boot.ChannelSwitch = hud.gameObject.AddComponent<ChannelSwitchService>();

            Transform areaAndChannel = HudViews.Path(hud, "MiniMap/AreaAndChannel");
            HudViews.Add<TextMeshProUGUI>(areaAndChannel, "AreaName");
            HudViews.Add<TextMeshProUGUI>(areaAndChannel, "ChannelText");
            Slider population = HudViews.Add<Slider>(areaAndChannel, "StatusSlider");
            population.fillRect = (RectTransform)HudViews.Add<Image>(population.transform, "Fill Area/Fill").transform;
            HudViews.Add<TextMeshProUGUI>(hud, "MiniMap/ServerStatus/Text");
            HudViews.Add<TextMeshProUGUI>(hud, "MiniMap/ServerStatus/Value");
            HudViews.Add<TextMeshProUGUI>(hud, "Map/Area");

            boot.ChannelButtons = new[]
            {
                HudViews.Button(areaAndChannel, "Channel0", "1"),
                HudViews.Button(areaAndChannel, "Channel1", "2"),
                HudViews.Button(areaAndChannel, "Channel2", "3"),
            };
            boot.ChannelButtons[0].onClick.AddListener(boot.ShardHud.SwitchChannel0);
            boot.ChannelButtons[1].onClick.AddListener(boot.ShardHud.SwitchChannel1);
            boot.ChannelButtons[2].onClick.AddListener(boot.ShardHud.SwitchChannel2);
        }

        /// <summary>
        /// "LoadingScreen" on the canvas (not in the HUD), as LoadingScreenController binds it: the
        /// progress slider with its percentage "Text", the status, the tip and the spinner. Hidden
        /// until a load.
        /// </summary>
        private static void BuildLoadingScreen(Transform canvas, BootObjects boot)
        {
            Transform screen = HudViews.Path(canvas, "LoadingScreen");
            HudViews.Add<TextMeshProUGUI>(HudViews.Add<Slider>(screen, "LoadingSlider").transform, "Text");
            boot.LoadingStatus = HudViews.Add<TextMeshProUGUI>(screen, "LoadingStatus");
            HudViews.Add<TextMeshProUGUI>(screen, "LoadingTip");
            HudViews.Add<Image>(screen, "LoadingFrame");
            HudViews.Add<Animation>(screen, "LoadingFrame");
            boot.LoadingScreen = screen.gameObject;
            boot.LoadingScreen.SetActive(false);
        }

        /// <summary>A button drawn by its own image, with no label, at path under root.</summary>
        private static Button ImageButton(Transform root, string path)
        {
            GameObject go = HudViews.Path(root, path).gameObject;
            Image image = go.AddComponent<Image>();
            Button button = go.AddComponent<Button>();
            button.targetGraphic = image;
            return button;
        }
    }
}
