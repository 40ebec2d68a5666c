// Engine stand-in internals: the coroutine scheduler (steps each coroutine when what it yielded is over).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class Coroutines
    {
        static readonly List<Coroutine> s_Running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            var co = new Coroutine(owner, routine, methodName);
            s_Running.Add(co);
            Step(co);
            return co;
        }

        internal static void Stop(Coroutine co) { co.m_Done = true; s_Running.Remove(co); }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in s_Running.ToArray())
                if (co.m_Owner == (object)owner && co.m_Routine == routine) Stop(co);
        }

        internal static void Stop(MonoBehaviour owner, string methodName)
        {
            foreach (Coroutine co in s_Running.ToArray())
                if (co.m_Owner == (object)owner && co.m_MethodName == methodName) Stop(co);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine co in s_Running.ToArray())
                if (co.m_Owner == (object)owner) Stop(co);
        }

        /// <summary>Resumes the coroutines whose wait is over; endOfFrame selects the WaitForEndOfFrame ones.</summary>
        internal static void Run(bool endOfFrame)
        {
            if (s_Running.Count == 0) return;
            foreach (Coroutine co in s_Running.ToArray())
            {
                if (co.m_Done) continue;
                if (co.m_Owner != null && co.m_Owner.m_Destroyed) { Stop(co); continue; }
                if ((co.m_Waiting is WaitForEndOfFrame) != endOfFrame) continue;
                if (Ready(co)) Step(co);
            }
        }

        static bool Ready(Coroutine co)
        {
            switch (co.m_Waiting)
            {
                case WaitForEndOfFrame _: return true;
                case WaitForSeconds _: return Time.timeAsDouble >= co.m_WaitUntilTime;
                case Coroutine other: return other.m_Done;
                case AsyncOperation op: return op.isDone;
                default: return Time.frameCount > co.m_YieldFrame;
            }
        }

        static void Step(Coroutine co)
        {
            while (!co.m_Done)
            {
                IEnumerator top = co.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e, co.m_Owner);
                    Stop(co);
                    return;
                }
                if (co.m_Done) return;   // stopped from inside
                if (!moved)
                {
                    co.m_Stack.Pop();
                    if (co.m_Stack.Count == 0) { Stop(co); return; }
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested && !(current is Coroutine))
                {
                    co.m_Stack.Push(nested);
                    continue;
                }
                co.m_Waiting = current;
                co.m_YieldFrame = Time.frameCount;
                if (current is WaitForSeconds w) co.m_WaitUntilTime = Time.timeAsDouble + w.m_Seconds;
                return;
            }
        }
    }
}
