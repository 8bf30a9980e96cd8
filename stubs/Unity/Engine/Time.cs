// Stand-in for the Unity engine: Time, advanced by the PlayerLoop.
namespace UnityEngine
{
    public static class Time
    {
        static float s_TimeScale = 1f;

        internal static double s_Time;
        internal static double s_UnscaledTime;
        internal static float s_DeltaTime;
        internal static float s_UnscaledDeltaTime;
        internal static double s_FixedTime;
        internal static int s_FrameCount;
        internal static bool s_InFixedStep;

        public static float time => s_InFixedStep ? (float)s_FixedTime : (float)s_Time;
        public static float deltaTime => s_InFixedStep ? fixedDeltaTime : s_DeltaTime;
        public static float unscaledTime => (float)s_UnscaledTime;
        public static double unscaledTimeAsDouble => s_UnscaledTime;
        public static float unscaledDeltaTime => s_UnscaledDeltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static int frameCount => s_FrameCount;

        // Simulated: the loop's unscaled clock, so runs are repeatable.
        public static float realtimeSinceStartup => (float)s_UnscaledTime;
        public static double realtimeSinceStartupAsDouble => s_UnscaledTime;

        public static float timeScale
        {
            get { return s_TimeScale; }
            set { s_TimeScale = value < 0f ? 0f : value; }
        }

        internal static void Reset()
        {
            s_TimeScale = 1f;
            s_Time = 0;
            s_UnscaledTime = 0;
            s_DeltaTime = 0f;
            s_UnscaledDeltaTime = 0f;
            s_FixedTime = 0;
            s_FrameCount = 0;
            s_InFixedStep = false;
            fixedDeltaTime = 0.02f;
            maximumDeltaTime = 1f / 3f;
        }
    }
}
