/*
 * Loads sprite atlases through Addressables once per flag key, stores each result on
 * ResourceService.Inst, and then notifies the callers. Each public loader passes a flag key, an
 * address and a setter to LoadAssetInternal. That method shares two dictionaries: one marks a key
 * as loaded or in flight, and the other queues callbacks while a load is pending. Callers who
 * arrive during a load are queued and run after the setter. A failed load clears its flag so that
 * a later call retries.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using System;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Utility
{
    public class LoadScriptableObject : Singleton.Singleton<LoadScriptableObject>
    {
        #region 狀態管理，確認資源已入載

        #region 狀態管理，確認資源已入載
        /// <summary>
        /// Each property reads its flag through GetLoadFlag, so it turns true as soon as a load
        /// starts, not only once the load has finished.
        /// </summary>
        public bool IsLoadGachaObject { get { return GetLoadFlag("IsLoadGachaObject"); } }
        public bool IsLoadCharacterSelectIconAtlas { get { return GetLoadFlag("IsLoadCharacterSelectIconAtlas"); } }
        public bool IsLoadRankAtlas { get { return GetLoadFlag("IsLoadRankAtlas"); } }
        public bool IsLoadScoreAtlas { get { return GetLoadFlag("IsLoadScoreAtlas"); } }
        public bool IsLoadAvatarAtlas { get { return GetLoadFlag("IsLoadAvatarAtlas"); } }
        #endregion

        /// <summary>
        /// A key that was never set reads as false, so it counts as not loaded.
        /// </summary>
        private bool GetLoadFlag(string key)
        {
            return _loadFlags.ContainsKey(key) && _loadFlags[key];
        }

        private void SetLoadFlag(string key, bool value)
        {
            _loadFlags[key] = value;
        }

        /// <summary>
        /// When checkFlag is false, the flag is ignored and a new load always starts, with cb
        /// joining any callbacks already queued for that key.
        /// </summary>
        private void LoadAssetInternal<T>(
            string flagKey, 
            string addressKey,
            Action<T> onSuccess,
            Action cb,
            bool checkFlag = true) where T : UnityEngine.Object
        {
            // 如果檢查標記且已經載入，則直接調用回調
            if (checkFlag && GetLoadFlag(flagKey))
            {
                // Also reached while an earlier load is still pending, because the flag is set
                // before loading starts; cb then waits for that load to complete.
                if (_pendingCallbacks.ContainsKey(flagKey))
                {
                    _pendingCallbacks[flagKey] += cb;
                    return;
                }
                cb?.Invoke();
                return;
            }

            // 設置載入標記
            SetLoadFlag(flagKey, true);
            Action pending;
            _pendingCallbacks.TryGetValue(flagKey, out pending);
            // pending is null when no queue exists, and null + cb is just cb.
            _pendingCallbacks[flagKey] = pending + cb;

            // 使用通用方法進行資源加載
            Addressables.LoadAssetAsync<T>(addressKey).Completed += (handle) => {
                Action waiting;
                _pendingCallbacks.TryGetValue(flagKey, out waiting);
                // The queue is removed before any callback runs, so later calls for this key no
                // longer see a pending load.
                _pendingCallbacks.Remove(flagKey);
                if (handle.Status == AsyncOperationStatus.Succeeded)
                {
                    // The setter runs before the waiting callbacks, so they can read the asset.
                    // For example, two LoadRankAtlas calls made before completion queue cb1+cb2,
                    // and both run after RankAtlas is assigned.
                    onSuccess?.Invoke(handle.Result);
                    waiting?.Invoke();
                }
                else
                {
                    Debug.LogError(string.Format("[LoadScriptableObject] Failed to load {0}: {1}", addressKey, handle.OperationException));
                    // 重置載入標記
                    SetLoadFlag(flagKey, false);
                    // Queued callbacks run on failure too, so callers cannot take their invocation
                    // as proof that the asset loaded.
                    waiting?.Invoke();
                }
            };
        }
        
        #endregion
        
        #region 載入圖集資源
        private readonly System.Collections.Generic.Dictionary<string, bool> _loadFlags = new System.Collections.Generic.Dictionary<string, bool>();
        /// <summary>
        /// Holds the combined callbacks for a key only while that key's load is in flight.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, Action> _pendingCallbacks = new System.Collections.Generic.Dictionary<string, Action>();
        
        public void LoadRankAtlas(Action cb)
        {
            LoadAssetInternal<UnityEngine.U2D.SpriteAtlas>(
                "IsLoadRankAtlas", 
                "RankAtlas.spriteatlas",
                result => ResourceService.Inst.RankAtlas = result, 
                cb);
        }

        public void LoadScoreAtlas(Action cb)
        {
            LoadAssetInternal<UnityEngine.U2D.SpriteAtlas>(
                "IsLoadScoreAtlas", 
                "ScoreAtlas.spriteatlas",
                result => ResourceService.Inst.ScoreAtlas = result, 
                cb);
        }
        #endregion
    }
}
