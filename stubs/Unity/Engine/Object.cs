// Stand-in for the Unity engine: UnityEngine.Object (identity, null semantics, Instantiate, Destroy, Find).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1
    }

    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }

    /// <summary>Unity 6 object identity: a value naming one object.</summary>
    [Serializable]
    public struct EntityId : IEquatable<EntityId>
    {
        [SerializeField] private int m_Id;

        internal EntityId(int id)
        {
            m_Id = id;
        }

        public bool Equals(EntityId other) => m_Id == other.m_Id;
        public override bool Equals(object obj) => obj is EntityId other && Equals(other);
        public override int GetHashCode() => m_Id;
        public static bool operator ==(EntityId a, EntityId b) => a.m_Id == b.m_Id;
        public static bool operator !=(EntityId a, EntityId b) => a.m_Id != b.m_Id;
        public override string ToString() => m_Id.ToString();
    }

    public class Object
    {
        static int s_NextInstanceId;

        int m_InstanceID;
        string m_Name = string.Empty;

        // Set once the object is destroyed: from then on it compares equal to null.
        internal bool m_Destroyed;

        public Object()
        {
            m_InstanceID = ++s_NextInstanceId;
        }

        internal void AssignNewInstanceId()
        {
            m_InstanceID = ++s_NextInstanceId;
        }

        public string name
        {
            get { return GetName(); }
            set { SetName(value); }
        }

        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string value) => m_Name = value ?? string.Empty;

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;

        public EntityId GetEntityId() => new EntityId(m_InstanceID);

        public override int GetHashCode() => m_InstanceID;

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return CompareBaseObjects(this, other as Object);
        }

        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool IsNullOrDestroyed(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;

        static bool CompareBaseObjects(Object lhs, Object rhs)
        {
            bool lhsNull = IsNullOrDestroyed(lhs);
            bool rhsNull = IsNullOrDestroyed(rhs);
            if (lhsNull && rhsNull) return true;
            if (lhsNull || rhsNull) return false;
            return ReferenceEquals(lhs, rhs);
        }

        public static implicit operator bool(Object exists) => !IsNullOrDestroyed(exists);
        public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);
        public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);

        // ---- Instantiate ----

        public static Object Instantiate(Object original)
        {
            return ObjectCloner.Instantiate(original, null, false, null, null);
        }

        public static Object Instantiate(Object original, Transform parent)
        {
            return ObjectCloner.Instantiate(original, parent, false, null, null);
        }

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
        {
            return ObjectCloner.Instantiate(original, parent, instantiateInWorldSpace, null, null);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            return ObjectCloner.Instantiate(original, null, true, position, rotation);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            return ObjectCloner.Instantiate(original, parent, true, position, rotation);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)ObjectCloner.Instantiate(original, null, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)ObjectCloner.Instantiate(original, parent, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)ObjectCloner.Instantiate(original, parent, worldPositionStays, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)ObjectCloner.Instantiate(original, null, true, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)ObjectCloner.Instantiate(original, parent, true, position, rotation);
        }

        // ---- Destroy ----

        /// <summary>Destroys the object at the end of the frame (or after t seconds of scaled time).</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsNullOrDestroyed(obj)) return;
            Lifecycle.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            // allowDestroyingAssets is ignored and any object is destroyed, whereas Unity refuses
            // to destroy an asset unless it is true.
            if (IsNullOrDestroyed(obj)) return;
            Lifecycle.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (IsNullOrDestroyed(target)) return;
            GameObject go = target as GameObject;
            if (go == null && target is Component component) go = component.gameObject;
            if (go == null) return;
            GameObject root = go.transform.root.gameObject;
            root.MoveToScene(SceneManagement.SceneManager.DontDestroyOnLoadHandle);
        }

        // ---- Find ----

        public static T FindAnyObjectByType<T>() where T : Object
        {
            return FindAnyObjectByType<T>(FindObjectsInactive.Exclude);
        }

        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            List<T> found = Lifecycle.FindAll<T>(findObjectsInactive == FindObjectsInactive.Include, true);
            return found.Count > 0 ? found[0] : null;
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            // Gives the same result as FindAnyObjectByType, the first match in list order, whereas
            // Unity's FindFirstObjectByType picks the match with the lowest instance ID.
            return FindAnyObjectByType<T>(FindObjectsInactive.Exclude);
        }

        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            return FindAnyObjectByType<T>(findObjectsInactive);
        }

        public static T[] FindObjectsByType<T>() where T : Object
        {
            return Lifecycle.FindAll<T>(false, false).ToArray();
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            // sortMode is ignored, so results come in list order even for InstanceID, whereas
            // Unity then sorts them by instance ID.
            return Lifecycle.FindAll<T>(false, false).ToArray();
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            return Lifecycle.FindAll<T>(findObjectsInactive == FindObjectsInactive.Include, false).ToArray();
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            return Lifecycle.FindAll<T>(findObjectsInactive == FindObjectsInactive.Include, false).ToArray();
        }
    }
}
