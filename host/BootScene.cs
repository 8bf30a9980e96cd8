using FishNet.Component.Transforming;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Observing;
using FishNet.Transporting.Tugboat;
using SelroFen.Auth;
using SelroFen.Config;
using SelroFen.Core;
using SelroFen.Interest;
using SelroFen.Networking;
using SelroFen.UI;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SelroFen.Host
{
    /// <summary>
    /// Builds in code what the game's boot scene ("Bootstrap", build index 0) holds, with the
    /// serialized fields set as the scene sets them. Objects are made inactive, wired, and then
    /// woken together, so every Awake sees a fully wired scene as it does when Unity loads one.
    /// </summary>
    public static class BootScene
    {
        /// <summary>The boot scene's name; the game looks for its main camera in this scene.</summary>
        public const string SceneName = "Bootstrap";

        /// <summary>Rows of saved worlds the local world menu shows per page.</summary>
        public const int WorldRowCount = 3;

        /// <summary>The LoginController's place in the project's script execution order.</summary>
        public const int LoginOrder = 1000;

        /// <summary>
        /// Makes the boot scene the active scene and builds its objects in it. The world config
        /// is the one shipped in StreamingAssets (GameHost.ReadShippedWorldConfig); it gives the
        /// client's default port as the scene's inspector holds it.
        /// </summary>
        public static BootObjects Build(WorldConfig shippedWorld)
        {
            OpenBootScene();
            // The project orders the login flow after the scene's other scripts, so the views
            // on GameplayHud (saved active) wake with the scene before the LoginController hides it.
            PlayerLoop.SetExecutionOrder(typeof(LoginController), LoginOrder);

            BootObjects boot = new BootObjects();

            GameObject networkRoot = NewRoot("NetworkManager");
            GameObject eventSystemRoot = NewRoot("EventSystem");
            GameObject cameraRoot = NewRoot("Main Camera");
            // Every Canvas has a RectTransform; the map's tooltip sizes itself against it.
            GameObject canvasRoot = NewRoot("Canvas");
            canvasRoot.AddComponent<RectTransform>();
            GameObject bootstrapRoot = NewRoot("Bootstrap");

            BuildNetworkManager(networkRoot, boot);
            boot.EventSystem = eventSystemRoot.AddComponent<EventSystem>();
            BuildMainCamera(cameraRoot, boot);
            BuildPlayerPrefab(boot);
            BuildBootstrap(bootstrapRoot, shippedWorld, boot);
            BuildCanvas(canvasRoot, shippedWorld, boot);

            // NetworkManager first (as its execution order asks), then the presentation, then
            // the bootstrap object: ServerBootstrap.Awake looks for canvases and cameras to turn
            // off in batch mode, so they must already be awake and active when it runs.
            networkRoot.SetActive(true);
            eventSystemRoot.SetActive(true);
            cameraRoot.SetActive(true);
            canvasRoot.SetActive(true);
            bootstrapRoot.SetActive(true);

            return boot;
        }

        /// <summary>
        /// The player starts in its first build scene. The stand-in starts in an empty scene of
        /// its own, so the boot scene is made, made active, and the stand-in's scene unloaded
        /// (that finishes at the start of the next frame).
        /// </summary>
        private static void OpenBootScene()
        {
            Scene initial = SceneManager.GetActiveScene();
            if (initial.name == SceneName)
                return;

            Scene boot = SceneManager.GetSceneByName(SceneName);
            if (!boot.IsValid())
                boot = SceneManager.CreateScene(SceneName);

            SceneManager.SetActiveScene(boot);

            if (initial.IsValid() && initial != boot && initial.GetRootGameObjects().Length == 0)
                SceneManager.UnloadSceneAsync(initial);
        }

        private static void BuildNetworkManager(GameObject root, BootObjects boot)
        {
            // The transport sits on the NetworkManager's object, so the NetworkManager takes it
            // instead of adding a default one.
            boot.Transport = root.AddComponent<Tugboat>();
            boot.NetworkManager = root.AddComponent<NetworkManager>();
        }

        private static void BuildMainCamera(GameObject root, BootObjects boot)
        {
            root.tag = "MainCamera";
            root.transform.position = new Vector3(0f, 10f, -12f);
            root.transform.rotation = Quaternion.Euler(40f, 0f, 0f);
            boot.MainCamera = root.AddComponent<Camera>();
            root.AddComponent<AudioListener>();
        }

        /// <summary>
        /// The player prefab: a networked object with a NavMesh agent, a collider (so triggers
        /// see the player), the shard interest condition and the player controller.
        /// </summary>
        private static void BuildPlayerPrefab(BootObjects boot)
        {
            GameObject prefab = PlayerLoop.CreatePrefab("Player");
            boot.PlayerPrefab = prefab.AddComponent<NetworkObject>();
            prefab.AddComponent<NetworkTransform>();
            prefab.AddComponent<NavMeshAgent>();

            CapsuleCollider body = prefab.AddComponent<CapsuleCollider>();
            body.radius = 0.35f;
            body.height = 1.75f;
            body.center = new Vector3(0f, 0.875f, 0f);

            NetworkObserver observer = prefab.AddComponent<NetworkObserver>();
            observer.ObserverConditions.Add(ScriptableObject.CreateInstance<ShardObserverCondition>());

            prefab.AddComponent<PlayerShardController>();
        }

        private static void BuildBootstrap(GameObject root, WorldConfig shippedWorld, BootObjects boot)
        {
            boot.ConfigLoader = root.AddComponent<WorldConfigLoader>();
            boot.ShardManager = root.AddComponent<ShardManager>();

            boot.ServerBootstrap = root.AddComponent<ServerBootstrap>();
            SerializedFields.Set(boot.ServerBootstrap, "configLoader", boot.ConfigLoader);
            SerializedFields.Set(boot.ServerBootstrap, "shardManager", boot.ShardManager);
            SerializedFields.Set(boot.ServerBootstrap, "playerPrefab", boot.PlayerPrefab);

            boot.ClientBootstrap = root.AddComponent<ClientBootstrap>();
            SerializedFields.Set(boot.ClientBootstrap, "host", "127.0.0.1");
            SerializedFields.Set(boot.ClientBootstrap, "port", shippedWorld.port);
            SerializedFields.Set(boot.ClientBootstrap, "configLoader", boot.ConfigLoader);
        }

        /// <summary>
        /// The UI canvas. Its root holds the login flow (LoginController with the local game
        /// session, logout-on-quit and heartbeat services); its children are the panels the
        /// LoginController switches between: "LoginRoot", "GameplayHud" and "LocalWorldMenu".
        /// </summary>
        private static void BuildCanvas(GameObject root, WorldConfig shippedWorld, BootObjects boot)
        {
            boot.Canvas = root.AddComponent<Canvas>();
            root.AddComponent<GraphicRaycaster>();

            BuildLoginPanel(root.transform, boot);
            BuildGameplayHud(root.transform, boot);
            BuildWorldMenu(root.transform, shippedWorld, boot);

            boot.LocalGameSession = root.AddComponent<LocalGameSession>();

            boot.LogoutOnQuit = root.AddComponent<LogoutOnQuit>();
            SerializedFields.Set(boot.LogoutOnQuit, "clientBootstrap", boot.ClientBootstrap);

            boot.AuthHeartbeat = root.AddComponent<AuthHeartbeat>();
            boot.AuthHeartbeat.SetClientBootstrap(boot.ClientBootstrap);

            boot.LoginController = root.AddComponent<LoginController>();
            SerializedFields.Set(boot.LoginController, "usernameInput", boot.UsernameInput);
            SerializedFields.Set(boot.LoginController, "passwordInput", boot.PasswordInput);
            SerializedFields.Set(boot.LoginController, "rememberToggle", boot.RememberToggle);
            SerializedFields.Set(boot.LoginController, "loginButton", boot.LoginButton);
            SerializedFields.Set(boot.LoginController, "statusText", boot.StatusText);
            SerializedFields.Set(boot.LoginController, "feedback", boot.LoginFeedback);
            SerializedFields.Set(boot.LoginController, "loginPanel", boot.LoginPanel);
            SerializedFields.Set(boot.LoginController, "gameplayHudRoot", boot.GameplayHud);
            SerializedFields.Set(boot.LoginController, "logoutButton", boot.LogoutButton);
            SerializedFields.Set(boot.LoginController, "clientBootstrap", boot.ClientBootstrap);
        }

        /// <summary>
        /// "LoginRoot": the start screen ("Title" prompt and continue button) and the credential
        /// form with its feedback.
        /// </summary>
        private static void BuildLoginPanel(Transform canvas, BootObjects boot)
        {
            GameObject panel = NewChild(canvas, "LoginRoot");
            boot.LoginPanel = panel;

            TextMeshProUGUI title = NewChild(panel.transform, "Title").AddComponent<TextMeshProUGUI>();
            boot.ContinueButton = NewButton(panel.transform, "ContinueButton", "Continue");
            boot.StartScreen = panel.AddComponent<GameStartScreen>();
            boot.StartScreen.prompt = title;
            boot.StartScreen.continueButton = boot.ContinueButton;

            boot.UsernameInput = NewInput(panel.transform, "UsernameInput", string.Empty);
            boot.PasswordInput = NewInput(panel.transform, "PasswordInput", string.Empty);
            boot.PasswordInput.contentType = TMP_InputField.ContentType.Password;
            boot.RememberToggle = NewChild(panel.transform, "RememberToggle").AddComponent<Toggle>();
            boot.LoginButton = NewButton(panel.transform, "LoginButton", "Login");
            boot.StatusText = NewChild(panel.transform, "StatusText").AddComponent<TextMeshProUGUI>();

            GameObject feedbackRoot = NewChild(panel.transform, "LoginFeedback");
            GameObject idleHeading = NewChild(feedbackRoot.transform, "IdleHeading");
            idleHeading.AddComponent<TextMeshProUGUI>();

            boot.ErrorBanner = NewChild(feedbackRoot.transform, "ErrorBanner");
            CanvasGroup bannerGroup = boot.ErrorBanner.AddComponent<CanvasGroup>();
            boot.ErrorMessage = NewChild(boot.ErrorBanner.transform, "ErrorMessage").AddComponent<TextMeshProUGUI>();
            boot.ErrorBanner.SetActive(false);

            boot.UsernameError = NewChild(feedbackRoot.transform, "UsernameError").AddComponent<TextMeshProUGUI>();
            boot.UsernameError.gameObject.SetActive(false);
            boot.PasswordError = NewChild(feedbackRoot.transform, "PasswordError").AddComponent<TextMeshProUGUI>();
            boot.PasswordError.gameObject.SetActive(false);

            boot.LoginFeedback = feedbackRoot.AddComponent<LoginFeedback>();
            SerializedFields.Set(boot.LoginFeedback, "errorBanner", boot.ErrorBanner);
            SerializedFields.Set(boot.LoginFeedback, "errorMessage", boot.ErrorMessage);
            SerializedFields.Set(boot.LoginFeedback, "usernameError", boot.UsernameError);
            SerializedFields.Set(boot.LoginFeedback, "passwordError", boot.PasswordError);
            SerializedFields.Set(boot.LoginFeedback, "submitLabel", boot.LoginButton.GetComponentInChildren<TMP_Text>(true));
            SerializedFields.Set(boot.LoginFeedback, "idleHeading", idleHeading);
            SerializedFields.Set(boot.LoginFeedback, "tooltipCanvas", bannerGroup);
        }

        /// <summary>
        /// "GameplayHud": the disconnect button and every view and named object the game looks up
        /// while playing. It is saved active, as in the scene, so its views wake with the scene;
        /// the LoginController hides it on Awake until a game is being played.
        /// </summary>
        private static void BuildGameplayHud(Transform canvas, BootObjects boot)
        {
            GameObject hud = NewChild(canvas, "GameplayHud");
            boot.GameplayHud = hud;
            boot.LogoutButton = NewButton(hud.transform, "DisconnectButton", "Disconnect");
            MapHud.Build(canvas, hud.transform, boot);
            CombatAndTravelHud.Build(canvas, hud.transform, boot);
            ItemsAndNpcHud.Build(canvas, hud.transform, boot);
            PlayersAndSettingsHud.Build(canvas, hud.transform, boot);
        }

        /// <summary>"LocalWorldMenu": hidden until logged in; create, resume and join local worlds.</summary>
        private static void BuildWorldMenu(Transform canvas, WorldConfig shippedWorld, BootObjects boot)
        {
            GameObject menu = NewChild(canvas, "LocalWorldMenu");
            Transform t = menu.transform;

            boot.WorldNameInput = NewInput(t, "WorldNameInput", string.Empty);
            boot.PlayerNameInput = NewInput(t, "PlayerNameInput", string.Empty);
            TMP_Text nameCount = NewChild(t, "NameCount").AddComponent<TextMeshProUGUI>();
            boot.AllowGuestsToggle = NewChild(t, "AllowGuestsToggle").AddComponent<Toggle>();
            boot.CapacityInput = NewInput(t, "CapacityInput", "4");
            boot.AddressInput = NewInput(t, "AddressInput", "127.0.0.1");
            GameObject portLabel = NewChild(t, "PortLabel");
            portLabel.AddComponent<TextMeshProUGUI>().text = "UDP";
            boot.PortInput = NewInput(t, "PortInput", shippedWorld.port.ToString());

            boot.CreateButton = NewButton(t, "CreateButton", "Create");
            boot.JoinButton = NewButton(t, "JoinButton", "Join");
            boot.RefreshButton = NewButton(t, "RefreshButton", "Refresh");
            boot.PreviousButton = NewButton(t, "PreviousButton", "<");
            boot.NextButton = NewButton(t, "NextButton", ">");
            boot.WorldMenuLogoutButton = NewButton(t, "LogoutButton", "Log out");
            boot.CancelButton = NewButton(t, "CancelButton", "Cancel");
            boot.AdvancedButton = NewButton(t, "AdvancedButton", "Network options");

            boot.WorldRows = new Button[WorldRowCount];
            boot.WorldLabels = new TMP_Text[WorldRowCount];
            for (int i = 0; i < WorldRowCount; i++)
            {
                boot.WorldRows[i] = NewButton(t, "WorldRow" + i, string.Empty);
                boot.WorldLabels[i] = boot.WorldRows[i].GetComponentInChildren<TMP_Text>(true);
            }

            boot.WorldMenuStatus = NewChild(t, "Status").AddComponent<TextMeshProUGUI>();
            boot.WorldMenuPage = NewChild(t, "Page").AddComponent<TextMeshProUGUI>();
            TMP_Text account = NewChild(t, "Account").AddComponent<TextMeshProUGUI>();

            boot.WorldMenu = menu.AddComponent<LocalWorldMenuView>();
            SerializedFields.Set(boot.WorldMenu, "worldName", boot.WorldNameInput);
            SerializedFields.Set(boot.WorldMenu, "address", boot.AddressInput);
            SerializedFields.Set(boot.WorldMenu, "port", boot.PortInput);
            SerializedFields.Set(boot.WorldMenu, "capacity", boot.CapacityInput);
            SerializedFields.Set(boot.WorldMenu, "playerName", boot.PlayerNameInput);
            SerializedFields.Set(boot.WorldMenu, "nameCount", nameCount);
            SerializedFields.Set(boot.WorldMenu, "allowGuests", boot.AllowGuestsToggle);
            SerializedFields.Set(boot.WorldMenu, "create", boot.CreateButton);
            SerializedFields.Set(boot.WorldMenu, "join", boot.JoinButton);
            SerializedFields.Set(boot.WorldMenu, "refresh", boot.RefreshButton);
            SerializedFields.Set(boot.WorldMenu, "previous", boot.PreviousButton);
            SerializedFields.Set(boot.WorldMenu, "next", boot.NextButton);
            SerializedFields.Set(boot.WorldMenu, "logout", boot.WorldMenuLogoutButton);
            SerializedFields.Set(boot.WorldMenu, "cancel", boot.CancelButton);
            SerializedFields.Set(boot.WorldMenu, "worldRows", boot.WorldRows);
            SerializedFields.Set(boot.WorldMenu, "worldLabels", boot.WorldLabels);
            SerializedFields.Set(boot.WorldMenu, "status", boot.WorldMenuStatus);
            SerializedFields.Set(boot.WorldMenu, "page", boot.WorldMenuPage);
            SerializedFields.Set(boot.WorldMenu, "account", account);
            SerializedFields.Set(boot.WorldMenu, "advanced", boot.AdvancedButton);
            SerializedFields.Set(boot.WorldMenu, "portLabel", portLabel);

            menu.SetActive(false);
        }

        // ---- Small builders ----

        /// <summary>A root object of the active scene, inactive until the scene is woken.</summary>
        private static GameObject NewRoot(string name)
        {
            GameObject go = new GameObject(name);
            go.SetActive(false);
            return go;
        }

        /// <summary>A UI child; it is parented before any script is added, so nothing wakes early.</summary>
        private static GameObject NewChild(Transform parent, string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        private static Button NewButton(Transform parent, string name, string label) => HudViews.Button(parent, name, label);

        private static TMP_InputField NewInput(Transform parent, string name, string text)
        {
            TMP_InputField input = HudViews.Input(parent, name);
            input.SetTextWithoutNotify(text);
            return input;
        }
    }
}
