/*
 * Loads skill, tag, passive and other UI sprites through Addressables by key. It keeps each
 * successful load handle in one dictionary, so later requests for the same key return at once.
 * Skill-based requests first resolve an icon name from the character's first skin in
 * CharacterTable and SkillPerformanceTable, then append a suffix to form the key. Every load path
 * ends in LoadAddressable, which checks the cache, merges concurrent requests for one key into a
 * single pending delegate, queries the key's locations, loads the asset and then calls every
 * waiting callback with the sprite or null. ReleaseAll releases the cached handles.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 技能圖示快取管理器 - 用於動態載入技能圖示，避免全部打包到 AssetBundle
    /// 使用 Addressables API 進行動態載入
    /// </summary>
    public class SkillTextureCacheData : Singleton<SkillTextureCacheData>
    {
        // 依 Key 收集等待中的載入回呼，解決同一 Key 在載入尚未完成時 callback 被遺失的問題
        private readonly Dictionary<string, System.Delegate> _pendingLoads = new Dictionary<string, System.Delegate>();

        // 已載入的 Sprite Handle 快取
        private readonly Dictionary<string, AsyncOperationHandle<Sprite>> _loadedSpriteAssets = new Dictionary<string, AsyncOperationHandle<Sprite>>();

        /// <summary>
        /// Appended to the resolved skill icon name to form background keys; for an icon named
        /// Slash the key becomes Slash_bk.
        /// </summary>
        private const string SKILL_BK_SUFFIX = "_bk";
        /// <summary>
        /// Foreground counterpart of the background suffix; LoadSkillFgSprite falls back to the
        /// left selection sprite when this key yields nothing.
        /// </summary>
        private const string SKILL_FG_SUFFIX = "_fg";

        /// <summary>
        /// 遊戲結束時呼叫，釋放所有技能底圖快取。
        /// </summary>
        public void ReleaseAll()
        {
            // 技能底圖 (sprite src)
            ReleaseHandles(_loadedSpriteAssets);
        }


        /// <summary>
        /// 載入技能圖示（通用方法）
        /// </summary>
        /// <param name="characterID">角色 ID</param>
        /// <param name="skillID">技能 ID</param>
        /// <param name="direction">方向：SkillSpriteDirection.Left 或 SkillSpriteDirection.Right</param>
        /// <param name="callback">載入完成後的回調，參數為技能 Sprite</param>
        public void LoadSkillSprite(int characterID, int skillID, SkillSpriteDirection direction, System.Action<Sprite> callback)
        {
            // TryGetSkillIcon logs a warning and fails when the character has no skins or the
            // skill has no icon on the first skin; the caller still gets a null sprite, so it is
            // not left waiting.
            if (!TryGetSkillIcon(characterID, skillID, out var icon))
            {
                callback?.Invoke(null);
                return;
            }

            // Any direction other than Left selects the right variant; for icon Slash and Left the
            // key is Slash_SelectionLeft.
            var suffix = direction == SkillSpriteDirection.Left ? "_SelectionLeft" : "_SelectionRight";
            var addressableKey = icon + suffix;

            // Goes through LoadSprite, so a missing key is logged as an error, unlike the
            // background and foreground loads.
            LoadSprite(addressableKey, callback);
        }

        /// <inheritdoc />
        public void LoadSkillLeftSprite(int characterID, int skillID, System.Action<Sprite> callback)
        {
            // Fixed-direction shortcut that behaves exactly like LoadSkillSprite with Left; the
            // Right variant below mirrors it.
            LoadSkillSprite(characterID, skillID, SkillSpriteDirection.Left, callback);
        }

        /// <inheritdoc />
        public void LoadSkillRightSprite(int characterID, int skillID, System.Action<Sprite> callback)
        {
            LoadSkillSprite(characterID, skillID, SkillSpriteDirection.Right, callback);
        }

        /// <inheritdoc />
        public void LoadSkillBkSprite(int characterID, int skillID, System.Action<Sprite> callback)
        {
            if (!TryGetSkillIcon(characterID, skillID, out var icon))
            {
                callback?.Invoke(null);
                return;
            }

            var addressableKey = icon + SKILL_BK_SUFFIX;
            // logMissing is false, so a skill with no background asset quietly yields null to the
            // callback instead of logging an error.
            LoadAddressable(addressableKey, _loadedSpriteAssets, callback, logMissing: false);
        }

        /// <inheritdoc />
        public void LoadSkillFgSprite(int characterID, int skillID, System.Action<Sprite> callback)
        {
            if (!TryGetSkillIcon(characterID, skillID, out var icon))
            {
                callback?.Invoke(null);
                return;
            }

            var fgKey = icon + SKILL_FG_SUFFIX;
            // The foreground lookup wraps the caller's callback, so a null result can start a
            // second load instead of reaching the caller.
            LoadAddressable(fgKey, _loadedSpriteAssets, sprite =>
            {
                if (sprite != null)
                {
                    callback?.Invoke(sprite);
                    return;
                }

                // No foreground asset, so the left selection sprite is loaded instead; this
                // resolves the icon again and may itself return null.
                LoadSkillLeftSprite(characterID, skillID, callback);
            }, logMissing: false);
        }

        /// <inheritdoc />
        public void LoadTextureSprite(string key, System.Action<Sprite> callback)
        {
            // LoadTextureSprite, LoadTagSprite and LoadPassiveSprite all pass the raw key straight
            // to LoadSprite with no suffix, so they share the same cache and pending table as the
            // skill loads.
            LoadSprite(key, callback);
        }

        /// <inheritdoc />
        public void LoadTagSprite(string key, System.Action<Sprite> callback)
        {
            LoadSprite(key, callback);
        }

        /// <inheritdoc />
        public void LoadPassiveSprite(string key, System.Action<Sprite> callback)
        {
            LoadSprite(key, callback);
        }

        /// <summary>
        /// 先載 localizedKey，失敗就退回 fallbackKey（其他語言）
        /// </summary>
        public void LoadSpriteWithFallback(string localizedKey, string fallbackKey, System.Action<Sprite> callback)
        {
            // The fallback only runs after the localized load has fully completed, so at most two
            // lookups happen, one after the other.
            LoadSprite(localizedKey, sprite =>
            {
                // localized key 成功 → 直接回傳
                if (sprite != null || localizedKey == fallbackKey)
                {
                    // When both keys are equal, a null result is returned as is, which avoids a
                    // second lookup of the same missing key.
                    callback?.Invoke(sprite);
                    return;
                }
                // 否則再試 fallback
                LoadSprite(fallbackKey, callback);
            });
        }


        /// <summary>
        /// 載入技能圖示
        /// </summary>
        /// <param name="skinID">角色 ID</param>
        /// <param name="skillID">技能 ID</param>
        /// <param name="callback">載入完成後的回調，參數為技能 Sprite</param>
        public void LoadSkillIcon(int skinID, int skillID, System.Action<Sprite> callback)
        {
            // The first argument goes to the table directly as a skin ID, unlike TryGetSkillIcon,
            // which takes the first skin of a character.
            var skillData = SkillPerformanceTable.Inst.FindDataBySkinAndSkillID(skinID, skillID);

            if (skillData != null)
            {
                // Always the left selection variant; for example, SKILL_ICON Slash becomes
                // Slash_SelectionLeft.
                var skillicon = skillData.SKILL_ICON + "_SelectionLeft";
                LoadSprite(skillicon, callback);
            }
            else
            {
                callback(null);
            }
        }

        /// <summary>
        /// Loads the left selection sprite for each skill ID of a character and reports them all in
        /// one list, in the same order as skillIDs, once every scheduled load has called back.
        /// </summary>
        public void LoadAsset(
            int characterID,
            List<int> skillIDs,
            System.Action<List<LobbySkillSpriteInfo>> callback)
        {
            // A null or empty ID list is answered at once with an empty list, not null.
            if (skillIDs == null || skillIDs.Count == 0)
            {
                callback?.Invoke(new List<LobbySkillSpriteInfo>());
                return;
            }

            var characterData = CharacterTable.Inst.FindDataByID(characterID);
            if (characterData == null || characterData.CHARACTERS_SKINS == null || characterData.CHARACTERS_SKINS.Count == 0)
            {
                Debug.LogError($"[SkillTextureCacheData] Invalid character data for ID: {characterID}");
                callback?.Invoke(new List<LobbySkillSpriteInfo>());
                return;
            }

            var results = new List<LobbySkillSpriteInfo>();
            // Only the first skin is used, matching TryGetSkillIcon.
            var skin = characterData.CHARACTERS_SKINS[0];

            // pendingCount counts loads still outstanding; allScheduled stays false until the loop
            // ends, so loads answered at once from the cache cannot fire the final callback early
            // when they drop the count to zero mid-loop.
            int pendingCount = 0;
            bool allScheduled = false;

            // Fires only when both conditions hold. Example: two IDs, both cached: each callback
            // runs inside the loop and takes the count from 1 to 0 twice, but allScheduled is
            // still false, so nothing fires until the call after the loop.
            void TryInvokeCallback()
            {
                if (allScheduled && pendingCount == 0)
                    callback?.Invoke(results);
            }

            foreach (var id in skillIDs)
            {
                // An entry is added even for skills with no icon, so the list has one item per
                // requested ID; Icon_Lobby is not assigned for skills that are skipped.
                var skillInfo = new LobbySkillSpriteInfo { ID = id };
                results.Add(skillInfo);

                var skillData = SkillPerformanceTable.Inst.FindDataBySkinAndSkillID(skin, id);
                if (skillData == null || string.IsNullOrWhiteSpace(skillData.SKILL_ICON))
                    continue;

                var icon = skillData.SKILL_ICON + "_SelectionLeft";

                // Incremented before the load starts, so a synchronous cache hit cannot decrement
                // it below the real number of outstanding loads.
                pendingCount++;
                LoadSprite(icon, sprite =>
                {
                    // A failed or missing load still runs this callback with null, so the entry
                    // gets null and the counter still goes down.
                    skillInfo.Icon_Lobby = sprite;
                    pendingCount--;
                    TryInvokeCallback();
                });
            }

            allScheduled = true;
            // Also the call that delivers the list when every load was answered synchronously
            // during the loop.
            TryInvokeCallback(); // for 沒有 task 的狀況
        }

        /// <summary>
        /// 嘗試取得技能 Icon（用於檢查方法，不會觸發載入）
        /// </summary>
        /// <param name="characterID">角色 ID</param>
        /// <param name="skillID">技能 ID</param>
        /// <param name="icon">輸出的 Icon 名稱</param>
        /// <returns>是否成功取得 Icon</returns>
        private bool TryGetSkillIcon(int characterID, int skillID, out string icon)
        {
            // It stays null on every path that returns false.
            icon = null;
            var characterData = CharacterTable.Inst.FindDataByID(characterID);
            if (characterData == null || characterData.CHARACTERS_SKINS == null || characterData.CHARACTERS_SKINS.Count == 0)
            {
                Debug.LogWarning($"[SkillTextureCacheData] Character {characterID} not found or has no skins");
                return false;
            }

            // Only the first listed skin is consulted; an icon that exists only on another skin is
            // reported as missing.
            var skin = characterData.CHARACTERS_SKINS[0];
            var skillData = SkillPerformanceTable.Inst.FindDataBySkinAndSkillID(skin, skillID);

            if (skillData == null || string.IsNullOrWhiteSpace(skillData.SKILL_ICON))
            {
                Debug.LogWarning($"[SkillTextureCacheData] Skill {skillID} has no icon for skin {skin}");
                return false;
            }

            icon = skillData.SKILL_ICON;
            return true;
        }

        #region Helper Methods

        /// <summary>
        /// 載入 Sprite（快取 + Key 存在檢查）
        /// </summary>
        private void LoadSprite(string key, System.Action<Sprite> onLoaded)
        {
            // Every sprite load shares _loadedSpriteAssets and logs missing keys as errors.
            LoadAddressable(key, _loadedSpriteAssets, onLoaded, logMissing: true);
        }

        /// <summary>
        /// 通用 Addressables 載入方法，支援多請求合併 callback
        /// </summary>
        private void LoadAddressable<T>(
            string key,
            Dictionary<string, AsyncOperationHandle<T>> cache,
            System.Action<T> onLoaded,
            bool logMissing = true)
        {
            // A blank key is answered at once with default (null for Sprite) and touches neither
            // the cache nor the pending table.
            if (string.IsNullOrWhiteSpace(key))
            {
                onLoaded?.Invoke(default);
                return;
            }

            // 已快取
            if (cache.TryGetValue(key, out var handle))
            {
                // A cached handle that is no longer valid, for instance after it has been
                // released, is dropped, and the key is loaded again below.
                if (handle.IsValid())
                {
                    onLoaded?.Invoke(handle.Result);
                    return;
                }
                cache.Remove(key);
            }

            // 如果已在載入中 → 合併 callback 避免重複載入
            if (_pendingLoads.TryGetValue(key, out var existing))
            {
                // Later requests for a key already loading are chained onto the stored delegate
                // and wait, with no second Addressables request; Delegate.Combine with a null
                // first entry yields just the new callback.
                _pendingLoads[key] = System.Delegate.Combine(existing, onLoaded);
                return;
            }

            // The first requester's callback is stored before the async query starts, which marks
            // the key as in flight for any request that follows.
            _pendingLoads[key] = onLoaded;

            // 開始載入
            var checkHandle = Addressables.LoadResourceLocationsAsync(key);
            // The location query only tests whether the key exists; a failed query and an empty
            // result both take the failure path.
            checkHandle.Completed += check =>
            {
                if (check.Status == AsyncOperationStatus.Succeeded && check.Result.Count > 0)
                {
                    // The check handle is passed along so it is released only after the asset load
                    // has been issued.
                    LoadAssetFromAddressables(key, cache, checkHandle);
                    return;
                }

                HandleLoadFailure(key, cache, checkHandle, logMissing);
            };
        }

        /// <summary>
        /// 實際載入 Addressable Asset，並通知所有等待者
        /// </summary>
        private void LoadAssetFromAddressables<T>(
            string key,
            Dictionary<string, AsyncOperationHandle<T>> cache,
            AsyncOperationHandle checkHandle)
        {
            var loadHandle = Addressables.LoadAssetAsync<T>(key);
            // Registered with AddressablesMonitorHelper here; ReleaseHandles unregisters it.
            AddressablesMonitorHelper.Register(loadHandle);
            // The location handle is not needed once LoadAssetAsync has been issued for the key.
            Addressables.Release(checkHandle);

            loadHandle.Completed += load =>
            {
                if (load.Status == AsyncOperationStatus.Succeeded)
                {
                    // Only a successful handle enters the cache, and it is stored before the
                    // callbacks run, so a callback that asks for the same key is served from the
                    // cache.
                    cache[key] = loadHandle;
                    InvokePendingCallbacks(key, load.Result);
                }
                else
                {
                    Debug.LogError($"[Addressables] 載入失敗: {key}\n{load.OperationException}");
                    cache.Remove(key);
                    // A failed handle is released at once and never cached, so a later request
                    // tries the load again.
                    Addressables.Release(load);

                    // Waiters receive null rather than being dropped.
                    InvokePendingCallbacks(key, default(T));
                }
            };
        }

        /// <summary>
        /// Key 不存在或查詢失敗時的處理
        /// </summary>
        private void HandleLoadFailure<T>(
            string key,
            Dictionary<string, AsyncOperationHandle<T>> cache,
            AsyncOperationHandle checkHandle,
            bool logMissing)
        {
            // The skill background and foreground loads pass false, so their absent assets produce
            // no error.
            if (logMissing)
                Debug.LogError($"[Addressables] Key 不存在或查詢失敗: {key}");

            // Leaves no cache entry for the key, so the next request queries Addressables again.
            cache.Remove(key);
            Addressables.Release(checkHandle);

            // 通知失敗
            InvokePendingCallbacks(key, default(T));
        }

        /// <summary>
        /// 呼叫所有等待此 Key 的 callback
        /// </summary>
        private void InvokePendingCallbacks<T>(string key, T value)
        {
            // No entry means these callbacks were already delivered.
            if (!_pendingLoads.TryGetValue(key, out var del))
                return;

            // Removed before any callback runs, so a callback that requests the same key starts a
            // fresh request instead of joining the list being delivered.
            _pendingLoads.Remove(key);

            // Happens when the only stored callback was null.
            if (del == null)
                return;

            // Each waiter is invoked separately and its exceptions are logged, so one throwing
            // callback does not stop the rest from receiving the value.
            foreach (var callback in del.GetInvocationList())
            {
                try
                {
                    ((System.Action<T>)callback).Invoke(value);
                }
                catch (System.Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        /// <summary>
        /// Unregisters every cached handle from the monitor, releases those still valid and empties
        /// the cache; pending loads are left in place.
        /// </summary>
        private void ReleaseHandles<T>(Dictionary<string, AsyncOperationHandle<T>> cache)
        {
            foreach (var kvp in cache.Values)
            {
                AddressablesMonitorHelper.Unregister(kvp);
                if (kvp.IsValid())
                    Addressables.Release(kvp);
            }
            cache.Clear();
        }

        #endregion
    }
}
