// Engine stand-in internals: the SynchronizationContext of the main thread; posted work runs in the frame loop
// (Update.ScriptRunDelayedTasks), so awaits come back to the main thread.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace UnityEngine
{
    internal sealed class MainThreadContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback cb, object state, ManualResetEventSlim done)> m_Queue =
            new ConcurrentQueue<(SendOrPostCallback, object, ManualResetEventSlim)>();

        internal int MainThreadId;

        public override void Post(SendOrPostCallback d, object state) => m_Queue.Enqueue((d, state, null));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread.ManagedThreadId == MainThreadId) { d(state); return; }
            using var done = new ManualResetEventSlim();
            m_Queue.Enqueue((d, state, done));
            done.Wait();
        }

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs what is queued now (work posted while running waits for the next frame).</summary>
        internal void Exec()
        {
            int n = m_Queue.Count;
            while (n-- > 0 && m_Queue.TryDequeue(out var item))
            {
                try { item.cb(item.state); }
                catch (Exception e) { Debug.LogException(e); }
                finally { item.done?.Set(); }
            }
        }
    }
}
