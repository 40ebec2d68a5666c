// Stand-in of Unity's Component: a part attached to a GameObject, with the component look-ups.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's Component, this stub has no SendMessage, SendMessageUpwards or
    /// BroadcastMessage.
    /// </summary>
    public class Component : Object
    {
        [NonSerialized] internal GameObject m_GameObject;

        internal virtual void Attach(GameObject go) { m_GameObject = go; }

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        public override string name
        {
            get => !ReferenceEquals(m_GameObject, null) ? m_GameObject.name : base.name;
            set { if (!ReferenceEquals(m_GameObject, null)) m_GameObject.name = value; else base.name = value; }
        }
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(string type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => m_GameObject.TryGetComponent(type, out component);

        public Component[] GetComponents(Type type) { var l = new List<Component>(); GetComponents(type, l); return l.ToArray(); }
        public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
        public void GetComponents(Type type, List<Component> results)
        {
            results.Clear();
            foreach (Component c in m_GameObject.m_Components)
                if (type.IsInstanceOfType(c) && !c.m_Destroyed) results.Add(c);
        }
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_GameObject.m_Components)
                if (c is T t && !c.m_Destroyed) results.Add(t);
        }

        // ---- children (depth first, self first) ----

        static void Collect<T>(Transform t, bool includeInactive, List<T> results, Type type, bool firstOnly)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (Component c in t.gameObject.m_Components)
            {
                if (c.m_Destroyed) continue;
                if (type != null ? type.IsInstanceOfType(c) : c is T)
                {
                    results.Add((T)(object)c);
                    if (firstOnly) return;
                }
            }
            foreach (Transform child in t.m_Children)
            {
                Collect(child, includeInactive, results, type, firstOnly);
                if (firstOnly && results.Count > 0) return;
            }
        }

        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            var l = new List<Component>(1);
            Collect(transform, includeInactive, l, type, true);
            return l.Count > 0 ? l[0] : null;
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var l = new List<T>(1);
            Collect(transform, includeInactive, l, null, true);
            return l.Count > 0 ? l[0] : default;
        }
        public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var l = new List<Component>();
            Collect(transform, includeInactive, l, type, false);
            return l.ToArray();
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); GetComponentsInChildren(includeInactive, l); return l.ToArray(); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); Collect(transform, includeInactive, results, null, false); }

        // ---- parents (self first) ----

        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                Component c = t.gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        public Component[] GetComponentsInParent(Type type, bool includeInactive = false)
        {
            var l = new List<Component>();
            for (Transform t = transform; t != null; t = t.m_Parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (Component c in t.gameObject.m_Components)
                        if (type.IsInstanceOfType(c) && !c.m_Destroyed) l.Add(c);
            return l.ToArray();
        }
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) { var l = new List<T>(); GetComponentsInParent(includeInactive, l); return l.ToArray(); }
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            for (Transform t = transform; t != null; t = t.m_Parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (Component c in t.gameObject.m_Components)
                        if (c is T x && !c.m_Destroyed) results.Add(x);
        }
    }
}
