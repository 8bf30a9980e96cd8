using System.Linq;
using SelroFen.Missions;
using SelroFen.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SelroFen.Host
{
    /// <summary>
    /// The gameplay HUD's views and named objects for: Items, missions and NPCs: the
    /// inventory, the menu shortcut bar, the Feralis team panel with its manager, the open and
    /// talk prompts, the NPC dialogue panel with the converter, the NPC challenge view, the domain
    /// arena view, the mission journal and tracked-mission banner, and the chest reward tooltip.
    /// </summary>
    public static class ItemsAndNpcHud
    {
        public static void Build(Transform canvas, Transform hud, BootObjects boot)
        {
            BuildInventory(hud, boot);
            BuildTeam(hud, boot);
            BuildMissions(hud, boot);
            BuildMenuBar(hud, boot);
            BuildNpcInteraction(hud, boot);
            boot.ChestRewards = BuildChestRewards(hud);
            boot.NpcChallenge = HudViews.Build<NpcChallengeView>(hud, BoardsAtFullSize);
            boot.DomainArena = HudViews.Build<DomainArenaView>(hud, PromptAndRewardCards);
        }

        /// <summary>
        /// "Inventory": the controller beside its "Window" panel, which holds the slot grid (a
        /// scroll whose viewport shows four columns and three rows, the slot template with its
        /// grade frame, focus and selection marks in the grid), the category tabs with their
        /// labels and focus marks and a spare tab the game hides, the search field, the rarity
        /// order dropdown, the item's name, the empty state ("Empty": icon, label and hint) and
        /// the item's details ("Detail": rarity frame, icon, rarity and description).
        /// </summary>
        private static void BuildInventory(Transform hud, BootObjects boot)
        {
            GameObject root = HudViews.Path(hud, "Inventory").gameObject;
            root.SetActive(false);
            Transform window = HudViews.Path(root.transform, "Window");
            window.gameObject.AddComponent<Image>();
            ((RectTransform)window).sizeDelta = new Vector2(600f, 500f);

            ScrollRect scroll = HudViews.Add<ScrollRect>(window, "Scroll");
            scroll.viewport = (RectTransform)HudViews.Path(scroll.transform, "Viewport");
            scroll.viewport.sizeDelta = new Vector2(430f, 300f);
            GridLayoutGroup grid = HudViews.Add<GridLayoutGroup>(scroll.viewport, "Content");
            grid.cellSize = new Vector2(90f, 90f);
            grid.spacing = new Vector2(10f, 10f);
            grid.padding = new RectOffset(10, 10, 10, 10);
            scroll.content = (RectTransform)grid.transform;
            InventorySlotView slot = HudViews.Add<InventorySlotView>(grid.transform, "Slot");
            slot.gradeFrame = HudViews.Add<Image>(slot.transform, "GradeFrame");
            slot.count = HudViews.Add<TextMeshProUGUI>(slot.transform, "Count");
            slot.icon = HudViews.Add<Image>(slot.transform, "Icon");
            slot.focusState = Hidden(slot.transform, "Focus");
            slot.selectedState = Hidden(slot.transform, "Selected");

            InventoryPanelController view = root.AddComponent<InventoryPanelController>();
            view.panel = window.gameObject;
            view.scroll = scroll;
            view.template = slot;
            view.catalog = Resources.Load<SelroFen.Items.WorldItemCatalog>(SelroFen.Items.WorldItemCatalog.ResourcePath);
            view.allTab = HudViews.Button(window, "AllTab");
            view.consumableTab = HudViews.Button(window, "UsableTab");
            view.questTab = HudViews.Button(window, "QuestTab");
            view.feralisTab = HudViews.Button(window, "FeralisTab");
            Button[] tabs = { view.allTab, view.consumableTab, view.questTab, view.feralisTab };
            view.tabLabels = tabs.Select(tab => tab.GetComponentInChildren<TMP_Text>(true)).ToArray();
            view.tabFocus = tabs.Select(tab => HudViews.Path(tab.transform, "Focus").gameObject).ToArray();
            view.unusedTabs = new[] { HudViews.Button(window, "UnusedTab").gameObject };
            view.searchField = HudViews.Input(window, "Search");
            view.rarityOrder = HudViews.Add<TMP_Dropdown>(window, "RarityOrder");
            view.detailName = HudViews.Add<TextMeshProUGUI>(window, "DetailName");

            Transform empty = HudViews.Path(window, "Empty");
            view.emptyStateRoot = empty.gameObject;
            view.emptyIcon = HudViews.Add<Image>(empty, "Icon");
            view.emptyLabel = HudViews.Add<TextMeshProUGUI>(empty, "Label");
            view.emptyHint = HudViews.Add<TextMeshProUGUI>(empty, "Hint");
            Transform detail = HudViews.Path(window, "Detail");
            view.detailRoot = detail.gameObject;
            view.detailRarityFrame = HudViews.Add<Image>(detail, "RarityFrame");
            view.detailIcon = HudViews.Add<Image>(detail, "Icon");
            view.detailRarity = HudViews.Add<TextMeshProUGUI>(detail, "Rarity");
            view.detailDescription = HudViews.Add<TextMeshProUGUI>(detail, "Description");
            root.SetActive(true);
            boot.Inventory = view;
        }

        /// <summary>
        /// "Team": the Feralis manager, with the names FeralisTeamPanelController binds on it (its
        /// nickname field is "NicknameInput", its close button "Volver" and its preview "Frame"),
        /// the companion's name, species and instance id, the stats and specifications panels
        /// (shown while a Feralis is selected) with their section titles, the step buttons and
        /// "Leader" to bring the selected Feralis out. The manager's tabs are the list,
        /// information, skills and items. A page holds ten Feralis; a nickname holds at most 24
        /// characters, as the server takes it.
        /// </summary>
        private static void BuildTeam(Transform hud, BootObjects boot)
        {
            boot.FeralisManager = HudViews.Build<FeralisManagerView>(hud, view =>
            {
                view.gameObject.name = "Team";
                HudViews.FillArray(view, "rows", 10);
                HudViews.FillArray(view, "tabs", 4);
                view.tabLabels = view.tabs.Select(tab => tab.GetComponentInChildren<TMP_Text>(true)).ToArray();
                view.nickname.gameObject.name = "NicknameInput";
                view.nickname.characterLimit = 24;
                view.close.gameObject.name = "Volver";
                view.previewRoot.name = "Frame";
                view.detailRoots = new[] { StatsPanel(view.transform), SpecPanel(view.transform) };
                foreach (string title in new[] { "StatsTitle", "SpecTitle", "EvolutionsTitle" })
                    HudViews.Add<TextMeshProUGUI>(view.transform, title);
                HudViews.Add<TextMeshProUGUI>(view.transform, "NickNameText");
                HudViews.Add<TextMeshProUGUI>(view.transform, "SpecieText");
                HudViews.Add<TextMeshProUGUI>(view.transform, "InstanceId");
                Button[] steps = { view.close, HudViews.Button(view.transform, "Anterior", "Anterior"),
                    HudViews.Button(view.transform, "Siguiente", "Siguiente"), HudViews.Button(view.transform, "Leader", "Sacar") };
                // The panel writes its step buttons' wording into their "Text" child.
                foreach (Button step in steps) step.transform.Find("Label").name = "Text";
            });
            boot.TeamPanel = boot.FeralisManager.gameObject;
        }

        /// <summary>
        /// "StatsPanel": health, attack, defense and speed ("Hp", "At", "De", "Sp", each a "Title"
        /// and "Value"), their IVs ("HpIV".."SpIV", each a "Title", "Text" and "Slider"), the
        /// experience ("Exp": "ExpText", "ExpSlider"), "QualityTitle", and the level and active
        /// mark ("Level&MunbudActive": "LeveltTitle", "LeveltText", "ActiveMonbud/ActiveText").
        /// </summary>
        private static GameObject StatsPanel(Transform team)
        {
            Transform stats = HudViews.Path(team, "StatsPanel");
            foreach (string stat in new[] { "Hp", "At", "De", "Sp" })
            {
                HudViews.Add<TextMeshProUGUI>(stats, stat + "/Title");
                HudViews.Add<TextMeshProUGUI>(stats, stat + "/Value");
                HudViews.Add<TextMeshProUGUI>(stats, stat + "IV/Title");
                HudViews.Add<TextMeshProUGUI>(stats, stat + "IV/Text");
                HudViews.Add<Slider>(stats, stat + "IV/Slider");
            }
            HudViews.Add<TextMeshProUGUI>(stats, "Exp/ExpText");
            HudViews.Add<Slider>(stats, "Exp/ExpSlider");
            HudViews.Add<TextMeshProUGUI>(stats, "QualityTitle");
            HudViews.Add<TextMeshProUGUI>(stats, "Level&MunbudActive/LeveltTitle");
            HudViews.Add<TextMeshProUGUI>(stats, "Level&MunbudActive/LeveltText");
            HudViews.Add<TextMeshProUGUI>(stats, "Level&MunbudActive/ActiveMonbud/ActiveText");
            return stats.gameObject;
        }

        /// <summary>
        /// "SpecPanel": the overall quality ("Calidad": "Title", "Value") and the element, family,
        /// personality and stage badges (each a "Title" and "Icon"; family and stage a "Value").
        /// </summary>
        private static GameObject SpecPanel(Transform team)
        {
            Transform spec = HudViews.Path(team, "SpecPanel");
            HudViews.Add<TextMeshProUGUI>(spec, "Calidad/Title");
            HudViews.Add<TextMeshProUGUI>(spec, "Calidad/Value");
            foreach (string badge in new[] { "Element", "Family", "Personality", "Stage" })
            {
                HudViews.Add<TextMeshProUGUI>(spec, badge + "/Title");
                HudViews.Add<Image>(spec, badge + "/Icon");
            }
            HudViews.Add<TextMeshProUGUI>(spec, "Family/Value");
            HudViews.Add<TextMeshProUGUI>(spec, "Stage/Value");
            return spec.gameObject;
        }

        /// <summary>
        /// The tracked-mission banner ("MissionSelected/MissionContent", named as
        /// MissionHudController binds it) and the journal on "Mission", with the journal art.
        /// </summary>
        private static void BuildMissions(Transform hud, BootObjects boot)
        {
            Transform content = HudViews.Path(hud, "MissionSelected/MissionContent");
            boot.MissionBanner = HudViews.Path(hud, "MissionSelected").gameObject;
            boot.MissionTitle = HudViews.Add<TextMeshProUGUI>(content, "TextContainer/Title");
            boot.MissionObjective = HudViews.Add<TextMeshProUGUI>(content, "TextContainer/Text");
            boot.MissionProgress = HudViews.Add<TextMeshProUGUI>(content, "Container/Progress/Text");
            HudViews.Button(content, "Container/Guide", "Guia");

            boot.MissionJournal = HudViews.Build<MissionJournalView>(hud, view =>
            {
                view.gameObject.name = "Mission";
                SerializedFields.Set(view, "art", Resources.Load<MissionJournalCatalog>("Missions/MissionJournalCatalog"));
                HudViews.Keep(view, "filters", 3);
                JournalRow(SerializedFields.Get<GameObject>(view, "rowTemplate"));
                JournalRow(SerializedFields.Get<GameObject>(view, "objectiveTemplate"));
            });
        }

        /// <summary>A journal row template: a button with its "Title", "Meta" and "Icon"; it stays hidden.</summary>
        private static void JournalRow(GameObject template)
        {
            Image background = template.AddComponent<Image>();
            template.AddComponent<Button>().targetGraphic = background;
            HudViews.Add<TextMeshProUGUI>(template.transform, "Title");
            HudViews.Add<TextMeshProUGUI>(template.transform, "Meta");
            HudViews.Add<Image>(template.transform, "Icon");
            template.SetActive(false);
        }

        /// <summary>
        /// "MenuBar": the shortcut buttons for the inventory, the team, the map and the missions,
        /// each with its open mark ("Selected") and hover visual ("Hover"), and the shortcut
        /// "Tooltip" (title, body and key) with the area it keeps clear of; the respawn panel and
        /// the loading screen block the bar while they show.
        /// </summary>
        private static void BuildMenuBar(Transform hud, BootObjects boot)
        {
            GameObject bar = HudViews.Path(hud, "MenuBar").gameObject;
            bar.SetActive(false);
            MenuShortcutBar shortcuts = bar.AddComponent<MenuShortcutBar>();
            shortcuts.barGroup = bar.AddComponent<CanvasGroup>();
            shortcuts.inventoryPanel = boot.Inventory.panel;
            shortcuts.feralisPanel = boot.TeamPanel;
            shortcuts.mapPanel = boot.MapPanel;
            shortcuts.missionsPanel = boot.MissionJournal.gameObject;
            shortcuts.blockingPanels = new[] { boot.RespawnPanel, boot.LoadingScreen };
            Transform tooltip = HudViews.Path(bar.transform, "Tooltip");
            shortcuts.tooltipRect = (RectTransform)tooltip;
            shortcuts.tooltipGroup = tooltip.gameObject.AddComponent<CanvasGroup>();
            shortcuts.tooltipTitle = HudViews.Add<TextMeshProUGUI>(tooltip, "Title");
            shortcuts.tooltipBody = HudViews.Add<TextMeshProUGUI>(tooltip, "Body");
            shortcuts.tooltipKey = HudViews.Add<TextMeshProUGUI>(tooltip, "Key");
            shortcuts.tooltipClearance = (RectTransform)HudViews.Path(bar.transform, "TooltipClearance");
            shortcuts.shortcuts = new[]
            {
                Shortcut(bar.transform, HudMenu.Inventory, "Inventario"),
                Shortcut(bar.transform, HudMenu.Feralis, "Feralis"),
                Shortcut(bar.transform, HudMenu.Map, "Mapa"),
                Shortcut(bar.transform, HudMenu.Missions, "Misiones")
            };
            bar.SetActive(true);
            boot.MenuShortcutBar = shortcuts;
        }

        private static MenuShortcutButton Shortcut(Transform bar, HudMenu menu, string label)
        {
            Button button = HudViews.Button(bar, menu.ToString(), label);
            MenuShortcutButton shortcut = button.gameObject.AddComponent<MenuShortcutButton>();
            shortcut.menu = menu;
            shortcut.button = button;
            shortcut.selectedIndicator = Hidden(button.transform, "Selected");
            shortcut.hoverVisual = (RectTransform)HudViews.Path(button.transform, "Hover");
            return shortcut;
        }

        /// <summary>A hidden object at path under root, for a mark the game shows.</summary>
        private static GameObject Hidden(Transform root, string path)
        {
            GameObject mark = HudViews.Path(root, path).gameObject;
            mark.SetActive(false);
            return mark;
        }

        /// <summary>
        /// The open and talk prompts ("Interactions/Open", "Interactions/Talk"), hidden until an
        /// item or NPC is near, and "NpcInteraction": the dialogue ("Normal/Chat/Text" with its
        /// "Button_Next", the NPC's portrait "Normal/Image_Character", and "Buttons/Next",
        /// "Buttons/Skip" and "Buttons/Close") and the Feralis converter on the same panel, four
        /// species to a page, which hides the dialogue while it shows.
        /// </summary>
        private static void BuildNpcInteraction(Transform hud, BootObjects boot)
        {
            boot.OpenPrompt = HudViews.Button(hud, "Interactions/Open", "Abrir");
            boot.OpenPrompt.gameObject.SetActive(false);
            boot.TalkPrompt = HudViews.Button(hud, "Interactions/Talk", "Hablar");
            boot.TalkPrompt.gameObject.SetActive(false);

            boot.Converter = HudViews.Build<FeralisConverterPanel>(hud, view =>
            {
                view.gameObject.name = "NpcInteraction";
                HudViews.FillArray(view, "rows", 4);
                HudViews.Add<TextMeshProUGUI>(view.transform, "Normal/Chat/Text");
                HudViews.Button(view.transform, "Normal/Chat/Button_Next");
                HudViews.Add<Image>(view.transform, "Normal/Image_Character");
                boot.NpcNext = HudViews.Button(view.transform, "Buttons/Next", "Siguiente");
                boot.NpcSkip = HudViews.Button(view.transform, "Buttons/Skip", "Saltar");
                boot.NpcClose = HudViews.Button(view.transform, "Buttons/Close", "Cerrar");
                view.dialogueObjects = new[] { view.transform.Find("Normal").gameObject, boot.NpcNext.gameObject, boot.NpcSkip.gameObject };
            });
            boot.NpcPanel = boot.Converter.gameObject;
        }

        /// <summary>
        /// The challenge boards at the sizes the challenges deal: sixteen memory cards (eight
        /// pairs), sixteen puzzle tiles (the treasure grid) with four answer choices, and the three
        /// rock-paper-scissors signs; the boards' own art (a face-down tile, a beacon, the treasure,
        /// the keeper's hidden sign) is blank placeholders.
        /// </summary>
        private static void BoardsAtFullSize(NpcChallengeView view)
        {
            HudViews.Keep(view, "cards", 0);
            HudViews.FillArray(view, "cards", 16);
            HudViews.Keep(view.puzzleBoard, "tiles", 0);
            HudViews.FillArray(view.puzzleBoard, "tiles", 16);
            HudViews.Keep(view.puzzleBoard, "choices", 4);
            HudViews.Keep(view.rpsBoard, "choices", 3);
            HudViews.Keep(view.rpsBoard, "choiceLabels", 3);
            view.puzzleBoard.hidden = HudViews.Blank("Puzzle_Hidden");
            view.puzzleBoard.beacon = HudViews.Blank("Puzzle_Beacon");
            view.puzzleBoard.treasure = HudViews.Blank("Puzzle_Treasure");
            view.rpsBoard.hidden = HudViews.Blank("Rps_Hidden");
        }

        /// <summary>
        /// The domain arena's entry prompt with its "Text", and its reward cards, each a
        /// DomainRewardCard that previews its reward when hovered.
        /// </summary>
        private static void PromptAndRewardCards(DomainArenaView view)
        {
            view.panel.AddComponent<CanvasGroup>();
            HudViews.Add<TextMeshProUGUI>(view.entryPrompt.transform, "Text");
            for (int i = 0; i < view.rewardCards.Length; i++)
            {
                DomainRewardCard card = view.rewardCards[i].gameObject.AddComponent<DomainRewardCard>();
                card.view = view;
                card.index = i;
            }
        }

        /// <summary>
        /// "ChestRewards": the reward tooltip's panel with its title, subtitle, footer, close
        /// button, the bar that shows how long it stays, the empty-chest message and the reward
        /// list, whose row template ("Visual" with "IconFrame/Icon", "IconFrame/Fallback", "Name"
        /// and "Quantity") each reward is copied from.
        /// </summary>
        private static ChestRewardTooltip BuildChestRewards(Transform hud)
        {
            GameObject root = HudViews.Path(hud, "ChestRewards").gameObject;
            root.SetActive(false);
            ChestRewardTooltip tooltip = root.AddComponent<ChestRewardTooltip>();
            tooltip.panel = (RectTransform)HudViews.Add<Image>(root.transform, "Panel").transform;
            tooltip.panel.sizeDelta = new Vector2(320f, 300f);
            tooltip.panelGroup = tooltip.panel.gameObject.AddComponent<CanvasGroup>();
            tooltip.title = HudViews.Add<TextMeshProUGUI>(tooltip.panel, "Title");
            tooltip.subtitle = HudViews.Add<TextMeshProUGUI>(tooltip.panel, "Subtitle");
            tooltip.footer = HudViews.Add<TextMeshProUGUI>(tooltip.panel, "Footer");
            tooltip.closeButton = HudViews.Button(tooltip.panel, "Close");
            tooltip.lifetimeFill = HudViews.Add<Image>(tooltip.panel, "Lifetime");
            tooltip.emptyMessage = HudViews.Add<TextMeshProUGUI>(tooltip.panel, "Empty");
            tooltip.scroll = HudViews.Add<ScrollRect>(tooltip.panel, "Scroll");
            tooltip.scroll.content = (RectTransform)HudViews.Path(tooltip.scroll.transform, "Content");
            tooltip.rowTemplate = (RectTransform)HudViews.Path(tooltip.scroll.content, "RowTemplate");
            Transform visual = HudViews.Add<CanvasGroup>(tooltip.rowTemplate, "Visual").transform;
            HudViews.Add<Image>(visual, "IconFrame");
            HudViews.Add<Image>(visual, "IconFrame/Icon");
            HudViews.Add<TextMeshProUGUI>(visual, "IconFrame/Fallback");
            HudViews.Add<TextMeshProUGUI>(visual, "Name");
            HudViews.Add<TextMeshProUGUI>(visual, "Quantity");
            root.SetActive(true);
            return tooltip;
        }
    }
}
