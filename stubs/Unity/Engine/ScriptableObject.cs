// Stand-in for the Unity engine: ScriptableObject.
using System;
using System.Reflection;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        bool m_OnEnableCalled;

        public ScriptableObject()
        {
        }

        /// <summary>
        /// For an abstract type this stub throws from Activator.CreateInstance, whereas Unity logs
        /// an error and returns null.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject instance = CreateUninitialized(type);
            instance.RunCreateMessages();
            return instance;
        }

        // Makes the object without its Awake/OnEnable (the loaders fill its fields first).
        internal static ScriptableObject CreateUninitialized(Type type)
        {
            ScriptableObject instance = (ScriptableObject)Activator.CreateInstance(type, true);
            instance.name = string.Empty;
            return instance;
        }

        internal void RunCreateMessages()
        {
            Lifecycle.ScriptInfo info = Lifecycle.Info(GetType());
            Invoke(info.Awake);
            if (!m_Destroyed && !m_OnEnableCalled)
            {
                m_OnEnableCalled = true;
                Invoke(info.OnEnable);
            }
        }

        internal void RunDestroyMessages()
        {
            Lifecycle.ScriptInfo info = Lifecycle.Info(GetType());
            if (m_OnEnableCalled)
            {
                m_OnEnableCalled = false;
                Invoke(info.OnDisable);
            }
            Invoke(info.OnDestroy);
        }

        void Invoke(MethodInfo method)
        {
            if (method == null) return;
            try
            {
                method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
            }
            catch (Exception e)
            {
                Debug.LogException(e, this);
            }
        }
    }
}
