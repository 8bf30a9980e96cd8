/*
 * Drives the roster detail panel: one persistent instance is created after the first scene loads.
 * It finds the "Team" object under "GameplayHud" in the loaded scenes, caches that object's text,
 * slider, image and button children by name, and repaints them from the selected roster snapshot.
 * Selecting, stepping, renaming and promoting go through a FeralisManagerView when the Team object
 * carries one. Otherwise they fall back to FeralisRosterState and to requests on
 * PlayerShardController.LocalInstance. Scene loads, roster changes, HUD clicks and language
 * changes all lead into rebinding or Refresh, and showing the panel enables a keyboard action map
 * and raises the team-panel flag in GameInputContext.
 */
using SelroFen.Feralis;
using SelroFen.Inputs;
using SelroFen.Progression;
using SelroFen.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SelroFen.UI
{
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, "SelroFen.UI", "Assembly-CSharp", "MonbudTeamPanelController")]
    [DefaultExecutionOrder(-270)]
    public sealed class FeralisTeamPanelController : MonoBehaviour
    {
        /// <summary>
        /// The Team object currently bound. BindTeam compares against it to avoid binding the same
        /// panel twice, and while it is null SetPanelVisible refuses to show anything.
        /// </summary>
        private GameObject _panel;
        private TMP_Text _nicknameText;
        private TMP_InputField _nicknameInput;
        private TMP_Text _instanceIdText;
        private TMP_Text _speciesText;
        private TMP_Text _levelText;
        private TMP_Text _experienceText;
        private TMP_Text _healthText;
        private TMP_Text _attackText;
        private TMP_Text _defenseText;
        private TMP_Text _speedText;
        private TMP_Text _healthIvText;
        private TMP_Text _attackIvText;
        private TMP_Text _defenseIvText;
        private TMP_Text _speedIvText;
        private TMP_Text _qualityText;
        private TMP_Text _activeText;
        private GameObject _activeIndicator;
        private Slider _experienceSlider;
        private Slider _healthIvSlider;
        private Slider _attackIvSlider;
        private Slider _defenseIvSlider;
        private Slider _speedIvSlider;
        private Image _elementIcon;
        private Image _familyIcon;
        private Image _personalityIcon;
        private Image _stageIcon;
        private Button _previousButton;
        private Button _nextButton;
        private Button _promoteButton;
        private Button _backButton;
        private Image _previewImage;
        /// <summary>
        /// Index into FeralisRosterState.Members. It drives selection only when no manager view is
        /// attached, and it is clamped whenever the panel is opened, stepped or the roster changes.
        /// </summary>
        private int _selectedRosterIndex;
        private IFeralisDefinitionProvider _catalog;
        private FeralisDataBadgeCatalog _badgeCatalog;
        private FeralisVisualGlobalSettings _visualSettings;
        private Transform _teamRoot;
        /// <summary>
        /// Built once in Awake, enabled only while the panel is visible and disabled again on hide,
        /// so the panel keys do nothing while it is closed.
        /// </summary>
        private InputActionMap _teamInputMap;
        private InputAction _promoteAction;
        private InputAction _previousAction;
        private InputAction _nextAction;
        private InputAction _backAction;
        /// <summary>
        /// Records that the nickname field raised the text-entry flag, so hiding the panel or
        /// destroying the controller can lower the flag again.
        /// </summary>
        private bool _nicknameEditing;
        /// <summary>
        /// Optional view on the Team object. When present it owns selection, stepping, renaming and
        /// summoning, and this controller only mirrors its state.
        /// </summary>
        private FeralisManagerView _manager;
        private TMP_Text _familyValue;
        private TMP_Text _stageValue;

        public static FeralisTeamPanelController Instance { get; private set; }
        public int SelectedRosterIndex => _selectedRosterIndex;
        /// <summary>
        /// Returns an empty string when nothing is selected, for example with an empty roster.
        /// </summary>
        public string SelectedInstanceId => TryGetSelected(out MonbudRosterMemberSnapshot member) ? member.InstanceId : string.Empty;

        /// <summary>
        /// Runs once after the first scene has loaded. DontDestroyOnLoad keeps the host alive
        /// across scene changes, which is why the panel must be found again in OnSceneLoaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            // No host is created in batch mode, and none is created if an instance already exists.
            if (Application.isBatchMode || Instance != null)
                return;

            var host = new GameObject("FeralisTeamPanelController");
            DontDestroyOnLoad(host);
            host.AddComponent<FeralisTeamPanelController>();
        }

        private void Awake()
        {
            // A second copy destroys its own GameObject and takes no subscriptions, so only the
            // first instance listens to the static events.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            // The catalogs and visual settings may come back null. Every later use reaches them
            // through ?. or ??, so a missing asset only leaves badges empty or the preview at
            // default layout.
            _catalog = FeralisCatalog.LoadDefault();
            _badgeCatalog = Resources.Load<FeralisDataBadgeCatalog>(
                "MonsterBases/MonbudDataBadgeCatalog");
            _visualSettings = Resources.Load<FeralisVisualGlobalSettings>(
                "MonsterBases/MonsterVisualGlobalSettings");
            // Creates the action map but does not enable it. Enabling happens in
            // SetPanelVisible(true).
            ConfigureTeamInput();
            SceneManager.sceneLoaded += OnSceneLoaded;
            FeralisRosterState.Changed += OnRosterChanged;
            // A roster click on the HUD opens the panel directly at that index.
            FeralisHudController.RosterMonbudClicked += ShowRosterIndex;
            LocalizationService.LanguageChanged += Refresh;
        }

        /// <summary>
        /// Binding waits until Start so that the scene objects created alongside this component can
        /// be searched.
        /// </summary>
        private void Start() => BindPanel();

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            FeralisRosterState.Changed -= OnRosterChanged;
            FeralisHudController.RosterMonbudClicked -= ShowRosterIndex;
            LocalizationService.LanguageChanged -= Refresh;
            // If the controller dies while the nickname field is focused, the text-entry flag
            // would otherwise stay raised.
            if (_nicknameEditing)
                GameInputContext.SetTextEntryActive(false);
            // Clears the team-panel flag so GameInputContext does not keep treating the panel as
            // open after teardown.
            GameInputContext.SetTeamPanelOpen(false);
            DisposeTeamInput();
            UnbindButtons();
            if (Instance == this)
                Instance = null;
        }

        public void ShowRosterIndex(int rosterIndex)
        {
            // The panel cannot open during an NPC interaction or with an empty roster. In both
            // cases the call does nothing and the selection is kept.
            if (GameInputContext.IsNpcInteractionOpen ||
                FeralisRosterState.Members.Length == 0)
            {
                return;
            }

            // Out-of-range requests are pulled into the roster. With 3 members, index 7 becomes 2
            // and index -1 becomes 0.
            _selectedRosterIndex = Mathf.Clamp(
                rosterIndex,
                0,
                FeralisRosterState.Members.Length - 1);
            // Binds lazily when no Team object was found earlier, so a HUD that appeared later can
            // still be used.
            if (_panel == null) BindPanel();
            SetPanelVisible(true);
            Refresh();
        }

        public void ShowActiveFeralis() => ShowRosterIndex(FeralisRosterState.ActiveIndex);
        public void Hide() => SetPanelVisible(false);
        public void RefreshManagerSelection() => Refresh();
        /// <summary>
        /// Hooked to the input field's onEndEdit, so it runs every time editing ends, including
        /// when the text is unchanged. Without a manager it needs a selected member, and it sends
        /// nothing when there is no local player controller.
        /// </summary>
        public void RenameSelected(string nickname)
        {
            if (_manager != null)
            {
                _manager.Rename(nickname);
                return;
            }

            if (!TryGetSelected(out MonbudRosterMemberSnapshot member))
                return;

            PlayerShardController.LocalInstance?.RequestFeralisNickname(
                member.InstanceId,
                nickname);
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode) => BindPanel();

        /// <summary>
        /// Keeps the index valid after the roster shrinks. Selection 4 with a new count of 3
        /// becomes 2, and an empty roster resets it to 0.
        /// </summary>
        private void OnRosterChanged()
        {
            int count = FeralisRosterState.Members.Length;
            _selectedRosterIndex = count > 0
                ? Mathf.Clamp(_selectedRosterIndex, 0, count - 1)
                : 0;
            Refresh();
        }

        /// <summary>
        /// Takes the first "GameplayHud" found in any loaded scene (case-insensitive, depth-first),
        /// then only a direct child named "Team". A null result leaves the current binding in
        /// place.
        /// </summary>
        private void BindPanel()
        {
            Transform hud = FindInLoadedScenes("GameplayHud");
            Transform team = hud != null ? FindDirectChild(hud, "Team") : null;
            BindTeam(team);
        }

        private void BindTeam(Transform team)
        {
            // With no Team object, or with the same one already bound, there is nothing to rebind,
            // so the call only repaints. This also keeps button listeners from being added twice.
            if (team == null || _panel == team.gameObject)
            {
                Refresh();
                return;
            }

            // Removes the listeners from the previous panel's buttons before the references are
            // overwritten, so the old objects stop calling into this controller.
            UnbindButtons();
            _panel = team.gameObject;
            _teamRoot = team;
            _manager = team.GetComponent<FeralisManagerView>();
            // The manager view receives this controller so it can call back into it.
            _manager?.Bind(this);
            _nicknameText = FindDirectChild(team, "NickNameText")?.GetComponent<TMP_Text>();
            _speciesText = FindDirectChild(team, "SpecieText")?.GetComponent<TMP_Text>();
            // The nickname input and instance id may sit at any depth under Team, while the name
            // and species texts must be direct children.
            _nicknameInput = FindDescendant(team, "NicknameInput")
                ?.GetComponent<TMP_InputField>();
            _instanceIdText = FindDescendant(team, "InstanceId")
                ?.GetComponent<TMP_Text>();

            // Every lookup below tolerates a missing parent. The helpers return null for a null
            // root, so an absent section just leaves its fields null and SetText/SetSlider skip
            // them.
            Transform statsPanel = FindDirectChild(team, "StatsPanel");
            _healthText = FindChildText(statsPanel, "Hp", "Value");
            _attackText = FindChildText(statsPanel, "At", "Value");
            _defenseText = FindChildText(statsPanel, "De", "Value");
            _speedText = FindChildText(statsPanel, "Sp", "Value");
            _healthIvText = FindChildText(statsPanel, "HpIV", "Text");
            _attackIvText = FindChildText(statsPanel, "AtIV", "Text");
            _defenseIvText = FindChildText(statsPanel, "DeIV", "Text");
            _speedIvText = FindChildText(statsPanel, "SpIV", "Text");
            _healthIvSlider = FindChildComponent<Slider>(statsPanel, "HpIV", "Slider");
            _attackIvSlider = FindChildComponent<Slider>(statsPanel, "AtIV", "Slider");
            _defenseIvSlider = FindChildComponent<Slider>(statsPanel, "DeIV", "Slider");
            _speedIvSlider = FindChildComponent<Slider>(statsPanel, "SpIV", "Slider");
            _experienceText = FindChildText(statsPanel, "Exp", "ExpText");
            _experienceSlider = FindChildComponent<Slider>(statsPanel, "Exp", "ExpSlider");

            Transform levelPanel = statsPanel != null
                ? FindDirectChild(statsPanel, "Level&MunbudActive")
                : null;
            _levelText = FindDirectChild(levelPanel, "LeveltText")?.GetComponent<TMP_Text>();
            Transform active = FindDirectChild(levelPanel, "ActiveMonbud");
            _activeIndicator = active?.gameObject;
            _activeText = FindDirectChild(active, "ActiveText")?.GetComponent<TMP_Text>();

            Transform specPanel = FindDirectChild(team, "SpecPanel");
            _qualityText = FindChildText(specPanel, "Calidad", "Value");
            _elementIcon = FindChildComponent<Image>(specPanel, "Element", "Icon");
            _familyIcon = FindChildComponent<Image>(specPanel, "Family", "Icon");
            _personalityIcon = FindChildComponent<Image>(specPanel, "Personality", "Icon");
            _stageIcon = FindChildComponent<Image>(specPanel, "Stage", "Icon");
            _familyValue = FindChildText(specPanel, "Family", "Value");
            _stageValue = FindChildText(specPanel, "Stage", "Value");
            // Each named object is turned into a clickable Button even if the layout only provides
            // an image, because GetOrAddButton adds the component when none is found.
            _previousButton = GetOrAddButton(FindDescendant(team, "Anterior"));
            _nextButton = GetOrAddButton(FindDescendant(team, "Siguiente"));
            _promoteButton = GetOrAddButton(FindDescendant(team, "Leader"));
            _backButton = GetOrAddButton(FindDescendant(team, "Volver"));
            _previousButton?.onClick.AddListener(ShowPrevious);
            _nextButton?.onClick.AddListener(ShowNext);
            _promoteButton?.onClick.AddListener(PromoteSelected);
            _backButton?.onClick.AddListener(Hide);
            // Ending an edit commits the rename, while select and deselect raise and lower the
            // text-entry flag so gameplay input pauses during typing.
            _nicknameInput?.onEndEdit.AddListener(RenameSelected);
            _nicknameInput?.onSelect.AddListener(OnNicknameSelected);
            _nicknameInput?.onDeselect.AddListener(OnNicknameDeselected);
            // The preview image is only created or reused when the Team object has a "Frame"
            // child, and its layout is applied once at bind time.
            Transform frame = FindDirectChild(team, "Frame");
            if (frame != null)
            {
                _previewImage = GetOrCreatePreview(frame);
                ApplyPreviewLayout();
            }
            RefreshLabels();
            Refresh();
            // A freshly bound panel always starts hidden. This also clears the team-panel flag and
            // disables the action map, so a scene load closes a panel that was open.
            SetPanelVisible(false);
        }

        /// <summary>
        /// Repaints every bound widget from the current selection. With no selection it hides the
        /// preview and the active marker, and passes a count of 0 so all three navigation buttons
        /// turn off.
        /// </summary>
        private void Refresh()
        {
            if (!TryGetSelected(out MonbudRosterMemberSnapshot snapshot))
            {
                if (_previewImage != null) _previewImage.enabled = false;
                if (_activeIndicator != null) _activeIndicator.SetActive(false);
                RefreshButtonStates(0, false);
                return;
            }

            FeralisDefinition definition = _catalog?.LoadById(snapshot.DefinitionId);
            // The displayed name falls back in order: the nickname if it is not blank, then the
            // definition's display name, then "Animal" followed by the definition id when the
            // catalog has no entry.
            SetText(
                _nicknameText,
                !string.IsNullOrWhiteSpace(snapshot.Nickname)
                    ? snapshot.Nickname
                    : definition?.displayName ?? $"Animal {snapshot.DefinitionId}");
            // The field is left alone while it has focus, so a roster update does not overwrite
            // text the player is typing.
            if (_nicknameInput != null && !_nicknameInput.isFocused)
                _nicknameInput.SetTextWithoutNotify(snapshot.Nickname);
            SetText(_instanceIdText, snapshot.InstanceId);
            SetText(_speciesText, definition?.displayName ?? snapshot.DefinitionId.ToString());
            SetText(_levelText,
                $"{LocalizationService.Get("common.level_short")} {snapshot.Level}");
            SetText(
                _experienceText,
                $"{snapshot.CurrentExperience}/{snapshot.RequiredExperience}");
            SetText(_healthText, $"{snapshot.CurrentHealth}/{snapshot.MaximumHealth}");
            SetText(_attackText, snapshot.Attack.ToString());
            SetText(_defenseText, snapshot.Defense.ToString());
            SetText(_speedText, snapshot.Speed.ToString());
            SetText(_healthIvText, $"{snapshot.HealthIv}/{FeralisStatCalculator.MaximumIv}");
            SetText(_attackIvText, $"{snapshot.AttackIv}/{FeralisStatCalculator.MaximumIv}");
            SetText(_defenseIvText, $"{snapshot.DefenseIv}/{FeralisStatCalculator.MaximumIv}");
            SetText(_speedIvText, $"{snapshot.SpeedIv}/{FeralisStatCalculator.MaximumIv}");
            // Quality is the plain mean of the four IVs. IVs of 10, 10, 10 and 11 give 10.25, and
            // the "0.##" format prints at most two decimals, so 12, 12, 12 and 12 prints "12".
            float quality = (snapshot.HealthIv + snapshot.AttackIv +
                snapshot.DefenseIv + snapshot.SpeedIv) / 4f;
            SetText(
                _qualityText,
                $"{quality:0.##}/{FeralisStatCalculator.MaximumIv}" +
                (snapshot.Appearance.isShiny
                    ? LocalizationService.Select("  Prismatico +5%", "  Prismatic +5%")
                    : string.Empty));
            // Once the manager has a response, its flag is used. Otherwise the selected index is
            // compared with the roster's active index.
            bool selectedIsActive = _manager != null && _manager.HasResponse
                ? _manager.SelectedIsActive
                : _selectedRosterIndex == FeralisRosterState.ActiveIndex;
            if (_activeIndicator != null) _activeIndicator.SetActive(selectedIsActive);
            SetText(_activeText, LocalizationService.Select("Activo", "Active"));
            // The active flag is passed on so the promote button is disabled for a member that is
            // already out.
            RefreshButtonStates(FeralisRosterState.Members.Length, selectedIsActive);
            SetSlider(_experienceSlider, snapshot.CurrentExperience, snapshot.RequiredExperience);
            SetIvSlider(_healthIvSlider, snapshot.HealthIv);
            SetIvSlider(_attackIvSlider, snapshot.AttackIv);
            SetIvSlider(_defenseIvSlider, snapshot.DefenseIv);
            SetIvSlider(_speedIvSlider, snapshot.SpeedIv);

            // The badges and the family/stage values are only written when the definition resolves
            // from the catalog.
            if (definition != null)
            {
                SetBadge(
                    _elementIcon,
                    _badgeCatalog?.Find("Element", definition.elementType.ToString()));
                SetBadge(
                    _familyIcon,
                    _badgeCatalog?.Find("Family", definition.familyName));
                SetBadge(
                    _personalityIcon,
                    _badgeCatalog?.Find(
                        "Personality",
                        snapshot.Personality.ToString()));
                // The badge key for the stage comes from the display name that
                // FeralisEvolutionStages gives for the stage number.
                SetBadge(
                    _stageIcon,
                    _badgeCatalog?.Find("Stage", GetStageBadgeKey(definition.evolutionStage)));
                SetText(_familyValue, definition.familyName);
                // Stage 1 shows the localized magic label, and every other stage value shows
                // "Normal".
                SetText(
                    _stageValue,
                    definition.evolutionStage == 1
                        ? LocalizationService.Select("Magico", "Magic")
                        : "Normal");
                // SetBadge disables the image when the catalog has no family badge. In that case
                // the portrait sprite fills the family icon instead.
                if (_familyIcon != null && !_familyIcon.enabled)
                    SetBadge(_familyIcon, definition.portraitSprite);
            }

            // Titles are rewritten on every repaint, which is how a LanguageChanged event, wired
            // straight to Refresh, reaches the static labels.
            RefreshLabels();
            ConfigurePreview(definition);
        }

        /// <summary>
        /// Looks up title objects by name on each call instead of caching them. Any object that is
        /// absent makes SetText receive null and skip it.
        /// </summary>
        private void RefreshLabels()
        {
            if (_teamRoot == null) return;
            SetText(
                FindDirectChild(_teamRoot, "StatsTitle")?.GetComponent<TMP_Text>(),
                LocalizationService.Select("Estadisticas", "Statistics"));
            SetText(
                FindDirectChild(_teamRoot, "SpecTitle")?.GetComponent<TMP_Text>(),
                LocalizationService.Select("Especificaciones", "Specifications"));
            SetText(
                FindDirectChild(_teamRoot, "EvolutionsTitle")?.GetComponent<TMP_Text>(),
                LocalizationService.Select("Modo magico", "Magic mode"));

            Transform stats = FindDirectChild(_teamRoot, "StatsPanel");
            SetChildTitle(stats, "Hp", LocalizationService.Select("Vida", "Health"));
            SetChildTitle(stats, "At", LocalizationService.Select("Ataque", "Attack"));
            SetChildTitle(stats, "De", LocalizationService.Select("Defensa", "Defense"));
            SetChildTitle(stats, "Sp", LocalizationService.Select("Velocidad", "Speed"));
            SetChildTitle(stats, "HpIV", LocalizationService.Select("Vida", "Health"));
            SetChildTitle(stats, "AtIV", LocalizationService.Select("Ataque", "Attack"));
            SetChildTitle(stats, "DeIV", LocalizationService.Select("Defensa", "Defense"));
            SetChildTitle(stats, "SpIV", LocalizationService.Select("Velocidad", "Speed"));
            SetText(
                FindDirectChild(stats, "QualityTitle")?.GetComponent<TMP_Text>(),
                LocalizationService.Select("Calidad", "Quality"));
            // The level title sits one level deeper, inside the same "Level&MunbudActive" group
            // that holds the level value.
            SetText(
                FindDirectChild(
                    stats != null ? FindDirectChild(stats, "Level&MunbudActive") : null,
                    "LeveltTitle")?.GetComponent<TMP_Text>(),
                LocalizationService.Get("common.level_short"));

            Transform spec = FindDirectChild(_teamRoot, "SpecPanel");
            SetChildTitle(spec, "Element", LocalizationService.Select("Elemento", "Element"));
            SetChildTitle(spec, "Family", LocalizationService.Select("Familia", "Family"));
            SetChildTitle(spec, "Stage", LocalizationService.Select("Etapa", "Stage"));
            SetChildTitle(
                spec,
                "Personality",
                LocalizationService.Select("Personalidad", "Personality"));
            SetChildTitle(
                spec,
                "Calidad",
                LocalizationService.Select("Calidad total", "Overall quality"));

            SetText(FindChildText(_teamRoot, "Anterior", "Text"),
                LocalizationService.Select("Anterior", "Previous"));
            SetText(FindChildText(_teamRoot, "Siguiente", "Text"),
                LocalizationService.Select("Siguiente", "Next"));
            SetText(FindChildText(_teamRoot, "Volver", "Text"),
                LocalizationService.Select("Volver", "Back"));
            SetText(FindChildText(_teamRoot, "Leader", "Text"),
                LocalizationService.Select("Sacar", "Bring out"));
        }

        /// <summary>
        /// The flat portrait is shown by default. If the Frame carries a FeralisManagerPreview and
        /// its Show call returns true for the selected member's appearance, the flat image is
        /// hidden in favor of that preview.
        /// </summary>
        private void ConfigurePreview(FeralisDefinition definition)
        {
            if (_previewImage == null) return;

            // A null definition clears the sprite, which in turn disables the image on the next
            // line.
            _previewImage.sprite = definition != null ? definition.portraitSprite : null;
            _previewImage.color = Color.white;
            _previewImage.enabled = _previewImage.sprite != null;
            _previewImage.preserveAspect = true;
            var realPreview = _previewImage.transform.parent
                .GetComponent<FeralisManagerPreview>();
            if (realPreview != null &&
                TryGetSelected(out MonbudRosterMemberSnapshot selected) &&
                realPreview.Show(definition, selected.Appearance))
            {
                _previewImage.enabled = false;
            }
        }

        /// <summary>
        /// Stretches the preview over the Frame and insets it by the configured margins. With left
        /// 10, right 20, top 5 and bottom 0, offsetMin becomes (10, 0) and offsetMax becomes (-20,
        /// -5).
        /// </summary>
        private void ApplyPreviewLayout()
        {
            if (_previewImage == null) return;

            RectTransform rect = _previewImage.rectTransform;
            // Without visual settings the preview fills the Frame with no inset and unit scale.
            Vector2 scale = _visualSettings?.teamPreviewScale ?? Vector2.one;
            float left = _visualSettings?.teamPreviewLeft ?? 0f;
            float right = _visualSettings?.teamPreviewRight ?? 0f;
            float top = _visualSettings?.teamPreviewTop ?? 0f;
            float bottom = _visualSettings?.teamPreviewBottom ?? 0f;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(left, bottom);
            rect.offsetMax = new Vector2(-right, -top);
            // Scale is floored at 0.01 on each axis, so a zero or negative setting cannot collapse
            // or mirror the preview.
            rect.localScale = new Vector3(
                Mathf.Max(0.01f, scale.x),
                Mathf.Max(0.01f, scale.y),
                1f);
        }

        private void ShowPrevious() => StepSelection(-1);
        private void ShowNext() => StepSelection(1);

        /// <summary>
        /// With a manager, summoning is delegated to it. Otherwise a valid selection is required,
        /// and the active-member request carries the roster index, not the instance id.
        /// </summary>
        private void PromoteSelected()
        {
            if (_manager != null)
            {
                _manager.Summon();
                return;
            }

            if (!TryGetSelected(out MonbudRosterMemberSnapshot member))
                return;

            PlayerShardController.LocalInstance?.RequestActiveFeralis(_selectedRosterIndex);
        }

        /// <summary>
        /// Bindings are fixed keyboard keys: P promotes, A goes back one member, S goes forward
        /// one, V closes. The guard keeps a second call from creating a second map.
        /// </summary>
        private void ConfigureTeamInput()
        {
            if (Application.isBatchMode || _teamInputMap != null) return;
            _teamInputMap = new InputActionMap("TeamPanel");
            _promoteAction = _teamInputMap.AddAction("Promote", binding: "<Keyboard>/p");
            _previousAction = _teamInputMap.AddAction("Previous", binding: "<Keyboard>/a");
            _nextAction = _teamInputMap.AddAction("Next", binding: "<Keyboard>/s");
            _backAction = _teamInputMap.AddAction("Back", binding: "<Keyboard>/v");
            _promoteAction.performed += OnPromoteInput;
            _previousAction.performed += OnPreviousInput;
            _nextAction.performed += OnNextInput;
            _backAction.performed += OnBackInput;
        }

        /// <summary>
        /// Handlers are detached before the map is disposed, and the field is nulled so later
        /// Enable/Disable calls become no-ops.
        /// </summary>
        private void DisposeTeamInput()
        {
            if (_promoteAction != null) _promoteAction.performed -= OnPromoteInput;
            if (_previousAction != null) _previousAction.performed -= OnPreviousInput;
            if (_nextAction != null) _nextAction.performed -= OnNextInput;
            if (_backAction != null) _backAction.performed -= OnBackInput;
            _teamInputMap?.Dispose();
            _teamInputMap = null;
        }

        /// <summary>
        /// Opening is refused during an NPC interaction or when no panel is bound, and in that case
        /// no flag or map changes either. Closing always goes through, even with no panel.
        /// </summary>
        private void SetPanelVisible(bool visible)
        {
            if (visible &&
                (GameInputContext.IsNpcInteractionOpen || _panel == null))
            {
                return;
            }
            // Hiding while the nickname field is focused would leave text entry flagged, because
            // the deselect callback may not run once the panel is deactivated.
            if (!visible && _nicknameEditing)
            {
                _nicknameEditing = false;
                GameInputContext.SetTextEntryActive(false);
            }
            _panel?.SetActive(visible);
            GameInputContext.SetTeamPanelOpen(visible);
            if (visible)
            {
                _teamInputMap?.Enable();
                // The manager opens on the selected member's instance id, or on an empty id when
                // the index is past the roster. For example, index 0 on an empty roster gives an
                // empty id.
                string selectedId = FeralisRosterState.Members.Length > _selectedRosterIndex
                    ? FeralisRosterState.Members[_selectedRosterIndex].InstanceId
                    : string.Empty;
                _manager?.Open(selectedId);
            }
            else
            {
                _teamInputMap?.Disable();
            }
        }

        /// <summary>
        /// Keys follow the same enabled state as the on-screen buttons, and a missing button does
        /// not block its key. Every key also needs GameInputContext to allow the team-panel
        /// profile.
        /// </summary>
        private void OnPromoteInput(InputAction.CallbackContext context)
        {
            if (GameInputContext.Allows(GameInputProfile.TeamPanel) &&
                (_promoteButton == null || _promoteButton.interactable))
            {
                PromoteSelected();
            }
        }

        private void OnPreviousInput(InputAction.CallbackContext context)
        {
            if (GameInputContext.Allows(GameInputProfile.TeamPanel) &&
                (_previousButton == null || _previousButton.interactable))
            {
                ShowPrevious();
            }
        }

        private void OnNextInput(InputAction.CallbackContext context)
        {
            if (GameInputContext.Allows(GameInputProfile.TeamPanel) &&
                (_nextButton == null || _nextButton.interactable))
            {
                ShowNext();
            }
        }

        private void OnBackInput(InputAction.CallbackContext context)
        {
            // Back has no button-state check, so V closes the panel whenever the team-panel
            // profile is allowed.
            if (GameInputContext.Allows(GameInputProfile.TeamPanel))
                Hide();
        }

        /// <summary>
        /// Raising the text-entry flag lets GameInputContext hold other input while the player
        /// types, including the panel's own letter keys.
        /// </summary>
        private void OnNicknameSelected(string value)
        {
            _nicknameEditing = true;
            GameInputContext.SetTextEntryActive(true);
        }

        private void OnNicknameDeselected(string value)
        {
            _nicknameEditing = false;
            GameInputContext.SetTextEntryActive(false);
        }

        /// <summary>
        /// With a manager, stepping is delegated to it. Otherwise the index stops at the ends
        /// instead of wrapping: stepping -1 at index 0 stays at 0, and stepping +1 at the last
        /// member stays there.
        /// </summary>
        private void StepSelection(int direction)
        {
            if (_manager != null)
            {
                _manager.Step(direction);
                return;
            }

            int count = FeralisRosterState.Members.Length;
            if (count == 0) return;
            _selectedRosterIndex = Mathf.Clamp(_selectedRosterIndex + direction, 0, count - 1);
            Refresh();
        }

        /// <summary>
        /// In manager mode the buttons stay off until the manager has a response and nothing is
        /// pending. With SelectedIndex 2 and VisibleCount 3, previous is on and next is off. In
        /// roster mode, a count of 0 turns all three off.
        /// </summary>
        private void RefreshButtonStates(int rosterCount, bool selectedIsActive)
        {
            if (_manager != null)
            {
                if (_previousButton != null)
                {
                    _previousButton.interactable = _manager.HasResponse &&
                        !_manager.Pending && _manager.SelectedIndex > 0;
                }
                if (_nextButton != null)
                {
                    _nextButton.interactable = _manager.HasResponse &&
                        !_manager.Pending &&
                        _manager.SelectedIndex + 1 < _manager.VisibleCount;
                }
                if (_promoteButton != null)
                {
                    _promoteButton.interactable = _manager.HasResponse &&
                        !_manager.Pending &&
                        _manager.VisibleCount > 0 && !selectedIsActive;
                }
                return;
            }
            if (_previousButton != null)
                _previousButton.interactable = rosterCount > 0 && _selectedRosterIndex > 0;
            if (_nextButton != null)
                _nextButton.interactable = rosterCount > 0 && _selectedRosterIndex < rosterCount - 1;
            if (_promoteButton != null)
                _promoteButton.interactable = rosterCount > 0 && !selectedIsActive;
        }

        /// <summary>
        /// The manager's entry is the source when a manager exists. Otherwise the roster index is
        /// bounds-checked, and out-of-range values report false with a default snapshot.
        /// </summary>
        private bool TryGetSelected(out MonbudRosterMemberSnapshot member)
        {
            if (_manager != null)
            {
                bool found = _manager.TryGetEntry(out FeralisManagerEntry entry);
                member = entry.Member;
                return found;
            }
            MonbudRosterMemberSnapshot[] roster = FeralisRosterState.Members;
            if (_selectedRosterIndex >= 0 && _selectedRosterIndex < roster.Length)
            {
                member = roster[_selectedRosterIndex];
                return true;
            }
            member = default;
            return false;
        }

        /// <summary>
        /// Only the button references are cleared here. The nickname input reference is left as is
        /// and is replaced by the next BindTeam.
        /// </summary>
        private void UnbindButtons()
        {
            _previousButton?.onClick.RemoveListener(ShowPrevious);
            _nextButton?.onClick.RemoveListener(ShowNext);
            _promoteButton?.onClick.RemoveListener(PromoteSelected);
            _backButton?.onClick.RemoveListener(Hide);
            _nicknameInput?.onEndEdit.RemoveListener(RenameSelected);
            _nicknameInput?.onSelect.RemoveListener(OnNicknameSelected);
            _nicknameInput?.onDeselect.RemoveListener(OnNicknameDeselected);
            _previousButton = null;
            _nextButton = null;
            _promoteButton = null;
            _backButton = null;
        }

        /// <summary>
        /// Reuses a "MonbudPreview" child of the Frame and adds an Image to it if needed. Otherwise
        /// it creates one stretched to the Frame's full size with zero offsets.
        /// </summary>
        private static Image GetOrCreatePreview(Transform root)
        {
            Transform existing = FindDirectChild(root, "MonbudPreview");
            Image image;
            if (existing != null)
            {
                if (!existing.TryGetComponent(out image))
                    image = existing.gameObject.AddComponent<Image>();
            }
            else
            {
                var go = new GameObject(
                    "MonbudPreview",
                    typeof(RectTransform),
                    typeof(CanvasRenderer),
                    typeof(Image));
                go.transform.SetParent(root, false);
                var rt = (RectTransform)go.transform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
                image = go.GetComponent<Image>();
            }
            // Turning off raycastTarget stops the preview from catching pointer events meant for
            // the panel's buttons.
            image.raycastTarget = false;
            image.preserveAspect = true;
            return image;
        }

        private static string LocalizeElement(FeralisElementType element)
        {
            return LocalizationService.IsSpanish
                ? element switch
                {
                    FeralisElementType.Fire => "Fuego",
                    FeralisElementType.Water => "Agua",
                    FeralisElementType.Nature => "Naturaleza",
                    FeralisElementType.Ice => "Hielo",
                    FeralisElementType.Holy => "Sagrado",
                    FeralisElementType.Ground => "Tierra",
                    FeralisElementType.Dark => "Oscuridad",
                    FeralisElementType.Electricity => "Electricidad",
                    FeralisElementType.Rock => "Roca",
                    FeralisElementType.Steel => "Acero",
                    _ => element.ToString()
                }
                : element.ToString();
        }

        private static string LocalizePersonality(FeralisPersonalityType personality)
        {
            return LocalizationService.IsSpanish
                ? personality switch
                {
                    FeralisPersonalityType.General => "General",
                    FeralisPersonalityType.Warrior => "Guerrero",
                    FeralisPersonalityType.Protector => "Protector",
                    FeralisPersonalityType.Berserker => "Berserker",
                    FeralisPersonalityType.Gladiator => "Gladiador",
                    FeralisPersonalityType.Paladin => "Paladin",
                    FeralisPersonalityType.Assasin => "Asesino",
                    _ => personality.ToString()
                }
                : personality.ToString();
        }

        /// <summary>
        /// A null target is skipped, so any widget missing from the layout is ignored.
        /// </summary>
        private static void SetText(TMP_Text text, string value)
        {
            if (text != null) text.text = value;
        }

        /// <summary>
        /// Maps value/maximum into 0..1, dividing in double so large long totals keep their
        /// precision. 150 of 600 gives 0.25, a value above the maximum clamps to 1, and a maximum
        /// of 0 or less gives 0.
        /// </summary>
        private static void SetSlider(Slider slider, long value, long maximum)
        {
            if (slider == null) return;
            slider.minValue = 0f;
            slider.maxValue = 1f;
            slider.interactable = false;
            float normalized = maximum > 0
                ? Mathf.Clamp01((float)((double)value / maximum))
                : 0f;
            // SetValueWithoutNotify updates the display without firing onValueChanged, and the
            // slider is also set non-interactable so the player cannot drag it.
            slider.SetValueWithoutNotify(normalized);
        }

        /// <summary>
        /// IV sliders use whole numbers on 0..MaximumIv, and out-of-range IVs are clamped onto that
        /// scale before display.
        /// </summary>
        private static void SetIvSlider(Slider slider, int value)
        {
            if (slider == null) return;
            slider.minValue = 0f;
            slider.maxValue = FeralisStatCalculator.MaximumIv;
            slider.wholeNumbers = true;
            slider.interactable = false;
            slider.SetValueWithoutNotify(Mathf.Clamp(value, 0, FeralisStatCalculator.MaximumIv));
        }

        /// <summary>
        /// The parent may be at any depth under root, but the text must be its direct child. For
        /// example, "Hp" then "Value" resolves StatsPanel/…/Hp/Value.
        /// </summary>
        private static TMP_Text FindChildText(
            Transform root,
            string parentName,
            string textName)
        {
            return FindDirectChild(FindDescendant(root, parentName), textName)
                ?.GetComponent<TMP_Text>();
        }

        private static T FindChildComponent<T>(
            Transform root,
            string parentName,
            string childName) where T : Component
        {
            return FindDirectChild(FindDescendant(root, parentName), childName)?.GetComponent<T>();
        }

        /// <summary>
        /// Every section title is expected in a direct child named "Title" of the named group.
        /// </summary>
        private static void SetChildTitle(
            Transform root,
            string parentName,
            string value)
        {
            SetText(FindChildText(root, parentName, "Title"), value);
        }

        /// <summary>
        /// A null sprite disables the image instead of drawing an empty white box, and Refresh
        /// relies on that to detect a missing family badge.
        /// </summary>
        private static void SetBadge(Image image, Sprite sprite)
        {
            if (image == null) return;
            image.sprite = sprite;
            image.enabled = sprite != null;
            image.preserveAspect = true;
        }

        private static string GetStageBadgeKey(int stage)
        {
            return FeralisEvolutionStages.GetDisplayName(stage);
        }

        private static Image FindImage(Transform root, params string[] names)
        {
            foreach (string name in names)
            {
                var image = FindDescendant(root, name)?.GetComponent<Image>();
                if (image != null) return image;
            }
            return null;
        }

        private static TMP_Text FindText(Transform root, params string[] names)
        {
            foreach (string name in names)
            {
                var text = FindDescendant(root, name)?.GetComponent<TMP_Text>();
                if (text != null) return text;
            }
            return null;
        }

        /// <summary>
        /// Looks for a Button first on the object itself, then in its children (including inactive
        /// ones), and adds one to the object as a last resort. It also assigns a target graphic
        /// when none is set, searching the same way.
        /// </summary>
        private static Button GetOrAddButton(Transform root)
        {
            if (root == null) return null;
            Button button = root.GetComponent<Button>();
            if (button == null) button = root.GetComponentInChildren<Button>(true);
            if (button == null) button = root.gameObject.AddComponent<Button>();
            if (button.targetGraphic == null)
            {
                Graphic graphic = root.GetComponent<Graphic>();
                if (graphic == null) graphic = root.GetComponentInChildren<Graphic>(true);
                button.targetGraphic = graphic;
            }
            return button;
        }

        /// <summary>
        /// Scans scenes in SceneManager order, skipping those still loading, and returns the first
        /// match among their root objects.
        /// </summary>
        private static Transform FindInLoadedScenes(string objectName)
        {
            for (int sceneIndex = 0; sceneIndex < SceneManager.sceneCount; sceneIndex++)
            {
                Scene scene = SceneManager.GetSceneAt(sceneIndex);
                if (!scene.isLoaded) continue;
                foreach (GameObject root in scene.GetRootGameObjects())
                {
                    Transform found = FindDescendant(root.transform, objectName);
                    if (found != null) return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Depth-first, pre-order search that includes root itself and compares names
        /// case-insensitively. The first match wins when names repeat.
        /// </summary>
        private static Transform FindDescendant(Transform root, string objectName)
        {
            if (root == null) return null;
            if (string.Equals(
                    root.name,
                    objectName,
                    System.StringComparison.OrdinalIgnoreCase))
            {
                return root;
            }
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindDescendant(root.GetChild(i), objectName);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Checks only the immediate children, case-insensitively, returning the first match. A
        /// null root returns null, which lets lookup chains run through missing levels.
        /// </summary>
        private static Transform FindDirectChild(Transform root, string objectName)
        {
            if (root == null) return null;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                if (string.Equals(
                        child.name,
                        objectName,
                        System.StringComparison.OrdinalIgnoreCase))
                {
                    return child;
                }
            }
            return null;
        }
    }
}
