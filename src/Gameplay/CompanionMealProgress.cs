/*
 * Tracks elapsed meal time against a total duration and a bite moment, and time advances only
 * while the activity is Eat.
 */
using UnityEngine;

namespace SelroFen.Gameplay
{
    public sealed class CompanionMealProgress
    {
        public float Elapsed { get; private set; }
        public float Duration { get; }
        public float BiteAt { get; }
        public bool Bitten => Elapsed >= BiteAt;
        public bool Complete => Elapsed >= Duration;

        public CompanionMealProgress(float duration, float biteFraction)
        {
            // Duration is at least 0.5 s and the bite fraction is clamped to 0.1–0.9, so duration
            // 2 with fraction 0.95 bites at 1.8 s.
            Duration = Mathf.Max(.5f, duration);
            BiteAt = Duration * Mathf.Clamp(biteFraction, .1f, .9f);
        }

        public void Advance(float seconds, CompanionActivity activity)
        {
            // NaN or infinite steps are ignored and negative steps count as zero. Elapsed is
            // capped at Duration, so Complete stays true once reached.
            if (activity == CompanionActivity.Eat &&
                !float.IsNaN(seconds) && !float.IsInfinity(seconds))
                Elapsed = Mathf.Min(Duration, Elapsed + Mathf.Max(0f, seconds));
        }
    }
}
