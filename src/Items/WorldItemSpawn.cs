/*
 * A placed world item or chest that adds itself to a static set while enabled, so other code can
 * enumerate items or look one up by area and spawn ID. Its reward is either a list of stacks, each
 * with a drop chance, or a legacy single definition with a quantity. TryGetContents validates
 * either form against the catalog, and TryRollLoot draws from the list form. IsWithinReach checks
 * distance and line of sight from the player.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SelroFen.Items
{
    [DisallowMultipleComponent]
    public sealed class WorldItemSpawn : MonoBehaviour
    {
        /// <summary>
        /// Enabled instances only. The set is cleared at subsystem registration so it starts empty
        /// even when domain reload is disabled.
        /// </summary>
        static readonly HashSet<WorldItemSpawn> Active = new();
        [HideInInspector] public WorldItemDefinition definition;
        [Tooltip("Unique ID for this placement, independent of the shared item definition.")] public string spawnId = string.Empty;
        [SerializeField, HideInInspector] bool contentListInitialized;
        [HideInInspector] public long quantity = 1;
        public List<WorldItemStack> contents = new();
        public ChestRespawnMode respawnMode;
        public const float EmptySeconds = 2f;
        public const int MinimumRespawnSeconds = 600;
        public const int MaximumRespawnSeconds = 900;
        [Min(0.25f)] public float interactionRange = 2.5f;

        public static System.Collections.Generic.IEnumerable<WorldItemSpawn> ActiveItems => Active;

        /// <summary>
        /// The area comes from the scene name: a scene named "Area_Forest" gives "forest", and any
        /// other scene gives an empty string.
        /// </summary>
        public string Area => gameObject.scene.name.StartsWith("Area_", StringComparison.OrdinalIgnoreCase)
            ? gameObject.scene.name.Substring(5).ToLowerInvariant() : string.Empty;
        /// <summary>
        /// Once the list form is initialized it stays in use even when the list is empty, so an
        /// emptied list never falls back to the legacy definition.
        /// </summary>
        public bool UsesContentList => contentListInitialized || contents is { Count: > 0 };
        public bool HasContent => UsesContentList ? contents is { Count: > 0 } : definition != null;

        /// <summary>
        /// Each entry is copied, so later edits to the source do not reach this spawn; a null entry
        /// stays null. The legacy definition and quantity are cleared, leaving only the list form.
        /// </summary>
        public void ConfigureContents(System.Collections.Generic.IReadOnlyList<WorldItemStack> entries)
        {
            contents = new();
            if (entries != null) foreach (WorldItemStack entry in entries) contents.Add(entry?.Copy());
            contentListInitialized = true;
            definition = null;
            quantity = 1;
        }

        /// <summary>
        /// Converts the legacy definition into a one-entry list, or into an empty list when there
        /// is no definition.
        /// </summary>
        public void MigrateLegacyContents()
        {
            if (UsesContentList) contentListInitialized = true;
            else ConfigureContents(definition != null ? new[] { new WorldItemStack { definition = definition, quantity = quantity } } : null);
        }

        public bool TryGetContents(WorldItemCatalog catalog, out List<InventoryStack> rewards)
        {
            rewards = null;
            var source = UsesContentList ? contents :
                new List<WorldItemStack> { new() { definition = definition, quantity = quantity } };
            // Fails when there are no entries or more entries than ItemBundle allows.
            if (source == null || source.Count == 0 || source.Count > ItemBundle.MaximumEntries) return false;
            var stacks = new List<InventoryStack>(source.Count);
            foreach (WorldItemStack entry in source)
            {
                // Any null entry, non-positive quantity, or definition that differs from the
                // catalog's entry for its itemId fails the whole set. A null catalog skips the
                // catalog check.
                if (entry == null || entry.definition == null || entry.quantity <= 0 ||
                    (catalog != null && (!catalog.TryGet(entry.definition.itemId, out var cataloged) ||
                                         cataloged != entry.definition)))
                    return false;
                stacks.Add(new InventoryStack { itemId = entry.definition.itemId, quantity = entry.quantity });
            }
            return ItemBundle.TryNormalize(stacks, out rewards);
        }

        /// <summary><paramref name="nextRoll"/> must return values in [0, 1).</summary>
        public bool TryRollLoot(WorldItemCatalog catalog, Func<double> nextRoll,
            out List<InventoryStack> rewards)
        {
            rewards = null;
            // TryGetContents has already validated every entry, so the draw loop below can read
            // entry.definition directly.
            if (nextRoll == null || !TryGetContents(catalog, out List<InventoryStack> pool)) return false;
            // The legacy form always yields its single stack without rolling.
            if (!UsesContentList)
            {
                rewards = pool;
                return true;
            }
            foreach (WorldItemStack entry in contents)
                if (!ChestLootChances.IsValid(entry.chancePercent)) return false;
            var drawn = new List<InventoryStack>();
            foreach (WorldItemStack entry in contents)
            {
                // Zero-chance entries are skipped without consuming a roll.
                if (entry.chancePercent == 0d) continue;
                // A 100 percent entry uses roll 0 without calling nextRoll. Any roll outside [0,
                // 1), or one that is not finite, fails the whole draw.
                double roll = entry.chancePercent == 100d ? 0d : nextRoll();
                if (!double.IsFinite(roll) || roll < 0d || roll >= 1d) return false;
                if (ChestLootChances.Passes(entry.chancePercent, roll))
                    drawn.Add(new() { itemId = entry.definition.itemId, quantity = entry.quantity });
            }
            if (drawn.Count == 0)
            {
                // No entry passed its roll: an empty result still counts as success.
                rewards = drawn;
                return true;
            }
            return ItemBundle.TryNormalize(drawn, out rewards);
        }

        void OnEnable() => Active.Add(this);
        void OnDisable() => Active.Remove(this);

        public bool IsWithinReach(Vector3 playerPosition)
        {
            if (!isActiveAndEnabled || !float.IsFinite(interactionRange) || interactionRange < .25f)
                return false;
            // Squared values are compared, so a range of 2.5 accepts squared distances up to 6.25.
            float sqr = (playerPosition - transform.position).sqrMagnitude;
            if (!float.IsFinite(sqr) || sqr > interactionRange * interactionRange) return false;
            // Line of sight is tested 0.8 units above both points, ignoring triggers. A hit on
            // this object or one of its children still counts as reachable.
            return !Physics.Linecast(
                playerPosition + Vector3.up * 0.8f,
                transform.position + Vector3.up * 0.8f,
                out RaycastHit hit, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                   || hit.transform == transform || hit.transform.IsChildOf(transform);
        }

        /// <summary>
        /// Succeeds only when exactly one enabled item matches both the ID and the area. A
        /// duplicate returns false with a null item, so an ambiguous ID is never resolved.
        /// </summary>
        public static bool TryFind(string area, string id, out WorldItemSpawn item)
        {
            item = null;
            foreach (WorldItemSpawn candidate in Active)
            {
                if (candidate == null || !candidate.isActiveAndEnabled ||
                    candidate.spawnId != id || !string.Equals(candidate.Area, area, StringComparison.OrdinalIgnoreCase)) continue;
                if (item != null) { item = null; return false; }
                item = candidate;
            }
            return item != null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Active.Clear();
    }
}
