using System.Linq;
using SelroFen.Missions;
using SelroFen.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SelroFen.Host
{
    /// <summary>
    /// The gameplay HUD's views and named objects for: Items, missions and NPCs (jobs 9-16): the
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
            boot.DomainArena = HudViews.Build<DomainArenaView>(hud, view => view.panel.AddComponent<CanvasGroup>());
        }

        /// <summary>
        /// "Inventory": the controller beside its "Window" panel, which holds the slot grid (a
        /// scroll whose viewport shows four columns and three rows, the slot template in the grid),
        /// the category tabs with their labels, the search field and the item's name.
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
            slot.count = HudViews.Add<TextMeshProUGUI>(slot.transform, "Count");
            slot.icon = HudViews.Add<Image>(slot.transform, "Icon");

            InventoryPanelController view = root.AddComponent<InventoryPanelController>();
            view.panel = window.gameObject;
            view.scroll = scroll;
            view.template = slot;
            view.catalog = Resources.Load<SelroFen.Items.WorldItemCatalog>(SelroFen.Items.WorldItemCatalog.ResourcePath);
            view.allTab = HudViews.Button(window, "AllTab");
            view.consumableTab = HudViews.Button(window, "UsableTab");
            view.questTab = HudViews.Button(window, "QuestTab");
            view.feralisTab = HudViews.Button(window, "FeralisTab");
            view.tabLabels = new[] { view.allTab, view.consumableTab, view.questTab, view.feralisTab }
                .Select(tab => tab.GetComponentInChildren<TMP_Text>(true)).ToArray();
            view.searchField = HudViews.Input(window, "Search");
            view.detailName = HudViews.Add<TextMeshProUGUI>(window, "DetailName");
            root.SetActive(true);
            boot.Inventory = view;
        }

        /// <summary>
        /// "Team": the Feralis manager, with the names FeralisTeamPanelController binds on it (its
        /// nickname field is "NicknameInput" and its close button "Volver"), the companion's name
        /// and species, the step buttons and "Leader" to bring the selected Feralis out. A page
        /// holds ten Feralis; a nickname holds at most 24 characters, as the server takes it.
        /// </summary>
        private static void BuildTeam(Transform hud, BootObjects boot)
        {
            boot.FeralisManager = HudViews.Build<FeralisManagerView>(hud, view =>
            {
                view.gameObject.name = "Team";
                HudViews.FillArray(view, "rows", 10);
                view.nickname.gameObject.name = "NicknameInput";
                view.nickname.characterLimit = 24;
                view.close.gameObject.name = "Volver";
                HudViews.Add<TextMeshProUGUI>(view.transform, "NickNameText");
                HudViews.Add<TextMeshProUGUI>(view.transform, "SpecieText");
                HudViews.Button(view.transform, "Anterior", "Anterior");
                HudViews.Button(view.transform, "Siguiente", "Siguiente");
                HudViews.Button(view.transform, "Leader", "Sacar");
            });
            boot.TeamPanel = boot.FeralisManager.gameObject;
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

        /// <summary>"MenuBar": the shortcut buttons for the inventory, the team, the map and the missions.</summary>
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
            return shortcut;
        }

        /// <summary>
        /// The open and talk prompts ("Interactions/Open", "Interactions/Talk"), hidden until an
        /// item or NPC is near, and "NpcInteraction": the dialogue ("Normal/Chat/Text" with
        /// "Buttons/Next" and "Buttons/Close") and the Feralis converter on the same panel, four
        /// species to a page.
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
                boot.NpcNext = HudViews.Button(view.transform, "Buttons/Next", "Siguiente");
                boot.NpcClose = HudViews.Button(view.transform, "Buttons/Close", "Cerrar");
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
        /// "ChestRewards": the reward tooltip's panel with its title, empty-chest message and the
        /// reward list, whose row template ("Visual" with "IconFrame/Icon", "IconFrame/Fallback",
        /// "Name" and "Quantity") each reward is copied from.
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
