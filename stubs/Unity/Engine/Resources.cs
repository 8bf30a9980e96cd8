// Stand-in for the Unity engine: Resources, reading ScriptableObject assets from Resources/<path>.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// Assets are JSON files under Resources/ beside the program: one object of the asset's
    /// serialized fields by C# field name. Nested ScriptableObjects and [Serializable] classes are
    /// inline objects; "$type": "Full.Type.Name" picks a subclass (at the top level too); a string
    /// in their place is another asset's Resources path, shared as a Unity reference is. Fields
    /// holding art (GameObject, Component, Sprite, Material, ...) stay null.
    /// </summary>
    public static class Resources
    {
        static readonly Dictionary<string, Object> s_Cache = new Dictionary<string, Object>(StringComparer.Ordinal);

        static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string key = Normalize(path);
            Object asset = LoadKey(key, systemTypeInstance);
            return asset != null && systemTypeInstance.IsInstanceOfType(asset) ? asset : null;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            List<T> result = new List<T>();
            foreach (Object asset in LoadAll(path, typeof(T)))
            {
                if (asset is T t) result.Add(t);
            }
            return result.ToArray();
        }

        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            List<Object> result = new List<Object>();
            string folder = Path.Combine(Root, Normalize(path ?? string.Empty));
            if (!Directory.Exists(folder)) return result.ToArray();
            List<string> files = new List<string>(Directory.GetFiles(folder, "*.json", SearchOption.AllDirectories));
            files.Sort(StringComparer.Ordinal);
            foreach (string file in files)
            {
                string relative = Path.GetRelativePath(Root, file);
                string key = Normalize(relative.Substring(0, relative.Length - ".json".Length));
                Object asset = LoadKey(key, systemTypeInstance);
                if (asset != null && systemTypeInstance.IsInstanceOfType(asset)) result.Add(asset);
            }
            return result.ToArray();
        }

        internal static void ClearCache()
        {
            s_Cache.Clear();
        }

        static string Normalize(string path) => path.Replace('\\', '/').Trim('/');

        static Object LoadKey(string key, Type requested)
        {
            if (s_Cache.TryGetValue(key, out Object cached))
            {
                if (cached != null) return cached;
                s_Cache.Remove(key);
            }
            string file = Path.Combine(Root, key + ".json");
            if (!File.Exists(file)) return null;
            ScriptableObject asset = AssetJson.Read(File.ReadAllText(file), requested, file);
            if (asset == null) return null;
            asset.name = Path.GetFileName(key);
            s_Cache[key] = asset;
            return asset;
        }
    }

    /// <summary>Reads the Resources JSON format into new ScriptableObjects.</summary>
    internal static class AssetJson
    {
        static readonly JsonSerializerSettings s_Settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityContractResolver(true),
            DateParseHandling = DateParseHandling.None,
            TypeNameHandling = TypeNameHandling.Auto,
            MetadataPropertyHandling = MetadataPropertyHandling.ReadAhead,
            SerializationBinder = new TypeByNameBinder(),
            MissingMemberHandling = MissingMemberHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        internal static ScriptableObject Read(string json, Type requested, string fileForErrors)
        {
            Type target = requested;
            if (!typeof(ScriptableObject).IsAssignableFrom(target)) target = typeof(ScriptableObject);
            List<ScriptableObject> outer = UnityContractResolver.s_Loaded;
            List<ScriptableObject> loaded = new List<ScriptableObject>();
            UnityContractResolver.s_Loaded = loaded;
            object value;
            try
            {
                value = JsonConvert.DeserializeObject(json, target, s_Settings);
            }
            catch (JsonException e)
            {
                Debug.LogError("Could not read asset " + fileForErrors + ": " + e.Message);
                return null;
            }
            finally
            {
                UnityContractResolver.s_Loaded = outer;
            }
            // Nested assets first (they finish deserializing first), then the asset itself.
            foreach (ScriptableObject so in loaded) so.RunCreateMessages();
            return value as ScriptableObject;
        }
    }

    /// <summary>Resolves "$type" names: a full type name (an assembly name after a comma is optional).</summary>
    internal sealed class TypeByNameBinder : ISerializationBinder
    {
        readonly Dictionary<string, Type> m_Cache = new Dictionary<string, Type>(StringComparer.Ordinal);

        public Type BindToType(string assemblyName, string typeName)
        {
            if (m_Cache.TryGetValue(typeName, out Type cached)) return cached;
            Type found = null;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!string.IsNullOrEmpty(assemblyName) && assembly.GetName().Name != assemblyName) continue;
                found = assembly.GetType(typeName, false);
                if (found != null) break;
            }
            if (found == null) throw new JsonSerializationException("Unknown $type '" + typeName + "'.");
            m_Cache[typeName] = found;
            return found;
        }

        public void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            assemblyName = null;
            typeName = serializedType.FullName;
        }
    }
}
