/*
 * Defines the authored data for one mission: a ScriptableObject holding names, dialogue, unlock
 * requirements, rewards and an ordered list of serializable objectives. Each objective carries a
 * type, a target ID, localized descriptions and, for defeat objectives, an amount and a
 * temperament variant. The giver and turn-in NPCs are not separate fields; they are read from the
 * targets of the first and last objectives, and the mission only counts as valid when both of
 * those objectives are TalkToNpc. Display text is chosen between the Spanish and English fields
 * through LocalizationService.Select, and NPC lookups compare IDs ignoring case.
 */
using System;
using System.Collections.Generic;
using SelroFen.Feralis;
using UnityEngine;

namespace SelroFen.Missions
{
    /// <summary>
    /// One step of a mission. Its meaning depends on type: for TalkToNpc the target is an NPC ID,
    /// and for DefeatMonbud the amount and variant also apply.
    /// </summary>
    [Serializable]
    public sealed class MissionObjectiveDefinition
    {
        [SerializeField] private MissionObjectiveType type;
        [SerializeField] private string objectiveId = string.Empty;
        [SerializeField] private string targetId = string.Empty;
        [SerializeField, TextArea] private string description = string.Empty;
        [SerializeField, TextArea] private string descriptionEnglish = string.Empty;
        /// <summary>
        /// This is read only for DefeatMonbud objectives. Every other type reports 1 through
        /// RequiredAmount.
        /// </summary>
        [SerializeField, Min(1)] private int requiredAmount = 1;
        [SerializeField] private MissionEnemyVariant defeatVariant = MissionEnemyVariant.Any;

        public string ObjectiveId => objectiveId;
        public MissionObjectiveType Type => type;
        public string TargetId => targetId;
        public MissionEnemyVariant DefeatVariant => defeatVariant;
        public string Description => description;
        public string DescriptionEnglish => descriptionEnglish;
        /// <summary>
        /// For a defeat objective restricted to Passive or Aggressive, a localized temperament
        /// label is appended in parentheses after the chosen description. Any other objective, or a
        /// defeat objective with the Any variant, returns the description unchanged.
        /// </summary>
        public string LocalizedDescription
        {
            get
            {
                string value = SelroFen.Localization.LocalizationService.Select(description, descriptionEnglish);
                if (type != MissionObjectiveType.DefeatMonbud || defeatVariant == MissionEnemyVariant.Any) return value;
                string suffix = defeatVariant == MissionEnemyVariant.Passive
                    ? SelroFen.Localization.LocalizationService.Select("Normal · Pasivo", "Normal · Passive")
                    : SelroFen.Localization.LocalizationService.Select("Fiero · Agresivo", "Fierce · Aggressive");
                return value + " (" + suffix + ")";
            }
        }
        /// <summary>
        /// The Min attribute only limits inspector editing, so the getter clamps as well. A
        /// serialized 0 on a defeat objective still yields 1, and non-defeat objectives always need
        /// exactly 1.
        /// </summary>
        public int RequiredAmount => type != MissionObjectiveType.DefeatMonbud ? 1 : Mathf.Max(1, requiredAmount);
        /// <summary>
        /// This needs a non-blank ID, target and Spanish description; the English description is
        /// optional. The parent mission uses the ID to reject duplicate objectives.
        /// </summary>
        public bool IsValid => !string.IsNullOrWhiteSpace(objectiveId) &&
                               !string.IsNullOrWhiteSpace(targetId) &&
                               !string.IsNullOrWhiteSpace(description);
    }

    [CreateAssetMenu(fileName = "NuevaMision", menuName = "Feralis/Misiones/Nueva mision")]
    public sealed class MissionDefinition : ScriptableObject
    {
        [SerializeField, InspectorName("ID permanente"),
         Tooltip("No cambies este ID de una mision publicada: identifica su progreso en las partidas.")]
        private string missionId = string.Empty;

        [SerializeField, InspectorName("Nombre en espanol")] private string displayName = string.Empty;
        [SerializeField, InspectorName("Nombre en ingles")] private string displayNameEnglish = string.Empty;
        [SerializeField, InspectorName("Categoria")] private MissionCategory category;
        [SerializeField, TextArea, InspectorName("Descripcion en espanol")] private string description = string.Empty;
        [SerializeField, TextArea, InspectorName("Descripcion en ingles")] private string descriptionEnglish = string.Empty;

        [Header("Dialogos del NPC")]
        [SerializeField, TextArea(3, 8), InspectorName("Al aceptar - espanol"),
         Tooltip("Dialogue shown when the mission is available or already active. Separate pages with ||.")]
        private string missionDialogue = string.Empty;
        [SerializeField, TextArea(3, 8), InspectorName("Al aceptar - ingles")] private string missionDialogueEnglish = string.Empty;
        [SerializeField, TextArea(3, 8), InspectorName("Al completar - espanol"),
         Tooltip("Dialogue shown when the objectives are complete and rewards can be claimed.")]
        private string completionDialogue = string.Empty;
        [SerializeField, TextArea(3, 8), InspectorName("Al completar - ingles")] private string completionDialogueEnglish = string.Empty;

        [Header("Requisitos para desbloquear")]
        [SerializeField, Min(1), InspectorName("Nivel minimo")] private int minimumLevel = 1;
        [SerializeField, InspectorName("Se puede repetir")] private bool repeatable;
        [SerializeField, Min(0), InspectorName("EXP de recompensa")] private long experienceReward;
        [Header("Imagenes del diario")]
        [SerializeField, InspectorName("Icono de esta mision")] private Sprite icon;
        [SerializeField, InspectorName("Imagen de esta mision")] private Sprite image;
        [SerializeField, InspectorName("Aceptar automaticamente")] private bool activateAutomaticallyWhenUnlocked;
        [SerializeField, InspectorName("Misiones previas necesarias")] private List<MissionDefinition> prerequisiteMissions = new();

        [Header("Pasos de la mision")]
        [SerializeField, InspectorName("Objetivos en orden"),
         Tooltip("The first objective must be TalkToNpc and defines the giver. The last must be TalkToNpc and defines the turn-in NPC.")]
        private List<MissionObjectiveDefinition> objectives = new();

        public string MissionId => missionId;
        public string DisplayName => displayName;
        public string DisplayNameEnglish => displayNameEnglish;
        public string LocalizedDisplayName => SelroFen.Localization.LocalizationService.Select(displayName, displayNameEnglish);
        public MissionCategory Category => category;
        public string Description => description;
        public string DescriptionEnglish => descriptionEnglish;
        public string LocalizedDescription => SelroFen.Localization.LocalizationService.Select(description, descriptionEnglish);
        public bool Repeatable => repeatable;
        /// <summary>
        /// Negative serialized values are reported as 0.
        /// </summary>
        public long ExperienceReward => Math.Max(0L, experienceReward);
        /// <summary>
        /// The giver is the first objective's target when that objective is TalkToNpc, and
        /// otherwise empty. With a single TalkToNpc objective, the giver and the turn-in NPC are
        /// the same.
        /// </summary>
        public string MissionGiverNpcId => NpcTargetAt(0);
        /// <summary>
        /// An empty objective list gives index -1, which NpcTargetAt turns into an empty string
        /// rather than throwing.
        /// </summary>
        public string MissionTurnInNpcId => NpcTargetAt(objectives.Count - 1);
        public string EffectiveTurnInNpcId => MissionTurnInNpcId;
        public string LocalizedMissionDialogue => SelroFen.Localization.LocalizationService.Select(missionDialogue, missionDialogueEnglish);
        public string LocalizedCompletionDialogue => SelroFen.Localization.LocalizationService.Select(completionDialogue, completionDialogueEnglish);
        public Sprite Icon => icon;
        public Sprite Image => image;
        /// <summary>
        /// This is clamped to at least 1, because serialized data is not bound by the inspector's
        /// Min limit.
        /// </summary>
        public int MinimumLevel => Mathf.Max(1, minimumLevel);
        public bool ActivateAutomaticallyWhenUnlocked => activateAutomaticallyWhenUnlocked;
        public IReadOnlyList<MissionDefinition> PrerequisiteMissions => prerequisiteMissions;
        public IReadOnlyList<MissionObjectiveDefinition> Objectives => objectives;

        /// <summary>
        /// This is false whenever either ID is blank, so a mission without a giver objective is
        /// never given by anyone.
        /// </summary>
        public bool IsGivenBy(string npcId)
        {
            return MatchesNpcId(MissionGiverNpcId, npcId);
        }

        public bool IsTurnedInAt(string npcId)
        {
            return MatchesNpcId(EffectiveTurnInNpcId, npcId);
        }

        /// <summary>
        /// This is true when the NPC either starts the mission or receives its turn-in.
        /// </summary>
        public bool IsRelatedToNpc(string npcId)
        {
            return IsGivenBy(npcId) || IsTurnedInAt(npcId);
        }

        /// <summary>
        /// The target must be non-blank as well as the type being TalkToNpc, because an empty
        /// target could never be matched by MatchesNpcId.
        /// </summary>
        public bool HasInitialNpcObjective => objectives.Count > 0 &&
                                              objectives[0] != null &&
                                              objectives[0].Type == MissionObjectiveType.TalkToNpc &&
                                              !string.IsNullOrWhiteSpace(objectives[0].TargetId);

        public bool HasFinalNpcTurnInObjective
        {
            get
            {
                if (objectives.Count == 0) return false;
                // The index-from-end operator reads the last objective; the count check above
                // keeps it from throwing on an empty list.
                var objective = objectives[^1];
                return objective != null &&
                       objective.Type == MissionObjectiveType.TalkToNpc &&
                       !string.IsNullOrWhiteSpace(objective.TargetId);
            }
        }

        /// <summary>
        /// Both dialogue texts are resolved to the current language before the state is checked.
        /// Text that is empty or only whitespace counts as missing, so a blank English field does
        /// not suppress the fallback.
        /// </summary>
        public string GetLocalizedNpcDialogue(MissionState state, string fallbackDialogue)
        {
            string accepted = LocalizedMissionDialogue;
            string completed = LocalizedCompletionDialogue;
            // Available and Active show the acceptance dialogue; completion text applies only to
            // Completed (ready to turn in), which falls back to acceptance text and then to the
            // caller's fallback.
            return state switch
            {
                MissionState.Available or MissionState.Active when !string.IsNullOrWhiteSpace(accepted) => accepted,
                MissionState.Completed when !string.IsNullOrWhiteSpace(completed) => completed,
                MissionState.Completed when !string.IsNullOrWhiteSpace(accepted) => accepted,
                _ => fallbackDialogue
            };
        }

        /// <summary>
        /// A mission is valid only with an ID, a Spanish name, a TalkToNpc objective at both ends,
        /// every objective individually valid with a unique ID, and prerequisites that are all
        /// assigned and do not name the mission itself.
        /// </summary>
        public bool IsValid
        {
            get
            {
                if (string.IsNullOrWhiteSpace(missionId) || string.IsNullOrWhiteSpace(displayName) ||
                    objectives.Count == 0 || !HasInitialNpcObjective || !HasFinalNpcTurnInObjective) return false;
                // The set ignores case, so the objective IDs "talk_1" and "Talk_1" count as
                // duplicates: Add returns false on the second one, and validation fails.
                var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var objective in objectives)
                    if (objective == null || !objective.IsValid || !ids.Add(objective.ObjectiveId)) return false;
                foreach (var prerequisite in prerequisiteMissions)
                    if (prerequisite == null || string.Equals(prerequisite.MissionId, missionId, StringComparison.OrdinalIgnoreCase)) return false;
                return true;
            }
        }

        /// <summary>
        /// Returns an empty string for an index out of range, a null entry, or an objective that is
        /// not TalkToNpc.
        /// </summary>
        private string NpcTargetAt(int index)
        {
            if (index < 0 || index >= objectives.Count) return string.Empty;
            var objective = objectives[index];
            return objective == null || objective.Type != MissionObjectiveType.TalkToNpc
                ? string.Empty
                : objective.TargetId;
        }

        /// <summary>
        /// Both IDs must be non-blank, so two empty IDs never match each other; "Elder" matches
        /// "elder".
        /// </summary>
        private static bool MatchesNpcId(string configuredNpcId, string candidateNpcId)
        {
            return !string.IsNullOrWhiteSpace(configuredNpcId) &&
                   !string.IsNullOrWhiteSpace(candidateNpcId) &&
                   string.Equals(configuredNpcId, candidateNpcId, StringComparison.OrdinalIgnoreCase);
        }
    }
}
