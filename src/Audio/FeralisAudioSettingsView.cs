/*
 * Drives a settings window with sound, graphics and help tabs, volume sliders, a quit confirmation
 * and Spanish/English text. Open and Close are reached from buttons and from the GameInputContext
 * request events. Open claims the settings input profile and records that in _ownsInput, so Close
 * and OnDestroy release it only if this panel claimed it. Slider i reads and writes
 * FeralisAudioBus i, and volumes are saved each time the panel closes. Update closes the panel
 * once loading, a tutorial or another input profile takes over, and LateUpdate shrinks the window
 * to fit the panel.
 */
using SelroFen.Auth;
using SelroFen.Inputs;
using SelroFen.Localization;
using SelroFen.Networking;
using SelroFen.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SelroFen.Audio
{
    public sealed class FeralisAudioSettingsView : MonoBehaviour
    {
        public GameObject panel;
        public Button close;
        public Button menuButton;
        public Slider[] sliders;
        public TMP_Text title;
        public TMP_Text closeLabel;
        public TMP_Text menuLabel;
        public TMP_Text[] labels;
        public TMP_Text[] values;
        [Header("Configuration tabs")]
        public Button soundTab;
        public Button helpTab;
        public Button tutorialButton;
        public GameObject soundPage;
        public GameObject helpPage;
        public Button glossaryButton;
        public Button graphicsTab;
        public GameObject graphicsPage;
        public Image soundSelected;
        public Image helpSelected;
        public Image graphicsSelected;
        public TMP_Text soundTabLabel;
        public TMP_Text helpTabLabel;
        public TMP_Text graphicsTabLabel;
        public TMP_Text tutorialLabel;
        public TMP_Text footer;
        public RectTransform window;
        [Header("Login and exit")]
        public Button loginButton;
        public Button worldButton;
        public Button quitButton;
        public Button confirmQuit;
        public Button cancelQuit;
        public GameObject quitConfirmation;
        public TMP_Text quitDescription;
        /// <summary>
        /// True while the help tab (index 2) is selected; Refresh uses it to pick the footer text.
        /// </summary>
        bool _help;
        /// <summary>
        /// Last selected tab (0 sound, 1 graphics, 2 help), reapplied by the next Open.
        /// </summary>
        int _tab;
        /// <summary>
        /// Set only by a successful Open, so SetSettingsPanelOpen(false) is sent only by the panel
        /// that sent true.
        /// </summary>
        bool _ownsInput;
        /// <summary>
        /// Assigned in Awake unless in batch mode, and cleared in OnDestroy only if it still points
        /// here.
        /// </summary>
        public static FeralisAudioSettingsView Instance { get; private set; }
        public bool IsOpen => panel && panel.activeSelf;

        void Awake()
        {
            // The panel is hidden even in batch mode, before the early return disables the
            // component so Update and LateUpdate never run headless.
            panel.SetActive(false);
            if (Application.isBatchMode)
            {
                enabled = false;
                return;
            }
            Instance = this;
            close.onClick.AddListener(Close);
            if (loginButton) loginButton.onClick.AddListener(Open);
            if (worldButton) worldButton.onClick.AddListener(Open);
            if (quitButton) quitButton.onClick.AddListener(RequestQuit);
            if (confirmQuit) confirmQuit.onClick.AddListener(ConfirmQuit);
            if (cancelQuit) cancelQuit.onClick.AddListener(CancelQuit);
            if (quitConfirmation) quitConfirmation.SetActive(false);
            if (menuButton) menuButton.gameObject.SetActive(false);
            if (soundTab) soundTab.onClick.AddListener(ShowSound);
            if (helpTab) helpTab.onClick.AddListener(ShowHelp);
            if (graphicsTab) graphicsTab.onClick.AddListener(ShowGraphics);
            if (tutorialButton) tutorialButton.onClick.AddListener(OpenTutorial);
            if (glossaryButton) glossaryButton.onClick.AddListener(() => AdventureGlossaryView.Instance?.OpenFromSettings());
            for (int i = 0; i < sliders.Length; i++)
            {
                // A fresh copy per pass, because the C# for variable is shared, so capturing i
                // directly would give every listener the final count.
                int index = i;
                sliders[i].onValueChanged.AddListener(value => Change(index, value));
            }
            // These three subscriptions are undone in OnDestroy.
            GameInputContext.SettingsOpenRequested += Open;
            GameInputContext.SettingsCloseRequested += Close;
            LocalizationService.LanguageChanged += Refresh;
            // Refresh assumes each labels[i] has matching values[i], sliders[i] and
            // Spanish/English entries.
            Refresh();
        }

        void Update()
        {
            // On world selection under the AreaTransfer profile, Escape closes the panel directly
            // here.
            if (IsOpen && IsWorldSelection && GameInputContext.Current == GameInputProfile.AreaTransfer && Keyboard.current?.escapeKey.wasPressedThisFrame == true)
                Close();
            if (!panel.activeSelf)
                return;
            // Closes when loading starts, when the panel claimed input but the profile moved off
            // SettingsPanel (except AreaTransfer on world selection), or when a tutorial opens.
            bool blocked = (LoadingScreenController.Instance?.IsLoading == true)
                || (_ownsInput && GameInputContext.Current != GameInputProfile.SettingsPanel
                    && (!IsWorldSelection || GameInputContext.Current != GameInputProfile.AreaTransfer))
                || TutorialCoordinator.Instance?.IsOpen == true;
            if (blocked)
                Close();
        }

        void LateUpdate()
        {
            if (!IsOpen || !window)
                return;
            // Leaves a 24-unit margin on each side. Example: panel 1000x600, window 1200x500 gives
            // available 952x552 and scale min(1, 0.793, 1.104) = 0.793; it never grows past 1 or
            // shrinks below 0.1.
            Vector2 available = ((RectTransform)panel.transform).rect.size - new Vector2(48f, 48f);
            float scale = Mathf.Min(1f, available.x / window.sizeDelta.x, available.y / window.sizeDelta.y);
            window.localScale = Vector3.one * Mathf.Max(.1f, scale);
        }

        public void Open()
        {
            // Refuses without an audio service, when already open or while loading.
            if (!FeralisAudioService.Instance || panel.activeSelf || LoadingScreenController.Instance?.IsLoading == true)
                return;
            // Also refuses over an open tutorial, over another menu unless on world selection
            // under AreaTransfer, or in the world when gameplay input isn't currently allowed.
            if (TutorialCoordinator.Instance?.IsOpen == true
                || (GameInputContext.HasOtherMenuOpen
                    && (!IsWorldSelection || GameInputContext.Current != GameInputProfile.AreaTransfer))
                || (PlayerShardController.LocalInstance && !GameInputContext.Allows(GameInputProfile.Gameplay)))
                return;
            EventSystem.current?.SetSelectedGameObject(null);
            GameInputContext.SetTextEntryActive(false);
            _ownsInput = true;
            GameInputContext.SetSettingsPanelOpen(true);
            // SetValueWithoutNotify loads stored volumes without calling Change, so nothing is
            // written back; the percent labels are filled by Refresh below.
            for (int i = 0; i < sliders.Length; i++)
                sliders[i].SetValueWithoutNotify(FeralisAudioService.Instance.Volume((FeralisAudioBus)i));
            panel.SetActive(true);
            // Moving to last sibling draws the panel above its siblings.
            panel.transform.SetAsLastSibling();
            Refresh();
            SelectTab(_tab);
            EventSystem.current?.SetSelectedGameObject(close.gameObject);
        }

        /// <summary>
        /// True when there is no local player and either no session exists or the session is Idle
        /// with no scene queue work.
        /// </summary>
        static bool IsWorldSelection => !PlayerShardController.LocalInstance
            && (!LocalGameSession.Instance
                || (LocalGameSession.Instance.State == LocalGameState.Idle && !LocalGameSession.Instance.SceneQueueBusy));

        public void RequestQuit()
        {
            // Only shown over an open panel.
            if (!IsOpen || !quitConfirmation)
                return;
            quitConfirmation.SetActive(true);
            Refresh();
            // Focus starts on cancel, so an immediate keyboard or gamepad submit does not quit.
            EventSystem.current?.SetSelectedGameObject(cancelQuit.gameObject);
        }

        public void CancelQuit()
        {
            if (quitConfirmation)
                quitConfirmation.SetActive(false);
            if (IsOpen)
                EventSystem.current?.SetSelectedGameObject(quitButton.gameObject);
        }

        void ConfirmQuit()
        {
            // If LogoutOnQuit can't be found the panel stays open; otherwise Close runs first so
            // volumes are saved before quitting.
            var logout = FindAnyObjectByType<LogoutOnQuit>();
            if (!logout)
            {
                Debug.LogError("Missing LogoutOnQuit service; exit cancelled.");
                return;
            }
            Close();
            logout.QuitGame();
        }

        public void ShowSound() => SelectTab(0);
        public void ShowGraphics() => SelectTab(1);
        public void ShowHelp() => SelectTab(2);
        /// <summary>
        /// Open may refuse, so the help tab is selected only if the panel actually opened.
        /// </summary>
        public void OpenHelp()
        {
            Open();
            if (IsOpen)
                SelectTab(2);
        }

        /// <summary>
        /// Any index other than 0, 1 or 2 hides every page. The tutorial button appears only on the
        /// help tab, and Refresh updates the footer for the new tab.
        /// </summary>
        void SelectTab(int tab)
        {
            _tab = tab;
            _help = tab == 2;
            if (soundPage) soundPage.SetActive(tab == 0);
            if (graphicsPage) graphicsPage.SetActive(tab == 1);
            if (helpPage) helpPage.SetActive(_help);
            if (soundSelected) soundSelected.enabled = tab == 0;
            if (graphicsSelected) graphicsSelected.enabled = tab == 1;
            if (helpSelected) helpSelected.enabled = _help;
            if (tutorialButton) tutorialButton.gameObject.SetActive(_help);
            Refresh();
        }

        /// <summary>
        /// Closing first releases input and saves volumes; Update would close the panel anyway once
        /// the tutorial reports open.
        /// </summary>
        void OpenTutorial()
        {
            Close();
            TutorialCoordinator.Instance?.OpenTutorial();
        }

        /// <summary>
        /// Does nothing when already closed, so repeated close requests save only once.
        /// </summary>
        public void Close()
        {
            if (!panel || !panel.activeSelf)
                return;
            panel.SetActive(false);
            if (quitConfirmation) quitConfirmation.SetActive(false);
            EventSystem.current?.SetSelectedGameObject(null);
            if (_ownsInput)
                GameInputContext.SetSettingsPanelOpen(false);
            _ownsInput = false;
            FeralisAudioService.Instance?.SaveVolumes();
        }

        /// <summary>
        /// Applies the volume live and updates its label; for example 0.456 shows "46%". Saving
        /// waits for Close.
        /// </summary>
        void Change(int index, float value)
        {
            FeralisAudioService.Instance?.SetVolume((FeralisAudioBus)index, value);
            values[index].text = Mathf.RoundToInt(value * 100f) + "%";
        }

        /// <summary>
        /// Both arrays are in FeralisAudioBus order and indexed by label, so there can be at most
        /// six labels.
        /// </summary>
        static readonly string[] Spanish = { "General", "Musica", "Ambiente", "Interfaz", "Efectos", "Voces" };
        static readonly string[] English = { "Master", "Music", "Ambience", "Interface", "Effects", "Voices" };

        void Refresh()
        {
            if (quitDescription)
            {
                var session = LocalGameSession.Instance;
                // Three texts: host of a running session, guest in someone else's session, or no
                // running session.
                quitDescription.text = session && session.State != LocalGameState.Idle
                    ? session.IsHost
                        ? LocalizationService.Select("Se guardara tu mundo y se cerrara la partida para todos los jugadores. Tu sesion de cuenta tambien se cerrara.",
                            "Your world will be saved and the session will close for every player. Your account will also be signed out.")
                        : LocalizationService.Select("Saldras de la partida de tu amigo. Tu progreso permanece en el equipo del anfitrion y se cerrara tu sesion de cuenta.",
                            "You will leave your friend's game. Your progress stays on the host's computer and your account will be signed out.")
                    : LocalizationService.Select("Se guardaran tus ajustes y se cerrara Feralis Adventure. Si tienes una sesion de cuenta abierta, tambien se cerrara.",
                        "Your settings will be saved and Feralis Adventure will close. Any active account session will also be signed out.");
            }
            title.text = LocalizationService.Select("CONFIGURACION", "SETTINGS");
            closeLabel.text = LocalizationService.Select("Cerrar", "Close");
            if (menuLabel) menuLabel.text = LocalizationService.Select("Configuracion", "Settings");
            if (soundTabLabel) soundTabLabel.text = LocalizationService.Select("Sonido", "Sound");
            if (helpTabLabel) helpTabLabel.text = LocalizationService.Select("Ayuda", "Help");
            if (graphicsTabLabel) graphicsTabLabel.text = LocalizationService.Select("Graficos", "Graphics");
            if (tutorialLabel) tutorialLabel.text = LocalizationService.Select("Ver tutorial", "Open tutorial");
            // On the help tab the footer depends on whether a local player exists; other tabs show
            // the autosave note.
            if (footer) footer.text = _help ? PlayerShardController.LocalInstance
                ? LocalizationService.Select("La partida sigue activa mientras lees.", "The world keeps running while you read.")
                : LocalizationService.Select("Explora la guia a tu ritmo.", "Explore the guide at your own pace.")
                : LocalizationService.Select("Tus ajustes se guardan automaticamente.", "Your settings are saved automatically.");
            for (int i = 0; i < labels.Length; i++)
            {
                labels[i].text = LocalizationService.Select(Spanish[i], English[i]);
                values[i].text = Mathf.RoundToInt(sliders[i].value * 100f) + "%";
            }
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            GameInputContext.SettingsOpenRequested -= Open;
            GameInputContext.SettingsCloseRequested -= Close;
            LocalizationService.LanguageChanged -= Refresh;
            if (_ownsInput)
                GameInputContext.SetSettingsPanelOpen(false);
        }
    }
}
