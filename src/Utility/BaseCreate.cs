/*
 * Instantiates UI canvas prefabs through Addressables and keeps at most one live instance per flag
 * key, parenting each under Layer or Layer_Loading. Every public Clone method forwards to
 * CloneUIInternal with a flag key, an address and a parent. The flag is set before the
 * asynchronous load, so calls made while a load is running join a pending callback queue instead
 * of starting a second load. On success the component type is registered with BaseServiceLocator,
 * and the instance is stored with an unregister action. ReleaseAllAndReset undoes all of this and
 * bumps a generation counter, so loads still in flight discard their results.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// UI 資源克隆管理器（Addressables 版）。
    /// 以非阻塞的 Addressables 載入建立各 Canvas，回呼於實例化完成後依序執行。
    /// </summary>
    public class BaseCreate : Singleton<BaseCreate>
    {
        /// <summary>
        /// Parent for every canvas except the tutorial and fight loading canvases, which go under
        /// Layer_Loading.
        /// </summary>
        public Transform Layer;
        public Transform Layer_Loading;

        /// <summary>
        /// Keyed by the nameof of the IsCreate properties. A true value means the canvas was
        /// instantiated or its load is still in flight. The value goes back to false if the load
        /// fails or on ReleaseAllAndReset.
        /// </summary>
        private readonly Dictionary<string, bool> _creationFlags = new Dictionary<string, bool>();
        /// <summary>Addressables 克隆後的實例與對應的 UnregisterSafe 清理動作</summary>
        private readonly Dictionary<string, (GameObject instance, Action unregister)> _clonedInstances
            = new Dictionary<string, (GameObject, Action)>();
        /// <summary>
        /// 每個 flag 的非同步回呼佇列。
        /// 實例化完成前再呼叫時，回呼排入同一佇列；實例化完成後依序執行。
        /// </summary>
        private readonly Dictionary<string, List<Action>> _pendingCallbacks
            = new Dictionary<string, List<Action>>();

        /// <summary>
        /// 當前世代號碼。
        /// <see cref="ReleaseAllAndReset"/> 執行時遞增，使舊世代的 Addressables 非同步回呼失效。
        /// 釋放實例後若舊回呼到達，可偵測到世代不符並直接釋放新建的實例。
        /// </summary>
        private int _generation = 0;

        // ── 已建立旗標（對外唯讀）────────────────────────────
        public bool IsCreateCharacterLevelUp              => GetCreationFlag(nameof(IsCreateCharacterLevelUp));
        /// <summary>
        /// Because the flag is set before instantiation finishes, these properties already return
        /// true while a load is pending, before the instance exists.
        /// </summary>
        public bool IsCreateGetCharacter                  => GetCreationFlag(nameof(IsCreateGetCharacter));
        public bool IsCreateQualifyingFightMatch          => GetCreationFlag(nameof(IsCreateQualifyingFightMatch));
        public bool IsCreateFriendFightMatch              => GetCreationFlag(nameof(IsCreateFriendFightMatch));
        public bool IsCreateClubRaceGroupFightMatch       => GetCreationFlag(nameof(IsCreateClubRaceGroupFightMatch));
        public bool IsCreateClubRaceGroupPace             => GetCreationFlag(nameof(IsCreateClubRaceGroupPace));
        public bool IsCreateQA                            => GetCreationFlag(nameof(IsCreateQA));
        public bool IsCreateBattlePlot                    => GetCreationFlag(nameof(IsCreateBattlePlot));
        public bool IsCreateGuide                         => GetCreationFlag(nameof(IsCreateGuide));
        public bool IsCreateRankingGuide                  => GetCreationFlag(nameof(IsCreateRankingGuide));
        public bool IsCreateEsterGuide                    => GetCreationFlag(nameof(IsCreateEsterGuide));
        public bool IsCreateFightMatchCharacter           => GetCreationFlag(nameof(IsCreateFightMatchCharacter));
        public bool IsCreateQualifyingRoundMatchCharacter => GetCreationFlag(nameof(IsCreateQualifyingRoundMatchCharacter));
        public bool IsCreateClubRaceGroupRoundMatchCharacter => GetCreationFlag(nameof(IsCreateClubRaceGroupRoundMatchCharacter));
        public bool IsCreateFastTip                       => GetCreationFlag(nameof(IsCreateFastTip));
        public bool IsCreateRelayResultTip                => GetCreationFlag(nameof(IsCreateRelayResultTip));
        public bool IsCreateFriendRequestNotify           => GetCreationFlag(nameof(IsCreateFriendRequestNotify));
        public bool IsCreateInviteFriendPK                => GetCreationFlag(nameof(IsCreateInviteFriendPK));
        public bool IsCreateCurrencyHint                  => GetCreationFlag(nameof(IsCreateCurrencyHint));
        public bool IsCreateMaintain                      => GetCreationFlag(nameof(IsCreateMaintain));
        public bool IsCreateGetItem                       => GetCreationFlag(nameof(IsCreateGetItem));
        public bool IsCreateItemInfo                      => GetCreationFlag(nameof(IsCreateItemInfo));
        public bool IsCreateTutorialLoading               => GetCreationFlag(nameof(IsCreateTutorialLoading));
        public bool IsCreateFightLoading                  => GetCreationFlag(nameof(IsCreateFightLoading));
        public bool IsCreateTutorialCard                  => GetCreationFlag(nameof(IsCreateTutorialCard));

        /// <summary>
        /// A key that was never set reads as false instead of throwing, so every property starts
        /// false.
        /// </summary>
        private bool GetCreationFlag(string key) => _creationFlags.ContainsKey(key) && _creationFlags[key];
        private void SetCreationFlag(string key, bool value) => _creationFlags[key] = value;

        /// <summary>
        /// 通用 Addressables 克隆方法。
        /// </summary>
        /// <param name="flagKey">對應 _creationFlags 的 key（nameof(IsCreateX)）。</param>
        /// <param name="addressKey">Addressables address（prefab 檔名）。</param>
        /// <param name="parent">父節點。</param>
        /// <param name="cb">完成後呼叫的回呼，可為 null。</param>
        /// <param name="checkFlag">
        /// true（預設）：若旗標已設則不再載入（單例 Canvas）。
        /// false：總是載入新實例。
        /// </param>
        private void CloneUIInternal<T>(string flagKey, string addressKey, Transform parent, Action cb, bool checkFlag = true) where T : MonoBehaviour, IGameService
        {
            // ── 已建立：複用現有實例，佇列處理中則排入佇列 ──
            if (checkFlag && GetCreationFlag(flagKey))
            {
                // A queue entry means the load is still in flight, so cb is appended and runs on
                // completion. No entry means the load already succeeded, because a failure clears
                // the flag, so cb runs synchronously here. A null cb is simply dropped.
                if (_pendingCallbacks.TryGetValue(flagKey, out var queue))
                {
                    if (cb != null) queue.Add(cb);
                }
                else
                    cb?.Invoke();
                return;
            }

            // This flag is set synchronously before InstantiateAsync, so a second call in the same
            // frame takes the early branch above and queues its callback.
            SetCreationFlag(flagKey, true);

            // 建立回呼佇列並將首個 cb 加入（實例化為非同步，先排入佇列）
            var callbackQueue = new List<Action>();
            if (cb != null) callbackQueue.Add(cb);
            // The completion closure captures callbackQueue itself, so it runs this list even
            // after the dictionary entry is removed. Every public Clone method uses the default
            // checkFlag of true.
            _pendingCallbacks[flagKey] = callbackQueue;

            // 捕捉目前世代號碼；若 ReleaseAllAndReset 在非同步載入期間被呼叫，
            // 此世代號碼將與最新值不符，回呼會跳過並釋放實例。
            int gen = _generation;

            // ── 非同步實例化 ──
            Addressables.InstantiateAsync(addressKey, parent).Completed += handle =>
            {
                // ── 克隆過程中發生了 ReleaseAllAndReset：釋放本次創建的實例並退出 ──
                if (gen != _generation)
                {
                    // This is a stale completion. For example, gen was captured as 3,
                    // ReleaseAllAndReset raised _generation to 4, and 3 != 4. Flags and queues
                    // were already cleared by the reset, so only the new instance needs releasing,
                    // and only if the load produced one.
                    if (handle.Status == AsyncOperationStatus.Succeeded && handle.Result != null)
                        Addressables.ReleaseInstance(handle.Result);
                    // Returning here skips the queued callbacks, so callers from the old
                    // generation are never notified.
                    return;
                }

                // The queue entry is removed before the callbacks run. A Clone call for the same
                // key made from inside a callback then finds the flag set with no queue and runs
                // immediately, instead of appending to the list being iterated.
                _pendingCallbacks.Remove(flagKey);

                if (handle.Status == AsyncOperationStatus.Succeeded)
                {
                    // The unregister closure captures T, so ReleaseAllAndReset can undo the
                    // registration without knowing the component type.
                    BaseServiceLocator.Inst.RegisterMono<T>();
                    _clonedInstances[flagKey] = (
                        handle.Result,
                        () => BaseServiceLocator.Inst.UnregisterSafe(typeof(T))
                    );
                }
                else
                {
                    Debug.LogError($"[BaseCreate] Failed to load {addressKey}: {handle.OperationException}");
                    // Clearing the flag lets the next Clone call retry the load. The queued
                    // callbacks still run below, so a callback cannot assume the canvas exists.
                    SetCreationFlag(flagKey, false);
                }

                // 逐一執行佇列中的回呼；單一回呼拋出的例外只記錄，不中斷其餘回呼。
                for (int i = 0; i < callbackQueue.Count; i++)
                {
                    // Callbacks run in the order they were queued, starting with the cb of the
                    // call that started the load.
                    try
                    {
                        callbackQueue[i]?.Invoke();
                    }
                    catch (Exception cbEx)
                    {
                        Debug.LogError($"[BaseCreate] {addressKey} 的回呼拋例外，已隔離不中斷其餘回呼：\n{cbEx}");
                    }
                }

                // ── 掃描新實例的 Atlas 引用 ──
                if (handle.Status == AsyncOperationStatus.Succeeded && handle.Result != null)
                    AtlasBindingDiagnostics.ScanAndRepairNextFrame("Clone:" + flagKey, handle.Result.transform);
            };
        }

        /// <summary>
        /// 釋放 BaseCreate 快取的所有 Addressables UI 實例，
        /// 並重置 creationFlags、回呼佇列及世代計數器。
        /// </summary>
        public void ReleaseAllAndReset()
        {
            // Only successful loads appear in _clonedInstances. Each entry is unregistered from
            // the service locator before its instance is released. In-flight loads are handled
            // instead by the generation check in their completion handler.
            foreach (var (instance, unregister) in _clonedInstances.Values)
            {
                unregister?.Invoke();
                if (instance != null)
                    Addressables.ReleaseInstance(instance);
            }
            // After this clear every IsCreate property reads false, and the next Clone call loads
            // a fresh instance.
            _clonedInstances.Clear();
            _creationFlags.Clear();
            // Callbacks waiting on in-flight loads are dropped, and they never run, because those
            // completions see a changed generation and return early.
            _pendingCallbacks.Clear();
            // Incrementing the generation invalidates every gen value captured by loads started
            // before this call.
            _generation++;
        }

        // ════════════════════════════════════════════════════
        //  對外克隆方法（順序依 Addressables 非同步完成後執行）
        // ════════════════════════════════════════════════════
        public void CloneCharacterLevelUp(Action cb)             => CloneUIInternal<CanvasCharacterLevelUp>(nameof(IsCreateCharacterLevelUp), "Cav_CharacterLevelUp.prefab", Layer, cb);
        /// <summary>
        /// Each wrapper pairs its flag name with one prefab address and parents the instance under
        /// Layer.
        /// </summary>
        public void CloneGetCharacter(Action cb)                 => CloneUIInternal<CanvasGetCharacter>(nameof(IsCreateGetCharacter), "Cav_GetCharacter.prefab", Layer, cb);
        public void CloneQualifyingFightMatch(Action cb)         => CloneUIInternal<CanvasQualifyingFightMatch>(nameof(IsCreateQualifyingFightMatch), "Cav_QualifyingFightMatch.prefab", Layer, cb);
        public void CloneFriendFightMatch(Action cb)             => CloneUIInternal<CanvasFriendFightMatch>(nameof(IsCreateFriendFightMatch), "Cav_FriendFightMatch.prefab", Layer, cb);
        public void CloneClubRaceGroupFightMatch(Action cb)      => CloneUIInternal<CanvasClubRaceGroupFightMatch>(nameof(IsCreateClubRaceGroupFightMatch), "Cav_ClubRaceGroupFightMatch.prefab", Layer, cb);
        public void CloneClubRaceGroupPace(Action cb)            => CloneUIInternal<CanvasClubRaceGroupPace>(nameof(IsCreateClubRaceGroupPace), "Cav_ClubRaceGroupPace.prefab", Layer, cb);
        public void CloneQA(Action cb)                           => CloneUIInternal<CanvasQA>(nameof(IsCreateQA), "Cav_QA.prefab", Layer, cb);
        public void CloneBattlePlot(Action cb)                   => CloneUIInternal<CanvasBattlePlot>(nameof(IsCreateBattlePlot), "Cav_BattlePlot.prefab", Layer, cb);
        public void CloneGuide(Action cb)                        => CloneUIInternal<CanvasGuide>(nameof(IsCreateGuide), "Cav_Guide.prefab", Layer, cb);
        public void CloneRankingGuide(Action cb)                 => CloneUIInternal<CanvasRankingGuide>(nameof(IsCreateRankingGuide), "Cav_RankingGuide.prefab", Layer, cb);
        public void CloneEsterGuide(Action cb)                   => CloneUIInternal<CanvasEsterGuide>(nameof(IsCreateEsterGuide), "Cav_EsterGuide.prefab", Layer, cb);
        public void CloneFightMatchCharacter(Action cb)          => CloneUIInternal<CanvasFightMatchCharacter>(nameof(IsCreateFightMatchCharacter), "Cav_FightMatchCharacter.prefab", Layer, cb);
        public void CloneQualifyingRoundMatchCharacter(Action cb)=> CloneUIInternal<CanvasQualifyingRoundMatchCharacter>(nameof(IsCreateQualifyingRoundMatchCharacter), "Cav_QualifyingRoundMatchCharacter.prefab", Layer, cb);
        public void CloneClubRaceGroupRoundMatchCharacter(Action cb)=> CloneUIInternal<CanvasClubRaceGroupRoundMatchCharacter>(nameof(IsCreateClubRaceGroupRoundMatchCharacter), "Cav_ClubRaceGroupRoundMatchCharacter.prefab", Layer, cb);
        public void CloneFastTip(Action cb)                      => CloneUIInternal<CanvasFastTip>(nameof(IsCreateFastTip), "Cav_FastTip.prefab", Layer, cb);
        public void CloneRelayResultTip(Action cb)               => CloneUIInternal<CanvasRelayResultTip>(nameof(IsCreateRelayResultTip), "Cav_RelayResultTip.prefab", Layer, cb);
        /// <summary>
        /// These canvas types come from other namespaces but follow the same single-instance
        /// pattern.
        /// </summary>
        public void CloneFriendRequestNotify(Action cb)          => CloneUIInternal<BaseService.CanvasFriendRequestNotify>(nameof(IsCreateFriendRequestNotify), "Cav_FriendRequestNotify.prefab", Layer, cb);
        public void CloneInviteFriendPK(Action cb)               => CloneUIInternal<BaseService.CanvasInviteFriendPK>(nameof(IsCreateInviteFriendPK), "Cav_InviteFriendPK.prefab", Layer, cb);
        public void CloneCurrencyHint(Action cb)                 => CloneUIInternal<Lobby.CanvasCurrencyHint>(nameof(IsCreateCurrencyHint), "Cav_CurrencyHint.prefab", Layer, cb);
        public void CloneMaintain(Action cb)                     => CloneUIInternal<BaseService.CanvasMaintain>(nameof(IsCreateMaintain), "Cav_Maintain.prefab", Layer, cb);
        public void CloneGetItem(Action cb)                      => CloneUIInternal<CanvasItem>(nameof(IsCreateGetItem), "Cav_GetItem.prefab", Layer, cb);
        public void CloneItemInfo(Action cb)                     => CloneUIInternal<CanvasItemInfo>(nameof(IsCreateItemInfo), "Cav_ItemInfo.prefab", Layer, cb);

        /// <summary>
        /// 建立 ItemInfo 介面後顯示獎勵或物品說明。
        /// </summary>
        /// <param name="prizeID">獎勵 ID；0 時改用 itemName 查詢。兩者皆無則不顯示。</param>
        /// <param name="itemName">物品名稱。</param>
        /// <param name="titleKey">標題 Key。</param>
        /// <param name="actionKey">按鈕文字 Key。</param>
        /// <param name="onAction">按鈕的回呼。</param>
        /// <param name="isPicture">是否為圖片（僅用於獎勵 ID 查詢）。</param>
        /// <param name="buttonState">按鈕狀態。</param>
        /// <param name="hexShardIcon">是否顯示碎片圖示。</param>
        public void ShowItemInfo(int prizeID, string itemName = null, string titleKey = null, string actionKey = null, Action onAction = null, bool isPicture = false, ItemInfoButtonState buttonState = ItemInfoButtonState.None, bool hexShardIcon = false)
        {
            // With prizeID 0 and itemName null or empty, nothing is shown and the canvas is not
            // even created.
            if (prizeID == 0 && string.IsNullOrEmpty(itemName)) return;

            // The event fires inside the callback, so it runs after the canvas is instantiated and
            // registered, or immediately if it already exists. If the load fails, the callback
            // still runs and the event still fires.
            CloneItemInfo(() =>
            {
                // A non-zero prizeID takes precedence, so with prizeID 5 and an itemName given,
                // CheckPrizeInfo fires and itemName is ignored. isPicture is forwarded only on
                // this branch and is passed as false on the item branch.
                if (prizeID != 0)
                    ItemEvent.Trigger(ItemEventType.CheckPrizeInfo, prizeID, null, null, isPicture, false, false, titleKey, actionKey, onAction, buttonState, hexShardIcon);
                else
                    ItemEvent.Trigger(ItemEventType.CheckItemInfo, 0, itemName, null, false, false, false, titleKey, actionKey, onAction, buttonState, hexShardIcon);
            });
        }

        /// <summary>
        /// The two loading canvases are parented under Layer_Loading rather than Layer.
        /// </summary>
        public void CloneTutorialLoading(Action cb)              => CloneUIInternal<CanvasTutorialLoading>(nameof(IsCreateTutorialLoading), "Cav_TutorialLoading.prefab", Layer_Loading, cb);
        public void CloneFightLoading(Action cb)                 => CloneUIInternal<CanvasFightLoading>(nameof(IsCreateFightLoading), "Cav_FightLoading.prefab", Layer_Loading, cb);
        /// <summary>
        /// The tutorial card canvas goes back under the regular Layer.
        /// </summary>
        public void CloneTutorialCard(Action cb)                 => CloneUIInternal<CanvasTutorialCard>(nameof(IsCreateTutorialCard), "Cav_TutorialCard.prefab", Layer, cb);
    }
}
