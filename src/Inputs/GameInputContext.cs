/*
 * Tracks which UI panels are open and collapses them into one input profile that other code checks
 * before acting on input. Each panel flag is set through its own setter. Most setters record the
 * profile first and raise Changed only when the recomputed profile differs. The settings request
 * events let code ask for settings without holding a reference to the settings view. World
 * selection and subsystem registration reset the state.
 */
using System;
using UnityEngine;

namespace SelroFen.Inputs
{
    public static class GameInputContext
    {
        /// <summary>
        /// Several flags can be true together; Current resolves them by priority, and
        /// HasOtherMenuOpen reads them individually.
        /// </summary>
        static bool _teamPanelOpen, _mapPanelOpen, _missionPanelOpen;
        static bool _npcInteractionOpen, _settingsPanelOpen, _textEntryActive;
        static bool _inventoryPanelOpen, _areaTransferOpen, _helpPanelOpen;
        static bool _rewardsPanelOpen, _tamerPanelOpen, _challengePanelOpen;
        static bool _glossaryPanelOpen, _duelPanelOpen, _achievementsPanelOpen;
        static bool _socialPanelOpen;
        public static event Action<GameInputProfile> Changed;
        public static event Action SettingsOpenRequested;
        public static event Action SettingsCloseRequested;
        /// <summary>
        /// The first true flag in this chain wins, so with the map and social panels both open the
        /// profile is SocialPanel until social closes. Inventory has no profile, so an open
        /// inventory still reads as Gameplay.
        /// </summary>
        public static GameInputProfile Current =>
            _socialPanelOpen ? GameInputProfile.SocialPanel :
            _achievementsPanelOpen ? GameInputProfile.AchievementsPanel :
            _duelPanelOpen ? GameInputProfile.DuelPanel :
            _glossaryPanelOpen ? GameInputProfile.GlossaryPanel :
            _helpPanelOpen ? GameInputProfile.HelpPanel :
            _areaTransferOpen ? GameInputProfile.AreaTransfer :
            _challengePanelOpen ? GameInputProfile.ChallengePanel :
            _tamerPanelOpen ? GameInputProfile.TamerPanel :
            _rewardsPanelOpen ? GameInputProfile.RewardsPanel :
            _textEntryActive ? GameInputProfile.TextEntry :
            _npcInteractionOpen ? GameInputProfile.NpcInteraction :
            _teamPanelOpen ? GameInputProfile.TeamPanel :
            _mapPanelOpen ? GameInputProfile.MapPanel :
            _missionPanelOpen ? GameInputProfile.MissionPanel :
            _settingsPanelOpen ? GameInputProfile.SettingsPanel : GameInputProfile.Gameplay;
        /// <summary>
        /// Exact equality: when a higher-priority panel is open, a check for a lower profile fails
        /// even if that panel is also open.
        /// </summary>
        public static bool Allows(GameInputProfile profile) => Current == profile;
        public static bool BlocksGameplay => Current != GameInputProfile.Gameplay;
        public static bool IsNpcInteractionOpen => _npcInteractionOpen;
        public static bool IsInventoryPanelOpen => _inventoryPanelOpen;
        /// <summary>
        /// Counts only the listed menus; text entry, NPC interaction and the inventory are left out
        /// of this test.
        /// </summary>
        public static bool HasOtherMenuOpen =>
            _socialPanelOpen || _teamPanelOpen || _mapPanelOpen || _missionPanelOpen || _settingsPanelOpen ||
            _areaTransferOpen || _helpPanelOpen || _rewardsPanelOpen || _tamerPanelOpen ||
            _challengePanelOpen || _glossaryPanelOpen || _duelPanelOpen || _achievementsPanelOpen;
        /// <summary>
        /// Each setter snapshots Current before changing its flag so NotifyIfChanged can compare.
        /// Closing a panel hidden under a higher-priority one leaves the profile unchanged and
        /// raises no event.
        /// </summary>
        public static void SetAchievementsPanelOpen(bool open) { var previous = Current; _achievementsPanelOpen = open; NotifyIfChanged(previous); }
        public static void SetSocialPanelOpen(bool open) { var previous = Current; _socialPanelOpen = open; NotifyIfChanged(previous); }
        public static void SetDuelPanelOpen(bool open) { var previous = Current; _duelPanelOpen = open; NotifyIfChanged(previous); }
        public static void SetGlossaryPanelOpen(bool open) { var previous = Current; _glossaryPanelOpen = open; NotifyIfChanged(previous); }
        public static void SetChallengePanelOpen(bool open) { var previous = Current; _challengePanelOpen = open; NotifyIfChanged(previous); }
        public static void SetTamerPanelOpen(bool open) { var previous = Current; _tamerPanelOpen = open; NotifyIfChanged(previous); }
        public static void SetRewardsPanelOpen(bool open) { var previous = Current; _rewardsPanelOpen = open; NotifyIfChanged(previous); }
        public static void SetHelpPanelOpen(bool open) { var previous = Current; _helpPanelOpen = open; NotifyIfChanged(previous); }
        public static void SetAreaTransferOpen(bool open) { var previous = Current; _areaTransferOpen = open; NotifyIfChanged(previous); }
        public static void SetTeamPanelOpen(bool open) { var previous = Current; _teamPanelOpen = open; NotifyIfChanged(previous); }
        /// <summary>
        /// The inventory flag does not affect Current, so this setter never raises Changed.
        /// </summary>
        public static void SetInventoryPanelOpen(bool open) { _inventoryPanelOpen = open; }
        public static void SetTextEntryActive(bool active) { var previous = Current; _textEntryActive = active; NotifyIfChanged(previous); }
        public static void SetMapPanelOpen(bool open) { var previous = Current; _mapPanelOpen = open; NotifyIfChanged(previous); }
        public static void SetMissionPanelOpen(bool open) { var previous = Current; _missionPanelOpen = open; NotifyIfChanged(previous); }
        public static void SetNpcInteractionOpen(bool open) { var previous = Current; _npcInteractionOpen = open; NotifyIfChanged(previous); }
        public static void SetSettingsPanelOpen(bool open) { var previous = Current; _settingsPanelOpen = open; NotifyIfChanged(previous); }
        /// <summary>
        /// Only fires from plain gameplay, so a settings request while any profiled panel is open
        /// is ignored.
        /// </summary>
        public static void RequestSettingsOpen()
        {
            if (Allows(GameInputProfile.Gameplay))
                SettingsOpenRequested?.Invoke();
        }
        public static void RequestSettingsClose() => SettingsCloseRequested?.Invoke();
        /// <summary>
        /// Asks each known view to close before clearing flags. It then forces AreaTransfer on and
        /// raises Changed once, against the profile that held before any of these calls. This
        /// method does not clear the social, achievements, duel, glossary or help flags itself.
        /// Those rank above AreaTransfer, so any of them still set keeps the profile above it.
        /// </summary>
        public static void ResetForWorldSelection()
        {
            var previous = Current;
            SelroFen.UI.AchievementView.Instance?.Close();
            SelroFen.UI.SocialView.Instance?.Close();
            SelroFen.UI.PlayerInteractionView.Instance?.ResetView();
            SelroFen.UI.AdventureGlossaryView.Instance?.Close(false);
            SelroFen.UI.TutorialCoordinator.Instance?.Close();
            SelroFen.UI.NpcChallengeView.Instance?.ForceClose();
            SelroFen.UI.TamerSelectionView.Instance?.ForceClose();
            SelroFen.UI.ProgressRewardsView.Instance?.Close();
            RequestSettingsClose();
            SelroFen.UI.FeralisTeamPanelController.Instance?.Hide();
            SelroFen.UI.MinimapController.Instance?.CloseFullMap();
            SelroFen.Missions.MissionHudController.HideMissionPanel();
            UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(null);
            // Clears these flags directly in case the view calls above did not.
            _missionPanelOpen = _mapPanelOpen = _teamPanelOpen = false;
            _textEntryActive = _settingsPanelOpen = _npcInteractionOpen = false;
            _areaTransferOpen = true;
            NotifyIfChanged(previous);
        }
        /// <summary>
        /// Clears every flag and drops all event subscribers at subsystem registration, so handlers
        /// from a previous run are not invoked.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            _teamPanelOpen = _mapPanelOpen = _missionPanelOpen = false;
            _npcInteractionOpen = _settingsPanelOpen = _textEntryActive = _inventoryPanelOpen = _areaTransferOpen = _helpPanelOpen = false;
            _rewardsPanelOpen = _tamerPanelOpen = _challengePanelOpen = false;
            _glossaryPanelOpen = _duelPanelOpen = _achievementsPanelOpen = false;
            _socialPanelOpen = false;
            Changed = null;
            SettingsOpenRequested = null;
            SettingsCloseRequested = null;
        }
        static void NotifyIfChanged(GameInputProfile previous)
        {
            if (Current != previous) Changed?.Invoke(Current);
        }
    }
}
