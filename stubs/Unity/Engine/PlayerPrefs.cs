// Stand-in for the Unity engine: PlayerPrefs, kept in playerprefs.json under Application.persistentDataPath.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        const string FileName = "playerprefs.json";

        static Dictionary<string, JToken> s_Values;

        static string FilePath => Path.Combine(Application.persistentDataPath, FileName);

        static Dictionary<string, JToken> Values
        {
            get
            {
                if (s_Values != null) return s_Values;
                s_Values = new Dictionary<string, JToken>(StringComparer.Ordinal);
                string path = FilePath;
                if (File.Exists(path))
                {
                    try
                    {
                        JObject stored = JObject.Parse(File.ReadAllText(path));
                        foreach (KeyValuePair<string, JToken> pair in stored) s_Values[pair.Key] = pair.Value;
                    }
                    catch (Exception e) when (e is JsonException || e is IOException)
                    {
                        Debug.LogWarning("PlayerPrefs file unreadable, starting empty: " + e.Message);
                    }
                }
                return s_Values;
            }
        }

        internal static void ClearCache()
        {
            s_Values = null;
        }

        static void Set(string key, JToken value)
        {
            Values[key] = value;
            // Each set, and likewise DeleteKey and DeleteAll, writes the whole file straight away
            // in this stub, whereas Unity keeps changes in memory and writes them to disk only on
            // Save or when the application quits.
            Save();
        }

        public static void SetInt(string key, int value) => Set(key, new JValue(value));
        public static void SetFloat(string key, float value) => Set(key, new JValue(value));
        public static void SetString(string key, string value) => Set(key, new JValue(value ?? string.Empty));

        public static int GetInt(string key, int defaultValue = 0)
        {
            if (Values.TryGetValue(key, out JToken token) && token.Type == JTokenType.Integer) return token.Value<int>();
            return defaultValue;
        }

        public static float GetFloat(string key, float defaultValue = 0f)
        {
            if (Values.TryGetValue(key, out JToken token) && token.Type == JTokenType.Float) return token.Value<float>();
            return defaultValue;
        }

        public static string GetString(string key, string defaultValue = "")
        {
            if (Values.TryGetValue(key, out JToken token) && token.Type == JTokenType.String) return token.Value<string>();
            return defaultValue;
        }

        public static bool HasKey(string key) => Values.ContainsKey(key);

        public static void DeleteKey(string key)
        {
            if (Values.Remove(key)) Save();
        }

        public static void DeleteAll()
        {
            Values.Clear();
            Save();
        }

        public static void Save()
        {
            if (s_Values == null) return;
            JObject stored = new JObject();
            foreach (KeyValuePair<string, JToken> pair in s_Values) stored[pair.Key] = pair.Value;
            string path = FilePath;
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, stored.ToString(Formatting.Indented));
            File.Move(temporary, path, true);
        }
    }
}
