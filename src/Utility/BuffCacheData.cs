/*
 * Loads Spine skeleton data and audio clips through Addressables for buff, stack and anomaly
 * effects, and keeps each completed handle in a per-type cache keyed by address, so later requests
 * reuse it. The public batch loaders split each input string into fields, derive address keys,
 * start one load per asset and invoke their callback once every started load has reported back.
 * LoadAddressable merges concurrent requests for the same type and key into one multicast delegate
 * in _pendingLoads, and InvokePendingCallbacks drains that delegate when the load finishes.
 * ReleaseAll releases the cached handles and empties the caches.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Utility.Singleton;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using Spine.Unity;

namespace Utility
{
    public class BuffCacheData : Singleton<BuffCacheData>
    {
        /// <summary>
        /// Handles are stored when their load completes; a failed load removes its entry again, so
        /// on success each entry holds a loaded asset.
        /// </summary>
        private readonly Dictionary<string, AsyncOperationHandle<SkeletonDataAsset>> _loadedSkeletonAssets = new Dictionary<string, AsyncOperationHandle<SkeletonDataAsset>>();
        private readonly Dictionary<string, AsyncOperationHandle<AudioClip>> _loadedAudioAssets = new Dictionary<string, AsyncOperationHandle<AudioClip>>();
        private readonly Dictionary<string, AsyncOperationHandle<Sprite>> _loadedSpriteAssets = new Dictionary<string, AsyncOperationHandle<Sprite>>();
        /// <summary>
        /// Keyed by "TypeName:address"; the value is the combined callback of every caller waiting
        /// on that in-flight load.
        /// </summary>
        private readonly Dictionary<string, Delegate> _pendingLoads = new Dictionary<string, Delegate>();

        /// <summary>
        /// Clears only the three handle caches; entries still waiting in _pendingLoads are left as
        /// they are.
        /// </summary>
        public void ReleaseAll()
        {
            ReleaseHandles(_loadedSkeletonAssets);
            ReleaseHandles(_loadedAudioAssets);
            ReleaseHandles(_loadedSpriteAssets);
        }

        /// <summary>
        /// Each string must have at least four underscore-separated fields "id_stack_stage_effect".
        /// For example, "101_2_A_Fire" gives id 101, stack 2, stage "A" and effect "Fire", and
        /// loads the key "Fire_Effect". A non-numeric id or stack makes int.Parse throw.
        /// </summary>
        public void LoadAssetStack(List<string> effectName, Action<List<BuffStackEffectInfo>> callback)
        {
            var tmpCache = new List<BuffStackEffectInfo>();
            int pending = 0;
            bool allScheduled = false;

            // Fires only after the loop has finished and the counter is back to zero. A cached or
            // blank key completes synchronously inside the loop, and the callback would otherwise
            // run with a partial list. With an empty input list, the call after the loop fires it
            // at once with an empty list.
            void EndOne()
            {
                if (!allScheduled || pending > 0) return;
                callback?.Invoke(tmpCache);
            }

            // The counter is raised before the loader starts, so a synchronous completion brings
            // it back to zero instead of below.
            void Track<T>(Action<Action<T>> loader, Action<T> assign)
            {
                pending++;
                loader((value) =>
                {
                    assign?.Invoke(value);
                    pending--;
                    EndOne();
                });
            }

            foreach (var e in effectName)
            {
                var split = e.Split('_');
                int id = int.Parse(split[0]);
                int stack = int.Parse(split[1]);
                string stage = split[2];
                string effect = split[3];

                var info = new BuffStackEffectInfo();

                Track<SkeletonDataAsset>(
                    h => LoadDataAsset(effect+ "_Effect", h),
                    v => {
                        // Fields are set only on success; a failed load leaves a default-valued
                        // info in the list.
                        if (v != null)
                        {
                            info.BuffID = id;
                            info.Stack = stack;
                            info.StageName = stage;
                            info.EffectName = effect;
                            info.SkeletonDataAsset = v;
                        }
                    }
                );

                // Added before its load finishes, so the list keeps input order and the callback
                // receives these same objects, filled in by then.
                tmpCache.Add(info);
            }

            allScheduled = true; 
            EndOne();
        }
        
        public void LoadAssetEffect(List<string> effectName, Action<List<BuffEffectInfo>> callback)
        {
            var tmpCache = new List<BuffEffectInfo>();
            int pending = 0;
            bool allScheduled = false;

            void EndOne()
            {
                if (!allScheduled || pending > 0) return;
                callback?.Invoke(tmpCache);
            }

            void Track<T>(Action<Action<T>> loader, Action<T> assign)
            {
                pending++;
                loader((value) =>
                {
                    assign?.Invoke(value);
                    pending--;
                    EndOne();
                });
            }

            // The last field is the id and the rest is the effect name, but only the first two
            // fields are joined. For example, "Fire_12" gives effect "Fire" and id 12, and
            // "Ice_Big_7" gives effect "Ice_Big" and id 7.
            foreach (var e in effectName)
            {
                var split = e.Split('_');
                string effect = split[0];
                if (split.Length > 2)
                    effect = split[0] + "_" + split[1];
                int id = int.Parse(split[split.Length - 1]);

                var info = new BuffEffectInfo();
                // Set before loading so that entries whose asset failed to load still carry their
                // name.
                info.EffectName = effect;
                Track<SkeletonDataAsset>(
                    h => LoadDataAsset(effect+ "_Effect", h),
                    v => {
                        if (v != null)
                        {
                            info.BuffID = id;
                            info.EffectName = effect;
                            info.SkeletonDataAsset = v;
                        }
                    }
                );

                tmpCache.Add(info);
            }

            allScheduled = true; 
            EndOne();
        }
        /// <summary>
        /// Counts down from the number of entries. A null or empty dictionary invokes the callback
        /// synchronously with an empty result. Clips that fail to load are left out of the result
        /// instead of being stored as null.
        /// </summary>
        public void LoadAssetSound(Dictionary<int, string> soundKeys, Action<Dictionary<int,AudioClip>> callback)
        {
            var result = new Dictionary<int, AudioClip>();
            int pending = soundKeys?.Count ?? 0;

            if (pending == 0)
            {
                callback?.Invoke(result);
                return;
            }

            foreach (var kv in soundKeys)
            {
                int buffID = kv.Key;
                LoadAudioClip(kv.Value, (AudioClip clip) =>
                {
                    if (clip != null)
                        result[buffID] = clip;

                    if (--pending == 0)
                        callback?.Invoke(result);
                });
            }
        }
        
        /// <summary>
        /// Two loads are started per entry, so the list is delivered only after both the clip and
        /// the skeleton of every entry have reported. For example, "Poison_Idle" gives effect
        /// "Poison", animation "Idle" and the keys "Poison_AnomalyState_Clip" and
        /// "Poison_AnomalyState_Spine". Because split[1] is read, each string needs at least one
        /// underscore.
        /// </summary>
        public void LoadAssetAnomoly(List<string> effectName, Action<List<AnomalyStateInfo>> callback)
        {
            var tmpCache = new List<AnomalyStateInfo>();
            int pending = 0;
            bool allScheduled = false;

            void EndOne()
            {
                if (!allScheduled || pending > 0) return;
                callback?.Invoke(tmpCache);
            }

            void Track<T>(Action<Action<T>> loader, Action<T> assign)
            {
                pending++;
                loader((value) =>
                {
                    assign?.Invoke(value);
                    pending--;
                    EndOne();
                });
            }

            foreach (var e in effectName)
            {
                var split = e.Split('_');
                string effect = split[0];
                if (split.Length > 2)
                    effect = split[0] + "_" + split[1];

                string animation = split[1];

                var info = new AnomalyStateInfo();
                info.EffectName = effect;
                Track<AudioClip>(
                    h => LoadAudioClip(effect+ "_AnomalyState_Clip", h),
                    v => {
                        if (v != null)
                        {
                            info.AudioClip = v;
                        }
                    }
                );

                Track<SkeletonDataAsset>(
                    h => LoadDataAsset(effect+ "_AnomalyState_Spine", h),
                    v => {
                        if (v != null)
                        {
                            info.SkeletonDataAsset = v;
                            info.AnimationName = animation;
                        }
                    }
                );

                tmpCache.Add(info);
            }

            allScheduled = true; 
            EndOne();
        }
        
        private void LoadSprite(string key, Action<Sprite> onLoaded) =>
            LoadAddressable(key, _loadedSpriteAssets, onLoaded);

        private void LoadAudioClip(string key, Action<AudioClip> onLoaded) =>
            LoadAddressable(key, _loadedAudioAssets, onLoaded);

        private void LoadDataAsset(string key, Action<SkeletonDataAsset> onLoaded) =>
            LoadAddressable(key, _loadedSkeletonAssets, onLoaded);
        
        /// <summary>
        /// Tries three paths in order: a blank key, a valid cached handle, and joining an in-flight
        /// load. The first two answer synchronously; only the third path, or a fresh load, answers
        /// later from an Addressables completion.
        /// </summary>
        private void LoadAddressable<T>(string key, Dictionary<string, AsyncOperationHandle<T>> cache, Action<T> onLoaded)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                onLoaded?.Invoke(default);
                return;
            }

            if (cache.TryGetValue(key, out var handle))
            {
                if (handle.IsValid())
                {
                    onLoaded?.Invoke(handle.Result);
                    return;
                }
                // A cached handle that is no longer valid is dropped, and the asset is loaded
                // again below.
                cache.Remove(key);
            }

            // The type name is part of the key so that the same address loaded as two types never
            // shares one delegate, which InvokePendingCallbacks casts to Action<T>.
            var pendingKey = typeof(T).Name + ":" + key;
            if (_pendingLoads.TryGetValue(pendingKey, out var existing))
            {
                // Only the first request starts a load; later ones just append their callback.
                _pendingLoads[pendingKey] = Delegate.Combine(existing, onLoaded);
                return;
            }

            _pendingLoads[pendingKey] = onLoaded;
            // Checking the resource locations first lets a missing key be logged and answered with
            // default, without calling LoadAssetAsync on it.
            var check = Addressables.LoadResourceLocationsAsync(key);
            check.Completed += (check) =>
            {
                if (check.Status == AsyncOperationStatus.Succeeded && check.Result.Count > 0)
                {
                    var loadHandle = Addressables.LoadAssetAsync<T>(key);
                    AddressablesMonitorHelper.Register(loadHandle);
                    Addressables.Release(check);

                    loadHandle.Completed += (load) =>
                    {
                        // Cached before the status check; the failure branch removes it again and
                        // releases the handle.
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
        /// The entry is removed before any callback runs, so a callback that requests the same key
        /// starts a new load or hits the cache instead of appending to a list that is being
        /// drained.
        /// </summary>
        private void InvokePendingCallbacks<T>(string pendingKey, T value)
        {
            if (!_pendingLoads.TryGetValue(pendingKey, out var callbacks))
                return;

            _pendingLoads.Remove(pendingKey);

            // Null when the first request passed a null onLoaded and no later caller added one.
            if (callbacks == null)
                return;

            // Each callback runs in its own try block, so one that throws is logged and the others
            // still receive the value.
            foreach (var del in callbacks.GetInvocationList())
            {
                try
                {
                    ((Action<T>)del)(value);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        /// <summary>
        /// Every handle is unregistered from the monitor, but only valid ones are released, which
        /// avoids releasing a handle that is already gone.
        /// </summary>
        private void ReleaseHandles<T>(Dictionary<string, AsyncOperationHandle<T>> cache)
        {
            foreach (var handle in cache.Values)
            {
                AddressablesMonitorHelper.Unregister(handle);
                if(handle.IsValid())
                    Addressables.Release(handle);
            }
            cache.Clear();
        }
    }
}
