/*
 * Client-side chest interaction. It finds the nearest claimable item within the local player's
 * reach, shows an open prompt on the gameplay HUD, and sends a pickup request when O is pressed or
 * the prompt button is clicked. Every 0.1 seconds of unscaled time, Update rechecks the nearest
 * item and sets each active item's look from its client-side phase. Hidden items have their
 * renderers, particles and chest views switched off, and their prior state is recorded so it can
 * be put back. HUD references are re-bound on each scene load, and disabling or destroying the
 * controller restores everything it hid.
 */
using System;
using SelroFen.Inputs;
using SelroFen.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using SelroFen.Visuals;

namespace SelroFen.Items
{
    public sealed class WorldItemInteractionController : MonoBehaviour
    {
        InputAction _pickup;
        float _nextRefresh;
        Transform _gameplayHud;
        GameObject _openPrompt;
        Button _openButton;
        WorldItemSpawn _nearbyItem;

        /// <summary>
        /// Snapshot taken just before an item is hidden. Each bool array runs parallel to the
        /// component array above it and holds that component's prior enabled or playing state.
        /// </summary>
        sealed class HiddenItem
        {
            public Renderer[] Renderers;
            public bool[] Enabled;
            public ParticleSystem[] Particles;
            public bool[] Playing;
            public TreasureChestView[] Chests;
            public bool[] ChestEnabled;
        }
        /// <summary>
        /// Items this controller has hidden, each mapped to the snapshot needed to undo the hiding.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<WorldItemSpawn, HiddenItem> _hidden = new();
        /// <summary>
        /// Chest views found under each item, cached so GetComponentsInChildren runs once per item.
        /// Entries are dropped when the item is destroyed or disabled.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<WorldItemSpawn, TreasureChestView[]> _chests = new();
        /// <summary>
        /// Reused buffer of keys to drop, because _chests cannot be changed while it is being
        /// enumerated.
        /// </summary>
        readonly System.Collections.Generic.List<WorldItemSpawn> _removed = new();
        GameObject[] _blockingPanels = System.Array.Empty<GameObject>();

        /// <summary>
        /// Creates one persistent instance after the first scene loads, unless running in batch
        /// mode or an instance already exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            if (Application.isBatchMode || FindAnyObjectByType<WorldItemInteractionController>() != null) return;
            var go = new GameObject(nameof(WorldItemInteractionController));
            DontDestroyOnLoad(go);
            go.AddComponent<WorldItemInteractionController>();
        }

        void Awake()
        {
            // The action is created here and enabled in OnEnable, which Unity calls after Awake.
            _pickup = new InputAction("CollectWorldItem", binding: "<Keyboard>/o");
            _pickup.performed += CollectNearest;
            SceneManager.sceneLoaded += OnSceneLoaded;
            GameInputContext.Changed += OnInputContextChanged;
            WorldItemClientState.Changed += RefreshOpenPrompt;
        }

        void Start() => BindPrompt();

        void OnEnable() => _pickup?.Enable();
        void OnDisable()
        {
            _pickup?.Disable();
            _nearbyItem = null;
            SetPromptVisible(false);
            // Undoes all hiding, so items stay visible while the controller is off.
            foreach (HiddenItem state in _hidden.Values) Restore(state);
            _hidden.Clear();
        }

        void OnSceneLoaded(Scene scene, LoadSceneMode mode) => BindPrompt();
        void OnInputContextChanged(GameInputProfile profile) => RefreshOpenPrompt();

        void CollectNearest(InputAction.CallbackContext context) => OpenNearbyChest();

        public void OpenNearbyChest()
        {
            // Refreshing first makes the request target the item valid right now, not one cached
            // up to 0.1 seconds earlier.
            RefreshOpenPrompt();
            if (_nearbyItem != null) PlayerShardController.LocalInstance?.RequestWorldItemPickup(_nearbyItem.spawnId);
        }

        bool CanInteract()
        {
            var player = PlayerShardController.LocalInstance;
            // Interaction needs an active local player, a gameplay HUD that is active in the
            // hierarchy, the gameplay input profile, and no chat typing in progress.
            if (!isActiveAndEnabled || player == null || !player.isActiveAndEnabled ||
                _gameplayHud == null || !_gameplayHud.gameObject.activeInHierarchy ||
                !GameInputContext.Allows(GameInputProfile.Gameplay) || ChatService.IsTyping) return false;
            var selected = EventSystem.current?.currentSelectedGameObject;
            // A focused InputField means the key press is text entry, not a pickup.
            if (selected != null && selected.GetComponentInParent<InputField>() != null) return false;
            foreach (var panel in _blockingPanels)
                if (panel != null && panel.activeInHierarchy) return false;
            return true;
        }

        WorldItemSpawn FindNearest()
        {
            var player = PlayerShardController.LocalInstance;
            if (!CanInteract()) return null;
            WorldItemSpawn nearest = null;
            float nearestSqr = float.MaxValue;
            foreach (WorldItemSpawn item in WorldItemSpawn.ActiveItems)
            {
                // Skips items that have no content or no ID, belong to another area, are already
                // claimed for this player's shard, or are out of reach or blocked.
                if (item == null || !item.HasContent || string.IsNullOrWhiteSpace(item.spawnId) ||
                    !string.Equals(item.Area, player.Shard.Area, StringComparison.OrdinalIgnoreCase) ||
                    WorldItemClientState.IsClaimed(player.Shard, item.spawnId) ||
                    !item.IsWithinReach(player.transform.position)) continue;
                float sqr = (item.transform.position - player.transform.position).sqrMagnitude;
                // Strict less-than keeps the first item found when two are at equal distance.
                if (sqr < nearestSqr) { nearestSqr = sqr; nearest = item; }
            }
            return nearest;
        }

        void RefreshOpenPrompt()
        {
            _nearbyItem = FindNearest();
            SetPromptVisible(_nearbyItem != null);
        }

        void SetPromptVisible(bool visible)
        {
            if (_openPrompt != null && _openPrompt.activeSelf != visible) _openPrompt.SetActive(visible);
        }

        void BindPrompt()
        {
            SetPromptVisible(false);
            // The listener is removed from the old button before the reference is dropped, so
            // re-binding never leaves a stale listener behind.
            if (_openButton != null) _openButton.onClick.RemoveListener(OpenNearbyChest);
            _gameplayHud = null; _openPrompt = null; _openButton = null;
            _blockingPanels = System.Array.Empty<GameObject>();
            // Searches all Transforms, including inactive ones, for an object named GameplayHud
            // under a Canvas; the first match wins. Objects without a valid scene, such as prefab
            // assets, are excluded.
            foreach (Transform candidate in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include))
            {
                if (!candidate.gameObject.scene.IsValid() || candidate.name != "GameplayHud" ||
                    candidate.GetComponentInParent<Canvas>(true) == null) continue;
                _gameplayHud = candidate;
                _openPrompt = candidate.Find("Interactions/Open")?.gameObject;
                if (_openPrompt != null)
                {
                    _openButton = _openPrompt.GetComponent<Button>();
                    if (_openButton != null) _openButton.onClick.AddListener(OpenNearbyChest);
                }
                // Panels whose being active blocks interaction. Missing children stay null and are
                // skipped by CanInteract.
                _blockingPanels = new[]
                {
                    candidate.Find("Team")?.gameObject, candidate.Find("Map")?.gameObject,
                    candidate.Find("Mission")?.gameObject, candidate.Find("Settings")?.gameObject,
                    candidate.Find("Respawn")?.gameObject, candidate.Find("NpcInteraction")?.gameObject,
                    candidate.parent?.Find("LoadingScreen")?.gameObject
                };
                break;
            }
            RefreshOpenPrompt();
        }

        void Update()
        {
            // The prompt is hidden on every frame that interaction is blocked, not only on the 0.1
            // second tick.
            if (!CanInteract())
            {
                _nearbyItem = null;
                SetPromptVisible(false);
            }
            // Unscaled time keeps the throttle running when Time.timeScale is zero.
            if (Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = Time.unscaledTime + 0.1f;
            RefreshOpenPrompt();

            var player = PlayerShardController.LocalInstance;
            foreach (WorldItemSpawn item in WorldItemSpawn.ActiveItems)
            {
                if (item == null) continue;
                // Items in other areas, or any item when there is no local player, are shown as
                // Available.
                ChestPhase phase = player != null && string.Equals(item.Area, player.Shard.Area,
                    StringComparison.OrdinalIgnoreCase)
                    ? WorldItemClientState.GetPhase(player.Shard, item.spawnId)
                    : ChestPhase.Available;
                ApplyPresentation(item, phase);
            }
            _removed.Clear();
            foreach (WorldItemSpawn item in _chests.Keys)
            {
                // Destroyed items compare equal to null through Unity's overloaded ==, so they are
                // collected here along with disabled ones.
                if (item == null || !item.isActiveAndEnabled) _removed.Add(item);
            }
            foreach (WorldItemSpawn item in _removed)
            {
                _chests.Remove(item);
                if (_hidden.Remove(item, out HiddenItem state)) Restore(state);
            }
        }

        void ApplyPresentation(WorldItemSpawn item, ChestPhase phase)
        {
            // found is false the first time an item is seen, and the appearance check below uses
            // that.
            bool found = _chests.TryGetValue(item, out TreasureChestView[] chestViews);
            if (!found)
            {
                chestViews = item.GetComponentsInChildren<TreasureChestView>(true);
                _chests.Add(item, chestViews);
            }
            // An item with no chest view cannot be shown opened, so the Open phase hides it just
            // as Hidden does.
            bool hide = phase == ChestPhase.Hidden ||
                        (chestViews.Length == 0 && phase == ChestPhase.Open);
            bool wasHidden = _hidden.ContainsKey(item);
            // Leaving the hidden state restores the saved components before the chest views are
            // updated.
            if (!hide && wasHidden && _hidden.Remove(item, out HiddenItem hiddenState))
                Restore(hiddenState);
            if (chestViews.Length > 0 && !hide)
            {
                foreach (TreasureChestView chest in chestViews)
                {
                    if (chest != null && chest.IsOpen != (phase == ChestPhase.Open))
                        chest.SetOpen(phase == ChestPhase.Open, phase == ChestPhase.Available);
                    // The appearance effect plays only when an Available chest is first seen or
                    // returns from being hidden, not on every tick.
                    if (chest != null && chest.isActiveAndEnabled && phase == ChestPhase.Available &&
                        (!found || wasHidden)) chest.PlayAppearance();
                }
            }
            // The snapshot is taken once. An item that is already hidden keeps its first snapshot,
            // so later ticks never record the switched-off state as the original.
            if (!hide || _hidden.ContainsKey(item)) return;
            Renderer[] renderers = item.GetComponentsInChildren<Renderer>(true);
            ParticleSystem[] particles = item.GetComponentsInChildren<ParticleSystem>(true);
            var state = new HiddenItem
            {
                Renderers = renderers, Enabled = Array.ConvertAll(renderers, r => r.enabled),
                Particles = particles, Playing = Array.ConvertAll(particles, p => p.isPlaying),
                Chests = chestViews,
                ChestEnabled = Array.ConvertAll(chestViews, c => c != null && c.enabled)
            };
            _hidden.Add(item, state);
            foreach (TreasureChestView chest in chestViews)
            {
                if (chest == null) continue;
                chest.StopEffects();
                chest.enabled = false;
            }
            foreach (Renderer renderer in renderers) renderer.enabled = false;
            foreach (ParticleSystem particle in particles)
                particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        /// <summary>
        /// Null checks skip components destroyed while the item was hidden. A particle system is
        /// restarted only if it was playing before.
        /// </summary>
        static void Restore(HiddenItem state)
        {
            for (int i = 0; i < state.Renderers.Length; i++)
                if (state.Renderers[i] != null) state.Renderers[i].enabled = state.Enabled[i];
            for (int i = 0; i < state.Particles.Length; i++)
                if (state.Particles[i] != null && state.Playing[i]) state.Particles[i].Play();
            for (int i = 0; i < state.Chests.Length; i++)
                if (state.Chests[i] != null) state.Chests[i].enabled = state.ChestEnabled[i];
        }

        /// <summary>
        /// Unsubscribes from the static events so they stop calling into this instance. It then
        /// undoes all hiding and resets every cached chest view.
        /// </summary>
        void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            GameInputContext.Changed -= OnInputContextChanged;
            WorldItemClientState.Changed -= RefreshOpenPrompt;
            if (_openButton != null) _openButton.onClick.RemoveListener(OpenNearbyChest);
            SetPromptVisible(false);
            _pickup?.Dispose();
            foreach (HiddenItem state in _hidden.Values) Restore(state);
            _hidden.Clear();
            foreach (TreasureChestView[] views in _chests.Values)
                foreach (TreasureChestView view in views)
                    if (view != null) view.ResetPresentation();
            _chests.Clear();
        }
    }
}
