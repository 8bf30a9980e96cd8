// Stand-in for the Unity engine: Transform (hierarchy and composed world placement) and RectTransform.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space
    {
        World = 0,
        Self = 1
    }

    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_LocalPosition = Vector3.zero;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();

        internal Transform()
        {
        }

        // Moves the hierarchy links and placement of another transform onto this one (used when
        // a GameObject's Transform becomes a RectTransform).
        internal void TakeOver(Transform old)
        {
            m_LocalPosition = old.m_LocalPosition;
            m_LocalRotation = old.m_LocalRotation;
            m_LocalScale = old.m_LocalScale;
            m_Parent = old.m_Parent;
            if (m_Parent != null)
            {
                int index = m_Parent.m_Children.IndexOf(old);
                if (index >= 0) m_Parent.m_Children[index] = this;
            }
            foreach (Transform child in old.m_Children)
            {
                child.m_Parent = this;
                m_Children.Add(child);
            }
            old.m_Children.Clear();
            old.m_Parent = null;
        }

        // ---- Hierarchy ----

        public Transform parent
        {
            get { return m_Parent; }
            set { SetParent(value, true); }
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_Parent != null) t = t.m_Parent;
                return t;
            }
        }

        public int childCount => m_Children.Count;

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count) throw new UnityException("Transform child out of bounds");
            return m_Children[index];
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (m_Destroyed) return;
            if (parent == m_Parent) return;
            if (!ReferenceEquals(parent, null) && parent.m_Destroyed) parent = null;
            for (Transform t = parent; t != null; t = t.m_Parent)
            {
                if (t == this)
                {
                    Debug.LogError("Cannot make a transform a child of itself or of its own children.");
                    return;
                }
            }

            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            GameObject go = gameObject;
            int oldSceneHandle = root.gameObject.m_SceneHandle;
            bool wasPrefab = root.gameObject.m_IsPrefab;

            if (m_Parent != null) m_Parent.m_Children.Remove(this);
            m_Parent = parent;
            if (parent != null)
            {
                parent.m_Children.Add(this);
                // Its scene (or prefab) is now its new root's.
                go.m_IsPrefab = false;
            }
            else
            {
                go.m_SceneHandle = oldSceneHandle;
                go.m_IsPrefab = wasPrefab;
            }

            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 parentScale = parent != null ? parent.lossyScale : Vector3.one;
                m_LocalScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
            }

            Lifecycle.RefreshHierarchy(go);
        }

        static float Divide(float a, float b) => b == 0f ? a : a / b;

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_Parent)
            {
                if (t == parent) return true;
            }
            return false;
        }

        public Transform Find(string n)
        {
            if (n == null) return null;
            string[] parts = n.Split('/');
            Transform current = this;
            foreach (string part in parts)
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform child in current.m_Children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public int GetSiblingIndex() => m_Parent != null ? m_Parent.m_Children.IndexOf(this) : SiblingsOfRoot().IndexOf(gameObject);

        public void SetSiblingIndex(int index)
        {
            // Root transforms return here with no change, unlike Unity, where SetSiblingIndex on a
            // root transform reorders the scene's root objects. GetSiblingIndex for a root still
            // reports its place among the scene roots gathered from GameObject.s_All.
            if (m_Parent == null) return;
            List<Transform> siblings = m_Parent.m_Children;
            siblings.Remove(this);
            index = Math.Max(0, Math.Min(index, siblings.Count));
            siblings.Insert(index, this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        List<GameObject> SiblingsOfRoot()
        {
            List<GameObject> roots = new List<GameObject>();
            int handle = gameObject.m_SceneHandle;
            foreach (GameObject go in GameObject.s_All)
            {
                if (go.transform.m_Parent == null && go.m_SceneHandle == handle) roots.Add(go);
            }
            return roots;
        }

        public IEnumerator GetEnumerator()
        {
            return m_Children.ToArray().GetEnumerator();
        }

        // ---- Local placement ----

        public Vector3 localPosition
        {
            get { return m_LocalPosition; }
            set { m_LocalPosition = value; }
        }

        public Quaternion localRotation
        {
            get { return m_LocalRotation; }
            set { m_LocalRotation = Quaternion.Normalize(value); }
        }

        public Vector3 localScale
        {
            get { return m_LocalScale; }
            set { m_LocalScale = value; }
        }

        public Vector3 localEulerAngles
        {
            get { return m_LocalRotation.eulerAngles; }
            set { m_LocalRotation = Quaternion.Euler(value); }
        }

        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            m_LocalPosition = localPosition;
            this.localRotation = localRotation;
        }

        // ---- World placement, composed through the parents ----

        public Vector3 position
        {
            get { return m_Parent != null ? m_Parent.TransformPoint(m_LocalPosition) : m_LocalPosition; }
            set { m_LocalPosition = m_Parent != null ? m_Parent.InverseTransformPoint(value) : value; }
        }

        public Quaternion rotation
        {
            get { return m_Parent != null ? m_Parent.rotation * m_LocalRotation : m_LocalRotation; }
            set { localRotation = m_Parent != null ? Quaternion.Inverse(m_Parent.rotation) * value : value; }
        }

        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value); }
        }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 scale = m_LocalScale;
                // This multiplies the local scales component by component up the parent chain and
                // ignores every rotation, unlike Unity, which derives lossyScale from the world
                // matrix. For example, take a parent scaled (2, 1, 1) and a child of unit scale
                // turned 90 degrees about z: the child gets (2, 1, 1) here but about (1, 2, 1) in
                // Unity.
                for (Transform t = m_Parent; t != null; t = t.m_Parent) scale = Vector3.Scale(scale, t.m_LocalScale);
                return scale;
            }
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
            set { rotation = Quaternion.LookRotation(value); }
        }

        public Vector3 right
        {
            get { return rotation * Vector3.right; }
            set { rotation = Quaternion.FromToRotation(Vector3.right, value); }
        }

        public Vector3 up
        {
            get { return rotation * Vector3.up; }
            set { rotation = Quaternion.FromToRotation(Vector3.up, value); }
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = m_LocalRotation * Vector3.Scale(m_LocalScale, position) + m_LocalPosition;
            return m_Parent != null ? m_Parent.TransformPoint(p) : p;
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = m_Parent != null ? m_Parent.InverseTransformPoint(position) : position;
            p = Quaternion.Inverse(m_LocalRotation) * (p - m_LocalPosition);
            return new Vector3(Divide(p.x, m_LocalScale.x), Divide(p.y, m_LocalScale.y), Divide(p.z, m_LocalScale.z));
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 v = m_LocalRotation * Vector3.Scale(m_LocalScale, vector);
            return m_Parent != null ? m_Parent.TransformVector(v) : v;
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 v = m_Parent != null ? m_Parent.InverseTransformVector(vector) : vector;
            v = Quaternion.Inverse(m_LocalRotation) * v;
            return new Vector3(Divide(v.x, m_LocalScale.x), Divide(v.y, m_LocalScale.y), Divide(v.z, m_LocalScale.z));
        }

        public void Translate(Vector3 translation) => Translate(translation, Space.Self);

        public void Translate(Vector3 translation, Space relativeTo)
        {
            if (relativeTo == Space.World) position += translation;
            else position += TransformDirection(translation);
        }

        public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);

        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * q;
            else rotation = q * rotation;
        }

        public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(new Vector3(xAngle, yAngle, zAngle), Space.Self);

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo) => Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);

        public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }

        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);

        public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);

        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 direction = worldPosition - position;
            if (direction.sqrMagnitude < 1e-12f) return;
            rotation = Quaternion.LookRotation(direction, worldUp);
        }
    }

    public sealed class RectTransform : Transform
    {
        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        Vector2 m_SizeDelta = new Vector2(100f, 100f);
        Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1
        }

        public enum Edge
        {
            Left = 0,
            Right = 1,
            Top = 2,
            Bottom = 3
        }

        public Vector2 anchorMin
        {
            get { return m_AnchorMin; }
            set
            {
                Vector2 kept = anchoredPosition;
                m_AnchorMin = value;
                anchoredPosition = kept;
            }
        }

        public Vector2 anchorMax
        {
            get { return m_AnchorMax; }
            set
            {
                Vector2 kept = anchoredPosition;
                m_AnchorMax = value;
                anchoredPosition = kept;
            }
        }

        // The point in the parent's rectangle that anchoredPosition is measured from.
        Vector2 AnchorReference()
        {
            RectTransform parentRect = parent as RectTransform;
            if (parentRect == null) return Vector2.zero;
            Rect r = parentRect.rect;
            Vector2 anchor = new Vector2(
                Mathf.LerpUnclamped(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x),
                Mathf.LerpUnclamped(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y));
            return r.min + Vector2.Scale(r.size, anchor);
        }

        // Kept in localPosition, as Unity does, so world placement follows it.
        public Vector2 anchoredPosition
        {
            get
            {
                Vector2 reference = AnchorReference();
                return new Vector2(m_LocalPosition.x - reference.x, m_LocalPosition.y - reference.y);
            }
            set
            {
                Vector2 reference = AnchorReference();
                m_LocalPosition = new Vector3(reference.x + value.x, reference.y + value.y, m_LocalPosition.z);
            }
        }

        public Vector2 sizeDelta
        {
            get { return m_SizeDelta; }
            set { m_SizeDelta = value; }
        }

        public Vector2 pivot
        {
            get { return m_Pivot; }
            set
            {
                Vector2 kept = anchoredPosition;
                m_Pivot = value;
                anchoredPosition = kept;
            }
        }

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot); }
            set
            {
                Vector2 offset = value - offsetMin;
                m_SizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - m_Pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot); }
            set
            {
                Vector2 offset = value - offsetMax;
                m_SizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, m_Pivot);
            }
        }

        Vector2 ParentSize()
        {
            RectTransform parentRect = parent as RectTransform;
            return parentRect != null ? parentRect.rect.size : Vector2.zero;
        }

        /// <summary>The rectangle in local space: its size from the anchors and sizeDelta, placed by the pivot.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentSize(), m_AnchorMax - m_AnchorMin) + m_SizeDelta;
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 parentSize = ParentSize();
            Vector2 delta = m_SizeDelta;
            delta[i] = size - parentSize[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
            m_SizeDelta = delta;
        }

        /// <summary>
        /// A null array, or one with fewer than four elements, throws here when it is indexed,
        /// unlike Unity, which logs an error and returns. The corners are filled bottom-left,
        /// top-left, top-right, bottom-right, as in Unity.
        /// </summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }
}
