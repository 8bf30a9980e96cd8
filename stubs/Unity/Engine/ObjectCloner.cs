// Stand-in for the Unity engine: Instantiate's copy of an object tree and its serialized fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class ObjectCloner
    {
        const int MaxDepth = 10;

        static readonly MethodInfo s_MemberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static Object Instantiate(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (ReferenceEquals(original, null) || original.m_Destroyed)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            if (original is ScriptableObject so) return CloneScriptableObject(so);

            GameObject source = original as GameObject;
            if (source == null && original is Component component) source = component.gameObject;
            if (source == null) return CloneOther(original);

            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject clone = CloneTree(source, map);
            clone.m_UnderConstruction = true;
            clone.name = source.name + "(Clone)";

            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component from) CopyComponent(from, (Component)pair.Value, map);
            }

            Transform cloneTransform = clone.transform;
            Transform sourceTransform = source.transform;
            if (position.HasValue)
            {
                if (parent != null) cloneTransform.SetParent(parent, false);
                cloneTransform.position = position.Value;
                cloneTransform.rotation = rotation ?? Quaternion.identity;
            }
            else if (parent != null)
            {
                if (worldSpace)
                {
                    cloneTransform.m_LocalPosition = sourceTransform.position;
                    cloneTransform.m_LocalRotation = sourceTransform.rotation;
                    cloneTransform.m_LocalScale = sourceTransform.lossyScale;
                    cloneTransform.SetParent(parent, true);
                }
                else
                {
                    cloneTransform.SetParent(parent, false);
                }
            }
            else
            {
                cloneTransform.m_LocalPosition = sourceTransform.position;
                cloneTransform.m_LocalRotation = sourceTransform.rotation;
                cloneTransform.m_LocalScale = sourceTransform.lossyScale;
            }

            clone.m_UnderConstruction = false;
            Lifecycle.RefreshHierarchy(clone);
            return map[original];
        }

        // Builds the copy's objects and components (no messages run: the root is under construction).
        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            Type[] transformType = source.transform is RectTransform ? new[] { typeof(RectTransform) } : null;
            GameObject clone = new GameObject(source.name, transformType);
            clone.m_UnderConstruction = true;
            clone.m_ActiveSelf = source.m_ActiveSelf;
            clone.tag = source.tag;
            clone.layer = source.layer;
            clone.hideFlags = source.hideFlags;
            map[source] = clone;
            map[source.transform] = clone.transform;

            foreach (Component c in source.m_Components)
            {
                if (c.m_Destroyed || c is Transform) continue;
                map[c] = clone.AddComponentInternal(c.GetType());
            }

            foreach (Transform child in source.transform.m_Children)
            {
                if (child.gameObject.m_Destroyed) continue;
                GameObject childClone = CloneTree(child.gameObject, map);
                childClone.transform.m_Parent = clone.transform;
                clone.transform.m_Children.Add(childClone.transform);
                childClone.m_UnderConstruction = false;
            }
            return clone;
        }

        static void CopyComponent(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Transform fromTransform)
            {
                Transform toTransform = (Transform)to;
                toTransform.m_LocalPosition = fromTransform.m_LocalPosition;
                toTransform.m_LocalRotation = fromTransform.m_LocalRotation;
                toTransform.m_LocalScale = fromTransform.m_LocalScale;
                if (from is RectTransform) CopyFieldsDeclaredIn(typeof(RectTransform), from, to, map);
                return;
            }
            to.hideFlags = from.hideFlags;
            if (from is Behaviour fromBehaviour) ((Behaviour)to).m_Enabled = fromBehaviour.m_Enabled;
            for (Type t = from.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                CopyFieldsDeclaredIn(t, from, to, map);
            }
        }

        // Engine types (this assembly) keep all of their plain state; scripts keep what Unity serializes.
        static void CopyFieldsDeclaredIn(Type type, object from, object to, Dictionary<Object, Object> map)
        {
            bool engine = type.Assembly == typeof(Object).Assembly;
            foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (engine ? !IsEngineCopiedField(f) : !SerializationRules.IsSerializedField(f)) continue;
                f.SetValue(to, CopyValue(f.GetValue(from), map, 0));
            }
        }

        static bool IsEngineCopiedField(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            Type t = f.FieldType;
            if (t.IsValueType || t == typeof(string)) return true;
            return SerializationRules.IsSerializableType(t);
        }

        /// <summary>A copy of a serialized value: Object references inside the copied tree point at their copies.</summary>
        internal static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value == null) return null;
            if (value is Object obj)
            {
                return map != null && map.TryGetValue(obj, out Object mapped) ? mapped : obj;
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string) return value;
            if (depth > MaxDepth) return null;
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value) list.Add(CopyValue(item, map, depth + 1));
                return list;
            }
            if (type.IsValueType && type.Assembly == typeof(Object).Assembly) return value;
            object result = CreateForCopy(type);
            foreach (FieldInfo f in SerializationRules.SerializedFields(type))
            {
                f.SetValue(result, CopyValue(f.GetValue(value), map, depth + 1));
            }
            return result;
        }

        internal static object CreateForCopy(Type type)
        {
            if (type.IsValueType) return Activator.CreateInstance(type);
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(type);
        }

        static ScriptableObject CloneScriptableObject(ScriptableObject original)
        {
            ScriptableObject clone = ScriptableObject.CreateUninitialized(original.GetType());
            foreach (FieldInfo f in SerializationRules.SerializedFields(original.GetType()))
            {
                f.SetValue(clone, CopyValue(f.GetValue(original), null, 0));
            }
            clone.name = original.name + "(Clone)";
            clone.hideFlags = original.hideFlags;
            clone.RunCreateMessages();
            return clone;
        }

        // Engine assets (materials, meshes, textures): a field-by-field copy with its own identity.
        static Object CloneOther(Object original)
        {
            // MemberwiseClone copies field by field, so arrays and other reference-type fields
            // stay shared with the original, whereas Unity's copy of an engine asset holds its own
            // data.
            Object clone = (Object)s_MemberwiseClone.Invoke(original, null);
            clone.AssignNewInstanceId();
            clone.name = original.name + "(Clone)";
            return clone;
        }
    }
}
