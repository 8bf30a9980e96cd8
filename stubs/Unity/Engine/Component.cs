// Stand-in for the Unity engine: Component, Behaviour and MonoBehaviour (with coroutines).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        GameObject m_GameObject;

        // Creation order, used to keep message calls stable within one execution order.
        internal long m_Sequence;

        internal void Attach(GameObject owner)
        {
            m_GameObject = owner;
        }

        public GameObject gameObject => m_GameObject;

        public Transform transform => m_GameObject != null ? m_GameObject.transform : null;

        internal override string GetName() => m_GameObject != null ? m_GameObject.name : string.Empty;

        internal override void SetName(string value)
        {
            if (m_GameObject != null) m_GameObject.name = value;
        }

        public string tag
        {
            get { return m_GameObject.tag; }
            set { m_GameObject.tag = value; }
        }

        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        /// <summary>
        /// Called by the player loop each frame, before Update, for engine components that need a
        /// tick (only on an active object, and only while enabled for a Behaviour).
        /// </summary>
        internal virtual void EngineUpdate(float deltaTime)
        {
        }
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value || m_Destroyed) return;
                m_Enabled = value;
                Lifecycle.RefreshComponent(this);
            }
        }

        public bool isActiveAndEnabled => !m_Destroyed && m_Enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        // Script message state, kept by the player loop.
        internal bool m_Awoken;
        internal bool m_Started;
        internal bool m_OnEnableCalled;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutines.Start(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            Coroutines.Stop(this, routine);
        }

        public void StopCoroutine(IEnumerator routine)
        {
            if (routine == null) return;
            Coroutines.Stop(this, routine);
        }

        public void StopAllCoroutines()
        {
            Coroutines.StopAll(this);
        }
    }
}
