// Stand-in for the Unity engine: coroutines and their yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Routine;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal object m_Waiting;
        internal double m_WaitUntil;
        internal bool m_Finished;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Routine = routine;
            m_Stack.Push(routine);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public virtual void Reset()
        {
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double m_WaitUntil = -1;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                // The deadline here is taken from Time.s_UnscaledTime. Unity's version reads
                // Time.realtimeSinceStartup instead.
                if (m_WaitUntil < 0) m_WaitUntil = Time.s_UnscaledTime + waitTime;
                bool waiting = Time.s_UnscaledTime < m_WaitUntil;
                if (!waiting) m_WaitUntil = -1;
                return waiting;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;

        public WaitUntil(Func<bool> predicate)
        {
            m_Predicate = predicate;
        }

        public override bool keepWaiting => !m_Predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;

        public WaitWhile(Func<bool> predicate)
        {
            m_Predicate = predicate;
        }

        public override bool keepWaiting => m_Predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        bool m_IsDone;
        float m_Progress;
        Action<AsyncOperation> m_Completed;

        public bool isDone => m_IsDone;

        public float progress => m_IsDone ? 1f : m_Progress;

        public bool allowSceneActivation { get; set; } = true;

        public int priority { get; set; }

        /// <summary>Raised once done; a handler added after that runs at once.</summary>
        public event Action<AsyncOperation> completed
        {
            add
            {
                if (m_IsDone) value?.Invoke(this);
                else m_Completed += value;
            }
            remove { m_Completed -= value; }
        }

        internal void SetProgress(float value)
        {
            m_Progress = value;
        }

        /// <summary>Marks the operation done and raises completed (call on the loop's thread).</summary>
        internal void Complete()
        {
            if (m_IsDone) return;
            m_IsDone = true;
            m_Progress = 1f;
            Action<AsyncOperation> handlers = m_Completed;
            m_Completed = null;
            if (handlers == null) return;
            try
            {
                handlers(this);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }

    /// <summary>The scheduler behind MonoBehaviour.StartCoroutine, stepped by the PlayerLoop.</summary>
    internal static class Coroutines
    {
        static readonly List<Coroutine> s_Running = new List<Coroutine>();

        internal enum Phase
        {
            Update,
            FixedUpdate,
            EndOfFrame
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(owner, routine);
            s_Running.Add(coroutine);
            // The body runs at once up to its first yield, as in Unity.
            Advance(coroutine);
            return coroutine;
        }

        internal static void Stop(MonoBehaviour owner, Coroutine coroutine)
        {
            if (coroutine.m_Owner == owner) Finish(coroutine);
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine c in s_Running.ToArray())
            {
                if (c.m_Owner == owner && c.m_Routine == routine) Finish(c);
            }
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in s_Running.ToArray())
            {
                if (ReferenceEquals(c.m_Owner, owner)) Finish(c);
            }
        }

        internal static void Clear()
        {
            foreach (Coroutine c in s_Running) c.m_Finished = true;
            s_Running.Clear();
        }

        static void Finish(Coroutine c)
        {
            c.m_Finished = true;
            c.m_Stack.Clear();
            c.m_Waiting = null;
            s_Running.Remove(c);
        }

        /// <summary>Resumes every coroutine whose wait is over in this phase of the frame.</summary>
        internal static void Step(Phase phase)
        {
            foreach (Coroutine c in s_Running.ToArray())
            {
                if (c.m_Finished) continue;
                if (ReferenceEquals(c.m_Owner, null) || c.m_Owner.m_Destroyed || !c.m_Owner.gameObject.activeInHierarchy)
                {
                    Finish(c);
                    continue;
                }
                if (!Ready(c, phase)) continue;
                c.m_Waiting = null;
                Advance(c);
            }
        }

        static bool Ready(Coroutine c, Phase phase)
        {
            object waiting = c.m_Waiting;
            if (waiting is WaitForEndOfFrame) return phase == Phase.EndOfFrame;
            if (waiting is WaitForFixedUpdate) return phase == Phase.FixedUpdate;
            if (phase != Phase.Update) return false;
            if (waiting == null) return true;
            if (waiting is WaitForSeconds) return Time.s_Time >= c.m_WaitUntil;
            if (waiting is Coroutine inner) return inner.m_Finished;
            if (waiting is AsyncOperation operation) return operation.isDone;
            return true;
        }

        // Runs the coroutine until it yields something to wait for, or ends.
        static void Advance(Coroutine c)
        {
            while (!c.m_Finished && c.m_Stack.Count > 0)
            {
                IEnumerator top = c.m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, c.m_Owner);
                    Finish(c);
                    return;
                }
                if (c.m_Finished) return;
                if (!moved)
                {
                    c.m_Stack.Pop();
                    continue;
                }
                object yielded = top.Current;
                if (yielded is IEnumerator nested)
                {
                    // A nested routine (a CustomYieldInstruction too) runs inside this one.
                    c.m_Stack.Push(nested);
                    continue;
                }
                if (yielded is WaitForSeconds seconds)
                {
                    c.m_WaitUntil = Time.s_Time + seconds.m_Seconds;
                }
                c.m_Waiting = yielded;
                return;
            }
            if (!c.m_Finished) Finish(c);
        }

    }
}
