// Stand-in of Unity's GameObject: a named node holding components, active state, layer, tag and scene.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal Scene m_Scene;
        /// <summary>True for template objects (prefabs/assets): they get no messages and belong to no scene.</summary>
        internal bool m_IsAsset;
        string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_IsAsset = EngineRuntime.CreatingAssets;
            var t = new Transform();
            t.Attach(this);
            m_Components.Add(t);
            if (!m_IsAsset) SceneManager.AddRoot(this);
            foreach (Type c in components ?? Type.EmptyTypes) AddComponent(c);
        }

        public Transform transform => (Transform)m_Components[0];
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is kept as the layer. Unity accepts only layers 0 to 31 and logs an error for
        /// any other value.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag, and null becomes Untagged. Unity throws when the tag is
        /// not defined in the project's tag list.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = value ?? "Untagged"; }
        /// <summary>
        /// This is a plain string comparison, so an undefined tag simply gives false here. Unity
        /// logs an error when the compared tag is not defined.
        /// </summary>
        public bool CompareTag(string tag) => m_Tag == tag;
        public Scene scene => m_IsAsset ? default : transform.root.gameObject.m_Scene;

        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed || m_IsAsset) return false;
                for (Transform t = transform; t != null; t = t.m_Parent)
                    if (!t.gameObject.m_ActiveSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            bool before = activeInHierarchy;
            m_ActiveSelf = value;
            bool after = activeInHierarchy;
            if (before != after) EngineRuntime.HierarchyActiveChanged(this, after);
        }

        // ---- components ----

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return transform;
            if (componentType == typeof(RectTransform))
            {
                if (transform is RectTransform rt) return rt;
                return Transform.ReplaceWithRect(this);
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (t != null && !t.IsAbstract && !t.IsInterface && GetComponent(t) == null) AddComponent(t);
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.Attach(this);
            m_Components.Add(c);
            EngineRuntime.ComponentAdded(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
                if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c;
            return null;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
                if (c is T t && !c.m_Destroyed) return t;
            return default;
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in m_Components)
                if (c.GetType().Name == type && !c.m_Destroyed) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }

        public Component[] GetComponents(Type type) => transform.GetComponents(type);
        public T[] GetComponents<T>() => transform.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => transform.GetComponents(results);
        public void GetComponents(Type type, List<Component> results) => transform.GetComponents(type, results);

        public Component GetComponentInChildren(Type type) => transform.GetComponentInChildren(type);
        public Component GetComponentInChildren(Type type, bool includeInactive) => transform.GetComponentInChildren(type, includeInactive);
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type type) => transform.GetComponentsInChildren(type);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => transform.GetComponentsInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => transform.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => transform.GetComponentsInChildren(includeInactive, results);

        public Component GetComponentInParent(Type type) => transform.GetComponentInParent(type);
        public Component GetComponentInParent(Type type, bool includeInactive) => transform.GetComponentInParent(type, includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => transform.GetComponentInParent<T>(includeInactive);
        public Component[] GetComponentsInParent(Type type, bool includeInactive = false) => transform.GetComponentsInParent(type, includeInactive);
        public T[] GetComponentsInParent<T>() => transform.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => transform.GetComponentsInParent<T>(includeInactive);
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) => transform.GetComponentsInParent(includeInactive, results);

        // ---- find ----

        /// <summary>Finds an active object by name, or by path ("A/B/C") from a root.</summary>
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Leading slashes are dropped, so "/A" searches at every depth just like "A". In
            // Unity, a leading slash limits the search to root objects.
            string path = name.TrimStart('/');
            int slash = path.IndexOf('/');
            string first = slash < 0 ? path : path.Substring(0, slash);
            foreach (GameObject root in SceneManager.AllRootGameObjects())
            {
                if (slash < 0)
                {
                    GameObject found = FindByName(root.transform, first);
                    if (found != null) return found;
                }
                else if (root.name == first && root.activeInHierarchy)
                {
                    Transform t = root.transform.Find(path.Substring(slash + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
            }
            return null;
        }

        static GameObject FindByName(Transform t, string name)
        {
            if (!t.gameObject.m_ActiveSelf) return null;
            if (t.name == name) return t.gameObject;
            foreach (Transform c in t.m_Children)
            {
                GameObject g = FindByName(c, name);
                if (g != null) return g;
            }
            return null;
        }
    }
}
