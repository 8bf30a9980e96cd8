/*
 * Static copy of the player's Feralis roster. Apply replaces it wholesale from a snapshot and
 * Clear restores the defaults; each raises Changed afterwards.
 */
using System;
using SelroFen.Progression;
using UnityEngine;

namespace SelroFen.Feralis
{
    public static class FeralisRosterState
    {
        /// <summary>
        /// Runs at subsystem registration, so entering play mode without a domain reload starts
        /// with no subscribers and default values.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetSession()
        {
            // Subscribers are dropped before Clear, so the reset notifies no one.
            Changed = null;
            Clear();
        }
        public static event Action Changed;
        public static MonbudRosterMemberSnapshot[] Members { get; private set; } = Array.Empty<MonbudRosterMemberSnapshot>();
        public static int ActiveIndex { get; private set; }
        public static int MaximumSlots { get; private set; } = 5;
        public static int UnlockedSlots { get; private set; } = 1;

        public static void Apply(MonbudRosterSnapshot snapshot)
        {
            // A null member list becomes empty; the other snapshot values are taken as given.
            Members = snapshot.Members ?? Array.Empty<MonbudRosterMemberSnapshot>();
            ActiveIndex = snapshot.ActiveIndex;
            MaximumSlots = snapshot.MaximumSlots;
            UnlockedSlots = snapshot.UnlockedSlots;
            Changed?.Invoke();
        }

        public static void Clear()
        {
            Members = Array.Empty<MonbudRosterMemberSnapshot>();
            ActiveIndex = 0;
            MaximumSlots = 5;
            UnlockedSlots = 1;
            Changed?.Invoke();
        }
    }
}
