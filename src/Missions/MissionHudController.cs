/*
 * Keeps one persistent, code-created controller that finds the mission UI by object name in the
 * loaded scenes, rebinds it after every scene load, and fills it from MissionService's client
 * mission snapshots. BindUi picks one of three modes. If the mission root has a
 * MissionJournalView, list drawing is handed to it. If the content holds a CurrentMissionsControl
 * header, it uses a "library" layout of collapsible sections. Otherwise it shows a tabbed list by
 * category. Render rebuilds rows from cloned templates and redraws the HUD summary of the tracked
 * mission. The selected mission fills a separate details panel and is broadcast through
 * SelectedMissionChanged. Guidance finds the nearest scene target for an objective, opens the
 * minimap guide, and starts guided movement once a marker is chosen.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SelroFen.Enemies;
using SelroFen.Inputs;
using SelroFen.Localization;
using SelroFen.UI;

namespace SelroFen.Missions
{
    /// <summary>
    /// Simple client presenter for the mission log. It clones the existing
    /// HUD templates so the UI keeps its own art and layout. Mission data
    /// comes from MissionService.
    /// </summary>
    [DefaultExecutionOrder(-300)]
    public sealed class MissionHudController : MonoBehaviour
    {
        /// <summary>
        /// Row clones made by CreateRow and CreateLibraryRow. ClearRows destroys every one of them
        /// at the start of each non-journal Render and on unbind. Templates are never added here,
        /// so they survive each rebuild.
        /// </summary>
        private readonly List<GameObject> _rows = new List<GameObject>();
        private Transform _missionRoot;
        private RectTransform _content;
        private ScrollRect _scrollRect;
        private GameObject _mainTemplate;
        private GameObject _sideTemplate;
        private Button _mainButton;
        private Button _sideButton;
        private Button _eventButton;
        private RectTransform _tabFocus;
        /// <summary>
        /// Anchored position the focus highlight had under the Main tab at bind time. It is
        /// reapplied after each reparent so the highlight sits at the same local spot in whichever
        /// tab is chosen.
        /// </summary>
        private Vector2 _tabFocusOffset;
        private MissionCategory _selectedCategory;
        /// <summary>
        /// Set only by BindMissionLibrary and cleared by UnbindUi. Render uses it to choose between
        /// the sectioned library and the tabbed list.
        /// </summary>
        private bool _usesMissionLibraryLayout;
        /// <summary>
        /// Section expansion flags. UnbindUi does not reset them, so a collapsed section stays
        /// collapsed across scene loads.
        /// </summary>
        private bool _currentMissionsExpanded = true;
        private bool _completeMissionsExpanded = true;
        private bool _dailyMissionsExpanded = true;
        private bool _mainMissionsExpanded = true;
        private bool _sideMissionsExpanded = true;
        /// <summary>
        /// Frame stamps for the toggles, starting at -1 so the first toggle on any frame passes. A
        /// second toggle call in the same frame is ignored, so a click that reaches the handler
        /// twice flips the section only once.
        /// </summary>
        private int _lastCurrentAccordionToggleFrame = -1;
        private int _lastCompleteAccordionToggleFrame = -1;
        private int _lastDailyAccordionToggleFrame = -1;
        private int _lastMainAccordionToggleFrame = -1;
        private int _lastSideAccordionToggleFrame = -1;
        private Transform _completedControlRoot;
        private GameObject _currentMissionTemplate;
        private GameObject _currentMissionTrackedTemplate;
        private GameObject _completeMissionTemplate;
        private Button _currentMissionsControlButton;
        private Button _completeMissionsControlButton;
        private Transform _dailyMissionsControlRoot;
        private Transform _mainMissionsControlRoot;
        private Transform _sideMissionsControlRoot;
        private Button _dailyMissionsControlButton;
        private Button _mainMissionsControlButton;
        private Button _sideMissionsControlButton;
        private RectTransform _currentMissionsIndicator;
        private RectTransform _completeMissionsIndicator;
        private RectTransform _dailyMissionsIndicator;
        private RectTransform _mainMissionsIndicator;
        private RectTransform _sideMissionsIndicator;
        /// <summary>
        /// Indicator rotations read at bind time and treated as the expanded look. The collapsed
        /// look is this rotation turned 180 degrees about Z.
        /// </summary>
        private Quaternion _currentMissionsExpandedRotation;
        private Quaternion _completeMissionsExpandedRotation;
        private Quaternion _dailyMissionsExpandedRotation;
        private Quaternion _mainMissionsExpandedRotation;
        private Quaternion _sideMissionsExpandedRotation;
        /// <summary>
        /// Mission shown in the details panel and published to listeners. It is independent of the
        /// tracked mission. An empty string means nothing is selected.
        /// </summary>
        private string _selectedMissionId = string.Empty;
        private Transform _selectedMissionRoot;
        private TMP_Text _selectedTitle;
        private TMP_Text _selectedDescription;
        private TMP_Text _selectedProgress;
        private Button _guideButton;
        /// <summary>
        /// Mission shown in the HUD summary and used by the Guide button. It is set by
        /// TryTrackMission, or by TryGetTrackedSnapshot's fallback to the highest-priority
        /// unfinished mission. UnbindUi leaves it untouched.
        /// </summary>
        private string _trackedMissionId = string.Empty;
        private GameObject _missionDetailsRoot;
        private TMP_Text _missionDetailsTitle;
        private TMP_Text _missionDetailsDescription;
        private TMP_Text _missionDetailsObjectiveNumber;
        private TMP_Text _missionDetailsObjectiveValue;
        private Slider _missionDetailsObjectiveSlider;
        private Image _missionDetailsImage;
        private Button _missionDetailsMapButton;
        private ScrollRect _missionDetailsScrollRect;
        private RectTransform _missionDetailsContent;
        /// <summary>
        /// Id last drawn in the details panel, compared case-insensitively so the scroll resets
        /// only when a different mission appears. ClearMissionDetails and UnbindUi empty it, so the
        /// next render counts as a change.
        /// </summary>
        private string _renderedMissionDetailsId = string.Empty;
        /// <summary>
        /// The only guide marker this controller creates. CleanupTemporaryGuideMarker destroys it
        /// before a new guide opens, when a guide finishes, when the map fails to open, and on
        /// unbind.
        /// </summary>
        private GameObject _temporaryGuideMarker;
        /// <summary>
        /// Requested panel visibility. BindUi reapplies it to each newly found mission root, and
        /// SetMissionPanelVisible mirrors it to GameInputContext.
        /// </summary>
        private bool _missionPanelOpen;
        private MissionJournalView _journal;
        /// <summary>
        /// Set by Install. OnDestroy clears it only when the destroyed component is this one.
        /// </summary>
        private static MissionHudController _instance;

        /// <summary>
        /// These static accessors return an empty string or false when no instance exists, so
        /// callers need no null check of their own.
        /// </summary>
        public static string TrackedMissionId => _instance?._trackedMissionId ?? string.Empty;
        public static string SelectedMissionId => _instance?._selectedMissionId ?? string.Empty;
        /// <summary>
        /// Raised on every PublishSelectedMission call, including each library or journal Render.
        /// It carries the built details, or null when the selection is empty or missing.
        /// Subscribers can therefore get the same mission several times in a row.
        /// </summary>
        public static event System.Action<MissionDetailsViewData?> SelectedMissionChanged;

        public static bool IsMissionPanelOpen => _instance?._missionPanelOpen ?? false;

        /// <summary>
        /// Does nothing without an instance. Opening is also refused inside SetMissionPanelVisible
        /// while an NPC interaction is open.
        /// </summary>
        public static void ShowMissionPanel() => _instance?.SetMissionPanelVisible(true);
        public static void HideMissionPanel() => _instance?.SetMissionPanelVisible(false);

        /// <summary>
        /// False when there is no instance, or when the id is blank, not among the client missions,
        /// or already completed.
        /// </summary>
        public static bool TrackMission(string missionId) =>
            _instance != null && _instance.TryTrackMission(missionId);

        /// <summary>
        /// The id is not checked here. An unknown id is stored and leads to a null publication,
        /// because the details cannot be built.
        /// </summary>
        public static void SelectJournalMission(string missionId) => _instance?.SelectMission(missionId);

        public static bool GuideJournalMission(string missionId)
        {
            var service = MissionService.Instance;
            if (_instance == null || service == null ||
                !service.TryGetDefinition(missionId, out var definition)) return false;

            var progressState = service.GetClientMissionState(missionId);
            // Missions that are not started or already claimed get no guidance route.
            if (progressState == MissionState.Locked || progressState == MissionState.Claimed)
                return false;

            // A live snapshot that is not completed already knows its current objective and
            // target, so it is used directly.
            if (service.ClientMissions.TryGetValue(missionId, out var snapshot) && !snapshot.Completed)
                return _instance.OpenMissionGuide(snapshot);

            // With zero objectives there is no target to resolve, and indexing below would go out
            // of range.
            if (definition.Objectives.Count == 0) return false;
            // A Completed mission points at its last objective, and any other remaining state
            // points at the first. For example, a completed mission with 3 objectives gives index
            // 2 and ObjectiveCount 3.
            int objectiveIndex = progressState == MissionState.Completed
                ? definition.Objectives.Count - 1
                : 0;
            var objective = definition.Objectives[objectiveIndex];
            // Only the fields read by target resolution and by the marker title and description
            // are filled. Progress, category and completion keep their default values.
            var terminalSnapshot = new MissionSnapshot
            {
                MissionId = missionId,
                ObjectiveIndex = objectiveIndex,
                ObjectiveCount = definition.Objectives.Count,
                DisplayName = definition.LocalizedDisplayName,
                ObjectiveType = objective.Type,
                TargetId = objective.TargetId,
                DefeatVariant = objective.DefeatVariant,
                ObjectiveDescription = objective.LocalizedDescription,
                RequiredAmount = objective.RequiredAmount
            };
            return _instance.OpenMissionGuide(terminalSnapshot);
        }

        /// <summary>
        /// False with no instance, and otherwise false when the selection is empty or no longer in
        /// ClientMissions.
        /// </summary>
        public static bool TryGetSelectedMission(out MissionDetailsViewData details)
        {
            if (_instance != null)
                return _instance.TryBuildSelectedMissionDetails(out details);

            details = default;
            return false;
        }

        /// <summary>
        /// Creates the persistent HUD controller before any scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Install()
        {
            // A second call keeps the existing controller. DontDestroyOnLoad keeps the object
            // across scene changes, while the scene UI it drives is rebound after each load.
            if (_instance != null) return;
            var go = new GameObject("MissionHudController");
            DontDestroyOnLoad(go);
            // AddComponent on an active object runs Awake at once, so the event subscriptions
            // exist before any scene has loaded. Start runs later and does the first bind.
            _instance = go.AddComponent<MissionHudController>();
        }

        private void Awake()
        {
            // A mission data change and a language change both alter the row text, so either one
            // triggers a full Render. OnDestroy removes the same three handlers.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
            MissionService.ClientMissionsChanged += Render;
            LocalizationService.LanguageChanged += Render;
        }

        /// <summary>
        /// Binds to whatever scene is loaded when the component first updates. Later loads go
        /// through OnSceneLoaded.
        /// </summary>
        private void Start() => BindUi();

        private void OnDestroy()
        {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
            MissionService.ClientMissionsChanged -= Render;
            LocalizationService.LanguageChanged -= Render;
            // Reports the panel as closed so the input context is not left in panel-open mode
            // after this controller is gone.
            _missionPanelOpen = false;
            GameInputContext.SetMissionPanelOpen(false);
            UnbindUi();
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// Unbinding first removes listeners and destroys the row clones of the previous UI, and
        /// drops cached references to objects that may already be destroyed. Only then is the new
        /// scene's UI looked up.
        /// </summary>
        private void OnSceneLoaded(UnityEngine.SceneManagement.Scene _, UnityEngine.SceneManagement.LoadSceneMode __)
        {
            UnbindUi();
            BindUi();
        }

        /// <summary>
        /// GameplayHud may sit at any depth in any loaded scene, but MissionSelected and Mission
        /// must be its direct children. Each early exit still calls Render, so the tracked summary
        /// is drawn even without a mission panel. The tabbed path renders through SelectCategory at
        /// the end.
        /// </summary>
        private void BindUi()
        {
            Transform gameplayHud = FindNamedTransform("GameplayHud");
            BindSelectedMission(gameplayHud != null ? FindDirectChild(gameplayHud, "MissionSelected") : null);
            _missionRoot = gameplayHud != null ? FindDirectChild(gameplayHud, "Mission") : null;
            // No mission panel in this scene: render anyway so the HUD tracked-mission summary
            // stays current.
            if (_missionRoot == null)
            {
                Render();
                return;
            }

            // The journal path hands list drawing to MissionJournalView. The details panel,
            // templates and tabs are not bound in this mode.
            _journal = _missionRoot.GetComponent<MissionJournalView>();
            if (_journal != null)
            {
                // A freshly loaded panel has its own authored active state, so the requested
                // visibility is applied again.
                _missionRoot.gameObject.SetActive(_missionPanelOpen);
                Render();
                return;
            }
            // The details panel is bound before the layout is detected, so the library and tabbed
            // layouts both use it.
            BindMissionDetailsPanel(FindDirectChild(_missionRoot, "RightPanel"));
            _missionRoot.gameObject.SetActive(_missionPanelOpen);

            Transform leftPanel = FindDirectChild(_missionRoot, "LeftPanel");
            Transform scrollRoot = leftPanel != null ? FindDirectChild(leftPanel, "Scroll View") : null;
            Transform viewport = scrollRoot != null ? FindDirectChild(scrollRoot, "Viewport") : null;
            // When the LeftPanel, Scroll View, Viewport chain is missing, the first object named
            // Content at any depth under the mission root is used instead.
            Transform contentTransform = viewport != null
                ? FindDirectChild(viewport, "Content")
                : FindDescendant(_missionRoot, "Content");
            _content = contentTransform as RectTransform;
            // The fallback search includes inactive children.
            _scrollRect = scrollRoot != null
                ? scrollRoot.GetComponent<ScrollRect>()
                : _missionRoot.GetComponentInChildren<ScrollRect>(true);

            // A CurrentMissionsControl header directly under the content marks the sectioned
            // library layout.
            if (_content != null && FindDirectChild(_content, "CurrentMissionsControl") != null)
            {
                BindMissionLibrary(_content);
                Render();
                return;
            }

            // Templates for the tabbed list. They are hidden below so they never appear as rows
            // themselves.
            _mainTemplate = _content != null
                ? FindDirectChild(_content, "MainMissionContent")?.gameObject
                : null;
            _sideTemplate = _content != null
                ? FindDirectChild(_content, "SideMissionContent")?.gameObject
                : null;

            Transform tabs = FindDirectChild(_missionRoot, "Tabs");
            _mainButton = GetOrAddButton(tabs != null ? FindDirectChild(tabs, "Main") : null);
            _sideButton = GetOrAddButton(tabs != null ? FindDirectChild(tabs, "Side") : null);
            _eventButton = GetOrAddButton(tabs != null ? FindDirectChild(tabs, "Event") : null);
            // The focus highlight is looked up only under the Main tab. SelectCategory moves it
            // between tabs afterwards.
            Transform tabFocus = _mainButton != null ? FindDescendant(_mainButton.transform, "Tab_Focus") : null;
            _tabFocus = tabFocus as RectTransform;
            // Without a highlight, the offset keeps whatever value it had before.
            if (_tabFocus != null) _tabFocusOffset = _tabFocus.anchoredPosition;

            // The generic remove-then-add helper is reused for tabs, so binding again never stacks
            // duplicate listeners.
            BindAccordionButton(_mainButton, ShowMain);
            BindAccordionButton(_sideButton, ShowSide);
            BindAccordionButton(_eventButton, ShowEvent);

            if (_mainTemplate != null) _mainTemplate.SetActive(false);
            if (_sideTemplate != null) _sideTemplate.SetActive(false);

            // Every bind starts on the Main tab, so the chosen category resets on each scene load.
            // This call also performs the first Render.
            SelectCategory(MissionCategory.Main, _mainButton);
        }

        /// <summary>
        /// Section headers and row templates are all direct children of the content.
        /// RenderMissionLibrary places clones between the headers by sibling index. Any piece not
        /// found stays null and is skipped wherever it would be used.
        /// </summary>
        private void BindMissionLibrary(RectTransform content)
        {
            _usesMissionLibraryLayout = true;

            Transform currentControlRoot = FindDirectChild(content, "CurrentMissionsControl");
            _dailyMissionsControlRoot = FindDirectChild(content, "CurrentMissionsControlDaily");
            _mainMissionsControlRoot = FindDirectChild(content, "CurrentMissionsControlMain");
            _sideMissionsControlRoot = FindDirectChild(content, "CurrentMissionsControlSide");
            _completedControlRoot = FindDirectChild(content, "CompleteMissionsControl");
            _currentMissionTemplate = FindDirectChild(content, "CurrentMission")?.gameObject;
            _currentMissionTrackedTemplate = FindDirectChild(content, "CurrentMissionTracked")?.gameObject;
            _completeMissionTemplate = FindDirectChild(content, "CompleteMission")?.gameObject;

            // Besides returning the header's button, PrepareAccordionButton makes that button the
            // only raycast target inside its header.
            _currentMissionsControlButton = PrepareAccordionButton(currentControlRoot);
            _dailyMissionsControlButton = PrepareAccordionButton(_dailyMissionsControlRoot);
            _mainMissionsControlButton = PrepareAccordionButton(_mainMissionsControlRoot);
            _sideMissionsControlButton = PrepareAccordionButton(_sideMissionsControlRoot);
            _completeMissionsControlButton = PrepareAccordionButton(_completedControlRoot);

            // The Current and Complete indicators are found the same way GetAccordionIndicator
            // finds the category ones.
            _currentMissionsIndicator = currentControlRoot != null
                ? FindDirectChild(currentControlRoot, "Image") as RectTransform
                : null;
            _completeMissionsIndicator = _completedControlRoot != null
                ? FindDirectChild(_completedControlRoot, "Image") as RectTransform
                : null;
            _dailyMissionsIndicator = GetAccordionIndicator(_dailyMissionsControlRoot);
            _mainMissionsIndicator = GetAccordionIndicator(_mainMissionsControlRoot);
            _sideMissionsIndicator = GetAccordionIndicator(_sideMissionsControlRoot);
            // Whatever rotation an indicator has at bind time is taken as its expanded rotation.
            if (_currentMissionsIndicator != null)
                _currentMissionsExpandedRotation = _currentMissionsIndicator.localRotation;
            if (_completeMissionsIndicator != null)
                _completeMissionsExpandedRotation = _completeMissionsIndicator.localRotation;
            if (_dailyMissionsIndicator != null)
                _dailyMissionsExpandedRotation = _dailyMissionsIndicator.localRotation;
            if (_mainMissionsIndicator != null)
                _mainMissionsExpandedRotation = _mainMissionsIndicator.localRotation;
            if (_sideMissionsIndicator != null)
                _sideMissionsExpandedRotation = _sideMissionsIndicator.localRotation;

            // Remove-then-add here does the same as BindAccordionButton, keeping a repeated bind
            // from adding a second listener.
            if (_currentMissionsControlButton != null)
            {
                _currentMissionsControlButton.onClick.RemoveListener(ToggleCurrentMissions);
                _currentMissionsControlButton.onClick.AddListener(ToggleCurrentMissions);
            }
            if (_completeMissionsControlButton != null)
            {
                _completeMissionsControlButton.onClick.RemoveListener(ToggleCompleteMissions);
                _completeMissionsControlButton.onClick.AddListener(ToggleCompleteMissions);
            }
            BindAccordionButton(_dailyMissionsControlButton, ToggleDailyMissions);
            BindAccordionButton(_mainMissionsControlButton, ToggleMainMissions);
            BindAccordionButton(_sideMissionsControlButton, ToggleSideMissions);

            // Runs after the headers are prepared. Their buttons are Selectables, so this pass
            // keeps their raycasts on while it switches off every other Graphic.
            SetLibraryTemplatesActive(false);
            OptimizeMissionPanelRaycasts();
        }

        /// <summary>
        /// Caches the HUD summary widgets that RenderTrackedMission fills with the tracked mission.
        /// MissionContent may be at any depth, and the other parts must be direct children. A
        /// missing root leaves the cached text fields from the previous unbind as null.
        /// </summary>
        private void BindSelectedMission(Transform selectedRoot)
        {
            _selectedMissionRoot = selectedRoot;
            if (_selectedMissionRoot == null) return;

            Transform missionContent = FindDescendant(_selectedMissionRoot, "MissionContent");
            Transform textContainer = missionContent != null ? FindDirectChild(missionContent, "TextContainer") : null;
            Transform actions = missionContent != null ? FindDirectChild(missionContent, "Container") : null;
            Transform progress = actions != null ? FindDirectChild(actions, "Progress") : null;
            _selectedTitle = textContainer != null
                ? FindDirectChild(textContainer, "Title")?.GetComponent<TMP_Text>()
                : null;
            _selectedDescription = textContainer != null
                ? FindDirectChild(textContainer, "Text")?.GetComponent<TMP_Text>()
                : null;
            _selectedProgress = progress != null
                ? FindDirectChild(progress, "Text")?.GetComponent<TMP_Text>()
                : null;
            // The Guide button guides toward the tracked mission, not the selected one.
            _guideButton = GetOrAddButton(actions != null ? FindDirectChild(actions, "Guide") : null);
            BindAccordionButton(_guideButton, OpenTrackedMissionGuide);
        }

        /// <summary>
        /// Caches the right-hand details widgets. If SelectedMission is not found,
        /// _missionDetailsRoot stays null and RenderMissionDetails does nothing. MapButton is
        /// looked up as a child of Title.
        /// </summary>
        private void BindMissionDetailsPanel(Transform rightPanel)
        {
            Transform scrollRoot = rightPanel != null ? FindDirectChild(rightPanel, "Scroll View") : null;
            Transform viewport = scrollRoot != null ? FindDirectChild(scrollRoot, "Viewport") : null;
            Transform contentTransform = viewport != null ? FindDirectChild(viewport, "Content") : null;
            _missionDetailsScrollRect = scrollRoot?.GetComponent<ScrollRect>();
            _missionDetailsContent = contentTransform as RectTransform;

            Transform details = contentTransform != null
                ? FindDirectChild(contentTransform, "SelectedMission")
                : null;
            _missionDetailsRoot = details?.gameObject;
            if (details == null) return;

            Transform title = FindDirectChild(details, "Title");
            Transform objective = FindDirectChild(details, "Objective");
            Transform image = FindDirectChild(details, "Image");

            _missionDetailsTitle = title?.GetComponent<TMP_Text>();
            _missionDetailsDescription =
                FindDirectChild(details, "DescriptionText")?.GetComponent<TMP_Text>();
            _missionDetailsObjectiveNumber = objective != null
                ? FindDirectChild(objective, "ObjectiveNumber")?.GetComponent<TMP_Text>()
                : null;
            _missionDetailsObjectiveValue = objective != null
                ? FindDirectChild(objective, "ObjectiveValue")?.GetComponent<TMP_Text>()
                : null;
            _missionDetailsObjectiveSlider = objective != null
                ? FindDirectChild(objective, "ObjectiveSlider")?.GetComponent<Slider>()
                : null;
            _missionDetailsImage = image?.GetComponent<Image>();
            _missionDetailsMapButton = GetOrAddButton(
                title != null ? FindDirectChild(title, "MapButton") : null);
            // The map button first makes the selected mission the tracked one, and then guides to
            // it.
            BindAccordionButton(_missionDetailsMapButton, OpenSelectedMissionGuide);

            // The slider is display-only, and its 0–1 range matches the progress ratio set in
            // RenderMissionDetails.
            if (_missionDetailsObjectiveSlider != null)
            {
                _missionDetailsObjectiveSlider.interactable = false;
                _missionDetailsObjectiveSlider.minValue = 0f;
                _missionDetailsObjectiveSlider.maxValue = 1f;
            }
        }

        /// <summary>
        /// Listeners are removed before the references are dropped. Row clones are destroyed, and
        /// their per-row select listeners go with them. Expansion flags, the tracked and selected
        /// ids, the open flag and the tab offset are kept for the next bind.
        /// </summary>
        private void UnbindUi()
        {
            _mainButton?.onClick.RemoveListener(ShowMain);
            _sideButton?.onClick.RemoveListener(ShowSide);
            _eventButton?.onClick.RemoveListener(ShowEvent);
            _currentMissionsControlButton?.onClick.RemoveListener(ToggleCurrentMissions);
            _completeMissionsControlButton?.onClick.RemoveListener(ToggleCompleteMissions);
            _dailyMissionsControlButton?.onClick.RemoveListener(ToggleDailyMissions);
            _mainMissionsControlButton?.onClick.RemoveListener(ToggleMainMissions);
            _sideMissionsControlButton?.onClick.RemoveListener(ToggleSideMissions);
            _guideButton?.onClick.RemoveListener(OpenTrackedMissionGuide);
            _missionDetailsMapButton?.onClick.RemoveListener(OpenSelectedMissionGuide);
            // The temporary marker hangs under a scene target, so it is destroyed together with
            // the rest of the old scene state.
            CleanupTemporaryGuideMarker();
            ClearRows();
            _missionRoot = null;
            _journal = null;
            _content = null;
            _scrollRect = null;
            _mainTemplate = null;
            _sideTemplate = null;
            _mainButton = null;
            _sideButton = null;
            _eventButton = null;
            _tabFocus = null;
            _usesMissionLibraryLayout = false;
            _completedControlRoot = null;
            _currentMissionTemplate = null;
            _currentMissionTrackedTemplate = null;
            _completeMissionTemplate = null;
            _currentMissionsControlButton = null;
            _completeMissionsControlButton = null;
            _dailyMissionsControlRoot = null;
            _mainMissionsControlRoot = null;
            _sideMissionsControlRoot = null;
            _dailyMissionsControlButton = null;
            _mainMissionsControlButton = null;
            _sideMissionsControlButton = null;
            _currentMissionsIndicator = null;
            _completeMissionsIndicator = null;
            _dailyMissionsIndicator = null;
            _mainMissionsIndicator = null;
            _sideMissionsIndicator = null;
            _selectedMissionRoot = null;
            _selectedTitle = null;
            _selectedDescription = null;
            _selectedProgress = null;
            _guideButton = null;
            _missionDetailsRoot = null;
            _missionDetailsTitle = null;
            _missionDetailsDescription = null;
            _missionDetailsObjectiveNumber = null;
            _missionDetailsObjectiveValue = null;
            _missionDetailsObjectiveSlider = null;
            _missionDetailsImage = null;
            _missionDetailsMapButton = null;
            _missionDetailsScrollRect = null;
            _missionDetailsContent = null;
            _renderedMissionDetailsId = string.Empty;
        }

        /// <summary>
        /// Uses the same once-per-frame guard as ToggleCategoryAccordion, but for the Current
        /// section's own fields.
        /// </summary>
        private void ToggleCurrentMissions()
        {
            if (_lastCurrentAccordionToggleFrame == Time.frameCount) return;
            _lastCurrentAccordionToggleFrame = Time.frameCount;
            _currentMissionsExpanded = !_currentMissionsExpanded;
            Render();
        }

        /// <summary>
        /// Opening is refused outright during an NPC interaction, with no state change. Closing
        /// always goes through. If no panel is bound, it tries to bind one first. For example,
        /// ShowMissionPanel in a scene without a Mission object leaves the flag false, so the input
        /// context never reports a panel that does not exist.
        /// </summary>
        private void SetMissionPanelVisible(bool visible)
        {
            if (visible && GameInputContext.IsNpcInteractionOpen) return;
            // BindUi also renders, so the panel holds current rows before it is shown.
            if (_missionRoot == null) BindUi();
            _missionPanelOpen = visible && _missionRoot != null;
            if (_missionRoot != null) _missionRoot.gameObject.SetActive(_missionPanelOpen);
            GameInputContext.SetMissionPanelOpen(_missionPanelOpen);
        }

        private void ToggleCompleteMissions()
        {
            if (_lastCompleteAccordionToggleFrame == Time.frameCount) return;
            _lastCompleteAccordionToggleFrame = Time.frameCount;
            _completeMissionsExpanded = !_completeMissionsExpanded;
            Render();
        }

        private void ToggleDailyMissions() => ToggleCategoryAccordion(
            ref _dailyMissionsExpanded, ref _lastDailyAccordionToggleFrame);

        private void ToggleMainMissions() => ToggleCategoryAccordion(
            ref _mainMissionsExpanded, ref _lastMainAccordionToggleFrame);

        private void ToggleSideMissions() => ToggleCategoryAccordion(
            ref _sideMissionsExpanded, ref _lastSideAccordionToggleFrame);

        /// <summary>
        /// Passing the flag and the stamp by ref lets the Daily, Main and Side toggles share one
        /// body while each keeps its own fields.
        /// </summary>
        private void ToggleCategoryAccordion(ref bool expanded, ref int lastToggleFrame)
        {
            // Change the state at most once per frame.
            if (lastToggleFrame == Time.frameCount) return;
            lastToggleFrame = Time.frameCount;
            expanded = !expanded;
            Render();
        }

        private void ShowMain() { SelectCategory(MissionCategory.Main, _mainButton); }
        private void ShowSide() { SelectCategory(MissionCategory.Side, _sideButton); }
        private void ShowEvent() { SelectCategory(MissionCategory.Event, _eventButton); }

        /// <summary>
        /// The highlight is reparented with worldPositionStays false, so the stored offset is read
        /// in the new tab's local space. SetAsLastSibling draws it above the tab's other children.
        /// </summary>
        private void SelectCategory(MissionCategory category, Button selectedButton)
        {
            _selectedCategory = category;
            if (_tabFocus != null && selectedButton != null)
            {
                _tabFocus.SetParent(selectedButton.transform, false);
                _tabFocus.anchoredPosition = _tabFocusOffset;
                _tabFocus.SetAsLastSibling();
            }
            Render();
        }

        /// <summary>
        /// The HUD tracked summary is redrawn first in every mode. The journal redraws only while
        /// the panel is open, but the selection is still published. In the other modes, old rows
        /// are cleared before anything else.
        /// </summary>
        private void Render()
        {
            RenderTrackedMission();
            if (_journal != null)
            {
                if (_missionPanelOpen) _journal.Render(false);
                PublishSelectedMission();
                return;
            }

            // Clearing happens before the content and service checks, so stale rows disappear even
            // when nothing new can be drawn.
            ClearRows();
            MissionService service = MissionService.Instance;
            // With no service, TryBuildSelectedMissionDetails fails, so a null selection is
            // published.
            if (_content == null || service == null)
            {
                PublishSelectedMission();
                return;
            }
            if (_usesMissionLibraryLayout)
            {
                RenderMissionLibrary(service);
                return;
            }

            // Tabbed list: only unfinished missions of the chosen category appear, sorted by
            // display title with ordinal case-insensitive comparison.
            List<MissionSnapshot> missions = new List<MissionSnapshot>();
            foreach (MissionSnapshot snapshot in service.ClientMissions.Values)
            {
                if (snapshot.Category == _selectedCategory && !snapshot.Completed)
                    missions.Add(snapshot);
            }
            missions.Sort((left, right) => string.Compare(
                GetMissionTitle(left), GetMissionTitle(right), System.StringComparison.OrdinalIgnoreCase));

            foreach (MissionSnapshot snapshot in missions) CreateRow(snapshot);
            // The layout is rebuilt before the scroll position is set so that the new content
            // height counts. A normalized value of 1 is the top.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
            if (_scrollRect != null) _scrollRect.verticalNormalizedPosition = 1f;
        }

        /// <summary>
        /// Splits snapshots by Completed and sorts each group by CompareMissionPriority, which is
        /// category first and then title. The tracked mission is drawn first within its category.
        /// After the rows, the selection is repaired, the indicators are updated and the selection
        /// is published.
        /// </summary>
        private void RenderMissionLibrary(MissionService service)
        {
            SetLibraryTemplatesActive(false);

            List<MissionSnapshot> current = new List<MissionSnapshot>();
            List<MissionSnapshot> completed = new List<MissionSnapshot>();
            foreach (MissionSnapshot snapshot in service.ClientMissions.Values)
            {
                if (snapshot.Completed) completed.Add(snapshot);
                else current.Add(snapshot);
            }

            current.Sort(CompareMissionPriority);
            completed.Sort(CompareMissionPriority);
            // Resolving the tracked mission may also choose and store a default one.
            bool hasTracked = TryGetTrackedSnapshot(out MissionSnapshot tracked);
            // The Daily, Main and Side headers are shown or hidden together with the Current
            // section.
            SetCurrentCategoryControlsActive(_currentMissionsExpanded);
            if (_currentMissionsExpanded)
            {
                bool hasCategoryControls = _dailyMissionsControlRoot != null
                    || _mainMissionsControlRoot != null
                    || _sideMissionsControlRoot != null;
                // Each category's rows are inserted before the next header that exists. For
                // example, with no Side header, Main rows go before the Complete header. If none
                // of the later headers exist, the anchor is null and rows are appended at the end.
                if (hasCategoryControls)
                {
                    // The tracked mission gets its own row and is skipped in
                    // the regular category list.
                    RenderCurrentCategory(current, MissionCategory.Daily,
                        _dailyMissionsExpanded, _mainMissionsControlRoot ?? _sideMissionsControlRoot ?? _completedControlRoot,
                        hasTracked, tracked);
                    RenderCurrentCategory(current, MissionCategory.Main,
                        _mainMissionsExpanded, _sideMissionsControlRoot ?? _completedControlRoot,
                        hasTracked, tracked);
                    RenderCurrentCategory(current, MissionCategory.Side,
                        _sideMissionsExpanded, _completedControlRoot,
                        hasTracked, tracked);
                }
                else
                {
                    RenderCurrentMissionsLegacy(current, hasTracked, tracked);
                }
            }

            // Completed rows get no anchor, so they are appended as the last children, after every
            // header.
            if (_completeMissionsExpanded)
            {
                foreach (MissionSnapshot snapshot in completed)
                    CreateLibraryRow(snapshot, _completeMissionTemplate, null);
            }

            // A selection that no longer exists is replaced, preferring the tracked mission.
            EnsureValidSelectedMission(current, completed, hasTracked ? tracked.MissionId : string.Empty);
            SetAccordionIndicator(_currentMissionsIndicator, _currentMissionsExpandedRotation,
                _currentMissionsExpanded);
            SetAccordionIndicator(_completeMissionsIndicator, _completeMissionsExpandedRotation,
                _completeMissionsExpanded);
            SetAccordionIndicator(_dailyMissionsIndicator, _dailyMissionsExpandedRotation, _dailyMissionsExpanded);
            SetAccordionIndicator(_mainMissionsIndicator, _mainMissionsExpandedRotation, _mainMissionsExpanded);
            SetAccordionIndicator(_sideMissionsIndicator, _sideMissionsExpandedRotation, _sideMissionsExpanded);
            LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
            PublishSelectedMission();
        }

        /// <summary>
        /// A collapsed category draws nothing. Otherwise the tracked mission, if it belongs here,
        /// comes first with the tracked template, followed by the category's other missions in
        /// sorted order.
        /// </summary>
        private void RenderCurrentCategory(
            IReadOnlyList<MissionSnapshot> current,
            MissionCategory category,
            bool expanded,
            Transform insertionAnchor,
            bool hasTracked,
            MissionSnapshot tracked)
        {
            if (!expanded) return;

            // The tracked mission uses its own template while the mission
            // itself appears only once.
            if (hasTracked && tracked.Category == category)
            {
                // Falls back to the plain template when no tracked template exists.
                GameObject trackedTemplate = _currentMissionTrackedTemplate != null
                    ? _currentMissionTrackedTemplate
                    : _currentMissionTemplate;
                CreateLibraryRow(tracked, trackedTemplate, insertionAnchor);
            }

            foreach (MissionSnapshot snapshot in current)
            {
                if (snapshot.Category != category) continue;
                // Ids are compared case-insensitively, so the tracked mission never shows twice in
                // its section.
                if (hasTracked && string.Equals(
                    snapshot.MissionId, tracked.MissionId, System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                CreateLibraryRow(snapshot, _currentMissionTemplate, insertionAnchor);
            }
        }

        /// <summary>
        /// Used when the library has no category headers. All current missions, tracked first, are
        /// placed before the Complete header.
        /// </summary>
        private void RenderCurrentMissionsLegacy(
            IReadOnlyList<MissionSnapshot> current,
            bool hasTracked,
            MissionSnapshot tracked)
        {
            if (hasTracked)
            {
                GameObject trackedTemplate = _currentMissionTrackedTemplate != null
                    ? _currentMissionTrackedTemplate
                    : _currentMissionTemplate;
                CreateLibraryRow(tracked, trackedTemplate, _completedControlRoot);
            }

            foreach (MissionSnapshot snapshot in current)
            {
                if (hasTracked && string.Equals(
                    snapshot.MissionId, tracked.MissionId, System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                CreateLibraryRow(snapshot, _currentMissionTemplate, _completedControlRoot);
            }
        }

        /// <summary>
        /// Rows are skipped silently when their template is missing. Instantiate with false keeps
        /// the template's local layout values under _content. The id is copied into a local so each
        /// row's click selects its own mission.
        /// </summary>
        private void CreateLibraryRow(MissionSnapshot snapshot, GameObject template, Transform insertionAnchor)
        {
            if (template == null || _content == null) return;
            GameObject row = Instantiate(template, _content, false);
            row.name = "Mission_" + snapshot.MissionId;

            TMP_Text title = FindDescendant(row.transform, "Title")?.GetComponent<TMP_Text>();
            if (title != null) title.text = GetMissionTitle(snapshot);

            Button selectButton = GetOrAddButton(FindDirectChild(row.transform, "Button"));
            string missionId = snapshot.MissionId;
            selectButton?.onClick.AddListener(() => SelectMission(missionId));

            row.SetActive(true);
            // Move the clone in front of the next section header so it sits
            // inside its own section.
            if (insertionAnchor != null)
                row.transform.SetSiblingIndex(insertionAnchor.GetSiblingIndex());
            _rows.Add(row);
        }

        /// <summary>
        /// A selection is kept if it is still a key in ClientMissions, completed or not. Otherwise
        /// the choice falls through in order: the tracked mission, then the first sorted current
        /// mission, then the first sorted completed mission, and finally empty.
        /// </summary>
        private void EnsureValidSelectedMission(
            IReadOnlyList<MissionSnapshot> current,
            IReadOnlyList<MissionSnapshot> completed,
            string trackedMissionId)
        {
            MissionService service = MissionService.Instance;
            if (service != null && !string.IsNullOrWhiteSpace(_selectedMissionId)
                && service.ClientMissions.ContainsKey(_selectedMissionId))
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(trackedMissionId))
            {
                _selectedMissionId = trackedMissionId;
                return;
            }
            if (current.Count > 0)
            {
                _selectedMissionId = current[0].MissionId;
                return;
            }
            if (completed.Count > 0)
            {
                _selectedMissionId = completed[0].MissionId;
                return;
            }
            _selectedMissionId = string.Empty;
        }

        /// <summary>
        /// No validation: null becomes empty, and an unknown id simply publishes null.
        /// </summary>
        private void SelectMission(string missionId)
        {
            _selectedMissionId = missionId ?? string.Empty;
            PublishSelectedMission();
        }

        /// <summary>
        /// Needs a live snapshot for the selected id. The definition is optional, and null is
        /// passed when the service has none for it.
        /// </summary>
        private bool TryBuildSelectedMissionDetails(out MissionDetailsViewData details)
        {
            MissionService service = MissionService.Instance;
            if (service == null || string.IsNullOrWhiteSpace(_selectedMissionId)
                || !service.ClientMissions.TryGetValue(_selectedMissionId, out MissionSnapshot snapshot))
            {
                details = default;
                return false;
            }

            MissionDefinition definition = service.TryGetDefinition(snapshot.MissionId, out MissionDefinition match)
                ? match
                : null;
            details = new MissionDetailsViewData(snapshot, definition);
            return true;
        }

        /// <summary>
        /// Fills the details panel and raises SelectedMissionChanged on every call, whether or not
        /// the selection changed.
        /// </summary>
        private void PublishSelectedMission()
        {
            if (TryBuildSelectedMissionDetails(out MissionDetailsViewData selected))
            {
                RenderMissionDetails(selected);
                SelectedMissionChanged?.Invoke(selected);
                return;
            }

            ClearMissionDetails();
            SelectedMissionChanged?.Invoke(null);
        }

        /// <summary>
        /// The objective number is one-based, so ObjectiveIndex 0 shows as "1.". With Progress 3
        /// and RequiredAmount 5, the value reads "... 3/5" and the slider shows 0.6. Progress 7 of
        /// 5 is clamped to 1. A RequiredAmount of 0 shows 0, which avoids a division by zero.
        /// SetValueWithoutNotify does not fire onValueChanged.
        /// </summary>
        private void RenderMissionDetails(MissionDetailsViewData details)
        {
            if (_missionDetailsRoot == null) return;
            bool missionChanged = !string.Equals(
                _renderedMissionDetailsId, details.MissionId, System.StringComparison.OrdinalIgnoreCase);
            _renderedMissionDetailsId = details.MissionId;
            _missionDetailsRoot.SetActive(true);

            if (_missionDetailsTitle != null) _missionDetailsTitle.text = details.Title;
            if (_missionDetailsDescription != null) _missionDetailsDescription.text = details.Description;
            if (_missionDetailsObjectiveNumber != null)
                _missionDetailsObjectiveNumber.text = $"{details.ObjectiveIndex + 1}.";
            if (_missionDetailsObjectiveValue != null)
            {
                _missionDetailsObjectiveValue.text =
                    $"{details.ObjectiveDescription} {details.Progress}/{details.RequiredAmount}";
            }
            if (_missionDetailsObjectiveSlider != null)
            {
                _missionDetailsObjectiveSlider.SetValueWithoutNotify(
                    details.RequiredAmount > 0
                        ? Mathf.Clamp01((float)details.Progress / details.RequiredAmount)
                        : 0f);
            }
            // With no sprite, the image object is hidden and aspect preservation is switched off.
            if (_missionDetailsImage != null)
            {
                bool hasImage = details.Image != null;
                _missionDetailsImage.sprite = details.Image;
                _missionDetailsImage.gameObject.SetActive(hasImage);
                _missionDetailsImage.preserveAspect = hasImage;
            }
            // Completed missions cannot be guided, which matches TryTrackMission's refusal of
            // completed missions.
            if (_missionDetailsMapButton != null)
                _missionDetailsMapButton.interactable = !details.Completed;
            // Redrawing the same mission keeps the reader's scroll position. Only a different
            // mission scrolls back to the top.
            if (missionChanged) ResetMissionDetailsScrollToTop();
        }

        private void ResetMissionDetailsScrollToTop()
        {
            if (_missionDetailsScrollRect == null) return;
            // Rebuild the layout first so normalized position 1 is the real top.
            Canvas.ForceUpdateCanvases();
            if (_missionDetailsContent != null)
                LayoutRebuilder.ForceRebuildLayoutImmediate(_missionDetailsContent);
            Canvas.ForceUpdateCanvases();
            // Stopping movement cancels any leftover inertia, so the view does not drift away from
            // the top it is set to.
            _missionDetailsScrollRect.StopMovement();
            _missionDetailsScrollRect.verticalNormalizedPosition = 1f;
        }

        /// <summary>
        /// Clearing the rendered id makes the next render count as a new mission, so the scroll
        /// returns to the top.
        /// </summary>
        private void ClearMissionDetails()
        {
            _renderedMissionDetailsId = string.Empty;
            if (_missionDetailsRoot != null) _missionDetailsRoot.SetActive(false);
            if (_missionDetailsImage != null)
            {
                _missionDetailsImage.sprite = null;
                _missionDetailsImage.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Tracking must succeed first, so blank, unknown or completed selections do nothing. Once
        /// tracked, the selected mission is the tracked one, and the tracked guide path opens it.
        /// </summary>
        private void OpenSelectedMissionGuide()
        {
            if (string.IsNullOrWhiteSpace(_selectedMissionId)
                || !TryTrackMission(_selectedMissionId))
            {
                return;
            }
            OpenTrackedMissionGuide();
        }

        /// <summary>
        /// Called with false on bind and at every library render, so only the clones are visible
        /// and the templates never are.
        /// </summary>
        private void SetLibraryTemplatesActive(bool active)
        {
            _currentMissionTemplate?.SetActive(active);
            _currentMissionTrackedTemplate?.SetActive(active);
            _completeMissionTemplate?.SetActive(active);
        }

        /// <summary>
        /// Null headers are skipped through the null-conditional calls.
        /// </summary>
        private void SetCurrentCategoryControlsActive(bool active)
        {
            _dailyMissionsControlRoot?.gameObject.SetActive(active);
            _mainMissionsControlRoot?.gameObject.SetActive(active);
            _sideMissionsControlRoot?.gameObject.SetActive(active);
        }

        private static RectTransform GetAccordionIndicator(Transform controlRoot)
            => controlRoot != null ? FindDirectChild(controlRoot, "Image") as RectTransform : null;

        /// <summary>
        /// Remove-then-add makes binding repeatable. Start and later rebinds can bind the same
        /// button again without adding a duplicate listener.
        /// </summary>
        private static void BindAccordionButton(Button button, UnityEngine.Events.UnityAction listener)
        {
            if (button == null) return;
            button.onClick.RemoveListener(listener);
            button.onClick.AddListener(listener);
        }

        /// <summary>
        /// A collapsed indicator is the expanded rotation turned 180 degrees about its local Z, by
        /// multiplying on the right. For example, expanded at 0 degrees gives collapsed at 180
        /// degrees.
        /// </summary>
        private static void SetAccordionIndicator(
            RectTransform indicator,
            Quaternion expandedRotation,
            bool expanded)
        {
            if (indicator != null)
            {
                indicator.localRotation = expanded
                    ? expandedRotation
                    : expandedRotation * Quaternion.Euler(0f, 0f, 180f);
            }
        }

        /// <summary>
        /// Hides the summary when no unfinished mission exists to track. Otherwise it shows the
        /// title, the current objective text and "Progress/RequiredAmount", such as "2/5".
        /// </summary>
        private void RenderTrackedMission()
        {
            if (_selectedMissionRoot == null) return;
            if (!TryGetTrackedSnapshot(out MissionSnapshot snapshot))
            {
                _selectedMissionRoot.gameObject.SetActive(false);
                return;
            }

            _selectedMissionRoot.gameObject.SetActive(true);
            if (_selectedTitle != null) _selectedTitle.text = GetMissionTitle(snapshot);
            if (_selectedDescription != null) _selectedDescription.text = GetObjectiveDescription(snapshot);
            if (_selectedProgress != null)
                _selectedProgress.text = $"{snapshot.Progress}/{snapshot.RequiredAmount}";
            if (_guideButton != null) _guideButton.interactable = !snapshot.Completed;
        }

        /// <summary>
        /// Stores the id as held by the snapshot rather than the argument's spelling. It then runs
        /// a full Render so the summary and rows show the new tracked mission.
        /// </summary>
        private bool TryTrackMission(string missionId)
        {
            MissionService service = MissionService.Instance;
            if (service == null || string.IsNullOrWhiteSpace(missionId)
                || !service.ClientMissions.TryGetValue(missionId, out MissionSnapshot snapshot)
                || snapshot.Completed)
            {
                return false;
            }
            _trackedMissionId = snapshot.MissionId;
            Render();
            return true;
        }

        /// <summary>
        /// Keeps the stored tracked id while it still names an unfinished mission. Otherwise it
        /// scans for the unfinished mission with the lowest CompareMissionPriority and stores that
        /// id, or clears the id when every mission is finished. For example, two Main missions
        /// titled "ash" and "Bridge" give "ash".
        /// </summary>
        private bool TryGetTrackedSnapshot(out MissionSnapshot snapshot)
        {
            MissionService service = MissionService.Instance;
            if (service == null)
            {
                snapshot = default;
                return false;
            }
            if (!string.IsNullOrWhiteSpace(_trackedMissionId)
                && service.ClientMissions.TryGetValue(_trackedMissionId, out snapshot)
                && !snapshot.Completed)
            {
                return true;
            }

            bool found = false;
            snapshot = default;
            foreach (MissionSnapshot candidate in service.ClientMissions.Values)
            {
                if (candidate.Completed) continue;
                if (!found || CompareMissionPriority(candidate, snapshot) < 0)
                {
                    snapshot = candidate;
                    found = true;
                }
            }
            _trackedMissionId = found ? snapshot.MissionId ?? string.Empty : string.Empty;
            return found;
        }

        /// <summary>
        /// The lower category enum value wins, and the title only breaks ties. Titles come from
        /// localized names and are compared ordinally, ignoring case.
        /// </summary>
        private static int CompareMissionPriority(MissionSnapshot left, MissionSnapshot right)
        {
            int category = left.Category.CompareTo(right.Category);
            return category != 0
                ? category
                : string.Compare(GetMissionTitle(left), GetMissionTitle(right), System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Nothing happens when no unfinished mission can be tracked.
        /// </summary>
        private void OpenTrackedMissionGuide()
        {
            if (TryGetTrackedSnapshot(out MissionSnapshot snapshot)) OpenMissionGuide(snapshot);
        }

        /// <summary>
        /// A minimap icon is looked for on the target itself, then in its children (inactive
        /// included), then in its parents. If none is visible on the map, a temporary marker is
        /// created. The destination is captured for the callback. On success the mission panel
        /// closes, and on any failure false is returned with a warning.
        /// </summary>
        private bool OpenMissionGuide(MissionSnapshot snapshot)
        {
            if (!TryResolveObjectiveTarget(snapshot,
                out Transform target, out Vector3 destination))
            {
                Debug.LogWarning($"Mission guide could not find target '{snapshot.TargetId}' for the loaded area.", this);
                return false;
            }

            CleanupTemporaryGuideMarker();
            MinimapIcon marker = target.TryGetComponent(out MinimapIcon own) ? own
                : target.GetComponentInChildren<MinimapIcon>(true)
                ?? target.GetComponentInParent<MinimapIcon>(true);
            if (marker == null || !marker.IsMapVisible)
                marker = CreateTemporaryGuideMarker(target, destination, snapshot);

            MinimapController controller = MinimapController.Instance;
            // If the map cannot open, the temporary marker is removed right away so it does not
            // linger under the target.
            if (controller == null || !controller.OpenGuideTo(marker, selected =>
            {
                HandleGuideFinished(selected, destination);
            }))
            {
                CleanupTemporaryGuideMarker();
                Debug.LogWarning("Mission guide could not open the full map.", this);
                return false;
            }

            SetMissionPanelVisible(false);
            return true;
        }

        /// <summary>
        /// The marker is removed however the guide ends. Guided movement starts only when the
        /// callback passes a non-null icon, and it heads for the destination resolved when the
        /// guide opened.
        /// </summary>
        private void HandleGuideFinished(MinimapIcon selected, Vector3 destination)
        {
            CleanupTemporaryGuideMarker();
            if (selected != null)
                PlayerShardController.LocalInstance?.TryStartGuidedMovement(destination);
        }

        /// <summary>
        /// Parents the marker with worldPositionStays true and then moves it to the destination, so
        /// it follows the target if the target moves. Callers clear the previous marker first,
        /// because this overwrites _temporaryGuideMarker.
        /// </summary>
        private MinimapIcon CreateTemporaryGuideMarker(
            Transform target,
            Vector3 destination,
            MissionSnapshot snapshot)
        {
            _temporaryGuideMarker = new GameObject("MissionGuide_" + snapshot.MissionId);
            _temporaryGuideMarker.transform.SetParent(target, true);
            _temporaryGuideMarker.transform.position = destination;
            MinimapIcon marker = _temporaryGuideMarker.AddComponent<MinimapIcon>();
            // The fallback colour is used only when no default badge settings load.
            marker.Configure(
                MinimapIconKind.Mission,
                NpcMissionBadgeSettings.LoadDefault()?.destination,
                NpcMissionBadgeSettings.LoadDefault()?.destinationColor ?? new Color(0.25f, 0.9f, 1f),
                1.25f,
                false,
                false,
                GetMissionTitle(snapshot),
                GetMissionTitle(snapshot),
                GetObjectiveDescription(snapshot),
                GetObjectiveDescription(snapshot));
            return marker;
        }

        /// <summary>
        /// Destroy takes effect at the end of the frame. The field is cleared at once, so a new
        /// marker can be stored immediately.
        /// </summary>
        private void CleanupTemporaryGuideMarker()
        {
            if (_temporaryGuideMarker != null) Destroy(_temporaryGuideMarker);
            _temporaryGuideMarker = null;
        }

        /// <summary>
        /// Searches only active objects of the type that matches the objective and picks the one
        /// nearest the local player, or nearest the world origin when there is none. Objective
        /// types not listed never resolve. With equal distances the first object found is kept,
        /// because the comparison is strict.
        /// </summary>
        private static bool TryResolveObjectiveTarget(MissionSnapshot snapshot, out Transform target, out Vector3 destination)
        {
            target = null;
            destination = default;
            Component bestMatch = null;
            float bestDistance = float.PositiveInfinity;
            Vector3 playerPosition = PlayerShardController.LocalInstance != null
                ? PlayerShardController.LocalInstance.transform.position : Vector3.zero;

            // Squared distances give the same nearest match as real distances, without a square
            // root.
            void Consider(Component candidate, bool matches)
            {
                if (!matches) return;
                float distance = (candidate.transform.position - playerPosition).sqrMagnitude;
                if (distance >= bestDistance) return;
                bestDistance = distance;
                bestMatch = candidate;
            }
            switch (snapshot.ObjectiveType)
            {
                case MissionObjectiveType.DefeatMonbud:
                    foreach (EnemySpawnArea area in UnityEngine.Object.FindObjectsByType<EnemySpawnArea>(FindObjectsInactive.Exclude))
                        Consider(area, area.MatchesMissionTarget(snapshot.TargetId, snapshot.DefeatVariant));
                    break;
                case MissionObjectiveType.VisitLocation:
                    foreach (MissionLocationTrigger trigger in UnityEngine.Object.FindObjectsByType<MissionLocationTrigger>(FindObjectsInactive.Exclude))
                        Consider(trigger, string.Equals(trigger.LocationId, snapshot.TargetId, System.StringComparison.OrdinalIgnoreCase));
                    break;
                case MissionObjectiveType.TalkToNpc:
                    foreach (MissionNpcTarget npc in UnityEngine.Object.FindObjectsByType<MissionNpcTarget>(FindObjectsInactive.Exclude))
                        Consider(npc, string.Equals(npc.NpcId, snapshot.TargetId, System.StringComparison.OrdinalIgnoreCase));
                    break;
            }

            if (bestMatch == null) return false;
            target = bestMatch.transform;
            // Navigation arrives at the collider point nearest to the player.
            destination = GetGuideDestination(bestMatch, playerPosition);
            return true;
        }

        /// <summary>
        /// Without a collider the target's position is used. If the closest collider point is
        /// within 0.1 units of the player (squared distance 0.01), the player is at or inside the
        /// collider, where ClosestPoint returns the player's own position. In that case the bounds
        /// center is used instead.
        /// </summary>
        private static Vector3 GetGuideDestination(Component target, Vector3 playerPosition)
        {
            Collider trigger = target.GetComponent<Collider>();
            if (trigger == null) return target.transform.position;

            Vector3 nearest = trigger.ClosestPoint(playerPosition);
            if ((nearest - playerPosition).sqrMagnitude <= 0.01f)
                return trigger.bounds.center;
            return nearest;
        }

        /// <summary>
        /// Main missions use the main template. Every other category uses the side template,
        /// falling back to the main one. Each text part is optional and is filled only if found.
        /// </summary>
        private void CreateRow(MissionSnapshot snapshot)
        {
            GameObject template = snapshot.Category == MissionCategory.Main ? _mainTemplate : _sideTemplate ?? _mainTemplate;
            if (template == null || _content == null) return;
            GameObject row = Instantiate(template, _content, false);
            row.name = "Mission_" + snapshot.MissionId;

            Transform textContainer = FindDirectChild(row.transform, "TextContainer");
            TMP_Text title = textContainer != null
                ? FindDirectChild(textContainer, "Title")?.GetComponent<TMP_Text>()
                : null;
            TMP_Text description = textContainer != null
                ? FindDirectChild(textContainer, "Text")?.GetComponent<TMP_Text>()
                : null;
            Transform progress = FindDirectChild(row.transform, "Progress");
            TMP_Text progressText = progress != null
                ? FindDirectChild(progress, "Text")?.GetComponent<TMP_Text>()
                : null;
            if (title != null) title.text = GetMissionTitle(snapshot);
            if (description != null) description.text = GetObjectiveDescription(snapshot);
            if (progressText != null) progressText.text = $"{snapshot.Progress}/{snapshot.RequiredAmount}";

            row.SetActive(true);
            _rows.Add(row);
        }

        /// <summary>
        /// Prefers the definition's localized name and falls back to the name carried by the
        /// snapshot.
        /// </summary>
        private static string GetMissionTitle(MissionSnapshot snapshot)
        {
            MissionService service = MissionService.Instance;
            return service != null && service.TryGetDefinition(snapshot.MissionId, out MissionDefinition definition)
                ? definition.LocalizedDisplayName
                : snapshot.DisplayName;
        }

        /// <summary>
        /// Exposes the same objective text resolution to other code in the assembly.
        /// </summary>
        internal static string GetLocalizedObjectiveDescription(MissionSnapshot snapshot)
            => GetObjectiveDescription(snapshot);

        /// <summary>
        /// Uses the definition's localized objective when the index is in range. For example, index
        /// 3 with 3 objectives is out of range and falls back. Completed missions then show the
        /// "common.completed" localized string, and others show the snapshot's own text.
        /// </summary>
        private static string GetObjectiveDescription(MissionSnapshot snapshot)
        {
            MissionService service = MissionService.Instance;
            if (service != null && service.TryGetDefinition(snapshot.MissionId, out MissionDefinition definition)
                && snapshot.ObjectiveIndex >= 0 && snapshot.ObjectiveIndex < definition.Objectives.Count)
            {
                return definition.Objectives[snapshot.ObjectiveIndex].LocalizedDescription;
            }
            return snapshot.Completed
                ? LocalizationService.Get("common.completed")
                : snapshot.ObjectiveDescription;
        }

        /// <summary>
        /// Destroy is deferred to the end of the frame. The null check skips rows that are already
        /// gone, for example with their scene.
        /// </summary>
        private void ClearRows()
        {
            foreach (GameObject row in _rows)
            {
                if (row != null) Destroy(row);
            }
            _rows.Clear();
        }

        /// <summary>
        /// An existing button keeps its settings and only gets a target graphic if it lacks one. An
        /// added button has no visual transition and no navigation, so it neither changes the look
        /// nor takes keyboard or gamepad focus.
        /// </summary>
        private static Button GetOrAddButton(Transform target)
        {
            if (target == null) return null;
            Button existing = target.GetComponent<Button>();
            if (existing != null)
            {
                if (existing.targetGraphic == null)
                    existing.targetGraphic = target.GetComponent<Graphic>();
                return existing;
            }
            Button button = target.gameObject.AddComponent<Button>();
            button.targetGraphic = target.GetComponent<Graphic>();
            button.transition = Selectable.Transition.None;
            button.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.None };
            return button;
        }

        /// <summary>
        /// Collects the own and target graphics of every Selectable, and the graphics on each
        /// ScrollRect and its viewport so the list can still be dragged. All other graphics under
        /// the root, inactive ones included, stop receiving raycasts. The templates are processed
        /// too, so later clones inherit these settings.
        /// </summary>
        private void OptimizeMissionPanelRaycasts()
        {
            // Keep raycasts only on interactive Graphics and ScrollRects.
            if (_missionRoot == null) return;

            HashSet<Graphic> raycastGraphics = new HashSet<Graphic>();
            Selectable[] selectables = _missionRoot.GetComponentsInChildren<Selectable>(true);
            foreach (Selectable selectable in selectables)
            {
                Graphic ownGraphic = selectable.GetComponent<Graphic>();
                if (ownGraphic != null) raycastGraphics.Add(ownGraphic);
                if (selectable.targetGraphic != null) raycastGraphics.Add(selectable.targetGraphic);
            }

            ScrollRect[] scrollRects = _missionRoot.GetComponentsInChildren<ScrollRect>(true);
            foreach (ScrollRect scrollRect in scrollRects)
            {
                Graphic scrollRectGraphic = scrollRect.GetComponent<Graphic>();
                if (scrollRectGraphic != null) raycastGraphics.Add(scrollRectGraphic);
                if (scrollRect.viewport != null)
                {
                    Graphic viewport = scrollRect.viewport.GetComponent<Graphic>();
                    if (viewport != null) raycastGraphics.Add(viewport);
                }
            }

            Graphic[] graphics = _missionRoot.GetComponentsInChildren<Graphic>(true);
            foreach (Graphic graphic in graphics)
                graphic.raycastTarget = raycastGraphics.Contains(graphic);
        }

        /// <summary>
        /// The button's own Graphic becomes its target. Inside the header, only the button's own
        /// transform keeps raycasts. The last line re-enables a target graphic placed on another
        /// object.
        /// </summary>
        private static Button PrepareAccordionButton(Transform controlRoot)
        {
            if (controlRoot == null) return null;
            Button button = GetOrAddButton(FindDirectChild(controlRoot, "Button"));
            if (button == null) return null;

            Graphic clickableBackground = button.GetComponent<Graphic>();
            if (clickableBackground != null)
            {
                button.targetGraphic = clickableBackground;
                clickableBackground.raycastTarget = true;
            }

            // Other graphics in the control must not intercept the button's clicks.
            Graphic[] graphics = controlRoot.GetComponentsInChildren<Graphic>(true);
            foreach (Graphic graphic in graphics)
                graphic.raycastTarget = graphic.transform == button.transform;
            if (button.targetGraphic != null) button.targetGraphic.raycastTarget = true;
            return button;
        }

        /// <summary>
        /// Returns the first match, checking loaded scenes in index order and each root's hierarchy
        /// depth-first. Scenes still loading are skipped.
        /// </summary>
        private static Transform FindNamedTransform(string objectName)
        {
            for (int index = 0; index < UnityEngine.SceneManagement.SceneManager.sceneCount; index++)
            {
                UnityEngine.SceneManagement.Scene scene = UnityEngine.SceneManagement.SceneManager.GetSceneAt(index);
                if (!scene.isLoaded) continue;
                foreach (GameObject root in scene.GetRootGameObjects())
                {
                    Transform match = FindDescendant(root.transform, objectName);
                    if (match != null) return match;
                }
            }
            return null;
        }

        /// <summary>
        /// Pre-order depth-first search that includes the root itself and inactive children. Names
        /// must match exactly, including case, and the first match wins.
        /// </summary>
        private static Transform FindDescendant(Transform root, string objectName)
        {
            if (root.name == objectName) return root;
            for (int index = 0; index < root.childCount; index++)
            {
                Transform child = root.GetChild(index);
                Transform match = FindDescendant(child, objectName);
                if (match != null) return match;
            }
            return null;
        }

        /// <summary>
        /// Checks immediate children only, in sibling order. The first exact name match is
        /// returned.
        /// </summary>
        private static Transform FindDirectChild(Transform root, string objectName)
        {
            for (int index = 0; index < root.childCount; index++)
            {
                Transform child = root.GetChild(index);
                if (child.name == objectName) return child;
            }
            return null;
        }
    }
}
