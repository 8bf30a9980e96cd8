// Stand-in for the Unity engine: Animator with its state and timing, RuntimeAnimatorController, AnimationClip, AnimationCurve, Keyframe and the legacy Animation component.
using System;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0,
        CullUpdateTransforms = 1,
        CullCompletely = 2
    }

    public enum AnimatorUpdateMode
    {
        Normal = 0,
        UnscaledTime = 2
    }

    public enum HumanBodyBones
    {
        Hips = 0,
        LeftFoot = 5,
        RightFoot = 6
    }

    public sealed class AnimationClip : Object
    {
        AnimationClip()
        {
        }

        public float length { get; private set; }
    }

    public class RuntimeAnimatorController : Object
    {
        AnimationClip[] m_Clips = new AnimationClip[0];

        /// <summary>
        /// m_Clips is never filled, so this always returns an empty array, while Unity lists the
        /// clips the controller uses. As a result, FindClip finds nothing, HasState is always
        /// false, and every state counts as one second long.
        /// </summary>
        public AnimationClip[] animationClips => (AnimationClip[])m_Clips.Clone();
    }

    public struct AnimatorStateInfo
    {
        internal int m_ShortNameHash;
        internal float m_NormalizedTime;

        public int shortNameHash => m_ShortNameHash;

        public float normalizedTime => m_NormalizedTime;

        /// <summary>True for the state's short name or its "Base Layer." full path.</summary>
        public bool IsName(string name)
        {
            if (name == null) return false;
            int hash = Animator.StringToHash(name);
            if (hash == m_ShortNameHash) return true;
            int dot = name.LastIndexOf('.');
            return dot >= 0 && Animator.StringToHash(name.Substring(dot + 1)) == m_ShortNameHash;
        }
    }

    public struct AnimatorTransitionInfo
    {
        internal float m_NormalizedTime;

        public float normalizedTime => m_NormalizedTime;
    }

    /// <summary>
    /// Keeps the playing state (by name hash), its time and any cross-fade in progress. Time runs
    /// each frame while enabled (scaled, or unscaled in UnscaledTime mode) times speed, or by
    /// Update(dt). A state's length is its clip's when the controller has a clip of that name,
    /// else one second. The stand-in loads no controller assets, so a state exists only where
    /// the controller names a clip for it. There is no avatar: no bones, not human.
    /// </summary>
    public sealed class Animator : Behaviour
    {
        int m_State;
        float m_StateTime;
        int m_Next;
        float m_NextTime;
        bool m_InTransition;
        float m_TransitionDuration;
        float m_TransitionElapsed;

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public float speed { get; set; } = 1f;

        public bool applyRootMotion { get; set; }

        public bool fireEvents { get; set; } = true;

        public bool keepAnimatorStateOnDisable { get; set; }

        public bool writeDefaultValuesOnDisable { get; set; }

        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.AlwaysAnimate;

        public AnimatorUpdateMode updateMode { get; set; } = AnimatorUpdateMode.Normal;

        /// <summary>
        /// This is always false and GetBoneTransform always returns null, while Unity returns true
        /// and the bone's transform for an animator with a humanoid avatar.
        /// </summary>
        public bool isHuman => false;

        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;

        /// <summary>Unity's name hash: the CRC-32 of the UTF-8 name.</summary>
        public static int StringToHash(string name)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(name ?? string.Empty);
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in bytes)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++) crc = (crc & 1u) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return unchecked((int)~crc);
        }

        public bool HasState(int layerIndex, int stateID)
        {
            if (layerIndex != 0) return false;
            return FindClip(stateID) != null;
        }

        AnimationClip FindClip(int hash)
        {
            if (runtimeAnimatorController == null) return null;
            foreach (AnimationClip clip in runtimeAnimatorController.animationClips)
            {
                if (clip != null && StringToHash(clip.name) == hash) return clip;
            }
            return null;
        }

        float StateLength(int hash)
        {
            AnimationClip clip = FindClip(hash);
            return clip != null && clip.length > 0f ? clip.length : 1f;
        }

        public void Play(int stateNameHash)
        {
            Play(stateNameHash, 0, 0f);
        }

        /// <summary>
        /// The layer argument is ignored and one state is kept for all layers, while Unity plays
        /// the state on the given layer.
        /// </summary>
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            m_State = stateNameHash;
            m_StateTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime * StateLength(stateNameHash);
            m_InTransition = false;
        }

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration)
        {
            CrossFadeInFixedTime(StringToHash(stateName), fixedTransitionDuration, 0, 0f);
        }

        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration)
        {
            CrossFadeInFixedTime(stateHashName, fixedTransitionDuration, 0, 0f);
        }

        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer, float fixedTimeOffset)
        {
            if (fixedTransitionDuration <= 0f)
            {
                m_State = stateHashName;
                m_StateTime = fixedTimeOffset;
                m_InTransition = false;
                return;
            }
            m_Next = stateHashName;
            m_NextTime = fixedTimeOffset;
            m_TransitionDuration = fixedTransitionDuration;
            m_TransitionElapsed = 0f;
            m_InTransition = true;
        }

        /// <summary>
        /// The body is empty, so the trigger is dropped and no transition follows, while Unity sets
        /// the trigger parameter that the controller's transitions read.
        /// </summary>
        public void SetTrigger(string name)
        {
        }

        public void Rebind()
        {
            m_State = 0;
            m_StateTime = 0f;
            m_InTransition = false;
        }

        public bool IsInTransition(int layerIndex) => layerIndex == 0 && m_InTransition;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            return new AnimatorStateInfo { m_ShortNameHash = m_State, m_NormalizedTime = m_StateTime / StateLength(m_State) };
        }

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex)
        {
            if (!m_InTransition) return default;
            return new AnimatorStateInfo { m_ShortNameHash = m_Next, m_NormalizedTime = m_NextTime / StateLength(m_Next) };
        }

        public AnimatorTransitionInfo GetAnimatorTransitionInfo(int layerIndex)
        {
            if (!m_InTransition) return default;
            return new AnimatorTransitionInfo { m_NormalizedTime = m_TransitionElapsed / m_TransitionDuration };
        }

        /// <summary>Advances the animator by deltaTime seconds (times speed).</summary>
        public void Update(float deltaTime)
        {
            Advance(deltaTime * speed);
        }

        void Advance(float seconds)
        {
            if (seconds <= 0f) return;
            m_StateTime += seconds;
            if (!m_InTransition) return;
            m_NextTime += seconds;
            m_TransitionElapsed += seconds;
            if (m_TransitionElapsed >= m_TransitionDuration)
            {
                m_State = m_Next;
                m_StateTime = m_NextTime;
                m_InTransition = false;
            }
        }

        /// <summary>
        /// cullingMode is never read, so the animator advances even with CullCompletely, while
        /// Unity stops updating such an animator while none of its renderers is visible.
        /// </summary>
        internal override void EngineUpdate(float deltaTime)
        {
            float step = updateMode == AnimatorUpdateMode.UnscaledTime ? Time.unscaledDeltaTime : deltaTime;
            Advance(step * speed);
        }
    }

    /// <summary>The legacy animation component; it plays nothing here.</summary>
    public sealed class Animation : Behaviour
    {
    }

    [Serializable]
    public struct Keyframe
    {
        [SerializeField] internal float m_Time;
        [SerializeField] internal float m_Value;

        public Keyframe(float time, float value)
        {
            m_Time = time;
            m_Value = value;
        }
    }

    /// <summary>A curve through its keys; Evaluate interpolates linearly between them and holds the ends.</summary>
    [Serializable]
    public class AnimationCurve
    {
        [SerializeField] Keyframe[] m_Keys;

        // For the engine's serializer and copies.
        public AnimationCurve()
        {
            m_Keys = new Keyframe[0];
        }

        public AnimationCurve(params Keyframe[] keys)
        {
            m_Keys = keys != null ? (Keyframe[])keys.Clone() : new Keyframe[0];
            Array.Sort(m_Keys, (a, b) => a.m_Time.CompareTo(b.m_Time));
        }

        /// <summary>
        /// Unity interpolates between keys along a cubic Hermite curve built from each key's
        /// tangents. These keys carry no tangents, so values between keys differ from Unity's
        /// except where its curve is a straight line.
        /// </summary>
        public float Evaluate(float time)
        {
            if (m_Keys == null || m_Keys.Length == 0) return 0f;
            if (time <= m_Keys[0].m_Time) return m_Keys[0].m_Value;
            Keyframe last = m_Keys[m_Keys.Length - 1];
            if (time >= last.m_Time) return last.m_Value;
            for (int i = 1; i < m_Keys.Length; i++)
            {
                Keyframe a = m_Keys[i - 1];
                Keyframe b = m_Keys[i];
                if (time > b.m_Time) continue;
                float span = b.m_Time - a.m_Time;
                if (span <= 0f) return b.m_Value;
                return Mathf.Lerp(a.m_Value, b.m_Value, (time - a.m_Time) / span);
            }
            return last.m_Value;
        }
    }
}
