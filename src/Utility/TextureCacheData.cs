/*
 * Loads sprites from Addressables by key and keeps at most MaxCacheSize handles in a
 * least-recently-used cache, except that pinned keys can push it past that limit. A request checks
 * the keys that already failed, then the cache, then joins any load of the same key that is still
 * running, and only after that asks Addressables whether the key has a location before loading it.
 * Recency is tracked with a linked list and a node lookup, so touching or removing a key needs no
 * search; eviction starts at the oldest end and skips pinned keys. All callbacks waiting on a key
 * fire when its load ends, with null on failure.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using Utility;

namespace Utility
{
    public class TextureCacheData : Singleton.Singleton<TextureCacheData>
    {
        /// <summary>
        /// Holds only handles that loaded successfully; failed keys go to _failedKeys instead.
        /// </summary>
        private readonly Dictionary<string, AsyncOperationHandle<Sprite>> _loadedAssets = new Dictionary<string, AsyncOperationHandle<Sprite>>();
        /// <summary>使用順序：最舊 → 最新（MRU）。換出時從 First 移除。</summary>
        private readonly LinkedList<string> _usageOrder = new LinkedList<string>();
        /// <summary>
        /// Maps each key to its node in _usageOrder so TouchUsage and RemoveUsage need no list
        /// search.
        /// </summary>
        private readonly Dictionary<string, LinkedListNode<string>> _usageNodes = new Dictionary<string, LinkedListNode<string>>();
        /// <summary>
        /// LoadAddressable answers these keys with null at once and does not retry them; only
        /// ReleaseAll empties this set.
        /// </summary>
        private readonly HashSet<string> _failedKeys = new HashSet<string>();
        /// <summary>
        /// ReleaseAll does not clear this set, so pins carry over.
        /// </summary>
        private readonly HashSet<string> _pinnedKeys = new HashSet<string>();
        /// <summary>
        /// For each key being loaded, the combined callbacks of all requests made so far; while a
        /// key is in here, further requests do not start a second load.
        /// </summary>
        private readonly Dictionary<string, Delegate> _pendingLoads = new Dictionary<string, Delegate>();

        // ==================== 對外 API ====================

        const int MaxCacheSize = 50;   // 最多保留 50 張貼圖（看需求調大/調小）

        // 提供一個方法釋放所有貼圖（例如登出、切回主選單）
        public void ReleaseAll()
        {
            // _pendingLoads is left as is, so loads still running finish, store their handles in
            // the emptied cache and call back.
            ReleaseHandles(_loadedAssets);
            _usageOrder.Clear();
            _usageNodes.Clear();
            _failedKeys.Clear();
        }

        /// <summary>釘選 key，換出清理時視為仍在使用，不會被驅逐</summary>
        public void SetPinned(string key, bool pinned)
        {
            if (string.IsNullOrEmpty(key)) return;
            if (pinned)
                _pinnedKeys.Add(key);
            else
                _pinnedKeys.Remove(key);
        }

        public void LoadData(string key, Action<Sprite> callback, bool logIfMissing = true)
        {
            // A null or empty key returns with no callback at all, while LoadAddressable answers a
            // whitespace-only key with null.
            if (string.IsNullOrEmpty(key)) return;
            LoadAddressable(key, _loadedAssets, callback, logIfMissing);
        }

        /// <summary>優先載入語系表的 key，找不到時才退回原始 key（例如英文表格）。</summary>
        public void LoadDataWithFallback(string localizedKey, string fallbackKey, Action<Sprite> callback)
        {
            LoadData(localizedKey, sprite =>
            {
                // When both keys are the same, the fallback has in effect already been tried, so
                // null is passed on instead of loading the same key a second time.
                if (sprite != null || localizedKey == fallbackKey)
                {
                    callback?.Invoke(sprite);
                }
                else
                {
                    LoadData(fallbackKey, callback);
                }
            });
        }

        // 底層的核心載入方法
        // logIfMissing:false 用於「可能沒有」的選用資產（例如 BG_{chapterID}），
        // 查無 key 時只通知 callback(null)，不報錯（查無仍會標記為 Fail 保護，不會重試）。
        private void LoadAddressable<T>(
            string key,
            Dictionary<string, AsyncOperationHandle<T>> cache,
            Action<T> onLoaded,
            bool logIfMissing = true)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                onLoaded?.Invoke(default);
                return;
            }

            // key 不存在時仍會 Load 失敗（導致 Missing asset for key: [xxx]），需攔截
            if (_failedKeys.Contains(key))
            {
                onLoaded?.Invoke(default);
                return;
            }

            // 如果已經在記憶體裡，直接使用並升級使用順序
            if (cache.TryGetValue(key, out var existingHandle))
            {
                if (existingHandle.IsValid())
                {
                    // On a hit, the key moves to the newest end and the callback runs before
                    // LoadData returns.
                    TouchUsage(key);
                    onLoaded?.Invoke(existingHandle.Result);
                    return;
                }

                // handle 已失效 → 移除並繼續往下載入
                cache.Remove(key);
                RemoveUsage(key);
            }

            // 同一 key 若正在載入，合併回呼，避免同時間多張牌重複建立 handle
            if (_pendingLoads.TryGetValue(key, out var pending))
            {
                // Later requests only add their callback; the first request alone starts the
                // lookup and load.
                _pendingLoads[key] = Delegate.Combine(pending, onLoaded);
                return;
            }
            _pendingLoads[key] = onLoaded;

            // 先查詢資源位置：若 key 不存在直接視為載入失敗，避免 Missing asset
            var checkHandle = Addressables.LoadResourceLocationsAsync(key);
            checkHandle.Completed += check =>
            {
                // A lookup that succeeds but finds zero locations is treated as a missing key.
                if (check.Status == AsyncOperationStatus.Succeeded && check.Result.Count > 0)
                {
                    var loadHandle = Addressables.LoadAssetAsync<T>(key);
                    AddressablesMonitorHelper.Register(loadHandle);
                    Addressables.Release(check);

                    loadHandle.Completed += load =>
                    {
                        if (load.Status == AsyncOperationStatus.Succeeded)
                        {
                            // Eviction runs before the new handle is stored: with 50 cached and
                            // none pinned, the oldest is released, leaving 49, and the insert
                            // brings the count back to 50.
                            EvictIfNeeded(cache);
                            cache[key] = loadHandle;
                            TouchUsage(key);

                            InvokePendingCallbacks(key, load.Result);
                        }
                        else
                        {
                            Debug.LogError($"[Addressables] 載入失敗: {key}\n{load.OperationException}");
                            cache.Remove(key);
                            _failedKeys.Add(key);
                            Addressables.Release(load);
                            InvokePendingCallbacks(key, default(T));
                        }
                    };
                }
                else
                {
                    // logIfMissing only turns off the log; the key is still marked as failed.
                    if (logIfMissing)
                        Debug.LogError($"[Addressables] Key 不存在或查詢失敗: {key}");
                    cache.Remove(key);
                    _failedKeys.Add(key);
                    Addressables.Release(check);
                    InvokePendingCallbacks(key, default(T));
                }
            };
        }

        private void InvokePendingCallbacks<T>(string key, T value)
        {
            if (!_pendingLoads.TryGetValue(key, out var callbacks))
                return;

            // The entry is removed before the callbacks run, so a callback that asks for the same
            // key again gets the cached handle instead of joining this finished load.
            _pendingLoads.Remove(key);
            if (callbacks == null)
                return;

            foreach (var d in callbacks.GetInvocationList())
            {
                // Each callback runs in its own try, so one that throws is logged and the rest
                // still run.
                try
                {
                    ((Action<T>)d)(value);
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }
        }

        private void TouchUsage(string key)
        {
            if (_usageNodes.TryGetValue(key, out var node))
            {
                _usageOrder.Remove(node);
                _usageOrder.AddLast(node);
            }
            else
            {
                _usageNodes[key] = _usageOrder.AddLast(key);
            }
        }

        private void RemoveUsage(string key)
        {
            if (!_usageNodes.TryGetValue(key, out var node))
                return;
            _usageOrder.Remove(node);
            _usageNodes.Remove(key);
        }

        /// <summary>即載入超過上限時，從最舊開始換出（跳過釘選中的 key）。</summary>
        private void EvictIfNeeded<T>(Dictionary<string, AsyncOperationHandle<T>> cache)
        {
            int skipped = 0;
            // The loop stops when the cache is below the limit or when every usage entry has been
            // skipped as pinned; if every cached key is pinned, the cache grows past MaxCacheSize.
            while (cache.Count >= MaxCacheSize && _usageOrder.Count > skipped)
            {
                var oldestKey = _usageOrder.First.Value;
                // The usage entry is removed first, so a key that is in _usageOrder but not in the
                // cache is just dropped and the loop goes on.
                RemoveUsage(oldestKey);
                if (cache.TryGetValue(oldestKey, out var handle))
                {
                    // 釘住的資源本輪仍在使用 → 保留並移到最新端，改換最舊的下一個
                    if (_pinnedKeys.Contains(oldestKey))
                    {
                        // Example: at 50 entries with the oldest key pinned, that key moves to the
                        // newest end, skipped becomes 1, and the next oldest key is released
                        // instead.
                        TouchUsage(oldestKey);
                        skipped++;
                        continue;
                    }

                    AddressablesMonitorHelper.Unregister(handle);
                    if (handle.IsValid())
                        Addressables.Release(handle);
                    cache.Remove(oldestKey);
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
    }
}
