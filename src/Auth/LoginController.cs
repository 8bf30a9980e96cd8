/*
 * Decides what the client shows: the login panel, the local world menu or the gameplay HUD, based
 * on AuthState and LocalGameSession. Awake finds or creates its helper components and hooks the
 * UI, session and language events, and OnDestroy unhooks them. Outside batch mode, Login sets a
 * session from LocalPlayerIdentity without any credential check. The username and password request
 * through AuthApiClient runs only when Application.isBatchMode is true. RefreshGameFlow is the one
 * place that sets which root is visible, and it runs after login and on every session or local
 * game change. The remember-username choice is kept in PlayerPrefs.
 */
using System;
using System.Collections;
using System.Linq;
using SelroFen.Localization;
using SelroFen.Networking;
using SelroFen.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SelroFen.Auth
{
    public sealed class LoginController : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs keys: the first stores the trimmed username, and the second stores the
        /// toggle state as 1 or 0.
        /// </summary>
        private const string RememberedUsernameKey = "Talvania.Login.Username";
        private const string RememberUsernameEnabledKey = "Talvania.Login.RememberUsername";

        [Header("Existing Login UI")]
        [SerializeField] private TMP_InputField usernameInput;
        [SerializeField] private TMP_InputField passwordInput;
        [SerializeField] private Toggle rememberToggle;
        [SerializeField] private Button loginButton;
        [SerializeField] private TMP_Text statusText;
        [SerializeField] private LoginFeedback feedback;

        [Header("Existing Roots")]
        [SerializeField] private GameObject loginPanel;
        [SerializeField] private GameObject gameplayHudRoot;
        [SerializeField] private Button logoutButton;

        [Header("Networking")]
        [SerializeField] private ClientBootstrap clientBootstrap;

        private readonly AuthApiClient _apiClient = new();
        private LogoutOnQuit _logoutService;
        private AuthHeartbeat _heartbeatService;
        /// <summary>
        /// Stops the login button and a password submit from starting two LoginRoutine coroutines
        /// at once.
        /// </summary>
        private bool _loginInProgress;
        private LocalGameSession _localGame;

        /// <summary>
        /// The child named "LocalWorldMenu", shown when logged in but not playing. It stays null if
        /// no such direct child exists.
        /// </summary>
        private GameObject _worldMenu;

        private void Awake()
        {
            // In headless runs the login UI is hidden and the component disables itself. No
            // listeners are attached and no helper components are added.
            if (Application.isBatchMode)
            {
                loginPanel?.SetActive(false);
                enabled = false;
                return;
            }

            // Must run before any listener is attached, because it fills null serialized fields by
            // searching the hierarchy.
            ResolveMissingReferences();
            // Reuses a LogoutOnQuit or LocalGameSession already on this object, or adds one, so
            // there is one of each here.
            _logoutService = TryGetComponent(out LogoutOnQuit existingLogout) ? existingLogout : gameObject.AddComponent<LogoutOnQuit>();
            _localGame = TryGetComponent(out LocalGameSession existingSession) ? existingSession : gameObject.AddComponent<LocalGameSession>();
            _worldMenu = transform.Find("LocalWorldMenu")?.gameObject;
            // _localGame is guaranteed non-null from the line above, so subscribing here cannot
            // fail.
            _localGame.Changed += RefreshGameFlow;
            logoutButton?.onClick.AddListener(_localGame.Leave);
            feedback?.Initialize(usernameInput, passwordInput);
            LoadRememberedUsername();
            loginButton?.onClick.AddListener(Login);
            passwordInput?.onSubmit.AddListener(OnPasswordSubmitted);
            usernameInput?.onValueChanged.AddListener(OnUsernameEdited);
            passwordInput?.onValueChanged.AddListener(OnPasswordEdited);
            usernameInput?.onEndEdit.AddListener(OnUsernameEditFinished);
            rememberToggle?.onValueChanged.AddListener(OnRememberChanged);
            LocalizationService.LanguageChanged += RefreshLocalizedStatus;
            AuthState.SessionChanged += OnSessionChanged;
            // Sets the initial visibility before any session or game event has fired.
            RefreshGameFlow();
        }

        /// <summary>
        /// The static AuthState and LocalizationService events outlive this object. Leaving them
        /// subscribed would keep calling a destroyed controller.
        /// </summary>
        private void OnDestroy()
        {
            loginButton?.onClick.RemoveListener(Login);
            passwordInput?.onSubmit.RemoveListener(OnPasswordSubmitted);
            usernameInput?.onValueChanged.RemoveListener(OnUsernameEdited);
            passwordInput?.onValueChanged.RemoveListener(OnPasswordEdited);
            usernameInput?.onEndEdit.RemoveListener(OnUsernameEditFinished);
            rememberToggle?.onValueChanged.RemoveListener(OnRememberChanged);
            // _localGame is null only when Awake returned early in batch mode.
            if (_localGame != null)
            {
                logoutButton?.onClick.RemoveListener(_localGame.Leave);
                _localGame.Changed -= RefreshGameFlow;
            }
            AuthState.SessionChanged -= OnSessionChanged;
            LocalizationService.LanguageChanged -= RefreshLocalizedStatus;
        }

        public void Login()
        {
            if (!Application.isBatchMode)
            {
                try
                {
                    // If LocalPlayerIdentity throws, only the exception type is logged and the
                    // visible panels do not change.
                    AuthState.SetSession(LocalPlayerIdentity.Current.Session());
                    RefreshGameFlow();
                }
                catch (Exception exception)
                {
                    Debug.LogWarning("Local identity unavailable: " + exception.GetType().Name);
                }
                return;
            }

            if (_loginInProgress)
            {
                return;
            }

            // The username is trimmed but the password is kept as typed. Even so, a password made
            // only of whitespace is rejected as missing.
            var normalizedUsername = usernameInput?.text.Trim() ?? string.Empty;
            var password = passwordInput?.text ?? string.Empty;
            if (string.IsNullOrWhiteSpace(normalizedUsername) || string.IsNullOrWhiteSpace(password))
            {
                SetLocalizedStatus("login.missing_credentials");
                // Focuses the username field if it is blank, otherwise the password field.
                var focusTarget = string.IsNullOrWhiteSpace(normalizedUsername) ? usernameInput : passwordInput;
                focusTarget?.Select();
                focusTarget?.ActivateInputField();
                return;
            }

            StartCoroutine(LoginRoutine(normalizedUsername, password));
        }

        /// <summary>
        /// Locks the inputs while the request runs, then unlocks them on both the failure path and
        /// the success path.
        /// </summary>
        private IEnumerator LoginRoutine(string username, string password)
        {
            _loginInProgress = true;
            SetInputsInteractable(false);
            SetLocalizedStatus("login.connecting");

            // If the callback never delivers a value, result stays null and is reported as
            // login.auth_unavailable.
            AuthApiResult result = null;
            yield return _apiClient.Login(username, password, value => result = value);

            if (result == null || !result.Success || result.Session == null)
            {
                _loginInProgress = false;
                SetInputsInteractable(true);
                SetLocalizedStatus(GetFailureMessageKey(result));
                yield break;
            }

            RememberUsername(username);
            AuthState.SetSession(result.Session);
            // Clears the password without raising onValueChanged, so LoginFeedback's Edited does
            // not wipe the "authenticated" status.
            passwordInput?.SetTextWithoutNotify(string.Empty);
            SetLocalizedStatus("login.authenticated");

            // Both panels are hidden here, and RefreshGameFlow at the end then sets the final
            // visibility.
            if (loginPanel != null)
            {
                loginPanel.SetActive(false);
            }

            if (gameplayHudRoot != null)
            {
                gameplayHudRoot.SetActive(false);
            }

            _loginInProgress = false;
            SetInputsInteractable(true);
            RefreshGameFlow();
        }

        private void OnPasswordSubmitted(string value)
        {
            Login();
        }

        private void OnUsernameEdited(string ignored) => feedback?.Edited(true);
        private void OnPasswordEdited(string ignored) => feedback?.Edited(false);

        /// <summary>
        /// Saves on every end of editing, so the stored username follows the field even if login is
        /// never pressed.
        /// </summary>
        private void OnUsernameEditFinished(string username)
        {
            RememberUsername(username.Trim());
        }

        /// <summary>
        /// Re-saves with the new toggle state; turning the toggle off deletes the stored username.
        /// </summary>
        private void OnRememberChanged(bool ignored)
        {
            RememberUsername(usernameInput?.text.Trim() ?? string.Empty);
        }

        private void OnApplicationQuit()
        {
        }

        /// <summary>
        /// Not logged in shows only the login panel. Logged in and Playing shows only the HUD.
        /// Logged in otherwise shows only the world menu. A missing _localGame counts as not
        /// playing.
        /// </summary>
        private void RefreshGameFlow()
        {
            var loggedIn = AuthState.IsLoggedIn;
            var playing = _localGame?.State == LocalGameState.Playing;
            loginPanel?.SetActive(!loggedIn);
            gameplayHudRoot?.SetActive(loggedIn && playing);
            _worldMenu?.SetActive(loggedIn && !playing);
            // Logged on every refresh while logged in without the menu.
            if (loggedIn && _worldMenu == null)
            {
                Debug.LogError("LocalWorldMenu is missing. Run the Local Worlds UI builder on Bootstrap.");
            }
        }

        private void OnSessionChanged()
        {
            RefreshGameFlow();
        }

        private void ShowLogin(string statusKey)
        {
            LoadingScreenController.Instance?.CancelLoading();
            if (loginPanel != null)
            {
                loginPanel.SetActive(true);
            }

            if (gameplayHudRoot != null)
            {
                gameplayHudRoot.SetActive(false);
            }
            _worldMenu?.SetActive(false);

            SetInputsInteractable(true);
            SetLocalizedStatus(statusKey);
        }

        private void SetInputsInteractable(bool interactable)
        {
            if (loginButton != null)
            {
                loginButton.interactable = interactable;
            }

            if (usernameInput != null)
            {
                usernameInput.interactable = interactable;
            }

            if (passwordInput != null)
            {
                passwordInput.interactable = interactable;
            }

            if (rememberToggle != null)
            {
                rememberToggle.interactable = interactable;
            }
        }

        /// <summary>
        /// Every status message goes through LoginFeedback. The plain statusText object is hidden
        /// in ResolveMissingReferences.
        /// </summary>
        private void SetLocalizedStatus(string key) => feedback?.Show(key);

        private void RefreshLocalizedStatus()
        {
            feedback?.Refresh();
        }

        /// <summary>
        /// The toggle state is always written. The username is stored only when remember is on and
        /// the name is not blank; otherwise the key is deleted. Save flushes both changes at once.
        /// </summary>
        private void RememberUsername(string username)
        {
            var remember = rememberToggle != null && rememberToggle.isOn;
            PlayerPrefs.SetInt(RememberUsernameEnabledKey, remember ? 1 : 0);

            if (!remember || string.IsNullOrWhiteSpace(username))
            {
                PlayerPrefs.DeleteKey(RememberedUsernameKey);
            }
            else
            {
                PlayerPrefs.SetString(RememberedUsernameKey, username);
            }

            PlayerPrefs.Save();
        }

        private void LoadRememberedUsername()
        {
            if (usernameInput == null)
            {
                return;
            }

            var rememberedUsername = PlayerPrefs.GetString(RememberedUsernameKey, string.Empty);
            // When no flag was ever saved, the default comes from the stored name. A stored
            // non-blank name turns the toggle on, and no name turns it off.
            var rememberEnabled = PlayerPrefs.GetInt(RememberUsernameEnabledKey, string.IsNullOrWhiteSpace(rememberedUsername) ? 0 : 1) == 1;
            rememberToggle?.SetIsOnWithoutNotify(rememberEnabled);
            // With remember off, a stored name is not shown, and the password always starts empty.
            usernameInput.SetTextWithoutNotify(rememberEnabled ? rememberedUsername : string.Empty);
            passwordInput?.SetTextWithoutNotify(string.Empty);
        }

        /// <summary>
        /// Fills only the fields that are still null, so references set in the Inspector always
        /// take precedence over the searches.
        /// </summary>
        private void ResolveMissingReferences()
        {
            if (clientBootstrap == null)
            {
                clientBootstrap = FindAnyObjectByType<ClientBootstrap>();
            }

            if (loginPanel == null)
            {
                loginPanel = transform.Find("LoginRoot")?.gameObject;
            }

            if (gameplayHudRoot == null)
            {
                gameplayHudRoot = transform.Find("GameplayHud")?.gameObject;
            }

            if (loginPanel != null)
            {
                var inputs = loginPanel.GetComponentsInChildren<TMP_InputField>(true);
                // The password field is found first, by content type or input type Password, so
                // the username search can exclude it.
                passwordInput ??= inputs.FirstOrDefault(input =>
                    input.contentType == TMP_InputField.ContentType.Password ||
                    input.inputType == TMP_InputField.InputType.Password);
                // The username field is the first other input field. If the only input is the
                // password field, username stays null.
                usernameInput ??= inputs.FirstOrDefault(input => input != passwordInput);
                rememberToggle ??= loginPanel.GetComponentInChildren<Toggle>(true);
                // Prefers a descendant named "LoginButton" and otherwise falls back to the first
                // Button under the panel, including inactive ones.
                loginButton ??= FindChildComponent<Button>(loginPanel.transform, "LoginButton") ??
                                loginPanel.GetComponentInChildren<Button>(true);
                statusText ??= FindChildComponent<TMP_Text>(loginPanel.transform, "StatusText");
                if (statusText != null) statusText.gameObject.SetActive(false);
                feedback ??= loginPanel.GetComponentInChildren<LoginFeedback>(true);
            }

            if (gameplayHudRoot != null)
            {
                logoutButton ??= FindChildComponent<Button>(gameplayHudRoot.transform, "DisconnectButton");
            }
        }

        /// <summary>
        /// The checks run in order, so earlier cases win. A network error comes first. Then 409 or
        /// ACCOUNT_ALREADY_LOGGED_IN gives already_connected, 429 gives rate_limited, and 400, 401
        /// or 403 give invalid_credentials. Any other code, for example 500, gives login.failed.
        /// </summary>
        private static string GetFailureMessageKey(AuthApiResult result)
        {
            if (result == null || result.IsNetworkError)
            {
                return "login.auth_unavailable";
            }

            if (result.StatusCode == 409 || result.ErrorCode == "ACCOUNT_ALREADY_LOGGED_IN")
            {
                return "login.already_connected";
            }

            if (result.StatusCode == 429)
            {
                return "login.rate_limited";
            }

            if (result.StatusCode == 400 || result.StatusCode == 401 || result.StatusCode == 403)
            {
                return "login.invalid_credentials";
            }

            return "login.failed";
        }

        private static T FindChildComponent<T>(Transform root, string childName) where T : Component
        {
            var child = FindChild(root, childName);
            return child != null ? child.GetComponent<T>() : null;
        }

        /// <summary>
        /// A depth-first, pre-order search that checks the root itself first and returns the first
        /// transform whose name matches exactly.
        /// </summary>
        private static Transform FindChild(Transform root, string childName)
        {
            if (root.name == childName)
            {
                return root;
            }

            for (var i = 0; i < root.childCount; i++)
            {
                var match = FindChild(root.GetChild(i), childName);
                if (match != null)
                {
                    return match;
                }
            }

            return null;
        }
    }
}
