// Stand-in for the Unity engine: UnityEngine.Random.
using System;

namespace UnityEngine
{
    public static class Random
    {
        static System.Random s_Random = new System.Random();

        public static void InitState(int seed)
        {
            s_Random = new System.Random(seed);
        }

        /// <summary>A float in [0, 1], both ends included.</summary>
        public static float value => (float)(s_Random.Next(0, 16777217) / 16777216.0);

        /// <summary>Inclusive of both ends.</summary>
        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }

        /// <summary>The maximum is exclusive; when max is not above min, min is returned.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            return s_Random.Next(minInclusive, maxExclusive);
        }

    }
}
