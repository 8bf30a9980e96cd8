/*
 * Static store for the trainer's level and experience. SetProgress and Clear replace the values
 * and AddExperience adds within the current level, each raising Changed. SetProgress also raises
 * LevelIncreased when a later call moves the level up.
 */
using System;
using UnityEngine;

namespace SelroFen.UI
{
    public static class TamerProgressState
    {
        /// <summary>
        /// Stays false until the first SetProgress after a Clear, so the first load of progress is
        /// not reported as a level-up.
        /// </summary>
        private static bool _initialized;

        public static event Action Changed;
        public static event Action<int, int> LevelIncreased;

        public static int Level { get; private set; } = 1;
        public static long CurrentExperience { get; private set; }
        public static long RequiredExperience { get; private set; } = 100L;
        public static float NormalizedExperience
        {
            get
            {
                // At the maximum level SetProgress stores a zero requirement, which reads here as
                // a full bar.
                if (RequiredExperience <= 0L)
                    return 1f;

                return Mathf.Clamp01((float)CurrentExperience / RequiredExperience);
            }
        }

        public static void SetProgress(int level, long currentExperience, long requiredExperience)
        {
            int previousLevel = Level;
            bool notifyLevelUp = _initialized;
            _initialized = true;
            Level = Mathf.Clamp(level, Progression.ExperienceCurve.MinimumLevel, Progression.ExperienceCurve.MaximumLevel);
            // Below the maximum the requirement is at least 1, so the division above never sees
            // zero. Current is then clamped: SetProgress(3, 250, 200) stores 200 of 200.
            RequiredExperience = Level >= Progression.ExperienceCurve.MaximumLevel ? 0L : Math.Max(1L, requiredExperience);
            CurrentExperience = Math.Clamp(currentExperience, 0L, RequiredExperience);
            Changed?.Invoke();
            if (notifyLevelUp && Level > previousLevel)
                LevelIncreased?.Invoke(previousLevel, Level);
        }

        public static void Clear()
        {
            _initialized = false;
            Level = 1;
            CurrentExperience = 0L;
            RequiredExperience = 100L;
            Changed?.Invoke();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Drops handlers and values left from a previous play session. Changed is cleared
            // first, so the Clear below notifies no one.
            Changed = null;
            LevelIncreased = null;
            Clear();
        }

        public static void AddExperience(long amount)
        {
            if (amount <= 0L)
                return;

            // Capped at the requirement and never changes Level; at the maximum level the cap is
            // zero.
            CurrentExperience = Math.Min(RequiredExperience, CurrentExperience + amount);
            Changed?.Invoke();
        }
    }
}
