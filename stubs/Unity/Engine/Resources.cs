// Stand-in for the Unity engine: Resources, reading ScriptableObject assets from Resources/<path>.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// Assets are JSON files under Resources/ beside the program: one object of the asset's
    /// serialized fields by C# field name. Nested ScriptableObjects and [Serializable] classes are
    /// inline objects; "$type": "Full.Type.Name" picks a subclass (at the top level too); a string
    /// in their place is another asset's Resources path, shared as a Unity reference is. A string
    /// in a field holding art (GameObject, Sprite, Material, AudioClip, ...) names a blank
    /// placeholder of that type, one per name (a model has a renderer, so it has bounds). A
    /// prefab, loaded as a GameObject or one
    /// of its components, is a UI object tree (see PrefabJson). A file loaded as other art (a
    /// Material) is a blank placeholder of that type.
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
            if (asset is GameObject prefab && typeof(Component).IsAssignableFrom(systemTypeInstance))
                return prefab.GetComponent(systemTypeInstance);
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
            Placeholders.Clear();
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
            if (requested == typeof(GameObject) || typeof(Component).IsAssignableFrom(requested))
                return s_Cache[key] = PrefabJson.Read(File.ReadAllText(file), Path.GetFileName(key));
            if (requested != typeof(Object) && !typeof(ScriptableObject).IsAssignableFrom(requested))
                return s_Cache[key] = Placeholders.Get(requested, Path.GetFileName(key));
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

    /// <summary>
    /// A prefab file: { "name", "components": [ { "$type": "Full.Type.Name", field: value, ... } ],
    /// "children": [ the same, each with its "name" ] }. Every object has a RectTransform. A
    /// component's plain fields are read as JsonUtility reads them; a string in a field holding an
    /// object is the path of an object of the tree from the root ("" for the root), and the field
    /// gets that object, or its component of the field's type; an array of such strings fills an
    /// array field. A string in a field holding art (a Material) names a blank placeholder.
    /// </summary>
    internal static class PrefabJson
    {
        static readonly TypeByNameBinder s_Types = new TypeByNameBinder();

        internal static GameObject Read(string json, string name)
        {
            JObject data = JObject.Parse(json);
            GameObject prefab = PlayerLoop.CreatePrefab((string)data["name"] ?? name);
            prefab.AddComponent<RectTransform>();
            List<(Component, JObject)> components = new List<(Component, JObject)>();
            Build(prefab, data, components);
            foreach ((Component component, JObject fields) in components)
            {
                JsonUtility.FromJsonOverwrite(fields.ToString(), component);
                foreach (FieldInfo field in SerializationRules.SerializedFields(component.GetType()))
                {
                    if (fields[field.Name] is JValue { Type: JTokenType.String } path && typeof(Object).IsAssignableFrom(field.FieldType))
                        field.SetValue(component, Find(prefab.transform, (string)path, field.FieldType));
                    else if (fields[field.Name] is JArray paths && field.FieldType.GetElementType() is Type element && typeof(Object).IsAssignableFrom(element))
                    {
                        Array array = Array.CreateInstance(element, paths.Count);
                        for (int i = 0; i < paths.Count; i++) array.SetValue(Find(prefab.transform, (string)paths[i], element), i);
                        field.SetValue(component, array);
                    }
                }
            }
            return prefab;
        }

        static void Build(GameObject go, JObject data, List<(Component, JObject)> components)
        {
            foreach (JObject fields in data["components"] ?? new JArray())
                components.Add((go.AddComponent(s_Types.BindToType(null, (string)fields["$type"])), fields));
            foreach (JObject child in data["children"] ?? new JArray())
            {
                GameObject childObject = new GameObject((string)child["name"], typeof(RectTransform));
                childObject.transform.SetParent(go.transform, false);
                Build(childObject, child, components);
            }
        }

        static Object Find(Transform root, string path, Type type)
        {
            if (type != typeof(GameObject) && !typeof(Component).IsAssignableFrom(type)) return Placeholders.Get(type, path);
            Transform found = path.Length == 0 ? root : root.Find(path);
            if (found == null) return null;
            if (type == typeof(GameObject)) return found.gameObject;
            return found.GetComponent(type);
        }
    }

    /// <summary>Blank placeholders for art the content names and does not hold.</summary>
    internal static class Placeholders
    {
        static readonly Dictionary<(Type, string), Object> s_Made = new Dictionary<(Type, string), Object>();

        internal static Object Get(Type type, string name)
        {
            if (s_Made.TryGetValue((type, name), out Object made) && made != null) return made;
            made = Make(type, name);
            if (made != null) made.name = name;
            return s_Made[(type, name)] = made;
        }

        internal static void Clear() => s_Made.Clear();

        static Object Make(Type type, string name)
        {
            if (type == typeof(Sprite))
                return Sprite.Create(new Texture2D(4, 4, TextureFormat.RGBA32, false), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 100f);
            if (type == typeof(Texture2D) || type == typeof(Texture)) return new Texture2D(4, 4, TextureFormat.RGBA32, false);
            if (type == typeof(Material)) return new Material((Shader)null);
            if (type == typeof(GameObject))
            {
                // A model: a prefab with a renderer, so an instance has bounds on screen.
                GameObject model = PlayerLoop.CreatePrefab(name);
                model.AddComponent<MeshFilter>();
                model.AddComponent<MeshRenderer>();
                return model;
            }
            return type.IsAbstract || typeof(Component).IsAssignableFrom(type) ? null : (Object)Activator.CreateInstance(type, true);
        }
    }
}
