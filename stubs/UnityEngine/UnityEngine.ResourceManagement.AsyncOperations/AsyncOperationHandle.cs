// Stand-in of Addressables' AsyncOperationHandle (ResourceManagement): an untyped handle of an operation; awaitable,
// and a coroutine may yield it (IEnumerator: it waits until the operation is done).
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle : IEnumerator, IEquatable<AsyncOperationHandle>
    {
        private readonly IAsyncOperation m_InternalOp;
        private readonly int m_Version;

        internal AsyncOperationHandle(IAsyncOperation op)
        {
            m_InternalOp = op;
            m_Version = op?.Version ?? 0;
        }

        /// <summary>
        /// Status, Result and the other members give defaults when the operation is null and never
        /// check the version, whereas Addressables throws on an invalid handle.
        /// </summary>
        internal IAsyncOperation InternalOp => m_InternalOp;

        public bool IsValid() => m_InternalOp != null && m_InternalOp.Version == m_Version;

        public event Action<AsyncOperationHandle> Completed
        {
            add => m_InternalOp?.AddCompleted(value);
            remove => m_InternalOp?.RemoveCompleted(value);
        }

        public bool IsDone => m_InternalOp == null || m_InternalOp.IsDone;
        public AsyncOperationStatus Status => m_InternalOp?.Status ?? AsyncOperationStatus.None;
        public Exception OperationException => m_InternalOp?.OperationException;
        public object Result => m_InternalOp?.Result;
        public string DebugName => m_InternalOp?.DebugName ?? "InvalidHandle";
        public float PercentComplete => m_InternalOp?.PercentComplete ?? 0f;
        public Task<object> Task => m_InternalOp?.Task ?? System.Threading.Tasks.Task.FromResult<object>(null);

        /// <summary>
        /// Only IsDone is filled in. The byte counts stay zero, so Percent is always 1 or 0,
        /// whereas Addressables reports the operation's download bytes.
        /// </summary>
        public DownloadStatus GetDownloadStatus() => new DownloadStatus { IsDone = IsDone };

        public object WaitForCompletion()
        {
            m_InternalOp?.WaitForCompletion();
            return Result;
        }

        public TaskAwaiter<object> GetAwaiter() => Task.GetAwaiter();

        public AsyncOperationHandle<T> Convert<T>() => new AsyncOperationHandle<T>((AsyncOperationBase<T>)m_InternalOp);

        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }

        public bool Equals(AsyncOperationHandle other) => m_InternalOp == other.m_InternalOp && m_Version == other.m_Version;
        public override bool Equals(object obj) => obj is AsyncOperationHandle h && Equals(h);
        public override int GetHashCode() => m_InternalOp == null ? 0 : m_InternalOp.GetHashCode() * 17 + m_Version;
    }
}
