// Stand-in of Addressables' operation behind a handle (ResourceManagement internals): its work runs on the main thread
// at the next frame (or at once on WaitForCompletion); Completed callbacks run on the main thread, a late subscriber's
// at the next frame. A scene load completes a frame after its work, once the scene's objects have had Start (Addressables
// completes it from its update hook, which runs after the frame's Start calls).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    internal sealed class AsyncOperationBase<TObject> : IAsyncOperation
    {
        private Func<TObject> _work;
        private Action<AsyncOperationHandle<TObject>> _completed;
        private readonly TaskCompletionSource<TObject> _tcs = new TaskCompletionSource<TObject>();
        private readonly TaskCompletionSource<object> _tcsObject = new TaskCompletionSource<object>();
        private Dictionary<Action<AsyncOperationHandle>, Action<AsyncOperationHandle<TObject>>> _untyped;

        internal int Version;
        internal string DebugName;
        internal TObject Result;
        internal AsyncOperationStatus Status;
        internal Exception OperationException;
        internal bool IsDone;

        internal Task<TObject> Task => _tcs.Task;
        /// <summary>
        /// Only 0 or 1 here; Addressables reports partial progress for operations still running.
        /// </summary>
        internal float PercentComplete => IsDone ? 1f : 0f;

        int IAsyncOperation.Version => Version;
        bool IAsyncOperation.IsDone => IsDone;
        AsyncOperationStatus IAsyncOperation.Status => Status;
        Exception IAsyncOperation.OperationException => OperationException;
        object IAsyncOperation.Result => Result;
        string IAsyncOperation.DebugName => DebugName;
        float IAsyncOperation.PercentComplete => PercentComplete;
        Task<object> IAsyncOperation.Task => _tcsObject.Task;
        void IAsyncOperation.WaitForCompletion() => WaitForCompletion();
        /// <summary>
        /// Release only invalidates existing handles here; Addressables decrements a reference
        /// count and destroys the operation at zero.
        /// </summary>
        void IAsyncOperation.Release() => Version++;

        void IAsyncOperation.AddCompleted(Action<AsyncOperationHandle> callback)
        {
            if (callback == null) return;
            Action<AsyncOperationHandle<TObject>> typed = h => callback(h);
            (_untyped ??= new Dictionary<Action<AsyncOperationHandle>, Action<AsyncOperationHandle<TObject>>>())[callback] = typed;
            AddCompleted(typed);
        }

        void IAsyncOperation.RemoveCompleted(Action<AsyncOperationHandle> callback)
        {
            if (callback == null || _untyped == null || !_untyped.Remove(callback, out var typed)) return;
            RemoveCompleted(typed);
        }

        private readonly bool _autoRelease;
        private readonly bool _completeNextFrame;

        internal AsyncOperationBase(string debugName, Func<TObject> work, bool autoRelease = false, bool completeNextFrame = false)
        {
            DebugName = debugName;
            _work = work;
            _autoRelease = autoRelease;
            _completeNextFrame = completeNextFrame;
            Engine.Post(Execute);
        }

        internal static AsyncOperationHandle<TObject> Start(string debugName, Func<TObject> work, bool autoRelease = false, bool completeNextFrame = false) =>
            new AsyncOperationHandle<TObject>(new AsyncOperationBase<TObject>(debugName, work, autoRelease, completeNextFrame));

        // Runs the work once; its exception fails the operation and goes to ResourceManager.ExceptionHandler.
        internal void Execute()
        {
            if (IsDone || _work == null) return;
            var work = _work;
            _work = null;
            try
            {
                Result = work();
                Status = AsyncOperationStatus.Succeeded;
            }
            catch (Exception e)
            {
                OperationException = e;
                Status = AsyncOperationStatus.Failed;
            }
            if (_completeNextFrame) Engine.Post(Complete);
            else Complete();
        }

        private void Complete()
        {
            IsDone = true;
            var handle = new AsyncOperationHandle<TObject>(this);
            if (Status == AsyncOperationStatus.Failed) ResourceManager.ExceptionHandler?.Invoke(handle, OperationException);
            var callbacks = _completed;
            _completed = null;
            if (callbacks != null)
            {
                foreach (Action<AsyncOperationHandle<TObject>> cb in callbacks.GetInvocationList())
                {
                    try { cb(handle); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
            _untyped = null;
            if (Status == AsyncOperationStatus.Succeeded)
            {
                _tcs.TrySetResult(Result);
                _tcsObject.TrySetResult(Result);
            }
            else
            {
                _tcs.TrySetException(OperationException);
                _tcsObject.TrySetException(OperationException);
                // Nobody need observe a failed Task.
                _ = _tcs.Task.Exception;
                _ = _tcsObject.Task.Exception;
            }
            // An auto-released handle is valid only while its Completed callbacks run.
            if (_autoRelease) Version++;
        }

        internal void AddCompleted(Action<AsyncOperationHandle<TObject>> callback)
        {
            if (callback == null) return;
            if (!IsDone)
            {
                _completed += callback;
                return;
            }
            var handle = new AsyncOperationHandle<TObject>(this);
            Engine.Post(() => callback(handle));
        }

        internal void RemoveCompleted(Action<AsyncOperationHandle<TObject>> callback) => _completed -= callback;

        internal void WaitForCompletion()
        {
            if (!IsDone) Execute();
        }
    }
}
