/*
 * Picks an attack motion for a target's relative height from three authored lists.
 */
using System;
using UnityEngine;

namespace SelroFen.Visuals
{
    /// <summary>
    /// Distinct hand-made attacks for relative target sizes. Assign clips on Feralis:
    /// smaller/similar/larger target attacks.
    /// </summary>
    [CreateAssetMenu(menuName = "SelroFen/Feralis/Attack Profile")]
    public sealed class FeralisAttackProfile : ScriptableObject
    {
        [Serializable]
        public sealed class Motion
        {
            public string stateName;
            public AnimationClip clip;
            [Range(0, 15)] public float headAimDegrees;
        }

        public Motion[] smallerTarget = Array.Empty<Motion>();
        public Motion[] similarTarget = Array.Empty<Motion>();
        public Motion[] largerTarget = Array.Empty<Motion>();

        public Motion Select(float heightRatio, int sequence)
        {
            // Ratios below 0.75 use smallerTarget, above 1.35 use largerTarget, and all others use
            // similarTarget. An empty or null list falls back to similarTarget, and null is
            // returned if that list is empty too.
            var pack = heightRatio < .75f ? smallerTarget : heightRatio > 1.35f ? largerTarget : similarTarget;
            if (pack == null || pack.Length == 0) pack = similarTarget;
            // The uint cast keeps the index non-negative: sequence -1 with three motions becomes
            // 4294967295 % 3 = 0.
            return pack == null || pack.Length == 0 ? null : pack[(uint)sequence % pack.Length];
        }
    }
}
