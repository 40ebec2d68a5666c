// Stand-in of Unity's Resources: loads from Assets/Resources/ under the working directory (or UNITY_ASSETS_PATH/Resources):
// .json/.txt/.bytes (and other text) files become TextAssets; anything else asked for is a blank placeholder of the asked type.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> s_Loaded = new Dictionary<(string, Type), Object>();

        /// <summary>The Assets folder: UNITY_ASSETS_PATH, else ./Assets.</summary>
        internal static string AssetsRoot
        {
            get
            {
                string p = Environment.GetEnvironmentVariable("UNITY_ASSETS_PATH");
                return string.IsNullOrEmpty(p) ? Path.Combine(Directory.GetCurrentDirectory(), "Assets") : p;
            }
        }

        static string ResourcesRoot => Path.Combine(AssetsRoot, "Resources");

        static string FindFile(string path)
        {
            string full = Path.Combine(ResourcesRoot, path.Replace('\\', '/'));
            string dir = Path.GetDirectoryName(full);
            if (!Directory.Exists(dir)) return null;
            string name = Path.GetFileName(full);
            return Directory.GetFiles(dir).FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase) && !f.EndsWith(".meta", StringComparison.Ordinal));
        }

        /// <summary>Makes a blank object of the type (its parameterless constructor when it has one).</summary>
        internal static Object Placeholder(Type type, string name)
        {
            if (type == typeof(Object) || type.IsAbstract) type = typeof(TextAsset);
            Object o;
            if (type == typeof(GameObject)) o = Engine.BuildAsset(() => new GameObject(name));
            else if (typeof(ScriptableObject).IsAssignableFrom(type)) o = ScriptableObject.CreateInstance(type);
            else
            {
                try { o = (Object)Activator.CreateInstance(type, true); }
                catch (MissingMethodException) { o = (Object)RuntimeHelpers.GetUninitializedObject(type); }
            }
            o.name = name;
            return o;
        }

        public static Object Load(string path) => Load(path, typeof(Object));

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (s_Loaded.TryGetValue((path, systemTypeInstance), out Object cached) && cached != null) return cached;
            string file = FindFile(path);
            // A found file asked for as Object becomes a TextAsset of its raw bytes whatever its
            // extension, where Unity gives the imported asset.
            Object result;
            // Only TextAsset and Object give null for a missing file; any other type gets a blank
            // named object, where Unity returns null.
            if (file == null)
            {
                if (systemTypeInstance == typeof(TextAsset) || systemTypeInstance == typeof(Object)) return null;
                result = Placeholder(systemTypeInstance, Path.GetFileName(path));
            }
            else if (systemTypeInstance.IsAssignableFrom(typeof(TextAsset)))
                result = new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileNameWithoutExtension(file) };
            else if (typeof(ScriptableObject).IsAssignableFrom(systemTypeInstance) && file.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                // A .json file asked for as a ScriptableObject type is filled in by JsonUtility,
                // which Unity's Load does not do.
                result = ScriptableObject.CreateInstance(systemTypeInstance);
                JsonUtility.FromJsonOverwrite(File.ReadAllText(file), result);
                result.name = Path.GetFileNameWithoutExtension(file);
            }
            else result = Placeholder(systemTypeInstance, Path.GetFileNameWithoutExtension(file));
            s_Loaded[(path, systemTypeInstance)] = result;
            return result;
        }

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            string dir = Path.Combine(ResourcesRoot, path);
            if (!Directory.Exists(dir)) return new Object[0];
            return Directory.GetFiles(dir)
                .Where(f => !f.EndsWith(".meta", StringComparison.Ordinal))
                .Select(f => Load(Path.Combine(path, Path.GetFileNameWithoutExtension(f)), systemTypeInstance))
                .Where(o => o != null).ToArray();
        }

        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));
        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();

        public static T GetBuiltinResource<T>(string path) where T : Object => (T)GetBuiltinResource(typeof(T), path);

        public static Object GetBuiltinResource(Type type, string path)
        {
            if (!s_Loaded.TryGetValue(("builtin:" + path, type), out Object o))
                s_Loaded[("builtin:" + path, type)] = o = Placeholder(type, Path.GetFileNameWithoutExtension(path));
            return o;
        }

        /// <summary>Loaded assets of the type, plus scene objects (inactive ones too).</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            s_Loaded.Values.OfType<T>().Concat(Object.FindObjectsOfType<T>(true)).Distinct().ToArray();

        /// <summary>
        /// Nothing is unloaded, and the operation is already complete on return, while Unity frees
        /// unreferenced assets asynchronously.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }
    }
}
