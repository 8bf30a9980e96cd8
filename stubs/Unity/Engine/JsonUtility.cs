// Stand-in for the Unity engine: JsonUtility (on Newtonsoft.Json, with Unity's field rules).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializerSettings s_Settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityContractResolver(false),
            DateParseHandling = DateParseHandling.None,
            TypeNameHandling = TypeNameHandling.None,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return string.Empty;
            return JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, s_Settings);
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (typeof(Object).IsAssignableFrom(type))
            {
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            }
            // Newtonsoft reads a top-level JSON array or bare value as given; Unity's JsonUtility
            // rejects JSON that does not represent an object with an ArgumentException.
            return JsonConvert.DeserializeObject(json, type, s_Settings);
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json)) return;
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            JsonConvert.PopulateObject(json, objectToOverwrite, s_Settings);
        }
    }

    /// <summary>
    /// Newtonsoft contracts that follow Unity's serialization: the fields SerializationRules names,
    /// never properties. References to UnityEngine.Object are left out, except that the Resources
    /// loader (inlineAssets) reads ScriptableObjects inline and names them from an optional "m_Name".
    /// </summary>
    internal sealed class UnityContractResolver : DefaultContractResolver
    {
        readonly bool m_InlineAssets;

        internal UnityContractResolver(bool inlineAssets)
        {
            m_InlineAssets = inlineAssets;
        }

        protected override List<MemberInfo> GetSerializableMembers(Type objectType)
        {
            return new List<MemberInfo>(SerializationRules.SerializedFields(objectType));
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            JsonProperty property = base.CreateProperty(member, memberSerialization);
            property.Readable = true;
            property.Writable = true;
            property.PropertyName = member.Name;
            Type type = ((FieldInfo)member).FieldType;
            Type element = ElementType(type);
            if (typeof(Object).IsAssignableFrom(element))
            {
                JsonConverter converter = !m_InlineAssets ? null
                    : typeof(ScriptableObject).IsAssignableFrom(element) ? AssetReference.Instance : ArtReference.Instance;
                // JsonUtility builds this resolver with inline assets off, so a field referring to
                // a UnityEngine.Object is dropped both ways; Unity's JsonUtility instead writes
                // such a reference as an object holding its instanceID.
                if (converter == null) property.Ignored = true;
                else if (element == type) property.Converter = converter;
                else property.ItemConverter = converter;
            }
            return property;
        }

        /// <summary>
        /// Where Unity holds a reference to another asset, a Resources file may give that asset's
        /// Resources path as a string ("Items/Definitions/data_emberpup"): every holder then shares
        /// the one loaded instance. An inline object is read as before.
        /// </summary>
        sealed class AssetReference : JsonConverter
        {
            internal static readonly AssetReference Instance = new AssetReference();

            public override bool CanWrite => false;

            public override bool CanConvert(Type objectType) => true;

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.String) return Resources.Load((string)reader.Value, objectType);
                return serializer.Deserialize(reader, objectType);
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();
        }

        /// <summary>
        /// Art an asset names by a string is a blank placeholder of that name; anything else in its
        /// place leaves the field empty.
        /// </summary>
        sealed class ArtReference : JsonConverter
        {
            internal static readonly ArtReference Instance = new ArtReference();

            public override bool CanWrite => false;

            public override bool CanConvert(Type objectType) => true;

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.String) return Placeholders.Get(objectType, (string)reader.Value);
                reader.Skip();
                return null;
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();
        }

        static Type ElementType(Type type)
        {
            if (type.IsArray) return type.GetElementType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return type.GetGenericArguments()[0];
            return type;
        }

        protected override JsonObjectContract CreateObjectContract(Type objectType)
        {
            JsonObjectContract contract = base.CreateObjectContract(objectType);
            if (objectType.IsAbstract || objectType.IsInterface) return contract;
            if (typeof(ScriptableObject).IsAssignableFrom(objectType))
            {
                contract.DefaultCreator = () => ScriptableObject.CreateUninitialized(objectType);
                contract.DefaultCreatorNonPublic = false;
                if (m_InlineAssets)
                {
                    JsonProperty nameProperty = new JsonProperty
                    {
                        PropertyName = "m_Name",
                        PropertyType = typeof(string),
                        DeclaringType = objectType,
                        ValueProvider = new ObjectNameProvider(),
                        Readable = true,
                        Writable = true
                    };
                    if (contract.Properties.GetClosestMatchProperty("m_Name") == null) contract.Properties.Add(nameProperty);
                    contract.OnDeserializedCallbacks.Add(CollectLoaded);
                }
            }
            else if (!typeof(Object).IsAssignableFrom(objectType))
            {
                contract.DefaultCreator = () => ObjectCloner.CreateForCopy(objectType);
                contract.DefaultCreatorNonPublic = false;
            }
            return contract;
        }

        // The assets made by the Resources read in progress on this thread.
        [ThreadStatic] internal static List<ScriptableObject> s_Loaded;

        static void CollectLoaded(object value, StreamingContext context)
        {
            if (s_Loaded != null && value is ScriptableObject so) s_Loaded.Add(so);
        }

        sealed class ObjectNameProvider : IValueProvider
        {
            public void SetValue(object target, object value) => ((Object)target).name = value as string ?? string.Empty;
            public object GetValue(object target) => ((Object)target).name;
        }
    }
}
