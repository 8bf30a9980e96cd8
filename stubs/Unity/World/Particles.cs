// Stand-in for the Unity engine: ParticleSystem with its main, emission and shape modules; it emits nothing, play state and time are kept.
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }

    public enum ParticleSystemCullingMode
    {
        Automatic = 0,
        PauseAndCatchup = 1,
        AlwaysSimulate = 3
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Box = 5,
        SkinnedMeshRenderer = 14
    }

    public enum ParticleSystemMeshShapeType
    {
        Vertex = 0,
        Triangle = 2
    }

    /// <summary>
    /// Playing runs the system's time each frame (scaled time). A system that does not loop stops
    /// once its time reaches its duration; no particle is ever alive, so particleCount is 0.
    /// Play and Stop with children reach every ParticleSystem below.
    /// </summary>
    public sealed class ParticleSystem : Component
    {
        bool m_Playing;
        bool m_Paused;
        float m_Time;

        // Module settings, held on the system; the module structs read and write them.
        bool m_Loop = true;
        float m_Duration = 5f;
        MinMaxCurve m_StartSize = new MinMaxCurve(1f);
        MinMaxGradient m_StartColor = new MinMaxGradient(Color.white);
        ParticleSystemCullingMode m_CullingMode = ParticleSystemCullingMode.Automatic;
        MinMaxCurve m_RateOverTime = new MinMaxCurve(10f);
        bool m_ShapeEnabled = true;
        ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Sphere;
        SkinnedMeshRenderer m_ShapeSkin;
        ParticleSystemMeshShapeType m_MeshShapeType = ParticleSystemMeshShapeType.Vertex;
        float m_NormalOffset;
        Vector3 m_ShapePosition = Vector3.zero;
        Vector3 m_ShapeScale = Vector3.one;

        public struct MinMaxCurve
        {
            internal float m_Min;
            internal float m_Max;

            public MinMaxCurve(float constant)
            {
                m_Min = constant;
                m_Max = constant;
            }

            public MinMaxCurve(float min, float max)
            {
                m_Min = min;
                m_Max = max;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            internal Color m_Color;

            public MinMaxGradient(Color color)
            {
                m_Color = color;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct MainModule
        {
            internal ParticleSystem m_System;

            public bool loop
            {
                get { return m_System.m_Loop; }
                set { m_System.m_Loop = value; }
            }

            public float duration
            {
                get { return m_System.m_Duration; }
                set { m_System.m_Duration = value; }
            }

            public MinMaxCurve startSize
            {
                get { return m_System.m_StartSize; }
                set { m_System.m_StartSize = value; }
            }

            public MinMaxGradient startColor
            {
                get { return m_System.m_StartColor; }
                set { m_System.m_StartColor = value; }
            }

            public ParticleSystemCullingMode cullingMode
            {
                get { return m_System.m_CullingMode; }
                set { m_System.m_CullingMode = value; }
            }
        }

        public struct EmissionModule
        {
            internal ParticleSystem m_System;

            public MinMaxCurve rateOverTime
            {
                get { return m_System.m_RateOverTime; }
                set { m_System.m_RateOverTime = value; }
            }
        }

        public struct ShapeModule
        {
            internal ParticleSystem m_System;

            public bool enabled
            {
                get { return m_System.m_ShapeEnabled; }
                set { m_System.m_ShapeEnabled = value; }
            }

            public ParticleSystemShapeType shapeType
            {
                get { return m_System.m_ShapeType; }
                set { m_System.m_ShapeType = value; }
            }

            public SkinnedMeshRenderer skinnedMeshRenderer
            {
                get { return m_System.m_ShapeSkin; }
                set { m_System.m_ShapeSkin = value; }
            }

            public ParticleSystemMeshShapeType meshShapeType
            {
                get { return m_System.m_MeshShapeType; }
                set { m_System.m_MeshShapeType = value; }
            }

            public float normalOffset
            {
                get { return m_System.m_NormalOffset; }
                set { m_System.m_NormalOffset = value; }
            }

            public Vector3 position
            {
                get { return m_System.m_ShapePosition; }
                set { m_System.m_ShapePosition = value; }
            }

            public Vector3 scale
            {
                get { return m_System.m_ShapeScale; }
                set { m_System.m_ShapeScale = value; }
            }
        }

        public MainModule main => new MainModule { m_System = this };

        public EmissionModule emission => new EmissionModule { m_System = this };

        public ShapeModule shape => new ShapeModule { m_System = this };

        public bool isPlaying => m_Playing;

        public float time => m_Time;

        /// <summary>
        /// Always 0 here, as nothing is emitted or simulated; Unity counts the particles currently
        /// alive.
        /// </summary>
        public int particleCount => 0;

        public void Play()
        {
            Play(true);
        }

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem system in Affected(withChildren))
            {
                if (!system.m_Playing && !system.m_Paused) system.m_Time = 0f;
                system.m_Playing = true;
                system.m_Paused = false;
            }
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem system in Affected(withChildren))
            {
                system.m_Playing = false;
                system.m_Paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) system.m_Time = 0f;
            }
        }

        /// <summary>Particles are not simulated, so nothing is emitted.</summary>
        public void Emit(int count)
        {
        }

        /// <summary>True while this system (or, with children, any below it) plays or is paused before its end.</summary>
        public bool IsAlive(bool withChildren)
        {
            foreach (ParticleSystem system in Affected(withChildren))
            {
                // A stopped system counts as dead at once here, whereas in Unity particles already
                // emitted keep it alive until they expire.
                if (system.m_Playing || system.m_Paused) return true;
            }
            return false;
        }

        /// <summary>
        /// Advances the systems' time by t seconds (from the start when restart is set), then
        /// leaves them paused, as Unity does.
        /// </summary>
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            foreach (ParticleSystem system in Affected(withChildren))
            {
                if (restart) system.m_Time = 0f;
                system.m_Playing = true;
                // The fixedTimeStep argument is ignored and all of t is one step, where Unity
                // splits it into fixed steps when the flag is set.
                system.EngineUpdate(t);
                system.m_Paused = system.m_Playing;
                system.m_Playing = false;
            }
        }

        ParticleSystem[] Affected(bool withChildren)
        {
            if (!withChildren) return new[] { this };
            return GetComponentsInChildren<ParticleSystem>(true);
        }

        internal override void EngineUpdate(float deltaTime)
        {
            if (!m_Playing) return;
            // Only the clock runs here; Unity would also emit and move particles, and apply the
            // culling mode, in this step.
            m_Time += deltaTime;
            if (m_Loop && m_Duration > 0f && m_Time >= m_Duration) m_Time %= m_Duration;
            if (!m_Loop && m_Time >= m_Duration)
            {
                m_Time = m_Duration;
                m_Playing = false;
            }
        }
    }
}
