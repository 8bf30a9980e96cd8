/*
 * Finds the gameplay HUD's slot objects in the loaded scenes and keeps them in step with the
 * Feralis roster. A self-installing, scene-persistent instance subscribes to roster changes and
 * scene loads. Each scene load or Start rebuilds the slot list from the hierarchy by name lookups,
 * then RefreshRoster fills the slots with the active member first and the rest in roster order. A
 * parallel list maps each displayed slot back to its roster index, so a slot click can raise
 * RosterMonbudClicked and ask the local player controller to switch the active Feralis.
 */
using System;
using System.Collections.Generic;
using SelroFen.Feralis;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;

namespace SelroFen.UI
{
    /// <summary>
    /// Binds Feralis portraits and health data to the gameplay HUD slots.
    /// The slot components remain data-only so another system can control them.
    /// </summary>
    [MovedFrom(true, "SelroFen.UI", "Assembly-CSharp", "MonbudHudController")]
    [DefaultExecutionOrder(-280)]
    public sealed class FeralisHudController : MonoBehaviour
    {
        public static FeralisHudController Instance { get; private set; }
        /// <summary>
        /// Raised with the roster index, not the slot index, whenever a bound slot that shows a
        /// member is clicked.
        /// </summary>
        public static event Action<int> RosterMonbudClicked;
        /// <summary>
        /// Runs before the first scene loads and creates one persistent host object, unless running
        /// in batch mode or an instance already exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            if (Application.isBatchMode || Instance != null) return;
            var go = new GameObject("FeralisHudController");
            DontDestroyOnLoad(go);
            go.AddComponent<FeralisHudController>();
        }

        private readonly List<FeralisHudSlot> _slots = new List<FeralisHudSlot>();
        /// <summary>
        /// Parallel to _slots: entry i holds the roster index shown in slot i, or -1 when that slot
        /// shows nothing.
        /// </summary>
        private readonly List<int> _displayedRosterIndices = new List<int>();
        private IFeralisDefinitionProvider _catalog;
        public IReadOnlyList<FeralisHudSlot> Slots => _slots;

        /// <summary>
        /// Subscriptions made here are removed in OnDestroy; the catalog is loaded once and reused
        /// for every refresh.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            _catalog = FeralisCatalog.LoadDefault();
            FeralisRosterState.Changed += RefreshRoster;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void Start() => BindSlots();

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            FeralisRosterState.Changed -= RefreshRoster;
            // Clears the static reference only if it still points at this instance, so another
            // live instance is not unregistered.
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// This and the following setters act on the slot at the display index, not the roster
        /// index; an index out of range or a destroyed slot returns false.
        /// </summary>
        public bool SetSlot(int index, Sprite portrait, bool locked = false, float health = 1f)
        {
            if (!TryGetSlot(index, out var slot)) return false;
            slot.SetFeralis(portrait, locked, health);
            return true;
        }

        public bool SetLocked(int index, bool locked)
        {
            if (!TryGetSlot(index, out var slot)) return false;
            slot.SetLocked(locked);
            return true;
        }

        public bool SetHealth(int index, float normalizedHealth)
        {
            if (!TryGetSlot(index, out var slot)) return false;
            slot.SetHealth(normalizedHealth);
            return true;
        }

        public bool ClearSlot(int index, bool keepLocked = false)
        {
            if (!TryGetSlot(index, out var slot)) return false;
            slot.ClearFeralis(keepLocked);
            return true;
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode) => BindSlots();

        /// <summary>
        /// Rebuilds from scratch on each call, because a newly loaded scene may hold a different
        /// HUD hierarchy.
        /// </summary>
        private void BindSlots()
        {
            _slots.Clear();
            _displayedRosterIndices.Clear();
            var hud = FindInLoadedScenes("GameplayHud");
            // The panel is looked up under two names and the container under two more, falling
            // back to the panel itself; if no GameplayHud exists, nothing is bound.
            var panel = hud ? FindDirectChild(hud, "MonbudPanel") ?? FindDirectChild(hud, "Monbud") : null;
            var container = panel
                ? FindDirectChild(panel, "Buttons") ?? FindDirectChild(panel, "GameObject") ?? panel
                : null;
            if (container == null) return;

            for (int i = 0; i < container.childCount; i++)
            {
                var root = container.GetChild(i);
                // Only children whose names start with "Monbud" (any case) become slots; other
                // children are skipped.
                if (!root.name.StartsWith("Monbud", StringComparison.OrdinalIgnoreCase)) continue;

                var button = FindDirectChild(root, "Button") ?? FindDescendant(root, "Button");
                var mask = button ? FindDirectChild(button, "mask") ?? FindDescendant(button, "mask") : null;
                var buttonComponent = button?.GetComponent<Button>();
                // A Button is added when the object lacks one, with its own Graphic as the click
                // target, so an image-only slot still becomes clickable.
                if (buttonComponent == null && button != null)
                {
                    buttonComponent = button.gameObject.AddComponent<Button>();
                    buttonComponent.targetGraphic = button.GetComponent<Graphic>();
                }
                var portrait = mask
                    ? FindDescendant(mask, "MonbudIcon")?.GetComponent<Image>()
                    : FindDescendant(root, "MonbudIcon")?.GetComponent<Image>();
                var lockIcon = button ? (FindDirectChild(button, "Icon") ?? FindDescendant(button, "Icon"))?.gameObject : FindDescendant(root, "Icon")?.gameObject;
                var hp = FindDescendant(root, "HpSlider")?.GetComponent<Slider>();
                // Falls back to any Slider under the slot, inactive ones included, when no object
                // is named HpSlider.
                if (hp == null) hp = root.GetComponentInChildren<Slider>(true);
                // A slot missing any of its four parts is logged and skipped, so it takes no
                // display index and leaves no gap in _slots.
                if (buttonComponent == null || portrait == null || lockIcon == null || hp == null)
                {
                    var missing = new List<string>();
                    if (buttonComponent == null) missing.Add("Button");
                    if (portrait == null) missing.Add("MonbudIcon Image");
                    if (lockIcon == null) missing.Add("Icon lock");
                    if (hp == null) missing.Add("HpSlider");
                    Debug.LogWarning($"Feralis HUD slot '{root.name}' is missing: {string.Join(", ", missing)}.", root);
                    continue;
                }

                // The lock icon's active state in the scene becomes the slot's locked state until
                // RefreshRoster overrides it.
                bool initiallyLocked = lockIcon.activeSelf;
                var slot = root.GetComponent<FeralisHudSlot>();
                if (slot == null) slot = root.gameObject.AddComponent<FeralisHudSlot>();
                slot.Configure(buttonComponent, portrait, lockIcon, hp, initiallyLocked);
                // Copied into a local declared inside the loop so each click handler captures its
                // own index; skipped children do not advance it, so indices stay 0, 1, 2 across
                // the bound slots.
                int displaySlotIndex = _slots.Count;
                slot.Clicked += () => RequestDisplayedFeralis(displaySlotIndex);
                _slots.Add(slot);
                _displayedRosterIndices.Add(-1);
            }
            RefreshRoster();
        }

        /// <summary>
        /// Called after binding and on each roster change; slots at or beyond UnlockedSlots are
        /// shown locked, and slots past the last member are cleared but keep that lock state.
        /// </summary>
        private void RefreshRoster()
        {
            var members = FeralisRosterState.Members;
            var displayOrder = BuildDisplayOrder(members.Length, FeralisRosterState.ActiveIndex);
            for (int slotIndex = 0; slotIndex < _slots.Count; slotIndex++)
            {
                bool locked = slotIndex >= FeralisRosterState.UnlockedSlots;
                int rosterIndex = slotIndex < displayOrder.Length ? displayOrder[slotIndex] : -1;
                _displayedRosterIndices[slotIndex] = rosterIndex;
                if (rosterIndex >= 0 && rosterIndex < members.Length)
                {
                    var member = members[rosterIndex];
                    // Health is the current-to-maximum ratio clamped to 0..1, e.g. 30 of 120 gives
                    // 0.25; a non-positive maximum yields 0 rather than dividing by zero.
                    float hp = member.MaximumHealth > 0
                        ? Mathf.Clamp01(member.CurrentHealth / (float)member.MaximumHealth)
                        : 0f;
                    // With no catalog or no definition found, the slot still gets its lock and
                    // health but a null portrait.
                    var definition = _catalog?.LoadById(member.DefinitionId);
                    _slots[slotIndex].SetFeralis(definition ? definition.portraitSprite : null, locked, hp);
                }
                else
                {
                    _slots[slotIndex].ClearFeralis(locked);
                }
            }
        }

        private void RequestDisplayedFeralis(int displaySlotIndex)
        {
            // Guards against indices from an earlier binding and against slots that show no
            // member.
            if (displaySlotIndex < 0 || displaySlotIndex >= _displayedRosterIndices.Count) return;
            int rosterIndex = _displayedRosterIndices[displaySlotIndex];
            if (rosterIndex < 0) return;
            RosterMonbudClicked?.Invoke(rosterIndex);
            // The switch is requested only when the clicked member is not already active, though
            // the event above is raised either way.
            if (rosterIndex != FeralisRosterState.ActiveIndex)
                PlayerShardController.LocalInstance?.RequestActiveFeralis(rosterIndex);
        }
        /// <summary>
        /// Puts the active member first and keeps the rest in roster order, e.g. 4 members with
        /// active index 2 gives [2, 0, 1, 3]; an out-of-range active index is clamped, so 7 with 3
        /// members becomes 2 and gives [2, 0, 1].
        /// </summary>
        private static int[] BuildDisplayOrder(int memberCount, int activeIndex)
        {
            if (memberCount <= 0) return Array.Empty<int>();
            activeIndex = Mathf.Clamp(activeIndex, 0, memberCount - 1);
            var order = new int[memberCount];
            order[0] = activeIndex;
            int next = 1;
            for (int index = 0; index < memberCount; index++)
                if (index != activeIndex) order[next++] = index;
            return order;
        }

        private bool TryGetSlot(int index, out FeralisHudSlot slot)
        {
            if (index >= 0 && index < _slots.Count)
            {
                slot = _slots[index];
                // A slot whose component was destroyed compares equal to null under Unity's
                // equality, so it reports failure here.
                return slot != null;
            }
            slot = null;
            return false;
        }

        /// <summary>
        /// Returns the first case-insensitive match, searching each loaded scene's roots
        /// depth-first; inactive objects are included because the walk goes through transforms.
        /// </summary>
        private static Transform FindInLoadedScenes(string objectName)
        {
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                var scene = SceneManager.GetSceneAt(i);
                if (!scene.isLoaded) continue;
                foreach (var root in scene.GetRootGameObjects())
                {
                    var found = FindDescendant(root.transform, objectName);
                    if (found != null) return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Pre-order depth-first: the root itself is tested before its children, and the first
        /// match down the earliest branch wins.
        /// </summary>
        private static Transform FindDescendant(Transform root, string objectName)
        {
            if (string.Equals(root.name, objectName, StringComparison.OrdinalIgnoreCase)) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                var found = FindDescendant(root.GetChild(i), objectName);
                if (found != null) return found;
            }
            return null;
        }
        /// <summary>
        /// Checks only immediate children, unlike FindDescendant, so same-named objects deeper down
        /// are not mistaken for the slot's own parts.
        /// </summary>
        private static Transform FindDirectChild(Transform root, string objectName)
        {
            for (int i = 0; i < root.childCount; i++)
            {
                var child = root.GetChild(i);
                if (string.Equals(child.name, objectName, StringComparison.OrdinalIgnoreCase)) return child;
            }
            return null;
        }
    }
}
