using UnityEngine;
using UnityEngine.InputSystem;

namespace SelroFen.Inputs
{
    /// <summary>
    /// The early execution order lets this component run ahead of components with the default
    /// order.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    sealed class GameInputRouter : MonoBehaviour
    {
        static GameInputRouter _instance;
        InputAction _missionAction, _cancelAction, _inventoryAction;
        /// <summary>
        /// Batch mode, or an existing live instance, skips creating another router.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            // The implicit Unity bool check treats a destroyed router as absent.
            if (Application.isBatchMode || _instance) return;
            var router = new GameObject("GameInputRouter");
            DontDestroyOnLoad(router);
            _instance = router.AddComponent<GameInputRouter>();
        }
        /// <summary>
        /// Actions are created in code with fixed keyboard bindings and enabled at once, so no
        /// input asset is involved.
        /// </summary>
        void Awake()
        {
            _missionAction = new InputAction("ToggleMissionPanel", binding: "<Keyboard>/j");
            _cancelAction = new InputAction("CancelCurrentUi", binding: "<Keyboard>/escape");
            _inventoryAction = new InputAction("ToggleInventory", binding: "<Keyboard>/i");
            _inventoryAction.performed += OnInventoryPerformed;
            _inventoryAction.Enable();
            _missionAction.performed += OnMissionPerformed;
            _cancelAction.performed += OnCancelPerformed;
            _missionAction.Enable();
            _cancelAction.Enable();
        }
        void OnDestroy()
        {
            _inventoryAction?.Dispose();
            if (_missionAction != null) { _missionAction.performed -= OnMissionPerformed; _missionAction.Dispose(); }
            if (_cancelAction != null) { _cancelAction.performed -= OnCancelPerformed; _cancelAction.Dispose(); }
            if (_instance == this) _instance = null;
        }
        /// <summary>
        /// J opens missions from plain gameplay and closes them only when missions is the active
        /// profile; while chat is typing it does nothing.
        /// </summary>
        static void OnMissionPerformed(InputAction.CallbackContext context)
        {
            if (SelroFen.UI.ChatService.IsTyping) return;
            if (GameInputContext.Allows(GameInputProfile.Gameplay)) SelroFen.Missions.MissionHudController.ShowMissionPanel();
            else if (GameInputContext.Allows(GameInputProfile.MissionPanel)) SelroFen.Missions.MissionHudController.HideMissionPanel();
        }
        /// <summary>
        /// Inventory toggles only in plain gameplay and not while chat is typing.
        /// </summary>
        static void OnInventoryPerformed(InputAction.CallbackContext context)
        {
            if (SelroFen.UI.ChatService.IsTyping || !GameInputContext.Allows(GameInputProfile.Gameplay)) return;
            SelroFen.UI.InventoryPanelController.Instance?.Toggle();
        }
        /// <summary>
        /// Each profile closes only its own panel, so one press removes the highest-priority panel
        /// and the next press reaches the one beneath.
        /// </summary>
        static void OnCancelPerformed(InputAction.CallbackContext context)
        {
            switch (GameInputContext.Current)
            {
                case GameInputProfile.SocialPanel: SelroFen.UI.SocialView.Instance?.Close(); break;
                case GameInputProfile.AchievementsPanel: SelroFen.UI.AchievementView.Instance?.Close(); break;
                case GameInputProfile.DuelPanel: SelroFen.UI.PlayerInteractionView.Instance?.Dismiss(); break;
                case GameInputProfile.GlossaryPanel: SelroFen.UI.AdventureGlossaryView.Instance?.Close(); break;
                case GameInputProfile.ChallengePanel: SelroFen.UI.NpcChallengeView.Instance?.RequestClose(); break;
                case GameInputProfile.TamerPanel: SelroFen.UI.TamerSelectionView.Instance?.Close(); break;
                case GameInputProfile.RewardsPanel: SelroFen.UI.ProgressRewardsView.Instance?.Close(); break;
                case GameInputProfile.HelpPanel: SelroFen.UI.TutorialCoordinator.Instance?.Close(); break;
                case GameInputProfile.Gameplay:
                    // In gameplay an open inventory is hidden first; the next press, with it
                    // closed, requests settings.
                    if (GameInputContext.IsInventoryPanelOpen) { SelroFen.UI.InventoryPanelController.Instance?.Hide(); break; }
                    GameInputContext.RequestSettingsOpen();
                    break;
                case GameInputProfile.TextEntry:
                    UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(null);
                    GameInputContext.SetTextEntryActive(false);
                    break;
                case GameInputProfile.NpcInteraction: SelroFen.UI.NpcInteractionController.Instance?.SkipDialogue(); break;
                case GameInputProfile.TeamPanel: SelroFen.UI.FeralisTeamPanelController.Instance?.Hide(); break;
                case GameInputProfile.MapPanel: SelroFen.UI.MinimapController.Instance?.CloseFullMap(); break;
                case GameInputProfile.MissionPanel: SelroFen.Missions.MissionHudController.HideMissionPanel(); break;
                // Besides asking the settings view to close, the flag is cleared here so the
                // profile leaves SettingsPanel.
                case GameInputProfile.SettingsPanel:
                    GameInputContext.RequestSettingsClose();
                    GameInputContext.SetSettingsPanelOpen(false);
                    break;
                // Profiles without a case, such as AreaTransfer, land here. RequestSettingsOpen
                // then does nothing because the profile is not Gameplay.
                default:
                    GameInputContext.RequestSettingsOpen();
                    break;
            }
        }
        /// <summary>
        /// Clears the instance reference at subsystem registration so Install creates a new router.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { _instance = null; }
    }
}
