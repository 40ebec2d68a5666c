// Stand-in of Addressables' prefab provider (no Unity counterpart): builds a view (a prefab) from a plain JSON file.
//
// A view is Assets/Views/<key>.json (Assets = UNITY_ASSETS_PATH or ./Assets; a key with '/' keeps its folders). Format:
//   {
//     "name": "CanvasLogin",                       node name (default: the key's file name)
//     "active": true,                              activeSelf (default true)
//     "tag": "Button", "layer": 5,                 optional
//     "rect": { "anchorMin": [0,0], "anchorMax": [1,1], "pivot": [0.5,0.5],
//               "anchoredPosition": [0,0], "sizeDelta": [0,0], "localScale": [1,1,1] },   optional, all parts optional
//     "components": [
//       { "type": "UnityEngine.UI.Image", "fields": { "m_Color": [1,1,1,0.5], "raycastTarget": false } },
//       { "type": "Login.CanvasLogin", "fields": { "_btnStart": "@Root/BtnStart:Button", "_speed": 2.5 } }
//     ],
//     "children": [ { "name": "BtnStart", ... }, ... ]
//   }
// Every node gets a RectTransform. "type" is a full type name, or a short one: UnityEngine's own (UnityEngine, .UI,
// .EventSystems) first, else the only Component type of that name. A script's serialized fields left null get what a
// prefab's data would give them (empty strings, arrays and lists, new [Serializable] objects such as UnityEvents).
// "fields" sets instance fields (any visibility, base classes included) or settable properties, by name:
//   - numbers, booleans, strings, enums (by name) and JSON objects/arrays convert to the member's type (Newtonsoft.Json);
//     a JSON object for a [Serializable] class (not a collection) sets its fields by name, as here;
//   - [x,y], [x,y,z], [x,y,z,w] fill Vector2/Vector3/Vector4/Quaternion, [r,g,b,a] or "#RRGGBB(AA)" a Color/Color32,
//     [x,y,w,h] a Rect;
//   - "@path" refers to a node of this view: path is names from the view's root node, '/'-separated, the root's own
//     name first ("@" or "@." is the root); it becomes the GameObject, its Transform/RectTransform, or its component of
//     the member's type; "@path:TypeName" picks a component by type name. Arrays of these fill arrays and lists.
//   - a UnityEvent (e.g. a Button's "onClick") takes an array of "@path:TypeName.Method": the prefab's persistent
//     listeners, methods of no arguments of that component.
// A key with no file gives a plain GameObject named after the key, with a RectTransform.
// Templates are built once a key (as assets: no messages) and cloned by Addressables.InstantiateAsync.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace UnityEngine.AddressableAssets
{
    public static class ViewLoader
    {
        private static readonly Dictionary<string, GameObject> s_Templates = new Dictionary<string, GameObject>();
        private static readonly Dictionary<string, Type> s_Types = new Dictionary<string, Type>();

        // The Assets folder: UNITY_ASSETS_PATH, else ./Assets.
        public static string AssetsRoot => Resources.AssetsRoot;

        public static string ViewsRoot => Path.Combine(AssetsRoot, "Views");

        // The file of a key's view ("Assets/Views/<key>.json"), whether or not it exists.
        public static string PathOf(string key) => Path.Combine(ViewsRoot, key.Replace('\\', '/') + ".json");

        public static bool Exists(string key) => !string.IsNullOrEmpty(key) && File.Exists(PathOf(key));

        // The keys of every view file.
        public static IEnumerable<string> Keys
        {
            get
            {
                string root = ViewsRoot;
                if (!Directory.Exists(root)) yield break;
                foreach (var f in Directory.GetFiles(root, "*.json", SearchOption.AllDirectories))
                {
                    string rel = Path.GetRelativePath(root, f).Replace('\\', '/');
                    yield return rel.Substring(0, rel.Length - ".json".Length);
                }
            }
        }

        // The template of a view, read from 'file' (default: the key's file) on first use.
        public static GameObject Template(string key, string file = null)
        {
            if (s_Templates.TryGetValue(key, out var cached) && cached != null) return cached;
            file ??= PathOf(key);
            GameObject template = Engine.BuildAsset(() =>
            {
                if (!File.Exists(file))
                    return new GameObject(Path.GetFileName(key), typeof(RectTransform));
                var json = JObject.Parse(File.ReadAllText(file));
                var fieldsToSet = new List<(Component, JObject)>();
                var root = BuildNode(json, null, Path.GetFileName(key), fieldsToSet);
                foreach (var (component, fields) in fieldsToSet)
                    foreach (var p in fields.Properties())
                        SetMember(component, p.Name, p.Value, root, file);
                return root;
            });
            s_Templates[key] = template;
            return template;
        }

        private static GameObject BuildNode(JObject node, Transform parent, string defaultName, List<(Component, JObject)> fieldsToSet)
        {
            var go = new GameObject((string)node["name"] ?? defaultName, typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent, false);
            if (node["tag"] != null) go.tag = (string)node["tag"];
            if (node["layer"] != null) go.layer = (int)node["layer"];
            if (node["rect"] is JObject rect) ApplyRect((RectTransform)go.transform, rect);
            if (node["components"] is JArray components)
            {
                foreach (JObject c in components.OfType<JObject>())
                {
                    var type = FindType((string)c["type"]);
                    if (type == null || !typeof(Component).IsAssignableFrom(type))
                    {
                        Debug.LogWarning($"View '{defaultName}': no component type '{c["type"]}'");
                        continue;
                    }
                    // One component of a type a node: one that a [RequireComponent] has already added is reused.
                    var component = type == typeof(Transform) || type == typeof(RectTransform) ? go.transform : go.GetComponent(type);
                    if (component == null || component.GetType() != type) component = go.AddComponent(type);
                    ObjectCloner.FillSerializedDefaults(component);
                    if (c["fields"] is JObject fields) fieldsToSet.Add((component, fields));
                }
            }
            if (node["children"] is JArray children)
                foreach (JObject child in children.OfType<JObject>())
                    BuildNode(child, go.transform, "GameObject", fieldsToSet);
            if (node["active"] != null && !(bool)node["active"]) go.SetActive(false);
            return go;
        }

        private static void ApplyRect(RectTransform rt, JObject rect)
        {
            if (rect["anchorMin"] is JArray a) rt.anchorMin = ToVector2(a);
            if (rect["anchorMax"] is JArray b) rt.anchorMax = ToVector2(b);
            if (rect["pivot"] is JArray p) rt.pivot = ToVector2(p);
            if (rect["sizeDelta"] is JArray s) rt.sizeDelta = ToVector2(s);
            if (rect["anchoredPosition"] is JArray ap) rt.anchoredPosition = ToVector2(ap);
            if (rect["localScale"] is JArray ls) rt.localScale = ToVector3(ls);
        }

        private static float F(JArray a, int i, float d = 0f) => a.Count > i ? (float)a[i] : d;
        private static Vector2 ToVector2(JArray a) => new Vector2(F(a, 0), F(a, 1));
        private static Vector3 ToVector3(JArray a) => new Vector3(F(a, 0), F(a, 1), F(a, 2));

        // A loaded type by full name; else a short name in UnityEngine, UnityEngine.UI or UnityEngine.EventSystems; else the
        // one Component type (or, failing that, the one type) of that short name.
        internal static Type FindType(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (s_Types.TryGetValue(name, out var t)) return t;
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            t = assemblies.Select(a => a.GetType(name, false)).FirstOrDefault(x => x != null);
            var engine = typeof(GameObject).Assembly;
            foreach (var ns in new[] { "UnityEngine.", "UnityEngine.UI.", "UnityEngine.EventSystems." })
                t ??= engine.GetType(ns + name, false);
            if (t == null)
            {
                var matches = assemblies.Where(a => !a.IsDynamic)
                    .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(x => x != null).ToArray(); } })
                    .Where(x => x.Name == name).Distinct().ToList();
                var components = matches.Where(x => typeof(Component).IsAssignableFrom(x)).ToList();
                if (components.Count == 1) t = components[0];
                else if (matches.Count == 1) t = matches[0];
            }
            s_Types[name] = t;
            return t;
        }

        private static void SetMember(Component component, string name, JToken value, GameObject root, string file)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var type = component.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, flags);
                if (field != null)
                {
                    field.SetValue(component, Convert(value, field.FieldType, root, file));
                    return;
                }
                var prop = type.GetProperty(name, flags);
                if (prop != null && prop.CanWrite)
                {
                    prop.SetValue(component, Convert(value, prop.PropertyType, root, file));
                    return;
                }
            }
            Debug.LogWarning($"View {file}: {component.GetType().Name} has no member '{name}'");
        }

        private static object Convert(JToken value, Type type, GameObject root, string file)
        {
            if (value.Type == JTokenType.Null) return null;
            if (value.Type == JTokenType.String && ((string)value).StartsWith("@"))
                return Resolve((string)value, type, root, file);
            if (value is JArray calls && typeof(Events.UnityEventBase).IsAssignableFrom(type))
            {
                var unityEvent = (Events.UnityEventBase)Activator.CreateInstance(type);
                foreach (string call in calls.Select(c => (string)c))
                {
                    int dot = call.LastIndexOf('.');
                    var target = Resolve(call.Substring(0, dot), typeof(Object), root, file) as Object;
                    unityEvent.AddPersistentCall(target, call.Substring(dot + 1));
                }
                return unityEvent;
            }
            if (value is JArray array)
            {
                if (type == typeof(Vector2)) return ToVector2(array);
                if (type == typeof(Vector3)) return ToVector3(array);
                if (type == typeof(Vector4)) return new Vector4(F(array, 0), F(array, 1), F(array, 2), F(array, 3));
                if (type == typeof(Quaternion)) return new Quaternion(F(array, 0), F(array, 1), F(array, 2), F(array, 3, 1f));
                if (type == typeof(Color)) return new Color(F(array, 0), F(array, 1), F(array, 2), F(array, 3, 1f));
                if (type == typeof(Color32)) return (Color32)new Color(F(array, 0), F(array, 1), F(array, 2), F(array, 3, 1f));
                if (type == typeof(Rect)) return new Rect(F(array, 0), F(array, 1), F(array, 2), F(array, 3));
                Type element = type.IsArray ? type.GetElementType() : type.IsGenericType ? type.GetGenericArguments()[0] : null;
                if (element != null && (typeof(Object).IsAssignableFrom(element) || element.IsValueType && !element.IsPrimitive && !element.IsEnum))
                {
                    var items = array.Select(v => Convert(v, element, root, file)).ToList();
                    if (type.IsArray)
                    {
                        var arr = Array.CreateInstance(element, items.Count);
                        for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                        return arr;
                    }
                    var list = (IList)Activator.CreateInstance(type);
                    foreach (var item in items) list.Add(item);
                    return list;
                }
            }
            // A [Serializable] class written as an object: its fields set one by one, so "@path" references work inside.
            if (value is JObject members && type.IsClass && type.IsSerializable && !typeof(IEnumerable).IsAssignableFrom(type))
            {
                var instance = Activator.CreateInstance(type);
                foreach (var member in members.Properties())
                {
                    var field = type.GetField(member.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (field == null) Debug.LogWarning($"View {file}: {type.Name} has no field '{member.Name}'");
                    else field.SetValue(instance, Convert(member.Value, field.FieldType, root, file));
                }
                return instance;
            }
            if ((type == typeof(Color) || type == typeof(Color32)) && value.Type == JTokenType.String &&
                ColorUtility.TryParseHtmlString((string)value, out var color))
                return type == typeof(Color) ? color : (object)(Color32)color;
            return value.ToObject(type);
        }

        private static object Resolve(string reference, Type type, GameObject root, string file)
        {
            string path = reference.Substring(1);
            string typeName = null;
            int colon = path.LastIndexOf(':');
            if (colon >= 0)
            {
                typeName = path.Substring(colon + 1);
                path = path.Substring(0, colon);
            }
            GameObject target = FindNode(root, path);
            if (target == null)
            {
                Debug.LogWarning($"View {file}: no node '{path}'");
                return null;
            }
            if (typeName != null)
            {
                var t = FindType(typeName);
                return t == null ? null : target.GetComponent(t);
            }
            if (type == typeof(GameObject) || type == typeof(Object)) return target;
            if (type == typeof(Transform)) return target.transform;
            if (typeof(Component).IsAssignableFrom(type)) return target.GetComponent(type);
            return target;
        }

        // Names from the root node, the root's own name first; "" or "." is the root.
        private static GameObject FindNode(GameObject root, string path)
        {
            path = path.Trim('/');
            if (path == "" || path == ".") return root;
            var names = path.Split('/');
            int start = names[0] == root.name ? 1 : 0;
            Transform t = root.transform;
            for (int i = start; i < names.Length && t != null; i++)
            {
                Transform next = null;
                for (int c = 0; c < t.childCount && next == null; c++)
                    if (t.GetChild(c).name == names[i]) next = t.GetChild(c);
                t = next;
            }
            return t == null ? null : t.gameObject;
        }
    }
}
