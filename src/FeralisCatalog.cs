/*
 * Holds the ScriptableObject data that describes Feralis species: a catalog mapping numeric IDs to
 * Resources paths, per-species definition assets, animation state names, a badge sprite lookup,
 * evolution stage constants and global visual settings. Callers fetch the shared catalog with
 * LoadDefault and then call LoadById. LoadById rebuilds an ID-to-path index whenever the entries
 * list is replaced or its length changes. It loads each definition from Resources on first request
 * and caches the result, including a null for a failed or mismatched load. Enabling, Inspector
 * validation and play-mode start clear those caches so that edited entries are read again.
 */
using System.Collections.Generic;
using SelroFen.Feralis;
using SelroFen.Visuals;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.Serialization;

/// <summary>
/// Shared ledger of every species, global presentation and evolution asset.
/// </summary>
[MovedFrom(true, "", "Assembly-CSharp", "MonsterDefinitionCatalog")]
[CreateAssetMenu(
    fileName = "FeralisCatalog",
    menuName = "Talvania MMO/Animales/Catalogo Feralis")]
public sealed class FeralisCatalog : ScriptableObject, IFeralisDefinitionProvider
{
    /// <summary>
    /// Path under a Resources folder that LoadDefault passes to Resources.Load; the catalog asset
    /// must sit there to be found.
    /// </summary>
    public const string ResourcePath = "MonsterBases/MonsterDefinitionCatalog";

    /// <summary>
    /// Static cache of the loaded catalog, cleared by ResetShared at each play start.
    /// </summary>
    private static FeralisCatalog _shared;

    /// <summary>
    /// Authored rows; a row is indexed only when its id is positive and its path is not blank.
    /// </summary>
    public List<FeralisCatalogEntry> entries = new();
    /// <summary>
    /// Runtime index from ID to Resources path, built by RebuildIndex; IDs listed more than once
    /// are removed from it.
    /// </summary>
    [System.NonSerialized] private readonly Dictionary<int, string> _paths = new();
    /// <summary>
    /// Definitions already requested, keyed by ID; a stored null makes later calls return null
    /// without loading again.
    /// </summary>
    [System.NonSerialized] private readonly Dictionary<int, FeralisDefinition> _definitions = new();
    /// <summary>
    /// The list reference and count the index was built from; a count of -1 forces a rebuild on the
    /// next lookup.
    /// </summary>
    [System.NonSerialized] private List<FeralisCatalogEntry> _indexedEntries;
    [System.NonSerialized] private int _indexedCount = -1;

    /// <summary>
    /// Loads the shared runtime ledger from Resources once.
    /// Returns null when the asset has not been created/registered yet.
    /// </summary>
    public static FeralisCatalog LoadDefault()
    {
        // While the asset is missing, the cache stays null, so every call tries Resources.Load
        // again.
        if (_shared == null)
            _shared = Resources.Load<FeralisCatalog>(ResourcePath);

        return _shared;
    }

    public FeralisDefinition LoadById(int id)
    {
        // Zero and negative IDs are never catalog keys.
        if (id <= 0) return null;
        // Rebuilds only when the list object was swapped or its length changed; an in-place edit
        // that keeps the count is not caught by this check.
        if (!ReferenceEquals(_indexedEntries, entries) ||
            _indexedCount != (entries?.Count ?? 0))
            RebuildIndex();
        // IDs without an indexed path, including duplicates, resolve to null without touching
        // Resources.
        if (!_paths.TryGetValue(id, out string resourcePath)) return null;
        if (_definitions.TryGetValue(id, out FeralisDefinition cached))
            return cached;

        FeralisDefinition definition = Resources.Load<FeralisDefinition>(resourcePath);
        // Rejects a path that points at another species' asset: if ID 12 maps to an asset whose id
        // is 7, the mismatch is logged and treated as missing.
        if (definition != null && definition.id != id)
        {
            Debug.LogError(
                $"Feralis catalog ID {id} resolves to definition {definition.id}: " +
                $"'{resourcePath}'.",
                this);
            definition = null;
        }
        // Stores misses as well as hits, so a failed ID is not reloaded until the caches are
        // invalidated.
        _definitions[id] = definition;
        return definition;
    }

    /// <summary>Invalidates lookup and loaded-definition caches.</summary>
    public void InvalidateCache()
    {
        // Dropping the reference and setting the count to -1 makes the next LoadById rebuild the
        // index.
        _indexedEntries = null;
        _indexedCount = -1;
        _paths.Clear();
        _definitions.Clear();
    }

    private void RebuildIndex()
    {
        // Also clears loaded definitions, because an ID may now map to a different path.
        InvalidateCache();
        _indexedEntries = entries;
        _indexedCount = entries?.Count ?? 0;
        if (entries == null) return;
        // Duplicates are gathered and removed only after the pass, since removing one during it
        // would let a third occurrence add the ID back.
        var duplicates = new HashSet<int>();
        foreach (FeralisCatalogEntry entry in entries)
        {
            // Matches LoadById, which rejects IDs below 1 before any lookup.
            if (entry.id <= 0 || string.IsNullOrWhiteSpace(entry.resourcePath))
                continue;
            if (!_paths.TryAdd(entry.id, entry.resourcePath))
                duplicates.Add(entry.id);
        }
        foreach (int id in duplicates)
        {
            // Removes the ID entirely, so a duplicated ID resolves to null rather than to its
            // first path.
            _paths.Remove(id);
            Debug.LogError(
                $"Duplicate Feralis ID {id}; ambiguous definitions are unavailable.",
                this);
        }
    }

    /// <summary>
    /// The index is rebuilt lazily on the next lookup after these resets.
    /// </summary>
    private void OnEnable() => InvalidateCache();
    private void OnValidate() => InvalidateCache();

    /// <summary>
    /// Runs at the start of play mode and discards the static instance and its caches from an
    /// earlier session.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetShared()
    {
        if (_shared != null) _shared.InvalidateCache();
        _shared = null;
    }
}

/// <summary>
/// Shared tray/notification icons for non-fixed Feralis data categories.
/// </summary>
[MovedFrom(true, "", "Assembly-CSharp", "MonbudDataBadgeCatalog")]
[CreateAssetMenu(
    fileName = "FeralisBadgeCatalog",
    menuName = "Talvania MMO/Animales/Catalogo de insignias")]
public sealed class FeralisDataBadgeCatalog : ScriptableObject
{
    public List<FeralisDataBadgeEntry> entries = new();

    /// <summary>
    /// Scans in order and returns the first sprite whose category matches ignoring case and whose
    /// key matches after normalising. For example, the key "fire_type" finds an entry keyed
    /// "Fire-Type". Returns null when nothing matches.
    /// </summary>
    public Sprite Find(string category, string key)
    {
        string normalized = Normalize(key);
        for (int i = 0; i < entries.Count; i++)
        {
            FeralisDataBadgeEntry entry = entries[i];
            if (!string.Equals(entry.category, category,
                    System.StringComparison.OrdinalIgnoreCase)) continue;
            if (string.Equals(Normalize(entry.key), normalized,
                    System.StringComparison.OrdinalIgnoreCase))
                return entry.sprite;
        }
        return null;
    }

    private static string Normalize(string value)
    {
        // Turns underscores and hyphens into spaces and trims the ends; null becomes empty, so a
        // null key matches an entry whose key is blank.
        return (value ?? string.Empty).Replace("_", " ").Replace("-", " ").Trim();
    }
}

/// <summary>
/// Authoritative base definition for one shared Feralis evolutionary family.
/// One asset of this type equals one selectable Feralis profile.
/// </summary>
[MovedFrom(true, "", "Assembly-CSharp", "MonsterBaseDefinition")]
[CreateAssetMenu(
    fileName = "FeralisProfile",
    menuName = "Talvania MMO/Animales/Perfil Feralis")]
public sealed class FeralisDefinition : ScriptableObject
{
    /// <summary>
    /// The id must be positive and unique across catalog entries, and must equal the catalog
    /// entry's ID or LoadById discards the asset.
    /// </summary>
    [Header("Identity")]
    public int id;
    public string displayName;
    public string familyName;
    public int variantIndex;
    public FeralisElementType elementType;
    public int evolutionLineId;
    public string evolutionLineName;
    /// <summary>
    /// Limited to 0 (Normal) or 1 (Magic Mode), the same range FeralisEvolutionStages clamps to.
    /// </summary>
    [Range(0,1)] public int evolutionStage;

    [Header("UI Presentation")]
    [Tooltip("Shared portrait for HUD, roster, targeting and NPC dialogue. " +
             "Does not affect gameplay stats.")]
    public Sprite portraitSprite;

    [Header("3D World Presentation")]
    [Tooltip("Client-only animated model prefab. Movement and combat authority remain " +
             "on the network root.")]
    public GameObject worldModelPrefab;
    public Vector3 modelLocalPosition;
    public Vector3 modelLocalEulerAngles;
    [Tooltip("World-space contact radius at the authored model scale. " +
             "Baked in Editor; also used by the server.")]
    [Min(0.2f)] public float combatBodyRadius = 0.7f;
    [Tooltip("Idle head height at the authored model scale; excludes antlers, " +
             "particles and animation bounds.")]
    [Min(0.2f)] public float combatBodyHeight = 1f;
    /// <summary>
    /// Defaults to three times the prefab's size on each axis; FeedingContactOffset also uses it.
    /// </summary>
    public Vector3 modelLocalScale = Vector3.one * 3f;
    [Tooltip("Shared client audio by family. Empty cues stay silent until clips are assigned.")]
    public SelroFen.Visuals.FeralisAudioProfile audioProfile;
    /// <summary>
    /// Keeps values saved under the older field name when existing assets load.
    /// </summary>
    [FormerlySerializedAs("animationSpeedMultiplier")]
    [Min(0.01f)] public float modelAnimationSpeedMultiplier = 1f;
    [Min(0f)] public float modelAnimationTransitionSeconds = 0.08f;
    [Min(0.05f)] public float hitAnimationDurationSeconds = 0.35f;
    public Feralis3DAnimationStates modelAnimationStates = new();

    [Header("Feeding Alignment")]
    [Tooltip("Mouth contact point sampled from Eat, in the unscaled model's local space. " +
             "Used by server approach positioning.")]
    public Vector3 feedingMouthOffset = new Vector3(0f, 0.1f, 0.3f);

    /// <summary>
    /// Maps the mouth offset from unscaled model space into the model root's parent space: scale
    /// per axis, rotate by the model's local Euler angles, then add its local position. With the
    /// defaults, (0, 0.1, 0.3) scaled by 3 gives (0, 0.3, 0.9) before rotation and translation.
    /// </summary>
    public Vector3 FeedingContactOffset =>
        modelLocalPosition + Quaternion.Euler(modelLocalEulerAngles) *
        Vector3.Scale(modelLocalScale, feedingMouthOffset);

    [Header("Combat Presentation")]
    public SelroFen.Visuals.FeralisAttackProfile attackProfile;
    [Header("Combat Base Stats")]
    [Min(1)] public int baseMaxHealth = 100;
    [Min(1)] public int baseAttack = 20;
    [Min(1)] public int baseDefense = 15;
    [Min(1)] public int baseSpeed = 10;

    [Header("Growth Per Level")]
    [Min(0f)] public float healthGrowth = 12f;
    [Min(0f)] public float attackGrowth = 2.5f;
    [Min(0f)] public float defenseGrowth = 2f;
    [Min(0f)] public float speedGrowth = 0.5f;

    [Tooltip("Allowed target form IDs. The awakening catalog supplies the required " +
             "level and materials.")]
    public List<int> evolutionTargetIds = new();
}

/// <summary>Externally authored animation state names for one Feralis prefab.</summary>
[System.Serializable]
[MovedFrom(true, "", "Assembly-CSharp", "Monster3DAnimationStates")]
public sealed class Feralis3DAnimationStates
{
    public string idle = "Idle";
    public string walk = "Walk";
    public string run = "Run";
    public string attack = "Attack";
    public string hit = "Hit";
    public string death = "Death";

    /// <summary>
    /// These start blank; an activity whose name stays blank is reported unsupported by
    /// SupportsActivity.
    /// </summary>
    [Header("Optional Activities")]
    public string eat;
    public string drink;
    public string sleep;
    public string sit;
    public string dig;
    public string call;
    public string pickUp;
    public string jump;
    public string swim;
    public string groom;
    public string sneak;
    public string crawl;

    public string GetStateName(FeralisAnimationType type)
    {
        // Run falls back to walk when no run state is named; any type not listed maps to idle.
        return type switch
        {
            FeralisAnimationType.Walk   => walk,
            FeralisAnimationType.Run    => string.IsNullOrWhiteSpace(run) ? walk : run,
            FeralisAnimationType.Attack => attack,
            FeralisAnimationType.Hit    => hit,
            FeralisAnimationType.Dead   => death,
            _                       => idle
        };
    }

    public string GetActivityStateName(FeralisActivityType activity)
    {
        // Activities not listed give an empty name, which SupportsActivity treats as unsupported.
        return activity switch
        {
            FeralisActivityType.Eat     => eat,
            FeralisActivityType.Drink   => drink,
            FeralisActivityType.Sleep   => sleep,
            FeralisActivityType.Sit     => sit,
            FeralisActivityType.Dig     => dig,
            FeralisActivityType.Call    => call,
            FeralisActivityType.PickUp  => pickUp,
            FeralisActivityType.Jump    => jump,
            FeralisActivityType.Swim    => swim,
            FeralisActivityType.Groom   => groom,
            FeralisActivityType.Sneak   => sneak,
            FeralisActivityType.Crawl   => crawl,
            _                           => string.Empty
        };
    }

    public bool SupportsActivity(FeralisActivityType activity)
    {
        // Whitespace-only names count as missing, the same as null or empty.
        return !string.IsNullOrWhiteSpace(GetActivityStateName(activity));
    }
}

/// <summary>Currently supported frontend/backend evolutionary branches.</summary>
public static class FeralisEvolutionStages
{
    public const int Normal = 0;
    public const int MagicMode = 1;
    public const int MinStage = 0;
    public const int MaxStage = 1;
    public const int Count = 2;

    /// <summary>
    /// Clamps any stage into 0..1, so -3 becomes 0 and 5 becomes 1.
    /// </summary>
    public static int Normalize(int stage)
    {
        return Mathf.Clamp(stage, MinStage, MaxStage);
    }

    public static string GetDisplayName(int stage)
    {
        // Any stage at or below 0 shows as Normal, and any stage above it shows as Magic Mode.
        return Normalize(stage) == Normal ? "Normal" : "Magic Mode";
    }
}

/// <summary>
/// Editor-tunable presentation defaults shared by runtime Feralis views.
/// </summary>
[MovedFrom(true, "", "Assembly-CSharp", "MonsterVisualGlobalSettings")]
[CreateAssetMenu(
    fileName = "MonsterVisualGlobalSettings",
    menuName = "Talvania MMO/Monster Visual Global Settings")]
public sealed class FeralisVisualGlobalSettings : ScriptableObject
{
    [Header("Active Mission Enemy")]
    public Color missionTargetGlowColor = new Color(1.0f, 0.82f, 0.10f, 1f);
    [Min(0f)] public float missionTargetGlowIntensity = 1.8f;
    [Min(0f)] public float missionTargetPulseAmount = 0.45f;
    /// <summary>
    /// Its minimum keeps the pulse speed above zero.
    /// </summary>
    [Min(0.01f)] public float missionTargetPulseSpeed = 2.5f;

    [Header("Team Panel Preview")]
    public float teamPreviewLeft = 262.3788f;
    public float teamPreviewRight = 350f;
    public float teamPreviewTop = 236.7664f;
    public float teamPreviewBottom = 126.2286f;
    public Vector2 teamPreviewScale = Vector2.one;
}
