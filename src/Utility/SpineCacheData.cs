/*
 * Caches Spine SkeletonDataAsset handles loaded through Addressables, keeping at most 50 and
 * releasing the least recently used one when a new load needs room. LoadData filters out
 * placeholder keys and then calls LoadAddressable. LoadAddressable serves cached handles, merges
 * concurrent requests for one key into a pending delegate, checks that the key has locations, then
 * loads and caches the asset before calling every waiter. A linked list plus a node dictionary
 * record the order of use: each cache hit or insert moves the key to the end, and eviction takes
 * from the front.
 */
using System.Collections.Generic;
using Spine.Unity;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using Utility.Singleton;

/// <summary>
/// Spine 動畫快取管理器
/// </summary>
/// <remarks>
/// 快取管理機制：
/// 1. LRU 驅逐策略：當快取數量達到 50 個時，優先移除最舊使用的項目
/// 2. 重複請求合併：多個請求同一 Key 時，會合併 callback 避免重複載入
/// </remarks>
namespace Utility
{
    public class SpineCacheData : Singleton<SpineCacheData>
    {
        // 釋放版本號，每次釋放快取資源時遞增
        public int ReleaseVersion { get; private set; }

        // 已載入的 SkeletonDataAsset Handle
        private readonly Dictionary<string, AsyncOperationHandle<SkeletonDataAsset>> _loadedAssets = new Dictionary<string, AsyncOperationHandle<SkeletonDataAsset>>();

        // LRU 追蹤：記錄使用順序
        private readonly LinkedList<string> _usageOrder = new LinkedList<string>();
        /// <summary>
        /// Maps each key to its node in _usageOrder, so moving or removing a key needs no list
        /// search; TouchUsage and RemoveUsage always change both structures together.
        /// </summary>
        private readonly Dictionary<string, LinkedListNode<string>> _usageNodes = new Dictionary<string, LinkedListNode<string>>();

        // 避免同一個 Key 在載入尚未完成時 callback 被遺失的問題
        private readonly Dictionary<string, System.Delegate> _pendingLoads = new Dictionary<string, System.Delegate>();

        // Legacy Spine 資源鍵值中的角色造型後綴（ID 位於最前方，後綴決定資源類別）
        private static readonly string[] SkinKeySuffixes = { "_character", "_FullBody" };

        /// <summary>
        /// Eviction runs before an insert whenever the cache already holds this many handles, so
        /// the count stays at or below 50 after insertion.
        /// </summary>
        private const int MaxCacheSize = 50;
        /// <summary>
        /// Keys beginning with this prefix, such as 0_character, are answered with null without any
        /// Addressables query.
        /// </summary>
        private const string InvalidIdKeyPrefix = "0_";

        /// <summary>
        /// 遊戲結束時呼叫，釋放所有快取。
        /// </summary>
        public void ReleaseAll()
        {
            // The usage records are cleared along with the handles, so eviction never targets keys
            // that are no longer cached.
            ReleaseHandles(_loadedAssets);
            _usageOrder.Clear();
            _usageNodes.Clear();
            // Bumped after the release, so a value read before this call no longer matches.
            ReleaseVersion++;
        }

        /// <summary>
        /// 載入 SkeletonDataAsset
        /// </summary>
        public void LoadData(string key, System.Action<SkeletonDataAsset> callback = null, bool classicFallback = true)
        {
            // A null or empty key returns without calling the callback, unlike the placeholder
            // case below, which passes null.
            if (string.IsNullOrEmpty(key)) return;

            // 無效佔位 key（角色/技能 ID = 0 或皮膚 ID = 0）直接短路，跳過 Addressables 查詢與錯誤日誌
            if (key.StartsWith(InvalidIdKeyPrefix, System.StringComparison.Ordinal))
            {
                callback?.Invoke(null);
                return;
            }

            // The wrapper decides whether a missing asset leads to a classic skin retry before the
            // caller sees the result.
            LoadAddressable(key, _loadedAssets, asset =>
            {
                // Legacy 資源清理後，重映射的皮膚可能已刪除，找不到時退回 classic 皮膚
                if (asset != null || !classicFallback || !TryGetClassicSkinKey(key, out var classicKey))
                {
                    callback?.Invoke(asset);
                    return;
                }

                // The classic key is loaded with the raw callback, so the retry happens only once;
                // if the classic asset is also missing, the caller gets null.
                LoadAddressable(classicKey, _loadedAssets, callback);
            });
        }

        /// <summary>
        /// 先載 localizedKey，失敗退回 fallbackKey（其他語言），避免資源打包策略改變導致比賽歷史載入失敗
        /// </summary>
        public void LoadDataWithFallback(string localizedKey, string fallbackKey, System.Action<SkeletonDataAsset> callback)
        {
            // Both keys go through LoadData with its default classicFallback, so for a legacy skin
            // key the order is the localized key, its classic skin, fallbackKey, then its classic
            // skin.
            LoadData(localizedKey, asset =>
            {
                // Equal keys skip the second pass, which would repeat the same failing lookups.
                if (asset != null || localizedKey == fallbackKey)
                {
                    callback?.Invoke(asset);
                    return;
                }
                LoadData(fallbackKey, callback);
            });
        }

        /// <summary>
        /// 由 Legacy 角色造型鍵值解析出回退用的 classic 皮膚鍵值。
        /// </summary>
        /// <remarks>使用 ResourceService 的 legacy 對應表，僅 legacy 造型 ID 可成功解析</remarks>
        private static bool TryGetClassicSkinKey(string key, out string classicKey)
        {
            classicKey = null;

            // Only the first matching suffix is tried; if its prefix is not a number or has no
            // classic mapping, the method returns false without checking the other suffix.
            foreach (var suffix in SkinKeySuffixes)
            {
                if (!key.EndsWith(suffix, System.StringComparison.Ordinal)) continue;

                // Example: 1203_FullBody is cut down to 1203; if the legacy table maps it to 1001,
                // the result is 1001_FullBody.
                if (!int.TryParse(key.Substring(0, key.Length - suffix.Length), out var skinID))
                    return false;

                if (!ResourceService.TryGetClassicSkinID(skinID, out var classicID))
                    return false;

                // The suffix is kept unchanged, so the classic key names the same kind of asset.
                classicKey = $"{classicID}{suffix}";
                return true;
            }

            // Keys with neither suffix have no classic counterpart.
            return false;
        }

        #region Helper Methods

        /// <summary>
        /// 通用 Addressables 資源載入方法（合併相同 Key 請求）
        /// </summary>
        private void LoadAddressable<T>(
            string key,
            Dictionary<string, AsyncOperationHandle<T>> cache,
            System.Action<T> onLoaded)
        {
            // A blank key is answered at once with default and leaves the cache, usage list and
            // pending table untouched.
            if (string.IsNullOrWhiteSpace(key))
            {
                onLoaded?.Invoke(default);
                return;
            }

            // 已快取 → 立即回傳
            if (cache.TryGetValue(key, out var handle))
            {
                if (handle.IsValid())
                {
                    // A cache hit counts as use and moves the key to the newest end.
                    TouchUsage(key);
                    onLoaded?.Invoke(handle.Result);
                    return;
                }

                // An invalid handle is dropped from the cache and the usage list together before
                // the key is loaded again.
                cache.Remove(key);
                RemoveUsage(key);
            }

            // 若此 Key 已在載入中 → 合併 callback
            if (_pendingLoads.TryGetValue(key, out var existing))
            {
                // Waiters for a key already in flight are chained, and the single load serves them
                // all.
                _pendingLoads[key] = System.Delegate.Combine(existing, onLoaded);
                return;
            }

            _pendingLoads[key] = onLoaded;

            // 讀取並檢查 Key 是否存在
            var checkHandle = Addressables.LoadResourceLocationsAsync(key);

            // Unlike the sprite cache, a missing key here is always logged as an error.
            checkHandle.Completed += check =>
            {
                if (check.Status == AsyncOperationStatus.Succeeded && check.Result.Count > 0)
                {
                    // 讀取實際資源
                    var loadHandle = Addressables.LoadAssetAsync<T>(key);
                    AddressablesMonitorHelper.Register(loadHandle);
                    Addressables.Release(checkHandle);

                    loadHandle.Completed += load =>
                    {
                        if (load.Status == AsyncOperationStatus.Succeeded)
                        {
                            // Eviction happens before the new handle is added: with 50 handles
                            // cached, the oldest is released and the count is back to 50 after
                            // insertion.
                            EvictIfNeeded(cache);
                            cache[key] = loadHandle;
                            // The new key goes to the newest end of the usage list, making it the
                            // last eviction candidate.
                            TouchUsage(key);
                            InvokePendingCallbacks(key, load.Result);
                            return;
                        }

                        Debug.LogError($"[Addressables] 載入失敗: {key}\n{load.OperationException}");
                        cache.Remove(key);
                        // A failed handle is released and never enters the cache or the usage
                        // list.
                        Addressables.Release(load);
                        InvokePendingCallbacks<T>(key, default);
                    };

                    return;
                }

                // Locator 缺失或查詢失敗
                Debug.LogError($"[Addressables] Key 不存在或查詢失敗: {key}");
                cache.Remove(key);
                Addressables.Release(checkHandle);

                InvokePendingCallbacks<T>(key, default);
            };
        }

        /// <summary>
        /// 當 callback 載入完成時，呼叫所有等待的 callback（支援合併）
        /// </summary>
        private void InvokePendingCallbacks<T>(string key, T value)
        {
            if (!_pendingLoads.TryGetValue(key, out var del))
                return;

            // Removed before invoking, so a callback that requests the same key starts a new
            // request instead of joining a list already being delivered.
            _pendingLoads.Remove(key);

            if (del == null) return;

            // Each callback runs in its own try block, so one exception does not keep the others
            // from getting the asset.
            foreach (var callback in del.GetInvocationList())
            {
                try
                {
                    ((System.Action<T>)callback)?.Invoke(value);
                }
                catch (System.Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        #endregion

        #region LRU & Usage Tracking

        /// <summary>
        /// 標記某 key 為「最近使用」
        /// </summary>
        private void TouchUsage(string key)
        {
            // The existing node is moved, not recreated, so the node stored in _usageNodes stays
            // valid.
            if (_usageNodes.TryGetValue(key, out var node))
            {
                _usageOrder.Remove(node);
                _usageOrder.AddLast(node);
            }
            else
            {
                // AddLast returns the new node, which is kept for later moves and removals.
                _usageNodes[key] = _usageOrder.AddLast(key);
            }
        }

        /// <summary>
        /// 消除某 key 的使用紀錄
        /// </summary>
        private void RemoveUsage(string key)
        {
            if (!_usageNodes.TryGetValue(key, out var node))
                return;

            _usageOrder.Remove(node);
            _usageNodes.Remove(key);
        }

        /// <summary>
        /// 超出快取數量時釋放舊資料
        /// </summary>
        private void EvictIfNeeded<T>(Dictionary<string, AsyncOperationHandle<T>> cache)
        {
            // Both conditions guard the loop: if the usage list runs out before the cache drops
            // below the limit, the loop stops.
            while (cache.Count >= MaxCacheSize && _usageOrder.Count > 0)
            {
                var oldest = _usageOrder.First.Value;
                // The usage entry is removed even when the cache lacks the key, so every pass
                // shortens the list.
                RemoveUsage(oldest);

                if (cache.TryGetValue(oldest, out var handle))
                {
                    AddressablesMonitorHelper.Unregister(handle);
                    if (handle.IsValid()) Addressables.Release(handle);
                    cache.Remove(oldest);
                    // Each evicted handle bumps the version once, so a single eviction changes it
                    // just as ReleaseAll does.
                    ReleaseVersion++;
                }
            }
        }

        #endregion

        /// <summary>
        /// Unregisters every cached handle from the monitor, releases those still valid and empties
        /// the dictionary; ReleaseAll clears the usage records separately.
        /// </summary>
        private void ReleaseHandles<T>(Dictionary<string, AsyncOperationHandle<T>> cache)
        {
            foreach (var kvp in cache.Values)
            {
                AddressablesMonitorHelper.Unregister(kvp);
                if (kvp.IsValid()) Addressables.Release(kvp);
            }
            cache.Clear();
        }
    }
}
