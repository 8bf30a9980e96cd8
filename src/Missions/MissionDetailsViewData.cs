/*
 * Flattens one mission's runtime snapshot and its optional definition into immutable fields for a
 * details panel, so UI code reads plain values instead of consulting both sources.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace SelroFen.Missions
{
    public readonly struct MissionDetailsViewData
    {
        public readonly string MissionId;
        public readonly string Title;
        public readonly string Description;
        public readonly string ObjectiveDescription;
        public readonly MissionCategory Category;
        public readonly MissionObjectiveType ObjectiveType;
        public readonly string TargetId;
        public readonly int ObjectiveIndex;
        public readonly int ObjectiveCount;
        public readonly int Progress;
        public readonly int RequiredAmount;
        public readonly bool Completed;
        public readonly bool RewardClaimed;
        public readonly bool Repeatable;
        public readonly int MinimumLevel;
        public readonly long ExperienceReward;
        public readonly Sprite Icon;
        public readonly Sprite Image;
        /// <summary>
        /// Progress, objective and state fields come from the snapshot, and its null strings become
        /// empty strings; static data comes from the definition when one is given. Without a
        /// definition, the title falls back to the snapshot's display name, the description is
        /// empty, Repeatable is false, MinimumLevel is 1, ExperienceReward is 0 and both sprites
        /// are null.
        /// </summary>
        public MissionDetailsViewData(MissionSnapshot snapshot, MissionDefinition definition)
        { MissionId = snapshot.MissionId ?? string.Empty; Title = definition != null ? definition.LocalizedDisplayName : snapshot.DisplayName ?? string.Empty; Description = definition != null ? definition.LocalizedDescription : string.Empty; ObjectiveDescription = MissionHudController.GetLocalizedObjectiveDescription(snapshot); Category = snapshot.Category; ObjectiveType = snapshot.ObjectiveType; TargetId = snapshot.TargetId ?? string.Empty; ObjectiveIndex = snapshot.ObjectiveIndex; ObjectiveCount = snapshot.ObjectiveCount; Progress = snapshot.Progress; RequiredAmount = snapshot.RequiredAmount; Completed = snapshot.Completed; RewardClaimed = snapshot.RewardClaimed; Repeatable = definition != null && definition.Repeatable; MinimumLevel = definition != null ? definition.MinimumLevel : 1; ExperienceReward = definition?.ExperienceReward ?? 0L; Icon = definition?.Icon; Image = definition?.Image; }
    }
}
