/*
 * Keeps the gameplay HUD's trainer profile and selected-Feralis panel in step with session,
 * progress, roster and language state. Install creates one persistent instance before the first
 * scene loads. Awake subscribes that instance to the state events. BindUi resolves its UI
 * references by name from Start and again after every scene load. Every state event funnels into
 * Refresh, which writes the trainer fields and then calls RefreshSelectedFeralis for the active
 * roster member. All writes are null-checked, so a scene that lacks a HUD element leaves that
 * element untouched.
 */
using SelroFen.Auth;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SelroFen.UI
{
    /// <summary>
    /// A negative order makes this component's Awake and Start run before components that keep the
    /// default order of zero.
    /// </summary>
    [DefaultExecutionOrder(-290)]
    public sealed class TamerHudController : MonoBehaviour
    {
        /// <summary>
        /// Install sets this field, and Install refuses to create a second owner while it is set;
        /// OnDestroy clears it only when it still points at this component.
        /// </summary>
        private static TamerHudController _instance;
        private TMP_Text _nameText;
        private TMP_Text _levelText;
        private TMP_Text _experienceValueText;
        private TMP_Text _experiencePercentText;
        private Slider _experienceSlider;
        private TMP_Text _monbudNameText;
        private TMP_Text _monbudLevelTitleText;
        private TMP_Text _monbudLevelText;
        private TMP_Text _monbudExperiencePercentText;
        private TMP_Text _monbudHealthPercentText;
        private Slider _monbudExperienceSlider;
        private Slider _monbudHealthSlider;
        private Slider _monbudPortraitHealthSlider;
        private Image _monbudPortrait;
        private Button _monbudButton;
        /// <summary>
        /// Used to resolve a roster member's display name and portrait. The code tolerates null
        /// here: names then fall back to the id-based default and the portrait is hidden.
        /// </summary>
        private Feralis.IFeralisDefinitionProvider _catalog;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            // Skipped in batch mode and when an instance already exists.
            if (_instance != null || Application.isBatchMode)
                return;

            var owner = new GameObject("TamerHudController");
            // The controller survives scene changes, which is why it re-finds its UI after each
            // load instead of keeping scene objects from an earlier scene.
            DontDestroyOnLoad(owner);
            // AddComponent runs Awake at once, so the event subscriptions exist before any scene
            // has loaded.
            _instance = owner.AddComponent<TamerHudController>();
        }

        private void Awake()
        {
            // Every subscription here is mirrored in OnDestroy; adding an event in one place and
            // not the other leaves a handler pointing at a destroyed component.
            SceneManager.sceneLoaded += OnSceneLoaded;
            AuthState.SessionChanged += Refresh;
            TamerProgressState.Changed += Refresh;
            Feralis.FeralisRosterState.Changed += Refresh;
            Localization.LocalizationService.LanguageChanged += Refresh;
            _catalog = FeralisCatalog.LoadDefault();
        }

        private void Start()
        {
            // Awake ran before any scene existed, so the first binding waits for Start. BindUi can
            // run repeatedly, so also running it from sceneLoaded does no harm.
            BindUi();
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            AuthState.SessionChanged -= Refresh;
            TamerProgressState.Changed -= Refresh;
            Feralis.FeralisRosterState.Changed -= Refresh;
            Localization.LocalizationService.LanguageChanged -= Refresh;
            // Removes the click listener from the last bound button so a click can't call back
            // into a destroyed controller.
            UnbindFeralisButton();
            if (_instance == this)
                _instance = null;
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Any load, single or additive, re-resolves every reference, since earlier objects may
            // be gone or a new GameplayHud may have appeared.
            BindUi();
        }

        private void BindUi()
        {
            // Searches every loaded scene depth-first for an object named GameplayHud. If none
            // exists, every lookup below yields null and every field is reset to null.
            var gameplayHud = FindInLoadedScenes("GameplayHud");
            var playerHud = gameplayHud != null ? FindDirectChild(gameplayHud, "Tamer") : null;
            // Support both nesting conventions - the live GameplayHud separates the player
            // profile (Tamer/Perfil) from the selected Feralis panel (Tamer/MonbudSelected).
            var tamerHud = FindDirectChild(playerHud, "Perfil") ?? playerHud;
            // The Feralis panel has no fallback: without a MonbudSelected child every Feralis
            // field becomes null and RefreshSelectedFeralis writes nothing.
            var feralisHud = FindDirectChild(playerHud, "MonbudSelected");
            // FindDirectChild compares whole names among immediate children only. Each name below
            // must therefore equal a child's name exactly, including spaces, % and /.
            _nameText = FindDirectChild(tamerHud, "Name")?.GetComponent<TMP_Text>();
            _levelText = FindDirectChild(tamerHud, "Lv")?.GetComponent<TMP_Text>();
            _experienceValueText = FindDirectChild(tamerHud, "Value")?.GetComponent<TMP_Text>();
            _experiencePercentText = FindDirectChild(tamerHud, "EXP%")?.GetComponent<TMP_Text>();
            _experienceSlider = FindDirectChild(tamerHud, "Exp")?.GetComponent<Slider>();
            _monbudNameText = FindDirectChild(feralisHud, "Nickname/Specie")?.GetComponent<TMP_Text>();
            _monbudLevelTitleText = FindDirectChild(feralisHud, "LeveltTitle")?.GetComponent<TMP_Text>();
            _monbudLevelText = FindDirectChild(feralisHud, "LeveltText")?.GetComponent<TMP_Text>();
            _monbudExperiencePercentText = FindDirectChild(feralisHud, "ExpValue%")?.GetComponent<TMP_Text>();
            _monbudHealthPercentText = FindDirectChild(feralisHud, "HpValue%")?.GetComponent<TMP_Text>();
            _monbudExperienceSlider = FindDirectChild(feralisHud, "Exp")?.GetComponent<Slider>();
            _monbudHealthSlider = FindDirectChild(feralisHud, "Hp")?.GetComponent<Slider>();
            // The portrait widgets nest three levels deep: Monbud (1) holds HpSlider and Button,
            // Button holds mask, and mask holds MonbudIcon.
            var portraitGroup = FindDirectChild(feralisHud, "Monbud (1)");
            _monbudPortraitHealthSlider = FindDirectChild(portraitGroup, "HpSlider")?.GetComponent<Slider>();
            var feralisButton = FindDirectChild(portraitGroup, "Button");
            var portraitMask = FindDirectChild(feralisButton, "mask");
            _monbudPortrait = FindDirectChild(portraitMask, "MonbudIcon")?.GetComponent<Image>();
            // Detach from the previous button before rebinding. Otherwise, finding the same button
            // again would add OpenTeamPanel a second time and one click would call it twice.
            UnbindFeralisButton();
            _monbudButton = feralisButton?.GetComponent<Button>();
            _monbudButton?.onClick.AddListener(OpenTeamPanel);

            // These sliders only display values; turning off interaction stops the player dragging
            // them.
            SetSliderReadOnly(_experienceSlider);
            SetSliderReadOnly(_monbudExperienceSlider);
            SetSliderReadOnly(_monbudHealthSlider);
            SetSliderReadOnly(_monbudPortraitHealthSlider);

            // Repaints at once so a freshly bound HUD shows the current state without waiting for
            // the next event.
            Refresh();
        }

        private void Refresh()
        {
            // Falls back to LocalizationService.Select when there is no session or the username is
            // null; an empty username is shown as is.
            var nickname = AuthState.CurrentSession?.Username ?? Localization.LocalizationService.Select("Domador", "Trainer");
            float normalized = TamerProgressState.NormalizedExperience;

            if (_nameText != null)
                _nameText.text = nickname;
            if (_levelText != null)
                _levelText.text =
                    $"{Localization.LocalizationService.Get("common.level_short")} {TamerProgressState.Level}";
            // At the maximum level this reads MAX. Otherwise both amounts are shortened, e.g. 1500
            // and 12000 become 1.5K/12K.
            if (_experienceValueText != null)
                _experienceValueText.text = TamerProgressState.Level >= Progression.ExperienceCurve.MaximumLevel
                    ? "MAX"
                    : FormatNumber(TamerProgressState.CurrentExperience) +
                    "/" +
                    FormatNumber(TamerProgressState.RequiredExperience);
            // The 0.# format keeps at most one decimal: 0.4567 gives 45.7% and 0.5 gives 50%.
            if (_experiencePercentText != null)
                _experiencePercentText.text = $"{normalized * 100f:0.#}%";
            SetSlider(_experienceSlider, normalized);
            // The Feralis panel is repainted on every Refresh, so any of the subscribed events
            // also updates it.
            RefreshSelectedFeralis();
        }

        private void RefreshSelectedFeralis()
        {
            var roster = Feralis.FeralisRosterState.Members;
            // With an empty roster the panel shows placeholders and the portrait button is
            // disabled, so the team panel can't be opened from here.
            if (roster.Length == 0)
            {
                SetText(_monbudNameText, string.Empty);
                SetText(_monbudLevelTitleText, Localization.LocalizationService.Get("common.level_short"));
                SetText(_monbudLevelText, "-");
                SetText(_monbudExperiencePercentText, "0%");
                SetText(_monbudHealthPercentText, "0%");
                SetSlider(_monbudExperienceSlider, 0f);
                SetSlider(_monbudHealthSlider, 0f);
                SetSlider(_monbudPortraitHealthSlider, 0f);
                if (_monbudPortrait != null)
                {
                    _monbudPortrait.sprite = null;
                    _monbudPortrait.enabled = false;
                }
                if (_monbudButton != null)
                    _monbudButton.interactable = false;
                return;
            }
            // Clamped so an out-of-range active index still picks a member: with three members, 5
            // becomes 2 and -1 becomes 0.
            int selectedIndex = Mathf.Clamp(Feralis.FeralisRosterState.ActiveIndex, 0, roster.Length - 1);
            var monbud = roster[selectedIndex];
            var definition = _catalog?.LoadById(monbud.DefinitionId);
            var maximumLevel = monbud.Level >= Progression.ExperienceCurve.MaximumLevel;
            // At the maximum level the bar is full. A zero requirement gives an empty bar instead
            // of dividing by zero. Example: 30 of 120 gives 0.25, shown as 25%.
            float monbudExperience = maximumLevel ? 1f :
                monbud.RequiredExperience > 0
                    ? Mathf.Clamp01((float)monbud.CurrentExperience / monbud.RequiredExperience)
                    : 0f;
            // Zero maximum health reads 0%, and health above the maximum is clamped to 100%.
            float monbudHealth = monbud.MaximumHealth > 0
                ? Mathf.Clamp01((float)monbud.CurrentHealth / monbud.MaximumHealth)
                : 0f;
            // Name priority: a non-blank nickname, then the definition's display name, then Animal
            // plus the definition id when no definition is found.
            var defaultName = definition?.displayName ?? $"Animal {monbud.DefinitionId}";
            SetText(_monbudNameText,
                string.IsNullOrWhiteSpace(monbud.Nickname) ? defaultName : monbud.Nickname);
            SetText(_monbudLevelTitleText, Localization.LocalizationService.Get("common.level_short"));
            SetText(_monbudLevelText, monbud.Level.ToString());
            SetText(_monbudExperiencePercentText,
                maximumLevel ? "MAX" : $"{monbudExperience * 100f:0.#}%");
            SetText(_monbudHealthPercentText, $"{monbudHealth * 100f:0.#}%");
            SetSlider(_monbudExperienceSlider, monbudExperience);
            SetSlider(_monbudHealthSlider, monbudHealth);
            SetSlider(_monbudPortraitHealthSlider, monbudHealth);
            if (_monbudPortrait != null)
            {
                // The colour is reset to white so the sprite shows untinted. With no sprite, the
                // Image is hidden rather than drawn as a plain white rectangle.
                _monbudPortrait.sprite = definition != null ? definition.portraitSprite : null;
                _monbudPortrait.color = Color.white;
                _monbudPortrait.enabled = _monbudPortrait.sprite != null;
                _monbudPortrait.preserveAspect = true;
            }
            if (_monbudButton != null)
                _monbudButton.interactable = true;
        }

        private static void SetText(TMP_Text target, string value)
        {
            if (target != null)
                target.text = value;
        }

        /// <summary>
        /// SetValueWithoutNotify updates the display without raising onValueChanged, so refreshing
        /// never fires slider callbacks.
        /// </summary>
        private static void SetSlider(Slider slider, float value)
        {
            if (slider != null)
                slider.SetValueWithoutNotify(Mathf.Clamp01(value));
        }

        private static void SetSliderReadOnly(Slider slider)
        {
            if (slider != null)
                slider.interactable = false;
        }

        private void OpenTeamPanel()
        {
            // Does nothing when no team panel instance exists.
            FeralisTeamPanelController.Instance?.ShowActiveFeralis();
        }

        /// <summary>
        /// After this call _monbudButton stays null until BindUi finds a button again.
        /// </summary>
        private void UnbindFeralisButton()
        {
            _monbudButton?.onClick.RemoveListener(OpenTeamPanel);
            _monbudButton = null;
        }

        /// <summary>
        /// Shortens to one decimal with a B, M or K suffix from 10^9, 10^6 and 10^3 upward: 1500
        /// becomes 1.5K, 2000000 becomes 2M, and 999 stays 999.
        /// </summary>
        private static string FormatNumber(long value)
        {
            if (value >= 1000000000L)
                return $"{value / 1000000000f:0.#}B";
            if (value >= 1000000L)
                return $"{value / 1000000f:0.#}M";
            if (value >= 1000L)
                return $"{value / 1000f:0.#}K";
            return value.ToString();
        }

        /// <summary>
        /// Scenes are checked in SceneManager order and roots in hierarchy order; the first match
        /// wins, so with two GameplayHud objects the earlier one is bound. Scenes not yet loaded
        /// are skipped.
        /// </summary>
        private static Transform FindInLoadedScenes(string objectName)
        {
            for (int sceneIndex = 0; sceneIndex < SceneManager.sceneCount; sceneIndex++)
            {
                var scene = SceneManager.GetSceneAt(sceneIndex);
                if (!scene.isLoaded)
                    continue;

                foreach (var root in scene.GetRootGameObjects())
                {
                    var match = FindDescendant(root.transform, objectName);
                    if (match != null)
                        return match;
                }
            }

            return null;
        }

        /// <summary>
        /// Pre-order search: the root is tested before its children. Inactive objects are included
        /// because the walk goes through transforms.
        /// </summary>
        private static Transform FindDescendant(Transform root, string objectName)
        {
            if (root.name == objectName)
                return root;

            for (int index = 0; index < root.childCount; index++)
            {
                var match = FindDescendant(root.GetChild(index), objectName);
                if (match != null)
                    return match;
            }

            return null;
        }

        /// <summary>
        /// Returns null for a null root, which lets BindUi chain lookups without checking each
        /// step.
        /// </summary>
        private static Transform FindDirectChild(Transform root, string objectName)
        {
            if (root == null)
                return null;

            for (int index = 0; index < root.childCount; index++)
            {
                var child = root.GetChild(index);
                if (child.name == objectName)
                    return child;
            }

            return null;
        }
    }
}
