using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting.Tugboat;
using SelroFen.Auth;
using SelroFen.Config;
using SelroFen.Core;
using SelroFen.Networking;
using SelroFen.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SelroFen.Host
{
    /// <summary>
    /// The objects of the boot scene as BootScene.Build made them, so the host and tests reach
    /// them without searching. Every field is set, in batch mode too: the scene is the same for
    /// the dedicated server and the client, and the game itself turns the presentation off in
    /// batch mode.
    /// </summary>
    public sealed class BootObjects
    {
        // Networking: the NetworkManager object, and the bootstrap object that holds the server
        // and client settings.
        public NetworkManager NetworkManager;
        public Tugboat Transport;
        public WorldConfigLoader ConfigLoader;
        public ShardManager ShardManager;
        public ServerBootstrap ServerBootstrap;
        public ClientBootstrap ClientBootstrap;

        /// <summary>The player prefab template ServerBootstrap spawns copies of (outside every scene).</summary>
        public NetworkObject PlayerPrefab;

        // Presentation the scene holds: event system, main camera and the UI canvas.
        public EventSystem EventSystem;
        public Camera MainCamera;
        public Canvas Canvas;

        // The login flow, on the canvas object.
        public LoginController LoginController;
        public LocalGameSession LocalGameSession;
        public LogoutOnQuit LogoutOnQuit;
        public AuthHeartbeat AuthHeartbeat;

        // The login panel ("LoginRoot") and what is in it.
        public GameObject LoginPanel;
        public GameStartScreen StartScreen;
        public Button ContinueButton;
        public TMP_InputField UsernameInput;
        public TMP_InputField PasswordInput;
        public Toggle RememberToggle;
        public Button LoginButton;
        public TMP_Text StatusText;
        public LoginFeedback LoginFeedback;
        public GameObject ErrorBanner;
        public TMP_Text ErrorMessage;
        public TMP_Text UsernameError;
        public TMP_Text PasswordError;

        // The gameplay HUD root ("GameplayHud") with its disconnect button.
        public GameObject GameplayHud;
        public Button LogoutButton;

        // The minimap corner ("GameplayHud/MiniMap"), the full map panel ("GameplayHud/Map") with
        // its map action menu, and the world atlas (MapHud).
        public GameObject MiniMap;
        public GameObject MapPanel;
        public MapActionMenu MapActionMenu;
        public WorldAtlasView WorldAtlas;

        // Combat, companion and travel (CombatAndTravelHud).
        public TMP_Text TamerLevel;
        public Button[] FeralisSlots;
        public Slider[] FeralisSlotHealth;
        public GameObject TargetPanel;
        public TMP_Text TargetSpecies;
        public TMP_Text TargetHealth;
        public GameObject RespawnPanel;
        public Button RespawnButton;
        public LevelUpCelebration LevelUpBanner;
        public GameObject TravelPrompt;
        public CurrentShardHud ShardHud;
        public SelroFen.Gameplay.ChannelSwitchService ChannelSwitch;
        public Button[] ChannelButtons;
        public GameObject LoadingScreen;
        public TMP_Text LoadingStatus;

        // Items, missions and NPCs (ItemsAndNpcHud).
        public InventoryPanelController Inventory;
        public MenuShortcutBar MenuShortcutBar;
        public GameObject TeamPanel;
        public FeralisManagerView FeralisManager;
        public Button OpenPrompt;
        public Button TalkPrompt;
        public GameObject NpcPanel;
        public Button NpcNext;
        public Button NpcSkip;
        public Button NpcClose;
        public FeralisConverterPanel Converter;
        public NpcChallengeView NpcChallenge;
        public DomainArenaView DomainArena;
        public MissionJournalView MissionJournal;
        public GameObject MissionBanner;
        public TMP_Text MissionTitle;
        public TMP_Text MissionObjective;
        public TMP_Text MissionProgress;
        public ChestRewardTooltip ChestRewards;

        // Players together, progress and settings (PlayersAndSettingsHud).
        public PlayerInteractionView PlayerInteraction;
        public SocialView Social;
        public SocialInvitationToast SocialToast;
        public TamerSelectionView TamerSelection;
        public MarketView Market;
        public ProgressRewardsView Rewards;
        public AchievementView Achievements;
        // The chat ("GameplayHud/Chat"): the object holding its message lines, its input and send button.
        public GameObject Chat;
        public Transform ChatMessages;
        public TMP_InputField ChatInput;
        public Button ChatSend;
        // On the canvas: the audio service (a root object), settings window, tutorial and glossary;
        // the language picker is on the login panel.
        public SelroFen.Audio.FeralisAudioService AudioService;
        public SelroFen.Audio.FeralisAudioSettingsView Settings;
        public FeralisGraphicsSettingsView GraphicsSettings;
        public SelroFen.Localization.LanguageSelector LanguageSelector;
        public TutorialCoordinator Tutorial;
        public AdventureGlossaryView Glossary;

        // The local world menu ("LocalWorldMenu") and its fields.
        public LocalWorldMenuView WorldMenu;
        public TMP_InputField WorldNameInput;
        public TMP_InputField AddressInput;
        public TMP_InputField PortInput;
        public TMP_InputField CapacityInput;
        public TMP_InputField PlayerNameInput;
        public Toggle AllowGuestsToggle;
        public Button CreateButton;
        public Button JoinButton;
        public Button RefreshButton;
        public Button PreviousButton;
        public Button NextButton;
        public Button WorldMenuLogoutButton;
        public Button CancelButton;
        public Button AdvancedButton;
        public Button[] WorldRows;
        public TMP_Text[] WorldLabels;
        public TMP_Text WorldMenuStatus;
        public TMP_Text WorldMenuPage;
    }
}
