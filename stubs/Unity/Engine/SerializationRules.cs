// Stand-in for the Unity engine: which fields Unity serializes (shared by Instantiate, JsonUtility and Resources).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class SerializationRules
    {
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool> s_SerializableTypes = new Dictionary<Type, bool>();

        /// <summary>
        /// The fields Unity serializes for a type, base classes first: public or [SerializeField]
        /// instance fields, not [NonSerialized], not readonly, of a type Unity
        /// can serialize. Properties are never serialized (an auto-property's backing field counts
        /// when it carries [field: SerializeField]).
        /// </summary>
        internal static FieldInfo[] SerializedFields(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out FieldInfo[] cached)) return cached;
            }
            List<Type> chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && !IsEngineBase(t); t = t.BaseType) chain.Add(t);
            chain.Reverse();
            List<FieldInfo> fields = new List<FieldInfo>();
            foreach (Type t in chain)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (IsSerializedField(f)) fields.Add(f);
                }
            }
            FieldInfo[] result = fields.ToArray();
            lock (s_Fields)
            {
                s_Fields[type] = result;
            }
            return result;
        }

        static bool IsEngineBase(Type t)
        {
            return t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject);
        }

        internal static bool IsSerializedField(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral) return false;
            if (f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) return false;
            return IsSerializableType(f.FieldType);
        }

        /// <summary>Whether Unity can serialize a field of this declared type.</summary>
        internal static bool IsSerializableType(Type type)
        {
            lock (s_SerializableTypes)
            {
                if (s_SerializableTypes.TryGetValue(type, out bool cached)) return cached;
            }
            bool result = Compute(type);
            lock (s_SerializableTypes)
            {
                s_SerializableTypes[type] = result;
            }
            return result;
        }

        static bool Compute(Type type)
        {
            if (type.IsPrimitive) return type != typeof(IntPtr) && type != typeof(UIntPtr);
            if (type == typeof(string) || type.IsEnum) return true;
            if (typeof(Object).IsAssignableFrom(type)) return true;
            if (type.IsArray) return type.GetArrayRank() == 1 && IsElementType(type.GetElementType());
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return IsElementType(type.GetGenericArguments()[0]);
            if (typeof(Delegate).IsAssignableFrom(type)) return false;
            // [SerializeReference] is never checked here, so abstract or interface fields under it
            // count as unserializable, whereas Unity serializes them by reference.
            if (type.IsAbstract || type.IsInterface || type.IsPointer) return false;
            if (type.Assembly == typeof(object).Assembly) return false;
            if (type.Assembly == typeof(Object).Assembly) return type.IsValueType || HasSerializable(type);
            return HasSerializable(type);
        }

        static bool HasSerializable(Type type) => type.IsDefined(typeof(SerializableAttribute), false);

        static bool IsElementType(Type element)
        {
            if (element.IsArray) return false;
            if (element.IsGenericType && element.GetGenericTypeDefinition() == typeof(List<>)) return false;
            return IsSerializableType(element);
        }
    }
}
