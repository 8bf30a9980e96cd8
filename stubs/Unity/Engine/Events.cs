// Stand-in for the Unity engine: UnityEvent and UnityAction (runtime listeners only).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    [Serializable]
    public abstract class UnityEventBase
    {
        // Listener lists are runtime state: not serialized, so a copy starts with none.
        [NonSerialized] internal List<Delegate> m_Listeners = new List<Delegate>();

        internal void AddDelegate(Delegate call)
        {
            if (call == null) return;
            if (m_Listeners == null) m_Listeners = new List<Delegate>();
            m_Listeners.Add(call);
        }

        internal void RemoveDelegate(Delegate call)
        {
            if (call == null || m_Listeners == null) return;
            for (int i = m_Listeners.Count - 1; i >= 0; i--)
            {
                if (m_Listeners[i].Equals(call)) m_Listeners.RemoveAt(i);
            }
        }

        // Invocation works on a snapshot so listeners may add or remove listeners while running.
        internal Delegate[] Snapshot()
        {
            if (m_Listeners == null || m_Listeners.Count == 0) return Array.Empty<Delegate>();
            return m_Listeners.ToArray();
        }

        public void RemoveAllListeners()
        {
            if (m_Listeners != null) m_Listeners.Clear();
        }

    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddDelegate(call);
        public void RemoveListener(UnityAction call) => RemoveDelegate(call);

        public void Invoke()
        {
            foreach (Delegate d in Snapshot()) ((UnityAction)d)();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddDelegate(call);
        public void RemoveListener(UnityAction<T0> call) => RemoveDelegate(call);

        public void Invoke(T0 arg0)
        {
            foreach (Delegate d in Snapshot()) ((UnityAction<T0>)d)(arg0);
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => AddDelegate(call);
        public void RemoveListener(UnityAction<T0, T1> call) => RemoveDelegate(call);

        public void Invoke(T0 arg0, T1 arg1)
        {
            foreach (Delegate d in Snapshot()) ((UnityAction<T0, T1>)d)(arg0, arg1);
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2> call) => AddDelegate(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => RemoveDelegate(call);

        public void Invoke(T0 arg0, T1 arg1, T2 arg2)
        {
            foreach (Delegate d in Snapshot()) ((UnityAction<T0, T1, T2>)d)(arg0, arg1, arg2);
        }
    }
}
