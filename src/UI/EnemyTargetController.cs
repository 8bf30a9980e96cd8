/*
 * Keeps one persistent enemy-target selection for the local player and mirrors it in a HUD panel.
 * A left-click action hit-tests the client's registered enemies on screen and picks the nearest
 * one under the cursor. It then selects that enemy, or starts auto basic attack on a quick second
 * click of the same enemy, or starts click movement when nothing was hit. Update drops the
 * selection once the enemy stops being targetable or leaves the local player's shard; otherwise it
 * redraws the panel only when a cached status tuple changes. UI references are rebound by name on
 * every scene load, and static helpers expose the selection to other code.
 */
using SelroFen.Enemies;
using SelroFen.Feralis;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SelroFen.UI
{
    [DisallowMultipleComponent]
    public sealed class EnemyTargetController : MonoBehaviour
    {
        /// <summary>
        /// Maximum gap, in unscaled seconds, between two clicks on the same enemy for them to count
        /// as a double click. Clicks 0.2 s apart trigger auto attack; clicks 0.4 s apart do not.
        /// </summary>
        const float DoubleClickSeconds = .32f;
        /// <summary>
        /// The single live instance. Install and Awake keep it unique, and the static helpers read
        /// through it, returning false or doing nothing while it is null.
        /// </summary>
        static EnemyTargetController _instance;

        InputAction _selectAction;
        GameObject _panel;
        GameObject _bossBadge;
        TMPro.TMP_Text _speciesText;
        TMPro.TMP_Text _levelText;
        TMPro.TMP_Text _healthValueText;
        Slider _healthSlider;
        Image _portrait;
        IFeralisDefinitionProvider _catalog;
        NetworkEnemyController _selectedEnemy;
        NetworkEnemyController _lastClickedEnemy;
        /// <summary>
        /// Starts at negative infinity so the first click can never fall within DoubleClickSeconds
        /// of an earlier one. ClearSelection resets it the same way.
        /// </summary>
        float _lastClickTime = float.NegativeInfinity;
        /// <summary>
        /// Together with _renderedStatus, this records what the panel last showed. Setting it to
        /// null forces the next RefreshTarget to redraw everything.
        /// </summary>
        NetworkEnemyController _renderedEnemy;
        (int id, int level, int health, int maxHealth, EnemyTemperament temperament, bool boss, Localization.GameLanguage language)
            _renderedStatus;

        /// <summary>
        /// Runs after the first scene loads and is skipped in batch mode or when an instance
        /// already exists. DontDestroyOnLoad keeps the host alive across scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            if (_instance != null || Application.isBatchMode) return;
            var host = new GameObject("EnemyTargetController");
            DontDestroyOnLoad(host);
            _instance = host.AddComponent<EnemyTargetController>();
        }

        void Awake()
        {
            // Any second copy destroys its own GameObject, so only one instance handles input and
            // scene events.
            if (_instance != null && _instance != this) { Destroy(gameObject); return; }
            _instance = this;
            _catalog = FeralisCatalog.LoadDefault();
            // The action is built in code and bound to the mouse left button. OnDestroy
            // unsubscribes and disposes it.
            _selectAction = new InputAction("Select Enemy Target", InputActionType.Button, "<Mouse>/leftButton");
            _selectAction.performed += OnSelectPerformed;
            _selectAction.Enable();
            SceneManager.sceneLoaded += OnSceneLoaded;
            BindUi();
        }

        void Update()
        {
            // Per-frame validity check, which also clears the target when no local player exists.
            // Unlike HasValidSelection, it does not look at the network object's spawn state.
            if (_selectedEnemy == null || !_selectedEnemy.IsTargetable ||
                PlayerShardController.LocalInstance == null ||
                !_selectedEnemy.Shard.Equals(PlayerShardController.LocalInstance.Shard))
            {
                ClearSelection();
                return;
            }
            // RefreshTarget returns early when nothing shown has changed, so calling it every
            // frame costs one tuple comparison.
            RefreshTarget();
        }

        void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            if (_selectAction != null)
            {
                _selectAction.performed -= OnSelectPerformed;
                _selectAction.Dispose();
            }
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// Reports the selection's network object id only while the enemy is targetable and
        /// spawned. Otherwise objectId stays -1 and the result is false; a negative id also yields
        /// false.
        /// </summary>
        public static bool TryGetSelectedObjectId(out int objectId)
        {
            objectId = -1;
            var selected = _instance?._selectedEnemy;
            if (selected == null || !selected.IsTargetable || selected.NetworkObject == null ||
                !selected.NetworkObject.IsSpawned) return false;
            objectId = selected.NetworkObject.ObjectId;
            return objectId >= 0;
        }

        /// <summary>
        /// Clears the enemy target together with the pending double-click state.
        /// </summary>
        public static void ClearForPlayerSelection() => _instance?.ClearSelection();
        /// <summary>
        /// Gives the rendered bounds of the selected enemy's FeralisAvatarView. Returns false with
        /// no valid selection, no such component, or when the view reports no bounds.
        /// </summary>
        public static bool TryGetSelectedVisualBounds(out Bounds bounds)
        {
            bounds = default;
            if (_instance == null || !_instance.HasValidSelection()) return false;
            var view = _instance._selectedEnemy.GetComponent<Visuals.FeralisAvatarView>();
            return view != null && view.TryGetVisualBounds(out bounds);
        }

        /// <summary>
        /// Targets an enemy by object id only when nothing valid is selected, so an existing target
        /// is never replaced. The id is resolved among enemies observed in the local player's
        /// shard.
        /// </summary>
        public static void SelectAttackerIfEmpty(int objectId)
        {
            if (_instance == null || objectId < 0 || _instance.HasValidSelection()) return;
            var local = PlayerShardController.LocalInstance;
            if (local == null) return;
            var enemy = NetworkEnemyController.FindObservedByObjectId(objectId, local.Shard);
            if (enemy != null) _instance.Select(enemy);
        }

        void OnSelectPerformed(InputAction.CallbackContext context)
        {
            // Clicks are ignored while chat is being typed, outside the gameplay input profile,
            // before a local player exists, or when there is no mouse.
            if (ChatService.IsTyping ||
                !Inputs.GameInputContext.Allows(Inputs.GameInputProfile.Gameplay) ||
                PlayerShardController.LocalInstance == null || Mouse.current == null) return;
            if (PlayerInteractionView.PointerOverUi(Mouse.current.position.ReadValue())) return;
            var camera = Camera.main;
            if (camera == null) return;
            var position = Mouse.current.position.ReadValue();
            // Player hits take priority: if the interaction view selected something at the cursor,
            // enemy hit-testing is skipped. Otherwise any player selection is cleared first.
            if (PlayerInteractionView.Instance?.SelectAt(camera, position) == true) return;
            PlayerInteractionView.Instance?.SelectPlayer(null);

            // A screen hit-test picks the nearest creature whose on-screen rectangle holds the cursor.
            NetworkEnemyController best = null;
            float bestDistance = float.PositiveInfinity;
            foreach (var entry in EnemyRegistry.Client.Entries)
            {
                // Strict distance comparison keeps the earlier entry on a tie. For example, if two
                // rectangles hold the cursor at distances 12 and 8, the one at 8 wins.
                if (entry == null || !entry.IsTargetable ||
                    !entry.Shard.Equals(PlayerShardController.LocalInstance.Shard) ||
                    !entry.TryGetSelectionScreenRect(camera, out var screenRect,
                        out float distance) || !screenRect.Contains(position) ||
                    distance >= bestDistance) continue;
                best = entry;
                bestDistance = distance;
            }

            // Computed before Select and before the click record is updated, so it compares
            // against the previous click. Clicking empty space leaves best null, so there is no
            // double click and _lastClickedEnemy becomes null.
            bool doubleClick = best != null && best == _lastClickedEnemy &&
                               Time.unscaledTime - _lastClickTime <= DoubleClickSeconds;
            // Select(null) clears the target when the click hit no enemy.
            Select(best);
            _lastClickedEnemy = best;
            _lastClickTime = Time.unscaledTime;

            // A double click keeps the selection and starts auto attack, then returns before any
            // movement starts.
            if (doubleClick)
            {
                PlayerShardController.LocalInstance?.StartAutoBasicAttack();
                return;
            }
            // Empty terrain starts journey movement. Clicking a creature only targets it.
            if (best == null)
                PlayerShardController.LocalInstance?.TryStartClickMovement(camera, position);
        }

        /// <summary>
        /// Selecting an enemy always clears the player selection, even when that enemy is already
        /// selected; otherwise a repeat selection changes nothing. Switching turns the old enemy's
        /// local selection flag off, and resetting _renderedEnemy forces a full redraw.
        /// </summary>
        void Select(NetworkEnemyController enemy)
        {
            if (enemy != null) PlayerInteractionView.Instance?.SelectPlayer(null);
            if (_selectedEnemy == enemy) return;
            _selectedEnemy?.SetSelectedLocally(false);
            _selectedEnemy = enemy;
            _renderedEnemy = null;
            _selectedEnemy?.SetSelectedLocally(true);
            if (_panel != null) _panel.SetActive(_selectedEnemy != null);
            if (_selectedEnemy == null) _bossBadge?.SetActive(false);
            RefreshTarget();
        }

        /// <summary>
        /// Stricter than the check in Update because it also requires a spawned network object. It
        /// gates the bounds query and the attacker auto-selection.
        /// </summary>
        bool HasValidSelection() =>
            _selectedEnemy != null && _selectedEnemy.IsTargetable && _selectedEnemy.NetworkObject != null &&
            _selectedEnemy.NetworkObject.IsSpawned && PlayerShardController.LocalInstance != null &&
            _selectedEnemy.Shard.Equals(PlayerShardController.LocalInstance.Shard);

        /// <summary>
        /// Resets both the target and the double-click tracking and hides the badge and panel. It
        /// also works when nothing is selected.
        /// </summary>
        void ClearSelection()
        {
            if (_selectedEnemy != null) _selectedEnemy.SetSelectedLocally(false);
            _selectedEnemy = null;
            _renderedEnemy = null;
            _lastClickedEnemy = null;
            _lastClickTime = float.NegativeInfinity;
            _bossBadge?.SetActive(false);
            if (_panel != null && _panel.activeSelf) _panel.SetActive(false);
        }

        void RefreshTarget()
        {
            if (_selectedEnemy == null) return;
            // Snapshot of everything the panel shows, including the current language, so a
            // language switch redraws the text. Tuple equality compares each element.
            var status = (_selectedEnemy.DefinitionId, _selectedEnemy.Level, _selectedEnemy.CurrentHealth,
                _selectedEnemy.MaximumHealth, _selectedEnemy.Temperament, _selectedEnemy.IsBoss,
                Localization.LocalizationService.CurrentLanguage);
            if (_renderedEnemy == _selectedEnemy && _renderedStatus == status) return;
            _renderedEnemy = _selectedEnemy;
            _renderedStatus = status;
            FeralisDefinition definition = _catalog?.LoadById(_selectedEnemy.DefinitionId);
            if (_panel != null) _panel.SetActive(true);
            _bossBadge?.SetActive(_selectedEnemy.IsBoss);
            // Falls back to "Feralis <id>" when the catalog is missing or has no definition for
            // the id.
            if (_speciesText != null)
                _speciesText.text = definition?.displayName ?? $"Feralis {_selectedEnemy.DefinitionId}";
            // Aggressive creatures are tagged after their name; the boss badge already marks bosses.
            if (_speciesText != null && _selectedEnemy.Temperament == EnemyTemperament.Aggressive &&
                !_selectedEnemy.IsBoss)
                _speciesText.text += Localization.LocalizationService.Select(" [Fiero]", " [Fierce]");
            if (_levelText != null) _levelText.text = _selectedEnemy.Level.ToString();
            if (_healthValueText != null)
                _healthValueText.text = $"{_selectedEnemy.CurrentHealth}/{_selectedEnemy.MaximumHealth}";
            if (_healthSlider != null)
            {
                // A zero or negative maximum shows an empty bar instead of dividing by zero. For
                // example, 30/120 gives 0.25, and health above the maximum is clamped to 1.
                float fraction = _selectedEnemy.MaximumHealth > 0
                    ? _selectedEnemy.CurrentHealth / (float)_selectedEnemy.MaximumHealth : 0f;
                // Sets the bar without firing the slider's change callbacks.
                _healthSlider.SetValueWithoutNotify(Mathf.Clamp01(fraction));
            }
            if (_portrait != null)
            {
                _portrait.sprite = definition != null ? definition.portraitSprite : null;
                _portrait.color = Color.white;
                _portrait.preserveAspect = true;
                // The Image is disabled when there is no portrait sprite, because a sprite-less
                // Image draws a plain white rectangle.
                _portrait.enabled = _portrait.sprite != null;
            }
        }

        /// <summary>
        /// Rebinding on every load picks up a HUD from a newly loaded scene. The target is cleared
        /// only when its scene is no longer loaded.
        /// </summary>
        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            BindUi();
            if (_selectedEnemy != null && _selectedEnemy.gameObject.scene != scene &&
                !_selectedEnemy.gameObject.scene.isLoaded)
                ClearSelection();
        }

        /// <summary>
        /// The lookup finds "GameplayHud" anywhere in the loaded scenes, then its direct child
        /// "Target", then that panel's direct children. Names must match exactly, including
        /// "LeveltText" and "MonbudIcon" under "mask". Missing pieces leave fields null, and every
        /// use checks for null.
        /// </summary>
        void BindUi()
        {
            _renderedEnemy = null;
            // Every target child is searched within the panel, so a stray object that shares one of
            // these names in another part of the scene can no longer be bound by accident.
            Transform panel = FindDirectChild(FindInLoadedScenes("GameplayHud"), "Target");
            _panel = panel != null ? panel.gameObject : null;
            GameObject Child(Transform parent, string name)
            {
                var found = FindDirectChild(parent, name);
                return found != null ? found.gameObject : null;
            }
            _bossBadge = Child(panel, "BossBadge");
            _bossBadge?.SetActive(false);
            _speciesText = Child(panel, "Specie")?.GetComponent<TMPro.TMP_Text>();
            _levelText = Child(panel, "LeveltText")?.GetComponent<TMPro.TMP_Text>();
            _healthValueText = Child(panel, "HpValue")?.GetComponent<TMPro.TMP_Text>();
            _healthSlider = Child(panel, "Hp")?.GetComponent<Slider>();
            Transform mask = FindDirectChild(panel, "mask");
            _portrait = Child(mask, "MonbudIcon")?.GetComponent<Image>();
            // The slider only displays health and cannot be dragged.
            if (_healthSlider != null) _healthSlider.interactable = false;
            // Panel visibility follows whether a target exists, and RefreshTarget then fills it.
            if (_panel != null) _panel.SetActive(_selectedEnemy != null);
            RefreshTarget();
        }

        /// <summary>
        /// Searches depth-first in scene order and then root order, skipping unloaded scenes. The
        /// first match wins, so any later object with the same name is ignored.
        /// </summary>
        static Transform FindInLoadedScenes(string objectName)
        {
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene scene = SceneManager.GetSceneAt(i);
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
        /// Pre-order search: the node itself is checked before its children.
        /// </summary>
        static Transform FindDescendant(Transform root, string objectName)
        {
            if (root.name == objectName) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindDescendant(root.GetChild(i), objectName);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Searches one level only. A null parent gives null, so chained lookups simply fail
        /// through when an earlier one found nothing.
        /// </summary>
        static Transform FindDirectChild(Transform root, string objectName)
        {
            if (root == null) return null;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                if (child.name == objectName) return child;
            }
            return null;
        }
    }
}
