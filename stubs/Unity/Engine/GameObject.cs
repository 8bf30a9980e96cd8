// Stand-in for the Unity engine: GameObject (components, active state, tag, layer, scene).
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5
    }

    public sealed class GameObject : Object
    {
        // Every live GameObject, in creation order (roots and children alike).
        internal static readonly List<GameObject> s_All = new List<GameObject>();

        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        string m_Tag = "Untagged";
        int m_Layer;

        // Scene of a root object; children take their root's scene.
        internal int m_SceneHandle;

        // True for a prefab held by the host outside every scene, and for a copy being built by
        // Instantiate: such an object is never active in the hierarchy, so no script message runs.
        internal bool m_IsPrefab;
        internal bool m_UnderConstruction;

        public GameObject() : this("New Game Object", null)
        {
        }

        public GameObject(string name) : this(name, null)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = false;
            if (components != null)
            {
                foreach (Type t in components)
                {
                    if (t == typeof(RectTransform)) rect = true;
                }
            }
            m_Transform = rect ? new RectTransform() : new Transform();
            m_Transform.Attach(this);
            m_Components.Add(m_Transform);
            m_SceneHandle = SceneManager.ActiveSceneHandle;
            s_All.Add(this);
            if (components != null)
            {
                foreach (Type t in components)
                {
                    if (t == typeof(Transform) || t == typeof(RectTransform)) continue;
                    AddComponent(t);
                }
            }
        }

        public GameObject gameObject => this;

        public Transform transform => m_Transform;

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed || !m_ActiveSelf || m_IsPrefab || m_UnderConstruction) return false;
                Transform parent = m_Transform.parent;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (m_Destroyed || m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            Lifecycle.RefreshHierarchy(this);
        }

        public string tag
        {
            get { return m_Tag; }
            // Any string is kept here, and null or empty becomes "Untagged"; Unity instead throws
            // when given a tag missing from the project's tag list.
            set { m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        }

        public bool CompareTag(string tag) => m_Tag == tag;

        public int layer
        {
            get { return m_Layer; }
            // Any int is stored here; Unity accepts only layers 0 to 31 and logs an error for any
            // other value.
            set { m_Layer = value; }
        }

        public Scene scene
        {
            get
            {
                if (m_Destroyed) return default;
                GameObject root = m_Transform.root.gameObject;
                if (root.m_IsPrefab) return default;
                return new Scene(root.m_SceneHandle);
            }
        }

        internal void MoveToScene(int handle)
        {
            m_SceneHandle = handle;
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject go in s_All.ToArray())
            {
                // Matches the whole name only; Unity's Find treats a name containing '/' as a path
                // down the hierarchy, which this stub does not.
                if (go.name == name && go.activeInHierarchy) return go;
            }
            return null;
        }

        /// <summary>A primitive's object: mesh filter, renderer and its collider (no mesh data: art is missing).</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            // Only Cube, Capsule and Cylinder get a collider here; in Unity a Sphere also gets a
            // SphereCollider, and a Plane or Quad gets a MeshCollider.
            switch (type)
            {
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
            }
            return go;
        }

        // ---- Components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed) return null;
            if (componentType == typeof(Transform)) return null;
            if (componentType == typeof(RectTransform))
            {
                if (m_Transform is RectTransform existing) return existing;
                return ReplaceTransformWithRectTransform();
            }
            if (componentType.IsAbstract)
            {
                Debug.LogError("Cannot add component of abstract type " + componentType.Name);
                return null;
            }
            if (Attribute.IsDefined(componentType, typeof(DisallowMultipleComponent), true) && GetComponent(componentType) != null)
            {
                Debug.LogWarning("Cannot add " + componentType.Name + " to " + name + ": it already has one and disallows multiple.");
                return null;
            }
            foreach (RequireComponent require in (RequireComponent[])Attribute.GetCustomAttributes(componentType, typeof(RequireComponent), true))
            {
                AddRequired(require.m_Type0);
                AddRequired(require.m_Type1);
                AddRequired(require.m_Type2);
            }
            Component component = AddComponentInternal(componentType);
            Lifecycle.RefreshComponent(component);
            return component;
        }

        void AddRequired(Type type)
        {
            if (type == null || type.IsAbstract || type.IsInterface) return;
            if (GetComponent(type) != null) return;
            AddComponent(type);
        }

        // Creates and attaches the component; no script message runs here.
        internal Component AddComponentInternal(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.Attach(this);
            m_Components.Add(component);
            Lifecycle.Register(component);
            return component;
        }

        RectTransform ReplaceTransformWithRectTransform()
        {
            Transform old = m_Transform;
            RectTransform rect = new RectTransform();
            rect.Attach(this);
            rect.TakeOver(old);
            m_Transform = rect;
            m_Components[0] = rect;
            old.m_Destroyed = true;
            return rect;
        }

        internal void RemoveComponent(Component component)
        {
            m_Components.Remove(component);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            // A destroyed object gives null here; in Unity, calling GetComponent on a destroyed
            // GameObject throws MissingReferenceException.
            if (m_Destroyed) return null;
            foreach (Component c in m_Components)
            {
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            List<T> result = new List<T>();
            CollectComponents(result);
            return result.ToArray();
        }

        internal void CollectComponents<T>(List<T> result)
        {
            if (m_Destroyed) return;
            foreach (Component c in m_Components)
            {
                if (!c.m_Destroyed && c is T t) result.Add(t);
            }
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (m_Destroyed) return default;
            if (includeInactive || activeInHierarchy)
            {
                T own = GetComponent<T>();
                if (own != null) return own;
            }
            foreach (Transform child in m_Transform.m_Children)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> result = new List<T>();
            CollectInChildren(result, includeInactive);
            return result.ToArray();
        }

        internal void CollectInChildren<T>(List<T> result, bool includeInactive)
        {
            if (m_Destroyed) return;
            if (includeInactive || activeInHierarchy) CollectComponents(result);
            foreach (Transform child in m_Transform.m_Children)
            {
                child.gameObject.CollectInChildren(result, includeInactive);
            }
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            Transform current = m_Transform;
            while (current != null)
            {
                GameObject go = current.gameObject;
                if (includeInactive || go.activeInHierarchy)
                {
                    T found = go.GetComponent<T>();
                    if (found != null) return found;
                }
                current = current.parent;
            }
            return default;
        }

    }
}
