/*
 * Serializable shiny appearance of a Feralis, with a range check and field-by-field equality.
 */
using System;

namespace SelroFen.Feralis
{
    [Serializable]
    public struct FeralisAppearanceData : IEquatable<FeralisAppearanceData>
    {
        public bool isShiny;
        public float hueShift;
        public float saturation;
        public float brightness;

        /// <summary>
        /// Non-shiny data is valid whatever its other fields hold. Shiny data needs finite values,
        /// with hue within ±180, saturation 0.5–1.6 and brightness 0.8–1.3.
        /// </summary>
        public bool IsValid => !isShiny || (
            Finite(hueShift) && hueShift >= -180f && hueShift <= 180f &&
            Finite(saturation) && saturation >= 0.5f && saturation <= 1.6f &&
            Finite(brightness) && brightness >= 0.8f && brightness <= 1.3f);
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        public bool Equals(FeralisAppearanceData other) => isShiny == other.isShiny && hueShift == other.hueShift &&
            saturation == other.saturation && brightness == other.brightness;
        public override bool Equals(object other) => other is FeralisAppearanceData a && Equals(a);
        /// <summary>
        /// Hashes the same four fields that Equals compares, so equal values hash alike.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(isShiny, hueShift, saturation, brightness);
    }
}
