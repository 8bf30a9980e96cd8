/*
 * Tracks the displayed state and the locomotion state to fall back to, with an optional expiry
 * time. Priority ranks Death 4, Attack 3, Hit 2, Activity and Eating 1, and everything else 0.
 * TryEnter accepts equal or higher priority, but nothing once Death is shown. SetDuration arms an
 * expiry that Tick acts on, and open-ended activities end through EndActivity.
 */
using System;
using UnityEngine;

namespace SelroFen.Visuals
{
    /// <summary>
    /// Small reusable state machine used by creature views. Priority is
    /// deliberate: death overrides everything, and action overrides ordinary locomotion.
    /// </summary>
    [Serializable]
    public sealed class FeralisVisualStateMachine
    {
        /// <summary>
        /// Infinity means the current state never expires on its own.
        /// </summary>
        private float _endsAt = float.PositiveInfinity;

        public FeralisVisualState State { get; private set; }
        public FeralisVisualState Locomotion { get; private set; }

        public bool SetLocomotion(FeralisVisualState state)
        {
            // Only priority-0 states count as locomotion. Any other state throws.
            if (Priority(state) != 0) throw new ArgumentOutOfRangeException(nameof(state));
            Locomotion = state;
            // While an action is shown, the new locomotion is only remembered for when the action
            // ends.
            if (Priority(State) != 0 || State == state) return false;
            Reset(state);
            return true;
        }

        public bool TryEnter(FeralisVisualState state)
        {
            // Equal priority is accepted, so a new attack replaces a running attack and restarts
            // it.
            if (State == FeralisVisualState.Death || Priority(state) < Priority(State)) return false;
            Reset(state);
            return true;
        }

        public void Reset(FeralisVisualState state = FeralisVisualState.Idle)
        {
            State = state;
            _endsAt = float.PositiveInfinity;
            // Entering a locomotion state directly also makes it the fallback.
            if (Priority(state) == 0) Locomotion = state;
        }

        public void SetDuration(float now, float seconds)
        {
            // For example, now 10 with 0 seconds ends at 10.05, because of the minimum window.
            _endsAt = now + Mathf.Max(0.05f, seconds);
        }

        /// <summary>Returns true after an action window expires and locomotion resumes.</summary>
        public bool Tick(float now)
        {
            // Death never expires, and an infinite end time never passes.
            if (now < _endsAt || State == FeralisVisualState.Death) return false;
            Reset(Locomotion);
            return true;
        }

        /// <summary>Releases an open-ended emote or meal and returns to locomotion.</summary>
        public bool EndActivity(bool eatingOnly = false)
        {
            // With eatingOnly, only Eating ends. Otherwise both Eating and Activity end.
            if (State != FeralisVisualState.Eating && (eatingOnly || State != FeralisVisualState.Activity)) return false;
            Reset(Locomotion);
            return true;
        }

        private static int Priority(FeralisVisualState state)
        {
            return state switch
            {
                FeralisVisualState.Death => 4,
                FeralisVisualState.Attack => 3,
                FeralisVisualState.Hit => 2,
                FeralisVisualState.Activity or FeralisVisualState.Eating => 1,
                _ => 0
            };
        }
    }
}
