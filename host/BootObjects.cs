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

        // Items, missions and NPCs (ItemsAndNpcHud).

        // Players together, progress and settings (PlayersAndSettingsHud).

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
