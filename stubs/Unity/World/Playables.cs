// Stand-in for the Unity engine: UnityEngine.Playables (PlayableGraph) and UnityEngine.Animations (clip playable and animation output), held without evaluation.
namespace UnityEngine.Playables
{
    /// <summary>
    /// PlayableGraph copies share one handle, so Destroy through any copy invalidates them all; the
    /// clip playable and output only store what they are given.
    /// </summary>
    public enum DirectorUpdateMode
    {
        GameTime = 1,
        Manual = 3
    }

    /// <summary>A graph handle: valid from Create until Destroy. Evaluating it changes nothing here.</summary>
    public struct PlayableGraph
    {
        sealed class Handle
        {
            public bool Destroyed;
            public bool Playing;
            public DirectorUpdateMode UpdateMode = DirectorUpdateMode.GameTime;
        }

        Handle m_Handle;

        public static PlayableGraph Create(string name)
        {
            return new PlayableGraph { m_Handle = new Handle() };
        }

        public bool IsValid() => m_Handle != null && !m_Handle.Destroyed;

        public void SetTimeUpdateMode(DirectorUpdateMode value)
        {
            if (IsValid()) m_Handle.UpdateMode = value;
        }

        public void Play()
        {
            if (IsValid()) m_Handle.Playing = true;
        }

        /// <summary>
        /// Empty here, while Unity's Evaluate processes the graph and writes its outputs.
        /// </summary>
        public void Evaluate()
        {
        }

        public void Destroy()
        {
            if (m_Handle != null) m_Handle.Destroyed = true;
        }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    /// <summary>A clip placed in a graph, with its local time.</summary>
    public struct AnimationClipPlayable
    {
        sealed class State
        {
            public AnimationClip Clip;
            public double Time;
            public bool FootIK;
            public bool PlayableIK = true;
        }

        State m_State;

        /// <summary>
        /// The graph argument is ignored; Unity adds the playable to that graph.
        /// </summary>
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            return new AnimationClipPlayable { m_State = new State { Clip = clip } };
        }

        public void SetTime(double value)
        {
            if (m_State != null) m_State.Time = value;
        }

        public void SetApplyFootIK(bool value)
        {
            if (m_State != null) m_State.FootIK = value;
        }

        public void SetApplyPlayableIK(bool value)
        {
            if (m_State != null) m_State.PlayableIK = value;
        }
    }

    /// <summary>A graph output that would write into an Animator.</summary>
    public struct AnimationPlayableOutput
    {
        Animator m_Target;
        AnimationClipPlayable m_Source;

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            return new AnimationPlayableOutput { m_Target = target };
        }

        public void SetSourcePlayable(AnimationClipPlayable value)
        {
            m_Source = value;
        }
    }
}
