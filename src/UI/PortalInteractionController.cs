/*
 * Shows a travel prompt in the gameplay HUD while the local player is within reach of a portal
 * leaving their current area, and requests travel on the E key or a button click. One persistent
 * instance is created after the first scene loads, and each scene load re-binds HUD references by
 * searching for a GameplayHud object under a Canvas. Update checks whether interaction is allowed,
 * then rescans portals at most every 0.1 seconds of unscaled time. Use rescans immediately before
 * requesting travel and applies a one-second cooldown.
 */
using System;
using SelroFen.Gameplay;
using SelroFen.Inputs;
using SelroFen.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SelroFen.UI
{
    public sealed class PortalInteractionController : MonoBehaviour
    {
        InputAction _action;
        Transform _hud;
        GameObject _prompt;
        Button _button;
        TMP_Text _label;
        AreaPortal _nearby;
        GameObject[] _blocking = Array.Empty<GameObject>();
        float _nextScan;
        float _nextUse;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            // Batch-mode runs get no controller, and no second instance is made when one already
            // exists in a loaded scene.
            if (Application.isBatchMode || FindAnyObjectByType<PortalInteractionController>()) return;
            var host = new GameObject(nameof(PortalInteractionController));
            // The host survives scene changes, so HUD references must be rebuilt from sceneLoaded
            // rather than only in Start.
            DontDestroyOnLoad(host);
            host.AddComponent<PortalInteractionController>();
        }

        void Awake()
        {
            _action = new InputAction("UseAreaPortal", binding: "<Keyboard>/e");
            _action.performed += OnUse;
            SceneManager.sceneLoaded += OnSceneLoaded;
            // A language change re-renders the prompt label through Refresh.
            LocalizationService.LanguageChanged += Refresh;
        }

        void Start() => Bind();
        void OnEnable() => _action?.Enable();
        void OnDisable() { _action?.Disable(); Show(false); }
        void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            LocalizationService.LanguageChanged -= Refresh;
            if (_button) _button.onClick.RemoveListener(Use);
            _action?.Dispose();
            Show(false);
        }

        void OnSceneLoaded(Scene scene, LoadSceneMode mode) => Bind();

        void OnUse(InputAction.CallbackContext context) => Use();

        void Bind()
        {
            Show(false);
            // Removing the listener first keeps a HUD that survives a reload from calling Use
            // twice per click.
            if (_button) _button.onClick.RemoveListener(Use);
            _hud = null;
            _prompt = null;
            _button = null;
            _label = null;
            // Including inactive objects lets a currently hidden HUD still be bound; the first
            // match under a Canvas wins.
            foreach (var candidate in FindObjectsByType<Transform>(FindObjectsInactive.Include))
                if (candidate.name == "GameplayHud" && candidate.GetComponentInParent<Canvas>(true) != null)
                {
                    _hud = candidate;
                    break;
                }
            if (_hud == null) return;

            _prompt = _hud.Find("Interactions/Travel")?.gameObject;
            if (_prompt)
            {
                _button = _prompt.GetComponent<Button>();
                _label = _prompt.transform.Find("Visual/Text")?.GetComponent<TMP_Text>();
                _button?.onClick.AddListener(Use);
            }
            // Missing panels become null entries, which CanInteract skips through Unity's null
            // check; LoadingScreen is a sibling of the HUD, not a child.
            _blocking = new[]
            {
                _hud.Find("Team")?.gameObject, _hud.Find("Map")?.gameObject,
                _hud.Find("Mission")?.gameObject, _hud.Find("Settings")?.gameObject,
                _hud.Find("Respawn")?.gameObject, _hud.Find("NpcInteraction")?.gameObject,
                _hud.parent?.Find("LoadingScreen")?.gameObject,
            };
            Refresh();
        }

        bool CanInteract()
        {
            if (PlayerShardController.LocalInstance == null || _hud == null || !_hud.gameObject.activeInHierarchy ||
                !GameInputContext.Allows(GameInputProfile.Gameplay) || ChatService.IsTyping ||
                (LoadingScreenController.Instance?.IsLoading ?? false)) return false;
            var selected = EventSystem.current?.currentSelectedGameObject;
            // A focused text field blocks interaction, so typing an E in it does not trigger
            // travel.
            if (selected && (selected.GetComponentInParent<InputField>() || selected.GetComponentInParent<TMP_InputField>()))
                return false;
            foreach (var panel in _blocking) if (panel && panel.activeInHierarchy) return false;
            return true;
        }

        void Update()
        {
            // Any failed check clears the chosen portal and hides the prompt on every frame,
            // without waiting for the scan interval.
            if (!CanInteract()) { _nearby = null; Show(false); return; }
            // With a scan at 2.00, the next one waits until 2.10; unscaled time keeps scanning
            // while the time scale is zero.
            if (Time.unscaledTime < _nextScan) return;
            _nextScan = Time.unscaledTime + 0.1f;
            Refresh();
        }

        void Refresh()
        {
            _nearby = null;
            if (CanInteract())
            {
                var player = PlayerShardController.LocalInstance;
                var best = float.PositiveInfinity;
                foreach (var portal in AreaPortal.ActivePortals)
                {
                    // Squared distance keeps the nearest-first order without a square root, e.g. 3
                    // and 4 compare as 9 and 16.
                    if (portal == null || portal.SourceArea != player.Shard.Area || !portal.IsWithinReach(player.transform.position)) continue;
                    var distance = (portal.InteractionPosition - player.transform.position).sqrMagnitude;
                    if (distance < best) { best = distance; _nearby = portal; }
                }
            }
            Show(_nearby != null);
            if (_nearby == null) return;
            // A reachable portal that cannot be traveled still shows the prompt, with the reserved
            // text and a disabled button.
            if (_label) _label.text = _nearby.CanTravel ? LocalizationService.Get("portal.travel", _nearby.Title) : LocalizationService.Get("portal.reserved");
            if (_button) _button.interactable = _nearby.CanTravel;
        }

        void Show(bool visible) { if (_prompt != null && _prompt.activeSelf != visible) _prompt.SetActive(visible); }

        public void Use()
        {
            // Refreshing first makes a press use the current position and checks, not a scan up to
            // 0.1 seconds old.
            Refresh();
            if (_nearby == null || !_nearby.CanTravel || Time.unscaledTime < _nextUse) return;
            // A press at 5.0 blocks repeats until 6.0, whatever the request's outcome.
            _nextUse = Time.unscaledTime + 1f;
            PlayerShardController.LocalInstance.RequestPortalTravel(_nearby.PortalId);
        }

        public static void NotifyResult(string key)
        {
            // Blank keys are ignored; any other key is localized and posted as a system notice.
            if (!string.IsNullOrWhiteSpace(key)) ChatService.ReportSystemNotice(LocalizationService.Get(key));
        }
    }
}
