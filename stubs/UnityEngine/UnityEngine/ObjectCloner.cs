// Engine stand-in internals: Instantiate. Clones a GameObject hierarchy with its components, copying their serialized
// fields by reflection (Unity's rules for script types; all fields but [NonSerialized] ones for the engine's own
// component types), deep-copying lists, arrays and [Serializable] classes, and remapping references that point
// inside the cloned hierarchy to their clones. Other values (delegates, dictionaries, classes without [Serializable])
// are not copied: the clone keeps what its constructor and field initializers gave it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class ObjectCloner
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        static readonly Assembly s_EngineAssembly = typeof(Object).Assembly;

        internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null) return CloneAsset(original);

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject clone;
            EngineRuntime.BeginAssets();    // build silently, then place and wake
            try
            {
                clone = CloneTree(srcGo.transform, map).gameObject;
                foreach (KeyValuePair<object, object> kv in new List<KeyValuePair<object, object>>(map))
                    if (kv.Key is Component src && !(src is Transform)) CopyFields(src, (Component)kv.Value, map);
            }
            finally { EngineRuntime.EndAssets(); }

            clone.name = srcGo.name + "(Clone)";
            Transform ct = clone.transform;
            Transform srcT = srcGo.transform;
            bool keepLocal = !worldSpace && position == null;
            SetAssetFlag(ct, EngineRuntime.CreatingAssets);
            if (!EngineRuntime.CreatingAssets) SceneManagement.SceneManager.AddRoot(clone, parent != null ? parent.gameObject.scene : default);
            if (parent != null)
            {
                // place under parent keeping local values (worldSpace=false) or world values
                Vector3 wp = srcT.position; Quaternion wr = srcT.rotation;
                bool wasActive = clone.activeInHierarchy;
                SceneManagement.SceneManager.RemoveRoot(clone);
                ct.m_Parent = parent;
                parent.m_Children.Add(ct);
                if (!keepLocal && position == null) { ct.rotation = wr; ct.position = wp; }
            }
            if (position != null) ct.position = position.Value;
            if (rotation != null) ct.rotation = rotation.Value;

            if (!clone.m_IsAsset)
            {
                var all = new List<Component>();
                foreach (object o in map.Values) if (o is Component c) all.Add(c);
                foreach (Component c in all) if (!(c is Transform)) EngineRuntime.ComponentAdded(c);
            }
            return (Object)map[original];
        }

        static void SetAssetFlag(Transform t, bool asset)
        {
            t.gameObject.m_IsAsset = asset;
            foreach (Transform c in t.m_Children) SetAssetFlag(c, asset);
        }

        static Transform CloneTree(Transform src, Dictionary<object, object> map)
        {
            GameObject sg = src.gameObject;
            var go = new GameObject(sg.name);
            go.m_ActiveSelf = sg.m_ActiveSelf;
            go.layer = sg.layer;
            go.tag = sg.tag;
            go.hideFlags = sg.hideFlags;
            map[sg] = go;
            Transform t = src is RectTransform ? Transform.ReplaceWithRect(go) : go.transform;
            map[src] = t;
            t.m_LocalPosition = src.m_LocalPosition;
            t.m_LocalRotation = src.m_LocalRotation;
            t.m_LocalScale = src.m_LocalScale;
            if (src is RectTransform sr && t is RectTransform tr)
            {
                tr.m_AnchorMin = sr.m_AnchorMin; tr.m_AnchorMax = sr.m_AnchorMax;
                tr.m_AnchoredPosition = sr.m_AnchoredPosition; tr.m_SizeDelta = sr.m_SizeDelta; tr.m_Pivot = sr.m_Pivot;
            }
            foreach (Component c in sg.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.Attach(go);
                go.m_Components.Add(nc);
                map[c] = nc;
            }
            foreach (Transform child in src.m_Children)
            {
                if (child.m_Destroyed) continue;
                Transform ct = CloneTree(child, map);
                ct.m_Parent = t;
                t.m_Children.Add(ct);
            }
            return t;
        }

        // ---- non-hierarchy objects (ScriptableObject, assets) ----

        static Object CloneAsset(Object original)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            Object clone;
            try { clone = (Object)Activator.CreateInstance(original.GetType(), true); }
            catch (MissingMethodException) { clone = (Object)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(original.GetType()); }
            map[original] = clone;
            CopyFields(original, clone, map);
            clone.name = original.name + "(Clone)";
            return clone;
        }

        // ---- fields ----

        static bool IsEngineType(Type t) => t.Assembly == s_EngineAssembly;

        static FieldInfo[] FieldsOf(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out FieldInfo[] f)) return f;
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                {
                    if (t == typeof(Component) || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject)) continue;
                    bool engine = IsEngineType(t);
                    foreach (FieldInfo fi in t.GetFields(Flags))
                    {
                        if (fi.IsInitOnly || fi.IsLiteral || fi.IsNotSerialized) continue;
                        if (!engine && !fi.IsPublic && fi.GetCustomAttribute<SerializeField>() == null) continue;
                        list.Add(fi);
                    }
                }
                f = list.ToArray();
                s_Fields[type] = f;
                return f;
            }
        }

        /// <summary>A prefab's serialized data holds no null string, array, list or [Serializable] class (UnityEvents
        /// included) in a script's fields: fills those as Unity's deserializer would, nested to its depth limit.</summary>
        internal static void FillSerializedDefaults(object obj, int depth = 0)
        {
            foreach (FieldInfo fi in FieldsOf(obj.GetType()))
            {
                if (IsEngineType(fi.DeclaringType) || fi.GetValue(obj) != null) continue;
                object v = SerializedDefault(fi.FieldType, depth);
                if (v != null) fi.SetValue(obj, v);
            }
        }

        static object SerializedDefault(Type t, int depth)
        {
            if (t == typeof(string)) return "";
            if (t.IsArray && t.GetArrayRank() == 1) return Array.CreateInstance(t.GetElementType(), 0);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(t);
            if (depth >= 7 || !t.IsClass || t.IsAbstract || !t.IsSerializable || typeof(Object).IsAssignableFrom(t) ||
                typeof(Delegate).IsAssignableFrom(t) || t.Assembly == typeof(object).Assembly || t.GetConstructor(Type.EmptyTypes) == null)
                return null;
            object o = Activator.CreateInstance(t);
            FillSerializedDefaults(o, depth + 1);
            return o;
        }

        static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            foreach (FieldInfo fi in FieldsOf(src.GetType()))
            {
                object v = fi.GetValue(src);
                if (TryCloneValue(v, fi.FieldType, map, out object nv)) fi.SetValue(dst, nv);
            }
        }

        /// <summary>Returns false when the value is of a kind that is not copied (the clone keeps its own initial value).</summary>
        static bool TryCloneValue(object v, Type declared, Dictionary<object, object> map, out object result)
        {
            result = v;
            if (v == null) return true;
            if (v is Object uo)
            {
                result = map.TryGetValue(uo, out object mapped) ? mapped : uo;
                return true;
            }
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is decimal) return true;
            // A [Serializable] object, list or array reached from two fields is copied once here,
            // so both fields of the clone share that one copy. In this stub, unlike Unity, which
            // gives each such field its own separate copy after Instantiate.
            if (map.TryGetValue(v, out object done)) { result = done; return true; }
            if (v is Delegate) return false;            // callbacks are not serialized
            if (t.IsArray)
            {
                var a = (Array)v;
                var na = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = na;
                for (int i = 0; i < a.Length; i++)
                {
                    if (!TryCloneValue(a.GetValue(i), t.GetElementType(), map, out object e)) return false;
                    na.SetValue(e, i);
                }
                result = na;
                return true;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                map[v] = nl;
                foreach (object item in (IList)v)
                {
                    if (!TryCloneValue(item, t.GetGenericArguments()[0], map, out object e)) return false;
                    nl.Add(e);
                }
                result = nl;
                return true;
            }
            // Any struct is copied field by field here, whether or not its type is [Serializable].
            // In this stub, unlike Unity, which copies a script's struct field only when its type
            // is [Serializable] and otherwise leaves the clone's default value.
            if (t.IsValueType)
            {
                object boxed = v; // a boxed copy
                if (!t.IsPrimitive && !IsPlainStruct(t))
                {
                    boxed = RuntimeHelpersCopy(v);
                    CopyFields(v, boxed, map);
                }
                result = boxed;
                return true;
            }
            // UnityEvents are always copied as fresh events (runtime listeners are not serialized).
            bool serializable = v is Events.UnityEventBase || t.IsSerializable && !IsFrameworkType(t);
            if (!serializable) return false;           // not serialized: the clone keeps its own initial value
            object copy;
            try { copy = Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { copy = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t); }
            map[v] = copy;
            CopyFields(v, copy, map);
            result = copy;
            return true;
        }

        // .NET's own [Serializable] classes (Dictionary, Tuple...) are not Unity-serializable: they are not copied.
        static bool IsFrameworkType(Type t) => t.Assembly == typeof(object).Assembly || (t.Namespace ?? "").StartsWith("System", StringComparison.Ordinal);

        static bool IsPlainStruct(Type t) => IsEngineType(t) && !t.IsGenericType;   // Vector2, Color, Rect...

        static object RuntimeHelpersCopy(object boxedStruct) =>
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(boxedStruct, null);
    }
}
