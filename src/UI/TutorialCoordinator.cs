/*
 * Shows a help panel over the game, either as a one-time invitation per account or on request, and
 * loads the Tutorial_Feralis scene additively when the player opens the tutorial. Update polls
 * every 0.2 s, follows the current LocalGameSession and shows the invitation once play is under
 * way. A PlayerPrefs flag keyed by a hash of the account id keeps the invitation from appearing
 * again. Close and the scene coroutines share _wantedScene and _sceneBusy, so a close during
 * loading still unloads the scene once loading ends. The help-panel input flag stays raised until
 * the panel is closed and any tutorial scene has unloaded.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using SelroFen.Auth;
using SelroFen.Audio;
using SelroFen.Inputs;
using SelroFen.Localization;
using SelroFen.Networking;

namespace SelroFen.UI
{
    // Coordina el aviso opcional y la carga temporal de Tutorial_Feralis.
    public sealed class TutorialCoordinator : MonoBehaviour
    {
        public const string SceneName = "Tutorial_Feralis";
        public static TutorialCoordinator Instance { get; private set; }
        /// <summary>
        /// True while the tutorial scene is wanted or is being loaded or unloaded, not only while
        /// the panel is visible, so Update and OpenHelp treat the tutorial scene itself as open.
        /// </summary>
        public bool IsOpen => _wantedScene || _sceneBusy || (panel != null && panel.activeSelf);

        [SerializeField] private GameObject panel;
        [SerializeField] private RectTransform frame;
        [SerializeField, Min(400f)] private float invitationHeight = 500f;
        [SerializeField] private TMP_Text title;
        [SerializeField] private TMP_Text description;
        [SerializeField] private TMP_Text primaryLabel;
        [SerializeField] private TMP_Text secondaryLabel;
        [SerializeField] private GameObject controls;
        [SerializeField] private Button primary;
        [SerializeField] private Button secondary;
        [SerializeField] private Button closeButton;
        [SerializeField] private Button worldHelp;
        [SerializeField] private Button hudHelp;

        bool _wantedScene;
        bool _sceneBusy;
        bool _invite;
        float _nextCheck;
        string _accountKey;
        LocalGameSession _session;
        Vector2 _frameSize;
        Vector2 _primaryPosition;
        Vector2 _secondaryPosition;

        /// <summary>
        /// Hashes the UTF-8 account id with SHA-256 and writes it as 64 uppercase hex digits
        /// without dashes, so each account gets its own PlayerPrefs key and the raw id never
        /// appears in it.
        /// </summary>
        public static string PreferenceKey(string accountId)
        {
            using var hash = SHA256.Create();
            string compact = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(accountId))).Replace("-", "");
            return "Feralis.Tutorial.Invited." + compact;
        }

        void Awake()
        {
            // Under batch mode the panel is hidden and the component disabled before Instance is
            // set, so Update never runs and Instance stays unset.
            if (Application.isBatchMode) { panel.SetActive(false); enabled = false; return; }
            // The frame size and button positions captured here are the base values that Refresh
            // shrinks and shifts from on every call, so later changes to them are overwritten.
            Instance = this; _frameSize = frame.sizeDelta;
            _primaryPosition = primary.transform.GetComponent<RectTransform>().anchoredPosition;
            _secondaryPosition = secondary.transform.GetComponent<RectTransform>().anchoredPosition;
            panel.SetActive(false);
            primary.onClick.AddListener(OpenTutorial); secondary.onClick.AddListener(Close); closeButton.onClick.AddListener(Close);
            if (worldHelp != null) worldHelp.gameObject.SetActive(false);
            if (hudHelp != null) hudHelp.gameObject.SetActive(false);
            AuthState.SessionChanged += AccountChanged; LocalizationService.LanguageChanged += Refresh;
            // Runs once at start so the key is set for an account that was already logged in
            // before this subscription.
            AccountChanged();
        }

        void Update()
        {
            // Checks run at most every 0.2 s of unscaled time, so they continue while timeScale is
            // zero.
            if (Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + 0.2f;
            // Moves the Changed subscription whenever LocalGameSession.Instance is replaced, so
            // SessionChanged only listens to the current session.
            if (_session != LocalGameSession.Instance)
            {
                if (_session != null) _session.Changed -= SessionChanged;
                _session = LocalGameSession.Instance;
                if (_session != null) _session.Changed += SessionChanged;
            }
            bool canOpen = CanOpen();
            // An open panel or tutorial scene is closed as soon as the session disappears, its
            // scene queue becomes busy or a loading screen shows.
            if (IsOpen && (_session == null || _session.SceneQueueBusy || (LoadingScreenController.Instance != null && LoadingScreenController.Instance.IsLoading))) { Close(); return; }
            // The invitation appears only during Playing with gameplay input, for a logged-in
            // account whose flag is still 0; CanOpen also allows Idle, but that state is filtered
            // out here.
            if (!canOpen || IsOpen || _session.State != LocalGameState.Playing || string.IsNullOrEmpty(_accountKey)) return;
            if (PlayerPrefs.GetInt(_accountKey, 0) != 0) return;
            // The flag is written as soon as the invitation shows, so declining or quitting still
            // keeps it from showing again for this account on this device.
            ShowPanel(true); RememberInvitation();
        }

        /// <summary>
        /// Refuses while the initial tamer choice or audio settings are open, without a login or
        /// session, and during scene queue work or loading; Idle is allowed with any input profile,
        /// Playing only with the Gameplay profile.
        /// </summary>
        bool CanOpen()
        {
            if (TamerSelectionView.Instance?.WaitingForInitialChoice == true) return false;
            if (FeralisAudioSettingsView.Instance?.IsOpen == true) return false;
            if (!AuthState.IsLoggedIn || _session == null || _session.SceneQueueBusy || (LoadingScreenController.Instance != null && LoadingScreenController.Instance.IsLoading)) return false;
            if (_session.State == LocalGameState.Idle) return true;
            return _session.State == LocalGameState.Playing && GameInputContext.Current == GameInputProfile.Gameplay;
        }

        void AccountChanged()
        {
            // Closing before the key changes keeps one account's panel or tutorial from staying
            // open after a switch; a logout leaves the key null, which stops invitations.
            Close();
            _accountKey = AuthState.IsLoggedIn ? PreferenceKey(AuthState.CurrentSession.AccountId) : null;
        }

        void SessionChanged()
        {
            // Any state other than Playing or Idle closes the panel and the tutorial.
            if (_session.State != LocalGameState.Playing && _session.State != LocalGameState.Idle) Close();
        }

        public void OpenHelp()
        {
            if (IsOpen) return;
            // When the audio settings view exists, help goes through its OpenHelp and this panel
            // is not shown directly; the plain help panel is the fallback without that view.
            var settings = FeralisAudioSettingsView.Instance;
            if (settings != null) settings.OpenHelp();
            else if (CanOpen()) ShowPanel(false);
        }

        void ShowPanel(bool invite)
        {
            _invite = invite;
            EventSystem.current?.SetSelectedGameObject(null);
            GameInputContext.SetTextEntryActive(false);
            GameInputContext.SetHelpPanelOpen(true);
            panel.SetActive(true);
            Refresh();
        }

        void Refresh()
        {
            // Invitations shrink the frame to invitationHeight and raise both buttons by the
            // amount removed: a stored height of 700 with the default 500 gives a reduction of
            // 200, and a frame of 500 or less gives 0. Help mode always uses the full size.
            float reduction = _invite ? Mathf.Max(0f, _frameSize.y - invitationHeight) : 0f;
            frame.sizeDelta = _frameSize - new Vector2(0f, reduction);
            primary.transform.GetComponent<RectTransform>().anchoredPosition = _primaryPosition + new Vector2(0f, reduction);
            secondary.transform.GetComponent<RectTransform>().anchoredPosition = _secondaryPosition + new Vector2(0f, reduction);
            title.text = LocalizationService.Select(_invite ? "TU AVENTURA EMPIEZA AQUI" : "GUIA DE FERALIS", _invite ? "YOUR ADVENTURE STARTS HERE" : "FERALIS FIELD GUIDE");
            description.text = LocalizationService.Select(_invite ? "Quieres conocer los controles y aprender a cuidar a tu Feralis? Puedes ver la guia ahora o abrirla despues en Configuracion > Ayuda." : "Todo lo que necesitas para dar tus primeros pasos. Elige el tutorial para explorar cada tema con el guante guia.", _invite ? "Want to learn the controls and how to care for your Feralis? Read the guide now or open it later in Settings > Help." : "Everything you need for your first steps. Open the tutorial to explore each topic with your guide glove.");
            // The running-world note is appended after the description, so it is rebuilt with it
            // on every Refresh, including language changes.
            if (_session != null && _session.State == LocalGameState.Playing) description.text += LocalizationService.Select("\nLa partida sigue activa mientras lees.", "\nThe world keeps running while you read.");
            primaryLabel.text = LocalizationService.Select("Ver tutorial", "Open tutorial");
            secondaryLabel.text = LocalizationService.Select(_invite ? "Ahora no" : "Volver", _invite ? "Not now" : "Back");
            // The controls section shows only in help mode.
            controls.SetActive(!_invite);
        }

        void RememberInvitation()
        {
            // Writes the flag only once per key and saves immediately, so it stays recorded even
            // if the game stops right after.
            if (string.IsNullOrEmpty(_accountKey) || PlayerPrefs.GetInt(_accountKey, 0) != 0) return;
            PlayerPrefs.SetInt(_accountKey, 1); PlayerPrefs.Save();
        }

        public void OpenTutorial()
        {
            // Returns when the panel is closed and CanOpen refuses, unless the user is logged out
            // with no other menu and no loading screen; in that case the tutorial can open without
            // the panel.
            if (!IsOpen && !CanOpen() && (AuthState.IsLoggedIn || GameInputContext.HasOtherMenuOpen || LoadingScreenController.Instance?.IsLoading == true)) return;
            // A second request while the scene is wanted, loading or unloading is ignored.
            if (_sceneBusy || _wantedScene) return;
            // If the scene is not in the build, the help panel is shown with an error text in
            // place of the description.
            if (!Application.CanStreamedLevelBeLoaded(SceneName)) { ShowPanel(false); description.text = LocalizationService.Select("No se encontro la escena del tutorial en esta version.", "The tutorial scene is missing from this version."); return; }
            // The help-panel flag stays raised for as long as the tutorial scene is wanted.
            _wantedScene = true; GameInputContext.SetHelpPanelOpen(true); StartCoroutine(SynchronizeScene());
        }

        IEnumerator SynchronizeScene()
        {
            // _sceneBusy makes Close leave unloading to this coroutine instead of starting a
            // parallel unload.
            _sceneBusy = true;
            Scene scene = SceneManager.GetSceneByName(SceneName);
            if (!scene.isLoaded)
            {
                var load = SceneManager.LoadSceneAsync(SceneName, LoadSceneMode.Additive);
                // A null operation is not awaited; the loaded check below then decides what
                // happens.
                if (load != null) yield return load;
            }
            scene = SceneManager.GetSceneByName(SceneName);
            // The invitation counts as answered only if the scene really loaded and was not closed
            // meanwhile.
            if (_wantedScene && scene.isLoaded) RememberInvitation();
            panel.SetActive(false);
            // If Close ran during the load, _wantedScene is false and the freshly loaded scene is
            // unloaded here.
            if (!_wantedScene && scene.isLoaded) yield return SceneManager.UnloadSceneAsync(scene);
            _sceneBusy = false;
            // The flag stays set while the tutorial remains loaded and is cleared only when the
            // scene is no longer wanted.
            if (!_wantedScene) GameInputContext.SetHelpPanelOpen(false);
        }

        public void Close()
        {
            // Clearing _wantedScene first lets a running SynchronizeScene see the close and unload
            // the scene itself, which is why Close returns early while busy.
            _wantedScene = false;
            if (panel != null) panel.SetActive(false);
            EventSystem.current?.SetSelectedGameObject(null);
            if (_sceneBusy) return;
            Scene scene = SceneManager.GetSceneByName(SceneName);
            // With the scene loaded, the flag is cleared only after Unload finishes; otherwise it
            // is cleared right away.
            if (scene.isLoaded) StartCoroutine(Unload(scene));
            else GameInputContext.SetHelpPanelOpen(false);
        }

        /// <summary>
        /// Marks busy during the unload so OpenTutorial and Close leave it alone, then releases the
        /// help-panel flag.
        /// </summary>
        IEnumerator Unload(Scene scene) { _sceneBusy = true; yield return SceneManager.UnloadSceneAsync(scene); _sceneBusy = false; GameInputContext.SetHelpPanelOpen(false); }

        void OnDestroy()
        {
            AuthState.SessionChanged -= AccountChanged;
            LocalizationService.LanguageChanged -= Refresh;
            if (_session != null) _session.Changed -= SessionChanged;
            // Only the current instance clears Instance and the help-panel flag, so a replaced
            // coordinator does not reset another's state.
            if (Instance == this) { Instance = null; GameInputContext.SetHelpPanelOpen(false); }
        }
    }
}
