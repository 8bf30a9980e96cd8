// Stand-in for the Unity engine: Light, RenderSettings and Terrain, holding what is set.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType
    {
        Point = 2
    }

    public enum LightShadows
    {
        None = 0
    }

    public enum FogMode
    {
        Linear = 1,
        ExponentialSquared = 3
    }

    /// <summary>
    /// Only holds its settings; nothing is lit here, unlike Unity, where these values drive
    /// rendering.
    /// </summary>
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;

        public float range { get; set; } = 10f;

        public float intensity { get; set; } = 1f;

        public int cullingMask { get; set; } = -1;

        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    /// <summary>The scene's lighting and fog settings.</summary>
    public static class RenderSettings
    {
        public static Light sun { get; set; }

        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;

        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);

        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);

        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);

        public static bool fog { get; set; }

        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);

        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;

        public static float fogDensity { get; set; } = 0.01f;

        public static float fogStartDistance { get; set; }

        public static float fogEndDistance { get; set; } = 300f;
    }

    /// <summary>A terrain's draw flags; the stand-in has no terrain data.</summary>
    public sealed class Terrain : Behaviour
    {
        public bool drawHeightmap { get; set; } = true;

        public bool drawTreesAndFoliage { get; set; } = true;
    }
}
