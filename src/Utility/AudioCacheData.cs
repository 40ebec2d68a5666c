/*
 * Loads AudioClip assets from Addressables by key, keeps their handles in one shared cache and
 * passes each clip to a callback. LoadData goes through LoadAddressable. If the stored handle is
 * still valid, the clip comes straight from the cache. Otherwise requests for the same key are
 * merged into one pending delegate, and a location check runs before the asset load. On success
 * EvictIfNeeded trims the cache to MaxCacheSize in insertion order before the new handle is
 * stored. ReleaseAll releases every cached handle and empties the order queue.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using Utility.Singleton;

namespace Utility
{
    public class AudioCacheData : Singleton<AudioCacheData>
    {
        // Addressable handle cache
        private readonly Dictionary<string, AsyncOperationHandle<AudioClip>> _loadedAssets = new();
        /// <summary>
        /// Keys in the order they were stored; a cache hit does not move a key back, so eviction
        /// removes the oldest-loaded entry rather than the least-recently-used one.
        /// </summary>
        private readonly Queue<string> _insertionOrder = new();
        /// <summary>
        /// One entry per key with a load in flight; the value is a multicast
        /// Action&lt;AudioClip&gt; that combines every caller who asked while the load ran.
        /// </summary>
        private readonly Dictionary<string, Delegate> _pendingLoads = new();

        // 快取上限（超過則釋放最舊的）
        private const int MaxCacheSize = 50;

        /// <summary>
        /// 釋放所有已載入的資源
        /// </summary>
        public void ReleaseAll()
        {
            ReleaseHandles(_loadedAssets);
            _insertionOrder.Clear();
        }

        /// <summary>
        /// 載入音效
        /// </summary>
        public void LoadData(string key, Action<AudioClip> callback)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            LoadAddressable(key, _loadedAssets, callback);
        }

        #region ========== 內部方法 ==========

        /// <summary>
        /// 載入 Addressable 資源
        /// </summary>
        private void LoadAddressable<T>(
            string key,
            Dictionary<string, AsyncOperationHandle<T>> cache,
            Action<T> onLoaded)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                onLoaded?.Invoke(default);
                return;
            }

            if (cache.TryGetValue(key, out var existing))
            {
                // A handle that is no longer valid is dropped, so the key falls through and is
                // loaded again.
                if (existing.IsValid())
                {
                    onLoaded?.Invoke(existing.Result);
                    return;
                }
                cache.Remove(key);
            }

            // A later request for a key that is already loading only joins the pending delegate,
            // so one Addressables load serves all callers.
            if (_pendingLoads.TryGetValue(key, out var pending))
            {
                _pendingLoads[key] = Delegate.Combine(pending, onLoaded);
                return;
            }
            _pendingLoads[key] = onLoaded;

            // Querying locations first means an unknown key is logged and answered with default
            // instead of starting an asset load for it.
            var check = Addressables.LoadResourceLocationsAsync(key);
            check.Completed += check =>
            {
                if (check.Status == AsyncOperationStatus.Succeeded && check.Result.Count > 0)
                {
                    var loadHandle = Addressables.LoadAssetAsync<T>(key);
                    AddressablesMonitorHelper.Register(loadHandle);
                    // The location handle is only needed for the check and is released once the
                    // asset load has started.
                    Addressables.Release(check);

                    loadHandle.Completed += (load) =>
                    {
                        if (load.Status == AsyncOperationStatus.Succeeded)
                        {
                            // Evicting before insertion caps the cache at MaxCacheSize: with 50
                            // entries the oldest is released, leaving 49, and the new handle
                            // brings it back to 50.
                            EvictIfNeeded(cache);
                            cache[key] = loadHandle;
                            _insertionOrder.Enqueue(key);
                            // Callbacks run after the handle is cached, so a callback that calls
                            // LoadData for the same key gets an immediate cache hit.
                            InvokePendingCallbacks(key, load.Result);
                        }
                        else
                        {
                            Debug.LogError($"[Addressables] 載入失敗: {key}\n{load.OperationException}");
                            cache.Remove(key);
                            Addressables.Release(load);
                            // Waiting callers are still called on failure, with default (null for
                            // AudioClip), so each callback must cope with a null clip.
                            InvokePendingCallbacks<T>(key, default);
                        }
                    };
                }
                else
                {
                    Debug.LogError($"[Addressables] Key 不存在或查詢失敗: {key}");
                    cache.Remove(key);
                    Addressables.Release(check);
                    InvokePendingCallbacks<T>(key, default);
                }
            };
        }

        /// <summary>
        /// 呼叫所有掛起的回調（用 Delegate.Combine 存的，值已是 Action&lt;T&gt;）
        /// </summary>
        private void InvokePendingCallbacks<T>(string key, T value)
        {
            if (!_pendingLoads.TryGetValue(key, out var combined)) return;
            // The entry is removed before invoking, so a callback that requests the same key
            // starts a new pending entry instead of joining this finished one.
            _pendingLoads.Remove(key);
            if (combined == null) return;

            foreach (var d in combined.GetInvocationList())
            {
                // Each combined delegate is invoked on its own and its exception is logged, so one
                // failing callback does not stop the rest.
                try { ((Action<T>)d).Invoke(value); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>
        /// 若快取已滿，從 _insertionOrder 取出最舊的 key 並釋放並 evict。
        /// </summary>
        private void EvictIfNeeded<T>(Dictionary<string, AsyncOperationHandle<T>> cache)
        {
            // A dequeued key that is no longer cached removes nothing, so the loop keeps dequeuing
            // until the count is below the limit or the queue is empty.
            while (cache.Count >= MaxCacheSize && _insertionOrder.Count > 0)
            {
                var oldest = _insertionOrder.Dequeue();
                if (cache.TryGetValue(oldest, out var handle))
                {
                    // Pairs with the AddressablesMonitorHelper.Register call made when the load
                    // started.
                    AddressablesMonitorHelper.Unregister(handle);
                    if (handle.IsValid())
                        Addressables.Release(handle);
                    cache.Remove(oldest);
                }
            }
        }

        private void ReleaseHandles<T>(Dictionary<string, AsyncOperationHandle<T>> cache)
        {
            foreach (var handle in cache.Values)
            {
                AddressablesMonitorHelper.Unregister(handle);
                if (handle.IsValid())
                    Addressables.Release(handle);
            }

            cache.Clear();
        }

        #endregion
    }
}
