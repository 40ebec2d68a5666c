// Stand-in of Unity's AsyncOperation: a background operation that completes on the main thread (coroutines and UniTask wait on it).
using System;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        Action<AsyncOperation> m_Completed;
        volatile bool m_IsDone;

        public bool isDone => m_IsDone;
        public virtual float progress => m_IsDone ? 1f : 0f;
        public int priority { get; set; }

        /// <summary>Called at once if the operation is already done (as Unity does).</summary>
        public event Action<AsyncOperation> completed
        {
            add { if (m_IsDone) value(this); else m_Completed += value; }
            remove { m_Completed -= value; }
        }

        /// <summary>Marks the operation done and raises completed; call on the main thread.</summary>
        protected internal void Complete()
        {
            if (m_IsDone) return;
            m_IsDone = true;
            Action<AsyncOperation> c = m_Completed;
            m_Completed = null;
            c?.Invoke(this);
        }
    }
}
