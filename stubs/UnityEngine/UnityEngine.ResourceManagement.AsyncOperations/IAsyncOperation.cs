// Stand-in of Addressables' untyped view of an operation (ResourceManagement internals), behind AsyncOperationHandle.
using System;
using System.Threading.Tasks;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    internal interface IAsyncOperation
    {
        int Version { get; }
        bool IsDone { get; }
        AsyncOperationStatus Status { get; }
        Exception OperationException { get; }
        object Result { get; }
        string DebugName { get; }
        float PercentComplete { get; }
        Task<object> Task { get; }
        void AddCompleted(Action<AsyncOperationHandle> callback);
        void RemoveCompleted(Action<AsyncOperationHandle> callback);
        void WaitForCompletion();
        void Release();
    }
}
