// Engine stand-in internals: MonoBehaviour.Invoke/InvokeRepeating timers, on scaled time.
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class Invokes
    {
        sealed class Entry
        {
            public MonoBehaviour Owner;
            public string Method;
            public double Time;
            public float Repeat;
        }

        static readonly List<Entry> s_Entries = new List<Entry>();

        internal static void Add(MonoBehaviour owner, string method, float time, float repeat)
        {
            s_Entries.Add(new Entry { Owner = owner, Method = method, Time = UnityEngine.Time.timeAsDouble + time, Repeat = repeat });
        }

        internal static void Cancel(MonoBehaviour owner, string method) =>
            s_Entries.RemoveAll(e => e.Owner == (object)owner && (method == null || e.Method == method));

        internal static bool IsInvoking(MonoBehaviour owner, string method) =>
            s_Entries.Exists(e => e.Owner == (object)owner && (method == null || e.Method == method));

        internal static void Run()
        {
            if (s_Entries.Count == 0) return;
            double now = UnityEngine.Time.timeAsDouble;
            foreach (Entry e in s_Entries.ToArray())
            {
                if (!s_Entries.Contains(e)) continue;
                if (e.Owner.m_Destroyed) { s_Entries.Remove(e); continue; }
                if (now < e.Time || !e.Owner.m_GameObject.activeInHierarchy) continue;
                if (e.Repeat > 0f) e.Time += e.Repeat;
                else if (e.Repeat == 0f) e.Time = now;
                else s_Entries.Remove(e);
                MessageCache.Call(e.Owner, e.Method, null);
            }
        }
    }
}
