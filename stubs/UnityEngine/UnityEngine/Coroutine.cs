// Stand-in of Unity's Coroutine: a handle to a running coroutine (its state is kept by the engine's scheduler).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Routine;
        internal readonly string m_MethodName;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal object m_Waiting;          // what the top routine yielded
        internal int m_YieldFrame;          // frame of the last yield
        internal double m_WaitUntilTime;    // for WaitForSeconds
        internal bool m_Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            m_Owner = owner;
            m_Routine = routine;
            m_MethodName = methodName;
            m_Stack.Push(routine);
        }
    }
}
