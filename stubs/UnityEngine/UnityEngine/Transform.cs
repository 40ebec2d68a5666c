// Stand-in of Unity's Transform: parent/children hierarchy and plain position/rotation/scale values.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform m_Parent;
        [NonSerialized] internal readonly List<Transform> m_Children = new List<Transform>();
        internal Vector3 m_LocalPosition;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;

        internal Transform() { }

        // ---- hierarchy ----

        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
        public int childCount => m_Children.Count;
        public Transform GetChild(int index) => m_Children[index];

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, m_Parent)) return;
            if (!ReferenceEquals(parent, null) && parent.IsChildOf(this)) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            Transform old = m_Parent;
            if (!ReferenceEquals(old, null)) old.m_Children.Remove(this);
            else SceneManagement.SceneManager.RemoveRoot(gameObject);
            m_Parent = parent;
            if (!ReferenceEquals(parent, null)) parent.m_Children.Add(this);
            else SceneManagement.SceneManager.AddRoot(gameObject, !ReferenceEquals(old, null) ? old.gameObject.scene : default);
            if (worldPositionStays)
            {
                rotation = rot;
                position = pos;
                Vector3 ps = parent != null ? parent.lossyScale : Vector3.one;
                m_LocalScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            EngineRuntime.ParentChanged(this, wasActive);
        }

        static float Div(float a, float b) => b == 0f ? a : a / b;

        /// <summary>Finds a descendant by path ("A/B/C"), inactive ones included.</summary>
        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform c in t.m_Children)
                    if (c.name == part && !c.m_Destroyed) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_Parent)
                if (t == parent) return true;
            return false;
        }

        public int GetSiblingIndex() => m_Parent != null ? m_Parent.m_Children.IndexOf(this) : SceneManagement.SceneManager.RootIndex(gameObject);

        public void SetSiblingIndex(int index)
        {
            // Without a parent the call does nothing, so root objects keep their place, whereas
            // Unity reorders the scene's root objects.
            if (m_Parent == null) return;
            List<Transform> list = m_Parent.m_Children;
            list.Remove(this);
            list.Insert(Math.Clamp(index, 0, list.Count), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// <summary>
        /// This enumerates a snapshot of the children, so reparenting during the loop skips none of
        /// them, while Unity's enumerator reads the live child list by index.
        /// </summary>
        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();

        // ---- local values ----

        public virtual Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }
        public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => m_LocalRotation = Quaternion.Euler(value); }

        // ---- world values: plain composition of the parents ----

        public Vector3 position
        {
            get => m_Parent != null ? m_Parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = m_Parent != null ? m_Parent.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => m_Parent != null ? m_Parent.rotation * m_LocalRotation : m_LocalRotation;
            set => m_LocalRotation = m_Parent != null ? Quaternion.Inverse(m_Parent.rotation) * value : value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        public Vector3 lossyScale => m_Parent != null ? Vector3.Scale(m_Parent.lossyScale, m_LocalScale) : m_LocalScale;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = localPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, p);
            return m_Parent != null ? m_Parent.TransformPoint(v) : v;
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = m_Parent != null ? m_Parent.InverseTransformPoint(p) : p;
            return InverseScale(Quaternion.Inverse(m_LocalRotation) * (v - localPosition));
        }

        public Vector3 TransformVector(Vector3 v)
        {
            Vector3 r = m_LocalRotation * Vector3.Scale(m_LocalScale, v);
            return m_Parent != null ? m_Parent.TransformVector(r) : r;
        }

        public Vector3 InverseTransformVector(Vector3 v)
        {
            Vector3 r = m_Parent != null ? m_Parent.InverseTransformVector(v) : v;
            return InverseScale(Quaternion.Inverse(m_LocalRotation) * r);
        }

        Vector3 InverseScale(Vector3 v) => new Vector3(Div(v.x, m_LocalScale.x), Div(v.y, m_LocalScale.y), Div(v.z, m_LocalScale.z));

        // ---- RectTransform swap (new GameObject(name, typeof(RectTransform)) / AddComponent<RectTransform>) ----

        internal static RectTransform ReplaceWithRect(GameObject go)
        {
            Transform old = go.transform;
            var rt = new RectTransform();
            rt.Attach(go);
            rt.m_LocalRotation = old.m_LocalRotation;
            rt.m_LocalScale = old.m_LocalScale;
            rt.m_Parent = old.m_Parent;
            rt.m_Children.AddRange(old.m_Children);
            foreach (Transform c in old.m_Children) c.m_Parent = rt;
            if (old.m_Parent != null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = rt;
            go.m_Components[0] = rt;
            rt.localPosition = old.m_LocalPosition;
            old.m_Destroyed = true;
            return rt;
        }
    }
}
