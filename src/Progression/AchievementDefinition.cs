/*
 * Serializable achievement record whose name, body and title each keep a Spanish and an English
 * string, exposed through a property that passes both strings to LocalizationService.Select, next
 * to its numeric goals, reward items, gem amount and icon.
 */
using System;
using SelroFen.Localization;
using UnityEngine;

namespace SelroFen.Progression
{
    [Serializable]
    public sealed class AchievementDefinition
    {
        public string id;
        public string nameSpanish;
        public string nameEnglish;
        public string Name => LocalizationService.Select(this.nameSpanish, this.nameEnglish);
        public string bodySpanish;
        public string bodyEnglish;
        public string Body => LocalizationService.Select(this.bodySpanish, this.bodyEnglish);
        public AchievementKind kind;
        public AchievementCategory category;
        /// <summary>
        /// Only target has a non-zero default of 1; species and prestige start at zero, and members
        /// and items start as empty arrays rather than null.
        /// </summary>
        public int target = 1, species, prestige;
        public int[] members = Array.Empty<int>();
        public string area;
        public RewardItem[] items = Array.Empty<RewardItem>();
        public Sprite icon;
        public long gems;
        public string titleSpanish, titleEnglish;
        public string Title => LocalizationService.Select(this.titleSpanish, this.titleEnglish);
    }
}
