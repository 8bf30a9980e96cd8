/*
 * Static set of client visual update targets, with events raised only on real additions and
 * removals. Register and Unregister ignore null and targets already present or absent, so
 * TargetAdded and TargetRemoved fire only when the set actually changes. CopyTargetsTo copies the
 * set into a caller-supplied list, so callers can iterate it while targets register or unregister.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SelroFen.Optimization
{
    public static class ClientVisualUpdateRegistry
    {
        private static readonly HashSet<IClientVisualUpdateTarget> Targets = new HashSet<IClientVisualUpdateTarget>();

        public static event Action<IClientVisualUpdateTarget> TargetAdded;
        public static event Action<IClientVisualUpdateTarget> TargetRemoved;

        /// <summary>
        /// Runs at subsystem registration, so the set and event handlers are cleared at the start
        /// of each play session even when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            Targets.Clear();
            TargetAdded = null;
            TargetRemoved = null;
        }

        public static void Register(IClientVisualUpdateTarget target)
        {
            if (target == null || !Targets.Add(target))
            {
                return;
            }

            TargetAdded?.Invoke(target);
        }

        public static void Unregister(IClientVisualUpdateTarget target)
        {
            if (target == null || !Targets.Remove(target))
            {
                return;
            }

            TargetRemoved?.Invoke(target);
        }

        /// <summary>
        /// Clears the destination first. The order follows HashSet enumeration, which is
        /// unspecified.
        /// </summary>
        public static void CopyTargetsTo(List<IClientVisualUpdateTarget> destination)
        {
            destination.Clear();
            destination.AddRange(Targets);
        }
    }
}
