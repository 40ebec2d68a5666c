// Stand-in of Unity's PlayerPrefs: int/string values kept in memory and written to
// persistentDataPath/PlayerPrefs.json on Save (and when the application quits).
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        /// <summary>
        /// This one lock lets any thread read and write the values in this stub, unlike Unity,
        /// whose PlayerPrefs calls throw when made off the main thread.
        /// </summary>
        static readonly object s_Lock = new object();
        static Dictionary<string, JToken> s_Values;

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, JToken> Values
        {
            get
            {
                if (s_Values != null) return s_Values;
                s_Values = new Dictionary<string, JToken>();
                if (File.Exists(FilePath))
                {
                    try
                    {
                        foreach (KeyValuePair<string, JToken> kv in JObject.Parse(File.ReadAllText(FilePath)))
                            s_Values[kv.Key] = kv.Value;
                    }
                    catch (Exception e) { Debug.LogWarning("PlayerPrefs file unreadable, starting empty: " + e.Message); }
                }
                return s_Values;
            }
        }

        static void Set(string key, JToken value) { lock (s_Lock) Values[key] = value; }

        static JToken Get(string key, JTokenType type)
        {
            lock (s_Lock) return Values.TryGetValue(key, out JToken v) && v.Type == type ? v : null;
        }

        public static void SetInt(string key, int value) => Set(key, new JValue(value));
        public static void SetString(string key, string value) => Set(key, new JValue(value ?? ""));

        public static int GetInt(string key, int defaultValue = 0) => Get(key, JTokenType.Integer)?.Value<int>() ?? defaultValue;
        public static string GetString(string key, string defaultValue = "") => Get(key, JTokenType.String)?.Value<string>() ?? defaultValue;

        public static bool HasKey(string key) { lock (s_Lock) return Values.ContainsKey(key); }
        public static void DeleteKey(string key) { lock (s_Lock) Values.Remove(key); }
        public static void DeleteAll() { lock (s_Lock) Values.Clear(); }

        public static void Save()
        {
            lock (s_Lock)
            {
                if (s_Values == null) return;
                var o = new JObject();
                foreach (KeyValuePair<string, JToken> kv in s_Values) o[kv.Key] = kv.Value;
                File.WriteAllText(FilePath, o.ToString(Formatting.Indented));
            }
        }
    }
}
