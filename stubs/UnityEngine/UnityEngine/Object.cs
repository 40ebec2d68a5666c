// Stand-in of Unity's Object: identity, names, "== null after Destroy", Instantiate (deep clone) and Find.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        static int s_NextId;

        [NonSerialized] internal int m_InstanceID = System.Threading.Interlocked.Decrement(ref s_NextId);
        [NonSerialized] internal bool m_Destroyed;
        [NonSerialized] internal bool m_DestroyPending;
        [NonSerialized] string m_Name = "";

        public virtual string name { get => m_Name; set => m_Name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;

        /// <summary>True while the object has not been destroyed.</summary>
        internal bool IsAlive => !m_Destroyed;

        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other) => other is Object o ? Same(this, o) : other == null && !IsAlive;
        public override string ToString() => IsAlive ? $"{name} ({GetType().FullName})" : "null";

        static bool Same(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.m_Destroyed;
            bool bNull = ReferenceEquals(b, null) || b.m_Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object x, Object y) => Same(x, y);
        public static bool operator !=(Object x, Object y) => !Same(x, y);
        public static implicit operator bool(Object exists) => !ReferenceEquals(exists, null) && !exists.m_Destroyed;

        // ---- destruction ----

        /// <summary>Destroys at the end of the current frame (or after t seconds), as Unity does.</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (ReferenceEquals(obj, null) || obj.m_Destroyed) return;
            EngineRuntime.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (ReferenceEquals(obj, null) || obj.m_Destroyed) return;
            EngineRuntime.DestroyNow(obj);
        }

        /// <summary>Called once when the object is really destroyed.</summary>
        internal virtual void OnDestroyInternal() { m_Destroyed = true; }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            // Unity logs a warning and does nothing for a GameObject that is not a root. This stub
            // instead moves that object's root, so the whole hierarchy is kept across scene loads.
            SceneManagement.SceneManager.MoveToDontDestroyOnLoad(go.transform.root.gameObject);
        }

        // ---- instantiate ----

        public static Object Instantiate(Object original) => ObjectCloner.Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => ObjectCloner.Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => ObjectCloner.Clone(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => ObjectCloner.Clone(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => ObjectCloner.Clone(original, parent, true, position, rotation);

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiate((Object)original, position, rotation, parent);

        // ---- find ----

        static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            foreach (GameObject go in SceneManagement.SceneManager.AllSceneGameObjects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                // Asked for Object itself, Unity returns every loaded object, components included.
                // Here any type that a GameObject can be assigned to yields only the GameObjects.
                if (type.IsAssignableFrom(typeof(GameObject))) { yield return go; continue; }
                foreach (Component c in go.m_Components)
                {
                    if (type.IsInstanceOfType(c) && !c.m_Destroyed) yield return c;
                }
            }
        }

        public static T FindObjectOfType<T>() where T : Object => (T)FindAll(typeof(T), false).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindAll(typeof(T), includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindAll(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindAll(typeof(T), includeInactive).Cast<T>().ToArray();
        /// <summary>
        /// The sort mode is ignored here, and results come in scene traversal order. In Unity,
        /// FindObjectsSortMode.InstanceID sorts the result by instance ID.
        /// </summary>
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => FindAll(type, false).ToArray();
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) => FindAll(type, findObjectsInactive == FindObjectsInactive.Include).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(findObjectsInactive == FindObjectsInactive.Include);
    }
}
