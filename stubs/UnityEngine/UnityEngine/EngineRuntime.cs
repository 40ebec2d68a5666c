// Engine stand-in internals: script lifecycle (Awake/OnEnable/Start/Update/...), deferred Destroy, and the built-in player-loop steps.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class EngineRuntime
    {
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<(Object obj, double time)> s_PendingDestroy = new List<(Object, double)>();
        static int s_AssetDepth;
        static int s_DeferDepth;
        static readonly List<MonoBehaviour> s_Deferred = new List<MonoBehaviour>();

        internal static bool CreatingAssets => s_AssetDepth > 0;
        internal static void BeginAssets() => s_AssetDepth++;
        internal static void EndAssets() => s_AssetDepth--;

        /// <summary>While a scene is being built, Awake/OnEnable wait until the whole scene is made (as when Unity
        /// loads a scene), so the builder can set the fields first.</summary>
        internal static void BeginDeferAwake() => s_DeferDepth++;

        internal static void EndDeferAwake()
        {
            if (--s_DeferDepth > 0) return;
            MonoBehaviour[] list = s_Deferred.ToArray();
            s_Deferred.Clear();
            foreach (MonoBehaviour mb in list) mb.m_AwakeDeferred = false;
            foreach (MonoBehaviour mb in list)
                if (!mb.m_Destroyed && mb.m_GameObject.activeInHierarchy) AwakeAndEnable(mb);
        }

        // ---- lifecycle ----

        static void AwakeAndEnable(MonoBehaviour mb)
        {
            if (mb.m_Destroyed || mb.m_AwakeDeferred) return;
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                MessageCache.Call(mb, "Awake", null);
            }
            if (mb.m_Enabled && !mb.m_EnabledCalled && !mb.m_Destroyed && mb.m_GameObject.activeInHierarchy)
            {
                mb.m_EnabledCalled = true;
                MessageCache.Call(mb, "OnEnable", null);
            }
        }

        static void Disable(MonoBehaviour mb)
        {
            if (!mb.m_EnabledCalled) return;
            mb.m_EnabledCalled = false;
            MessageCache.Call(mb, "OnDisable", null);
        }

        internal static void ComponentAdded(Component c)
        {
            if (c.m_GameObject.m_IsAsset || !(c is MonoBehaviour mb)) return;
            s_Behaviours.Add(mb);
            if (s_DeferDepth > 0)
            {
                mb.m_AwakeDeferred = true;
                s_Deferred.Add(mb);
            }
            else if (c.m_GameObject.activeInHierarchy) AwakeAndEnable(mb);
        }

        /// <summary>Runs Awake/OnEnable (or OnDisable) over a subtree whose activeInHierarchy has just changed.</summary>
        internal static void HierarchyActiveChanged(GameObject go, bool active)
        {
            if (go.m_IsAsset) return;
            var list = new List<MonoBehaviour>();
            CollectSubtree(go.transform, list);
            foreach (MonoBehaviour mb in list)
            {
                if (active) AwakeAndEnable(mb);
                else
                {
                    Disable(mb);
                    Coroutines.StopAll(mb);
                }
            }
        }

        static void CollectSubtree(Transform t, List<MonoBehaviour> list)
        {
            foreach (Component c in t.gameObject.m_Components)
                if (c is MonoBehaviour mb && !mb.m_Destroyed) list.Add(mb);
            foreach (Transform child in t.m_Children)
                if (child.gameObject.m_ActiveSelf) CollectSubtree(child, list);
        }

        internal static void BehaviourEnabledChanged(Behaviour b)
        {
            if (!(b is MonoBehaviour mb) || b.m_GameObject == null || b.m_GameObject.m_IsAsset || !b.m_GameObject.activeInHierarchy) return;
            if (mb.m_Enabled) AwakeAndEnable(mb);
            else Disable(mb);
        }

        internal static void ParentChanged(Transform t, bool wasActive)
        {
            GameObject go = t.gameObject;
            if (go.m_IsAsset || go.m_Destroyed) return;
            foreach (Component c in go.m_Components.ToArray())
                if (c is MonoBehaviour mb && mb.m_Awoken) MessageCache.Call(mb, "OnTransformParentChanged", null);
            bool now = go.activeInHierarchy;
            if (now != wasActive) HierarchyActiveChanged(go, now);
        }

        // ---- destroy ----

        internal static void ScheduleDestroy(Object obj, double delay)
        {
            if (obj.m_DestroyPending && delay <= 0) return;
            if (delay <= 0) obj.m_DestroyPending = true;
            s_PendingDestroy.Add((obj, Time.timeAsDouble + delay));
        }

        internal static void RunPendingDestroys(bool all = false)
        {
            if (s_PendingDestroy.Count == 0) return;
            double now = all ? double.MaxValue : Time.timeAsDouble;
            var due = new List<Object>();
            s_PendingDestroy.RemoveAll(p => { if (p.time > now) return false; due.Add(p.obj); return true; });
            foreach (Object o in due) DestroyNow(o);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_Destroyed) return;
            switch (obj)
            {
                case GameObject go: DestroyGameObject(go); break;
                // Destroying a Transform here destroys its whole GameObject. Unity refuses to
                // destroy a Transform component and logs an error instead, leaving the object
                // alive.
                case Transform t: DestroyGameObject(t.gameObject); break;
                case Component c:
                    DestroyComponent(c);
                    c.m_GameObject.m_Components.Remove(c);
                    break;
                default: obj.OnDestroyInternal(); break;
            }
        }

        static void DestroyGameObject(GameObject go)
        {
            if (go.m_Destroyed) return;
            if (go.activeInHierarchy)
            {
                var list = new List<MonoBehaviour>();
                CollectSubtree(go.transform, list);
                foreach (MonoBehaviour mb in list) Disable(mb);
            }
            Transform t = go.transform;
            if (t.m_Parent != null) t.m_Parent.m_Children.Remove(t);
            else SceneManager.RemoveRoot(go);
            DestroyTree(go);
        }

        static void DestroyTree(GameObject go)
        {
            go.m_Destroyed = true;
            foreach (Component c in go.m_Components.ToArray()) DestroyComponent(c);
            foreach (Transform child in go.transform.m_Children.ToArray()) DestroyTree(child.gameObject);
        }

        static void DestroyComponent(Component c)
        {
            if (c.m_Destroyed) return;
            if (c is MonoBehaviour mb)
            {
                if (mb.m_GameObject.activeInHierarchy || mb.m_EnabledCalled) Disable(mb);
                bool awoken = mb.m_Awoken;
                mb.m_Destroyed = true;
                Coroutines.StopAll(mb);
                Invokes.Cancel(mb, null);
                s_Behaviours.Remove(mb);
                if (awoken) MessageCache.Call(mb, "OnDestroy", null);
                mb.CancelDestroyToken();
            }
            c.OnDestroyInternal();
        }

        // ---- frame steps (called from the player loop) ----

        /// <summary>Start of the scripts that have not had it: before the frame's input, as Unity runs a new scene's pending
        /// Start calls before any Update (the EventSystem's, which dispatches touches, too).</summary>
        internal static void RunPendingStarts() => RunStarts(s_Behaviours.ToArray());

        static void RunStarts(MonoBehaviour[] behaviours)
        {
            foreach (MonoBehaviour mb in behaviours)
                if (!mb.m_Started && mb.isActiveAndEnabled && mb.m_Awoken)
                {
                    mb.m_Started = true;
                    MessageCache.Call(mb, "Start", null);
                }
        }

        internal static void RunStartAndUpdate()
        {
            MonoBehaviour[] snapshot = s_Behaviours.ToArray();
            RunStarts(snapshot);
            foreach (MonoBehaviour mb in snapshot)
                if (mb.m_Started && mb.isActiveAndEnabled) MessageCache.Call(mb, "Update", null);
        }

        internal static void RunLateUpdate()
        {
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
                if (mb.m_Started && mb.isActiveAndEnabled) MessageCache.Call(mb, "LateUpdate", null);
        }

        internal static void RunFixedUpdate()
        {
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
                if (mb.m_Started && mb.isActiveAndEnabled) MessageCache.Call(mb, "FixedUpdate", null);
        }

        /// <summary>Sends an application message (OnApplicationPause/Focus/Quit) to every live script.</summary>
        internal static void Broadcast(string message, object arg)
        {
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
                if (!mb.m_Destroyed && mb.m_Awoken) MessageCache.Call(mb, message, arg);
        }
    }
}
