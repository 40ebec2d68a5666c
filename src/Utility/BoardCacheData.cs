/*
 * For each effect name, loads an AudioClip and a Spine SkeletonDataAsset from Addressables and
 * returns one AnomalyStateInfo per name once every load has finished. LoadAsset builds both keys
 * by adding fixed suffixes to the name, schedules the two loads through LoadAddressable and counts
 * the completions still outstanding. LoadAddressable serves valid cached handles immediately;
 * otherwise it merges concurrent requests into one pending delegate per type and key. Neither
 * cache has a size limit here; handles stay until ReleaseAll releases and clears both.
 */
using System;
using System.Collections.Generic;
using Spine.Unity;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using Utility.Singleton;

namespace Utility
{
    public class BoardCacheData : Singleton<BoardCacheData>
    {
        // Addressable handle cache
        private readonly Dictionary<string, AsyncOperationHandle<SkeletonDataAsset>> _loadedSkeletonAssets = new();
        private readonly Dictionary<string, AsyncOperationHandle<AudioClip>> _loadedAudioAssets = new();
        /// <summary>
        /// Keyed by type name plus address, so the same address requested as AudioClip and as
        /// SkeletonDataAsset gets separate entries, and each combined delegate holds only one
        /// Action&lt;T&gt; type.
        /// </summary>
        private readonly Dictionary<string, Delegate> _pendingLoads = new();

        /// <summary>
        /// 釋放所有已載入的資源
        /// </summary>
        public void ReleaseAll()
        {
            ReleaseHandles(_loadedSkeletonAssets);
            ReleaseHandles(_loadedAudioAssets);
        }

        /// <summary>
        /// 載入異常聲音與模型
        /// </summary>
        public void LoadAsset(List<string> effectName, Action<List<AnomalyStateInfo>> callback)
        {
            // The list and its entries are built before any load completes; completions fill
            // fields on these same AnomalyStateInfo objects, so the list order matches effectName.
            var tmpCache = new List<AnomalyStateInfo>();
            int pending = 0;
            // Without this flag, loads answered synchronously from the cache would bring pending
            // to zero partway through the loop and fire the callback with a partial list.
            bool allScheduled = false;

            void TryFireCallback()
            {
                // The callback fires once: either after scheduling, if every load has already
                // finished, or from the last asynchronous completion.
                if (!allScheduled || pending > 0) return;
                callback?.Invoke(tmpCache);
            }

            // 登記一筆待完成的載入；完成時先套用結果，再遞減計數並嘗試回呼
            void Load<T>(Action<Action<T>> loader, Action<T> assign)
            {
                // Incremented before loader is called because a cache hit invokes the handler
                // inside loader itself.
                pending++;
                loader(v => { assign?.Invoke(v); pending--; TryFireCallback(); });
            }

            // Each name adds two loads, so for two names four completions are needed before the
            // callback fires.
            foreach (var effect in effectName)
            {
                // A name such as "Fire" gives the keys "Fire_AnomalyState_Clip" and
                // "Fire_AnomalyState_Spine".
                string audioKey = effect + "_AnomalyState_Clip";
                string spineKey = effect + "_AnomalyState_Spine";
                string animation = effect;

                var info = new AnomalyStateInfo();
                info.EffectName = effect;

                Load<AudioClip>(h => LoadAudioClip(audioKey, h), v => { if (v != null) info.AudioClip = v; });
                // A failed load yields null and leaves the field unset; AnimationName is set to
                // the effect name only when the skeleton actually loaded.
                Load<SkeletonDataAsset>(h => LoadDataAsset(spineKey, h), v => { if (v != null) { info.SkeletonDataAsset = v; info.AnimationName = animation; } });

                tmpCache.Add(info);
            }

            allScheduled = true;
            TryFireCallback(); // 無項目 / 全部同步命中就立即回呼
        }

        /// <summary>
        /// 載入音效
        /// </summary>
        private void LoadAudioClip(string key, Action<AudioClip> onLoaded)
        {
            LoadAddressable(key, _loadedAudioAssets, onLoaded);
        }

        /// <summary>
        /// 載入模型
        /// </summary>
        private void LoadDataAsset(string key, Action<SkeletonDataAsset> onLoaded)
        {
            LoadAddressable(key, _loadedSkeletonAssets, onLoaded);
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
                if (existing.IsValid())
                {
                    onLoaded?.Invoke(existing.Result);
                    return;
                }
                cache.Remove(key);
            }

            // An AudioClip load of key "X" waits under "AudioClip:X", and a SkeletonDataAsset load
            // of the same key waits under "SkeletonDataAsset:X".
            string pendingKey = typeof(T).Name + ":" + key;
            if (_pendingLoads.TryGetValue(pendingKey, out var pending))
            {
                _pendingLoads[pendingKey] = Delegate.Combine(pending, onLoaded);
                return;
            }
            _pendingLoads[pendingKey] = onLoaded;

            var check = Addressables.LoadResourceLocationsAsync(key);
            check.Completed += check =>
            {
                if (check.Status == AsyncOperationStatus.Succeeded && check.Result.Count > 0)
                {
                    var loadHandle = Addressables.LoadAssetAsync<T>(key);
                    AddressablesMonitorHelper.Register(loadHandle);
                    Addressables.Release(check);

                    loadHandle.Completed += (load) =>
                    {
                        // The handle is stored before the status check and removed again on
                        // failure, so only successful handles remain cached.
                        cache[key] = loadHandle;
                        if (load.Status == AsyncOperationStatus.Succeeded)
                        {
                            InvokePendingCallbacks(pendingKey, load.Result);
                        }
                        else
                        {
                            Debug.LogError($"[Addressables] 載入失敗: {key}\n{load.OperationException}");
                            cache.Remove(key);
                            Addressables.Release(load);
                            // On failure waiting callers receive default, which is null for these
                            // asset types; the assign lambdas in LoadAsset skip null.
                            InvokePendingCallbacks<T>(pendingKey, default);
                        }
                    };
                }
                else
                {
                    Debug.LogError($"[Addressables] Key 不存在或查詢失敗: {key}");
                    cache.Remove(key);
                    Addressables.Release(check);
                    InvokePendingCallbacks<T>(pendingKey, default);
                }
            };
        }

        /// <summary>
        /// 呼叫所有掛起的回調（用 Delegate.Combine 存的，值已是 Action&lt;T&gt;）
        /// </summary>
        private void InvokePendingCallbacks<T>(string pendingKey, T value)
        {
            if (!_pendingLoads.TryGetValue(pendingKey, out var combined)) return;
            // Removed before invoking, so a callback that requests the same type and key starts a
            // fresh load entry.
            _pendingLoads.Remove(pendingKey);
            if (combined == null) return;

            foreach (var d in combined.GetInvocationList())
            {
                // The cast holds because pendingKey includes T's name, so only Action<T> delegates
                // are ever combined under one key.
                try { ((Action<T>)d).Invoke(value); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        private void ReleaseHandles<T>(Dictionary<string, AsyncOperationHandle<T>> cache)
        {
            foreach (var handle in cache.Values)
            {
                // Pairs with the AddressablesMonitorHelper.Register call made when the load
                // started.
                AddressablesMonitorHelper.Unregister(handle);
                if (handle.IsValid())
                    Addressables.Release(handle);
            }

            cache.Clear();
        }

        #endregion
    }
}
