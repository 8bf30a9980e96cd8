/*
 * Lets the local player talk to the nearest in-range mission NPC through a dialogue panel found
 * under a scene HUD canvas. Each frame the talk prompt is refreshed, and an open panel is closed
 * when the NPC leaves range, the panel is hidden or another menu opens. Opening an NPC that has a
 * market or challenge component hands it to that view instead. Otherwise the NPC becomes
 * CurrentNpc, and its localized dialogue is split into pages that advance with Space or the Next
 * buttons. The last page sends a mission accept, talk or completion request through the local
 * player controller and then closes the panel. One persistent instance is created after the first
 * scene load and rebinds to the HUD on every later scene load.
 */
using SelroFen.Challenges;
using SelroFen.Inputs;
using SelroFen.Localization;
using SelroFen.Missions;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SelroFen.UI
{
    /// <summary>
    /// A negative execution order makes Awake, Start and Update run ahead of scripts left at the
    /// default order of zero.
    /// </summary>
    [DefaultExecutionOrder(-260)]
    public sealed class NpcInteractionController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake by the first instance. Cleared in OnDestroy and again by ResetStatics at
        /// the start of each play session.
        /// </summary>
        public static NpcInteractionController Instance { get; private set; }
        /// <summary>
        /// Set only when OpenInteraction opens this panel and cleared by CloseInteraction, so
        /// market and challenge NPCs never appear here.
        /// </summary>
        public static MissionNpcTarget CurrentNpc { get; private set; }
        /// <summary>
        /// Raised with the NPC after an open completes, and with null on close only if an
        /// interaction was actually open.
        /// </summary>
        public static event System.Action<MissionNpcTarget> CurrentNpcChanged;
        /// <summary>
        /// Empty while closed. After PrepareDialogue it holds at least one page, because an empty
        /// result is replaced with a single "...".
        /// </summary>
        private string[] _dialoguePages = System.Array.Empty<string>();
        private InputAction _interactAction;
        private InputAction _continueAction;
        private GameObject _panel;
        private FeralisConverterPanel _converterPanel;
        private GameObject _normalContent;
        private Transform _gameplayHud;
        private GameObject _talkPrompt;
        private Button _talkButton;
        private TMPro.TMP_Text _dialogueText;
        private TmpDialogueRevealEffect _dialogueReveal;
        private AnimatedFeralisImage _portraitAnimator;
        private Button _inlineNextButton;
        private Button _nextButton;
        private Button _skipButton;
        private Button _closeButton;
        /// <summary>
        /// Recomputed on every RefreshTalkPrompt. It stays null whenever CanStartInteraction fails.
        /// </summary>
        private MissionNpcTarget _nearbyNpc;
        private int _dialoguePageIndex;
        private bool _panelOpen;
        /// <summary>
        /// Stops CompleteDialogue from sending a second mission request for the same dialogue.
        /// Reset by PrepareDialogue and CloseInteraction.
        /// </summary>
        private bool _finalActionConsumed;
        /// <summary>
        /// Limits the missing-panel message to once until a panel is bound again.
        /// </summary>
        private bool _missingPanelLogged;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            // Skipped in batch mode and when an instance already exists, so headless runs get no
            // controller.
            if (Application.isBatchMode || Instance != null) return;

            var host = new GameObject("NpcInteractionController");
            // The host survives scene changes, so its HUD references must be rebuilt in
            // OnSceneLoaded.
            DontDestroyOnLoad(host);
            host.AddComponent<NpcInteractionController>();
        }

        private void Awake()
        {
            // A second copy destroys itself. Its OnDestroy still runs but leaves Instance alone
            // because Instance is not this.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            // The T and Space bindings fire no matter which UI has focus, which is why each
            // handler re-checks the gating conditions.
            _interactAction = new InputAction("InteractWithNpc", binding: "<Keyboard>/t");
            _continueAction = new InputAction("ContinueNpcDialogue", binding: "<Keyboard>/space");
            _interactAction.performed += OnInteractPerformed;
            _continueAction.performed += OnContinuePerformed;
            _interactAction.Enable();
            _continueAction.Enable();
            // All three subscriptions are removed again in OnDestroy.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
            LocalizationService.LanguageChanged += OnLanguageChanged;
            GameInputContext.Changed += OnInputContextChanged;
        }

        /// <summary>
        /// Binds the HUD of the first scene. Later scenes are bound by OnSceneLoaded.
        /// </summary>
        private void Start() => BindPanel();

        private void Update()
        {
            // Auto-closes an open panel whenever one of these holds: the panel is gone or
            // inactive, the NPC is out of range, or a blocking menu is up.
            if (_panelOpen && (_panel == null || !_panel.activeInHierarchy || !IsNpcInRange(CurrentNpc) || HasBlockingMenu()))
            {
                CloseInteraction();
            }

            RefreshTalkPrompt();
        }

        private bool HasBlockingMenu()
        {
            // Menus tracked by the input context count as blocking, alongside the HUD child panels
            // gathered by BindPanel.
            if (GameInputContext.HasOtherMenuOpen)
            {
                return true;
            }

            // Entries are null when that HUD child was not found, and null entries are skipped.
            foreach (GameObject panel in _blockingPanels)
            {
                if (panel != null && panel.activeInHierarchy)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsNpcInRange(MissionNpcTarget npc)
        {
            var shard = PlayerShardController.LocalInstance;
            // Squared distances avoid a square root. With range 3 and an offset of (2,0,2), 8 ≤ 9
            // puts the NPC in range. The local player shard must also exist and be active.
            return shard != null && shard.isActiveAndEnabled && npc != null && npc.isActiveAndEnabled &&
                   ((npc.transform.position - shard.transform.position).sqrMagnitude <= npc.InteractionRange * npc.InteractionRange);
        }

        private bool CanStartInteraction()
        {
            // Opening needs a closed panel, a bound and active HUD, the Gameplay input profile, no
            // chat typing and no blocking menu.
            return isActiveAndEnabled && !_panelOpen && _panel != null && _gameplayHud != null &&
                   _gameplayHud.gameObject.activeInHierarchy &&
                   GameInputContext.Allows(GameInputProfile.Gameplay) &&
                   !ChatService.IsTyping && !HasBlockingMenu();
        }

        private bool CanUseDialogue()
        {
            // Dialogue input needs the panel open and active, the NpcInteraction profile, and the
            // same NPC still in range.
            return isActiveAndEnabled && _panelOpen && _panel != null && _panel.activeInHierarchy &&
                   GameInputContext.Allows(GameInputProfile.NpcInteraction) &&
                   !ChatService.IsTyping && !HasBlockingMenu() && IsNpcInRange(CurrentNpc);
        }

        private void RefreshTalkPrompt()
        {
            // Cleared first so the prompt hides whenever opening is not currently allowed.
            _nearbyNpc = null;
            if (CanStartInteraction() && PlayerShardController.LocalInstance != null)
            {
                MissionNpcTarget.TryGetNearest(PlayerShardController.LocalInstance.transform.position, out _nearbyNpc);
            }

            SetTalkPromptVisible(_nearbyNpc != null);
        }

        private void SetTalkPromptVisible(bool visible)
        {
            // Only calls SetActive when the visibility actually changes.
            if (_talkPrompt != null && _talkPrompt.activeSelf != visible)
            {
                _talkPrompt.SetActive(visible);
            }
        }

        private void OnInputContextChanged(GameInputProfile profile)
        {
            // An input context change that brings up a blocking menu closes the dialogue
            // immediately instead of waiting for the next Update.
            if (_panelOpen && HasBlockingMenu())
            {
                CloseInteraction();
            }

            RefreshTalkPrompt();
        }

        private void TalkToNearbyNpc()
        {
            // Re-evaluates right before opening, so a button click never uses an NPC chosen under
            // stale conditions.
            RefreshTalkPrompt();
            if (_nearbyNpc != null)
            {
                OpenInteraction(_nearbyNpc);
            }
        }

        private void OnDisable()
        {
            // Only the live singleton closes, so a duplicate being destroyed does not clear shared
            // static state.
            if (Instance == this)
            {
                CloseInteraction();
            }
        }

        private void OnDestroy()
        {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
            LocalizationService.LanguageChanged -= OnLanguageChanged;
            GameInputContext.Changed -= OnInputContextChanged;
            if (_interactAction != null)
            {
                _interactAction.performed -= OnInteractPerformed;
                _interactAction.Dispose();
            }
            if (_continueAction != null)
            {
                _continueAction.performed -= OnContinuePerformed;
                _continueAction.Dispose();
            }
            // Removes this controller's listeners from HUD buttons that belong to the scene.
            UnbindPanelButtons();
            if (Instance == this) Instance = null;
        }

        private void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            // HUD references belong to the previous scene, so the dialogue is closed before the
            // new HUD is searched for.
            CloseInteraction();
            BindPanel();
        }

        private void OnInteractPerformed(InputAction.CallbackContext context)
        {
            // T toggles the panel. When open it closes only if dialogue input is allowed; when
            // closed it tries the nearest NPC.
            if (_panelOpen)
            {
                if (CanUseDialogue()) CloseInteraction();
            }
            else
            {
                TalkToNearbyNpc();
            }
        }

        private void OnContinuePerformed(InputAction.CallbackContext context)
        {
            // Only the profile is checked here; ContinueDialogue applies the full CanUseDialogue
            // gate.
            if (_panelOpen && GameInputContext.Allows(GameInputProfile.NpcInteraction))
                ContinueDialogue();
        }

        private void OnLanguageChanged()
        {
            // Rebuilding the pages after a language change restarts at the first page. It is
            // skipped while the converter view is shown.
            if (_panelOpen && CurrentNpc != null && _converterPanel?.IsConverterOpen != true)
                PrepareDialogue(CurrentNpc);
        }

        public void OpenInteraction(MissionNpcTarget npc)
        {
            if (!IsNpcInRange(npc)) return;
            // Tries a lazy rebind in case the HUD appeared after the last scene load.
            if (_panel == null) BindPanel();
            if (_panel == null)
            {
                if (!_missingPanelLogged)
                {
                    Debug.Log("NPC interaction is ready. Add GameplayHud/NpcInteraction to show the panel when T is pressed.");
                    _missingPanelLogged = true;
                }
                return;
            }
            if (!CanStartInteraction()) return;

            // Market and challenge NPCs always return here without opening this panel. The prompt
            // hides only when their view reports that it opened.
            if (npc.TryGetComponent(out SelroFen.Trading.MarketNpc marketNpc) && marketNpc.isActiveAndEnabled)
            {
                if (MarketView.Instance != null && MarketView.Instance.Open(marketNpc)) SetTalkPromptVisible(false);
                return;
            }
            if (npc.TryGetComponent(out ChallengeNpc challengeNpc) && challengeNpc.isActiveAndEnabled)
            {
                if (NpcChallengeView.Instance != null && NpcChallengeView.Instance.Open(challengeNpc)) SetTalkPromptVisible(false);
                return;
            }

            SetTalkPromptVisible(false);
            _panelOpen = true;
            CurrentNpc = npc;
            // The input context is switched before the panel shows, so the NpcInteraction profile
            // is active when dialogue input arrives.
            GameInputContext.SetNpcInteractionOpen(true);
            _panel.SetActive(true);
            // The converter receives the NPC before IsConverterOpen is read, because that flag
            // decides the presentation and whether pages are built.
            _converterPanel?.SetNpc(npc);
            ApplyInteractionPresentation(_converterPanel?.IsConverterOpen == true);
            if (_converterPanel?.IsConverterOpen != true) PrepareDialogue(npc);
            // Raised last so listeners see the panel, CurrentNpc and pages already set.
            CurrentNpcChanged?.Invoke(CurrentNpc);
        }

        public string GetCurrentStandardDialogue() => CurrentNpc != null ? CurrentNpc.LocalizedStandardDialogue : string.Empty;

        public void AcceptCurrentMission()
        {
            // Both the NPC's own mission state and the client's mission state must be Available
            // before an accept request is sent.
            if (!CanUseDialogue() || CurrentNpc == null || !CurrentNpc.TryGetPrimaryMission(out string missionId, out MissionState state) ||
                state != MissionState.Available || MissionService.Instance?.GetClientMissionState(missionId) != MissionState.Available)
                return;

            PlayerShardController.LocalInstance?.RequestNpcMissionAccept(CurrentNpc.NpcId, missionId);
        }

        public void FinishCurrentMission()
        {
            // Only the NPC's reported state is checked for completion.
            if (!CanUseDialogue() || CurrentNpc == null || !CurrentNpc.TryGetPrimaryMission(out string missionId, out MissionState state) ||
                state != MissionState.Completed)
                return;

            PlayerShardController.LocalInstance?.RequestNpcMissionCompletion(CurrentNpc.NpcId, missionId);
        }

        public void ContinueDialogue()
        {
            if (!CanUseDialogue() || _finalActionConsumed || _converterPanel?.IsConverterOpen == true) return;

            // A press during the text reveal first shows the whole page instead of advancing.
            if (_dialogueReveal != null && _dialogueReveal.IsRevealing)
            {
                _dialogueReveal.CompleteImmediately();
                return;
            }

            // With three pages the index goes 0, 1, 2, and the next press at 2 completes the
            // dialogue.
            if (_dialoguePageIndex + 1 < _dialoguePages.Length)
            {
                _dialoguePageIndex++;
                RefreshDialoguePage();
            }
            else
            {
                CompleteDialogue();
            }
        }

        public void SkipDialogue()
        {
            if (!CanUseDialogue() || _finalActionConsumed || _converterPanel?.IsConverterOpen == true) return;
            CompleteDialogue();
        }

        public void CloseInteraction()
        {
            // Captured before clearing, so redundant closes, such as the one on every scene load,
            // do not raise CurrentNpcChanged.
            bool hadInteraction = _panelOpen || CurrentNpc != null;
            _panelOpen = false;
            CurrentNpc = null;
            if (_dialogueReveal != null) _dialogueReveal.StopAndClear();
            if (_panel != null) _panel.SetActive(false);
            _dialoguePages = System.Array.Empty<string>();
            _dialoguePageIndex = 0;
            _finalActionConsumed = false;
            // The input context flag is cleared even when nothing was open.
            GameInputContext.SetNpcInteractionOpen(false);
            if (hadInteraction) CurrentNpcChanged?.Invoke(null);
            RefreshTalkPrompt();
        }

        private void BindPanel()
        {
            // Earlier references and listeners are dropped first so nothing from a previous scene
            // stays bound.
            SetTalkPromptVisible(false);
            UnbindPanelButtons();
            _panel = null;
            _gameplayHud = null;
            _talkPrompt = null;
            _blockingPanels = System.Array.Empty<GameObject>();

            var transforms = FindObjectsByType<Transform>(FindObjectsInactive.Include);
            foreach (Transform transform in transforms)
            {
                // The first transform in a loaded scene, under a Canvas, whose name normalizes to
                // "gameplayhud" is used. For example, "Gameplay_HUD" matches.
                if (!transform.gameObject.scene.IsValid() || !string.Equals(Normalize(transform.name), "gameplayhud", System.StringComparison.Ordinal) ||
                    transform.GetComponentInParent<Canvas>(true) == null)
                    continue;

                _gameplayHud = transform;
                _talkPrompt = transform.Find("Interactions/Talk")?.gameObject;
                if (_talkPrompt != null)
                {
                    _talkButton = _talkPrompt.GetComponent<Button>();
                    BindButton(_talkButton, TalkToNearbyNpc);
                }
                // LoadingScreen is looked up as a sibling of the HUD, and the other panels as HUD
                // children.
                _blockingPanels = new[] { transform.Find("Team")?.gameObject, transform.Find("Map")?.gameObject,
                    transform.Find("Mission")?.gameObject, transform.Find("Settings")?.gameObject, transform.Find("Respawn")?.gameObject,
                    transform.parent?.Find("LoadingScreen")?.gameObject
                };
                _panel = transform.Find("NpcInteraction")?.gameObject;
                if (_panel != null)
                {
                    BindPanelContents(_panel.transform);
                    // Matches the panel to the open flag, which is normally false here because
                    // scene loads close the dialogue first.
                    _panel.SetActive(_panelOpen);
                    _missingPanelLogged = false;
                }
                RefreshTalkPrompt();
                return;
            }

            // No matching HUD leaves the panel unbound, and OpenInteraction then logs once.
            _panel = null;
        }

        private void BindPanelContents(Transform panel)
        {
            _converterPanel = panel.GetComponent<FeralisConverterPanel>();
            // Without a Normal child the panel itself is used, and _normalContent stays null so
            // converter mode never hides the whole panel.
            Transform normal = panel.Find("Normal") ?? panel;
            _normalContent = normal != panel ? normal.gameObject : null;
            Transform chat = normal.Find("Chat");
            _dialogueText = chat?.Find("Text")?.GetComponent<TMPro.TMP_Text>();
            if (_dialogueText != null)
            {
                // Reuses an existing reveal component or adds one, and the same is done for the
                // portrait animator below.
                _dialogueReveal = _dialogueText.TryGetComponent(out TmpDialogueRevealEffect existingReveal) ? existingReveal : _dialogueText.gameObject.AddComponent<TmpDialogueRevealEffect>();
            }
            _inlineNextButton = chat?.Find("Button_Next")?.GetComponent<Button>();
            _nextButton = panel.Find("Buttons/Next")?.GetComponent<Button>();
            _skipButton = panel.Find("Buttons/Skip")?.GetComponent<Button>();
            _closeButton = panel.Find("Buttons/Close")?.GetComponent<Button>();
            var portrait = normal.Find("Image_Character")?.GetComponent<UnityEngine.UI.Image>();
            if (portrait != null) _portraitAnimator = portrait.TryGetComponent(out AnimatedFeralisImage existingAnimator) ? existingAnimator : portrait.gameObject.AddComponent<AnimatedFeralisImage>();

            // BindButton removes before adding, so repeated binding never stacks duplicate
            // listeners.
            BindButton(_inlineNextButton, ContinueDialogue);
            BindButton(_nextButton, ContinueDialogue);
            BindButton(_skipButton, SkipDialogue);
            BindButton(_closeButton, CloseInteraction);
        }

        private void ApplyInteractionPresentation(bool converter)
        {
            // Converter mode hides the normal content and the Next and Skip buttons. Close and its
            // parent are always shown.
            _normalContent?.SetActive(!converter);
            _nextButton?.gameObject.SetActive(!converter);
            _skipButton?.gameObject.SetActive(!converter);
            if (_closeButton != null)
            {
                _closeButton.transform.parent.gameObject.SetActive(true);
                _closeButton.gameObject.SetActive(true);
            }
        }

        private void PrepareDialogue(MissionNpcTarget npc)
        {
            // The NPC's trimmed standard dialogue is the fallback, and the mission definition may
            // replace it based on the mission state.
            string pages = npc.LocalizedStandardDialogue?.Trim() ?? string.Empty;
            if (npc.TryGetPrimaryMission(out string missionId, out MissionState state) && MissionService.Instance != null && MissionService.Instance.TryGetDefinition(missionId, out MissionDefinition definition))
            {
                pages = definition.GetLocalizedNpcDialogue(state, pages).Trim();
            }

            // Pages are split on a line containing only "---" (CRLF or LF) or on "||". For
            // example, "Hi||There\n---\nBye" gives Hi, There, Bye.
            string[] pieces = pages.Split(new[] { "\r\n---\r\n", "\n---\n", "||" }, System.StringSplitOptions.RemoveEmptyEntries);
            _dialoguePages = System.Array.ConvertAll(pieces, page => page.Trim());
            if (_dialoguePages.Length == 0) _dialoguePages = new[] { "..." };
            _dialoguePageIndex = 0;
            _finalActionConsumed = false;
            if (_portraitAnimator != null) _portraitAnimator.SetDefinition(npc.MonsterDefinitionId);
            RefreshDialoguePage();
        }

        private void RefreshDialoguePage()
        {
            // The index is clamped so a page change after the pages were rebuilt cannot read past
            // the end.
            if (_dialogueText == null || _dialoguePages.Length == 0) return;
            _dialoguePageIndex = Mathf.Clamp(_dialoguePageIndex, 0, _dialoguePages.Length - 1);
            if (_dialogueReveal != null) _dialogueReveal.Play(_dialoguePages[_dialoguePageIndex]);
            else _dialogueText.text = _dialoguePages[_dialoguePageIndex];
        }

        private void CompleteDialogue()
        {
            if (_finalActionConsumed || CurrentNpc == null) return;
            _finalActionConsumed = true;
            if (CurrentNpc.TryGetPrimaryMission(out string missionId, out MissionState state))
            {
                // Without a MissionService the client state counts as Locked, which matches
                // neither Available case.
                var clientState = MissionService.Instance?.GetClientMissionState(missionId) ?? MissionState.Locked;
                switch (state)
                {
                    // An NPC offering the mission leads to an accept if the client also sees it as
                    // Available, and to a plain talk request if the client already has it Active.
                    case MissionState.Available when clientState == MissionState.Available:
                        PlayerShardController.LocalInstance?.RequestNpcMissionAccept(CurrentNpc.NpcId, missionId);
                        break;
                    case MissionState.Available when clientState == MissionState.Active:
                        PlayerShardController.LocalInstance?.RequestNpcTalk(CurrentNpc.NpcId);
                        break;
                    case MissionState.Completed:
                        PlayerShardController.LocalInstance?.RequestNpcMissionCompletion(CurrentNpc.NpcId, missionId);
                        break;
                }
            }
            // Every other state sends nothing but still closes the panel.
            CloseInteraction();
        }

        private static void BindButton(Button button, UnityEngine.Events.UnityAction action)
        {
            if (button == null) return;
            // Removing first makes binding the same button and action repeatedly leave exactly one
            // listener.
            button.onClick.RemoveListener(action);
            button.onClick.AddListener(action);
        }

        private void UnbindPanelButtons()
        {
            if (_talkButton != null) _talkButton.onClick.RemoveListener(TalkToNearbyNpc);
            _talkButton = null;
            if (_inlineNextButton != null) _inlineNextButton.onClick.RemoveListener(ContinueDialogue);
            if (_nextButton != null) _nextButton.onClick.RemoveListener(ContinueDialogue);
            if (_skipButton != null) _skipButton.onClick.RemoveListener(SkipDialogue);
            if (_closeButton != null) _closeButton.onClick.RemoveListener(CloseInteraction);
            _inlineNextButton = null;
            _nextButton = null;
            _skipButton = null;
            _closeButton = null;
            // The reveal is finished before its reference is dropped, so no half-revealed text is
            // left behind.
            if (_dialogueReveal != null) _dialogueReveal.CompleteImmediately();
            _dialogueReveal = null;
            _dialogueText = null;
            _portraitAnimator = null;
            _normalContent = null;
        }

        /// <summary>
        /// Filled by BindPanel, and read by HasBlockingMenu on every frame.
        /// </summary>
        private GameObject[] _blockingPanels = System.Array.Empty<GameObject>();

        /// <summary>
        /// Strips spaces and underscores and lowercases the result, so "Gameplay Hud" becomes
        /// "gameplayhud".
        /// </summary>
        private static string Normalize(string value) => value.Replace(" ", string.Empty).Replace("_", string.Empty).ToLowerInvariant();

        // Keep UI singleton state valid across Unity Play sessions even if a prior
        // game object is already gone before this MonoBehaviour callback can run.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Instance = null;
            CurrentNpc = null;
            // Dropping subscribers keeps listeners from an earlier play session from receiving
            // events.
            CurrentNpcChanged = null;
        }
    }
}
