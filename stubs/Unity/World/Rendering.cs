// Stand-in for the Unity engine: UnityEngine.Rendering (shadow and probe modes, blend modes, ambient mode, RenderPipelineManager's camera events).
using System;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1
    }

    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1
    }

    public enum ReflectionProbeUsage
    {
        Off = 0,
        BlendProbes = 1
    }

    public enum BlendMode
    {
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }

    public enum AmbientMode
    {
        Skybox = 0,
        Trilight = 1
    }

    /// <summary>The render context handed to camera events; the stand-in draws nothing with it.</summary>
    public struct ScriptableRenderContext
    {
    }

    /// <summary>The scriptable pipeline's camera events, raised by the player loop's render step.</summary>
    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;

        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        internal static void RaiseBeginCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            Raise(beginCameraRendering, context, camera);
        }

        internal static void RaiseEndCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            Raise(endCameraRendering, context, camera);
        }

        static void Raise(Action<ScriptableRenderContext, Camera> handlers, ScriptableRenderContext context, Camera camera)
        {
            if (handlers == null) return;
            foreach (Action<ScriptableRenderContext, Camera> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(context, camera);
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }
        }
    }
}
