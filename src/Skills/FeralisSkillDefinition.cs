/*
 * Defines two designer assets: a single skill with its unlock level, owning evolution stage,
 * combat timing and world-effect placement, and a family loadout with one skill slot per evolution
 * stage plus the definition ids it serves. A lookup goes through the family, which picks the slot
 * for the normalized stage. It then goes through the skill, which checks that the level is high
 * enough and that the stage matches its own.
 */
using SelroFen.Audio;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.Serialization;

namespace SelroFen.Skills
{
    /// <summary>
    /// Designer-authored Feralis skill.
    /// </summary>
    [MovedFrom(true, "SelroFen.Skills", "Assembly-CSharp", "MonbudSkillDefinition")]
    [CreateAssetMenu(menuName = "SelroFen/Skills/Skill Definition", fileName = "FeralisSkill")]
    public sealed class FeralisSkillDefinition : ScriptableObject
    {
        [SerializeField, HideInInspector] public int presentationVersion;

        [Header("Identity")]
        public string skillId = string.Empty;
        public string displayNameEnglish = string.Empty;
        public string displayNameSpanish = string.Empty;
        [TextArea] public string descriptionEnglish = string.Empty;
        [TextArea] public string descriptionSpanish = string.Empty;
        public Sprite icon;

        [Header("Unlock And Combat")]
        [Range(1, 200)] public int unlockLevel = 1;
        [FormerlySerializedAs("minimumEvolutionStage")]
        [Tooltip("Exact evolution stage that owns this skill. Base form is stage 0.")]
        [Range(0, 1)] public int evolutionStage;
        [Tooltip("Bonus damage percentage over a basic attack. 20 means 120% total damage.")]
        [Min(0)] public float power = 20;
        [Min(0)] public float cooldownSeconds = 3;
        [Min(0)] public float range = 2.5f;
        public FeralisSkillTargeting targeting;
        [Min(0)] public float windupSeconds = 0.12f;
        [FormerlySerializedAs("dashSeconds")]
        [Min(0.01f)] public float attackSeconds = 0.24f;
        [Min(0)] public float recoverySeconds = 0.18f;

        [Header("3D World Presentation")]
        [FormerlySerializedAs("vfxPrefab")]
        [Tooltip("Client-only 3D VFX prefab. Add FeralisSkillVfx3D to control impact, projectile or source placement.")]
        public GameObject worldEffectPrefab;
        [Header("Effect Root Placement")]
        [FormerlySerializedAs("vfxPlanarOffset")]
        [Tooltip("X moves sideways and Y moves forward relative to the Feralis.")]
        public Vector2 effectPlanarOffset = Vector2.zero;
        /// <summary>
        /// The height is applied along world up, while the planar offset follows the source's right
        /// and forward axes in FeralisSkillVisualPlayer.
        /// </summary>
        [FormerlySerializedAs("vfxHeight")]
        [Min(0)] public float effectHeight = 0.55f;
        [FormerlySerializedAs("vfxScale")]
        [Min(0.01f)] public float effectScale = 1;
        [Tooltip("3D impact offset relative to the attacker's right, up and forward axes.")]
        public Vector3 effectTargetOffset3D = Vector3.zero;

        public bool IsUnlockedAt(int level)
        {
            return level >= this.unlockLevel;
        }

        /// <summary>
        /// Both stages pass through FeralisEvolutionStages.Normalize and must be equal, so the
        /// stage is an exact match, not a minimum; the level test is inclusive, e.g. unlockLevel 10
        /// passes at level 10 and fails at 9.
        /// </summary>
        public bool IsAvailableAt(int level, int evolutionStage)
        {
            return this.IsUnlockedAt(level) &&
                   FeralisEvolutionStages.Normalize(evolutionStage) ==
                   FeralisEvolutionStages.Normalize(this.evolutionStage);
        }
    }

    /// <summary>
    /// Groups per-stage skills for the ids in compatibleDefinitionIds; FeralisSkillCatalog indexes
    /// families by those ids.
    /// </summary>
    [MovedFrom(true, "SelroFen.Skills", "Assembly-CSharp", "MonbudSkillFamilyDefinition")]
    [CreateAssetMenu(menuName = "SelroFen/Skills/Family Loadout", fileName = "FeralisSkillFamily")]
    public sealed class FeralisSkillFamilyDefinition : ScriptableObject
    {
        public string familyId = string.Empty;
        public string monsterFamilyName = string.Empty;
        public int[] compatibleDefinitionIds = System.Array.Empty<int>();
        /// <summary>
        /// Indexed by normalized evolution stage with two slots by default; an empty slot gives no
        /// skill for that stage.
        /// </summary>
        [FormerlySerializedAs("skills")]
        [Tooltip("One replacement skill per form: Normal and Magic Mode.")]
        public FeralisSkillDefinition[] skillsByEvolutionStage = new FeralisSkillDefinition[2];

        public FeralisSkillDefinition GetSkillForEvolutionStage(int evolutionStage)
        {
            int wanted = FeralisEvolutionStages.Normalize(evolutionStage);
            // A normalized stage past the end of the array yields null instead of an index
            // exception.
            return wanted < this.skillsByEvolutionStage.Length
                ? this.skillsByEvolutionStage[wanted]
                : null;
        }

        public FeralisSkillDefinition GetAvailableSkill(int level, int evolutionStage)
        {
            FeralisSkillDefinition skill = this.GetSkillForEvolutionStage(evolutionStage);
            // The stage is checked again through IsAvailableAt, so a skill placed in a slot that
            // differs from its own evolutionStage is rejected as well.
            return skill != null && skill.IsAvailableAt(level, evolutionStage) ? skill : null;
        }
    }
}
