// Stand-in of Addressables' AsyncOperationHandle<TObject> (ResourceManagement): a typed handle of an operation; awaitable,
// a coroutine may yield it, and it converts to the untyped handle.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<TObject> : IEnumerator, IEquatable<AsyncOperationHandle<TObject>>
    {
        private readonly AsyncOperationBase<TObject> m_InternalOp;
        private readonly int m_Version;

        internal AsyncOperationHandle(AsyncOperationBase<TObject> op)
        {
            m_InternalOp = op;
            m_Version = op?.Version ?? 0;
        }

        /// <summary>
        /// The converted handle takes the operation's current version, not this handle's, so a
        /// stale handle converts to one that IsValid accepts; Addressables keeps the version.
        /// </summary>
        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> obj) =>
            obj.m_InternalOp == null ? default : new AsyncOperationHandle(obj.m_InternalOp);

        public bool IsValid() => m_InternalOp != null && m_InternalOp.Version == m_Version;

        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add => m_InternalOp?.AddCompleted(value);
            remove => m_InternalOp?.RemoveCompleted(value);
        }

        public bool IsDone => m_InternalOp == null || m_InternalOp.IsDone;
        public AsyncOperationStatus Status => m_InternalOp?.Status ?? AsyncOperationStatus.None;
        public Exception OperationException => m_InternalOp?.OperationException;
        /// <summary>
        /// A null operation gives default here rather than throwing, as Addressables does for an
        /// invalid handle.
        /// </summary>
        public TObject Result => m_InternalOp != null ? m_InternalOp.Result : default;
        public string DebugName => m_InternalOp?.DebugName ?? "InvalidHandle";
        public float PercentComplete => m_InternalOp?.PercentComplete ?? 0f;
        public Task<TObject> Task => m_InternalOp?.Task ?? System.Threading.Tasks.Task.FromResult<TObject>(default);

        public DownloadStatus GetDownloadStatus() => new DownloadStatus { IsDone = IsDone };

        public TObject WaitForCompletion()
        {
            m_InternalOp?.WaitForCompletion();
            return Result;
        }

        public TaskAwaiter<TObject> GetAwaiter() => Task.GetAwaiter();

        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }

        public bool Equals(AsyncOperationHandle<TObject> other) => m_InternalOp == other.m_InternalOp && m_Version == other.m_Version;
        public override bool Equals(object obj) => obj is AsyncOperationHandle<TObject> h && Equals(h);
        public override int GetHashCode() => m_InternalOp == null ? 0 : m_InternalOp.GetHashCode() * 17 + m_Version;
    }
}
