/*
 * Lazily instantiates lobby UI panels from Addressables under fixed layer transforms. It tracks
 * one instance per string flag key and exposes each key's state through read-only IsCreate*
 * properties. Every Clone method goes through CloneUIInternal, or through CloneThemeMiniGame for
 * panels keyed by their address. That path marks the key as created at once, collects callbacks
 * from repeated requests while the load is in flight, and runs them all when the instance arrives.
 * Loaded instances are recorded with an access timestamp and a dispose action, which ReleaseCanvas
 * weighs against the protected set, a 90-second hot window and on-screen state. ReleaseAllAndReset
 * drops everything and bumps a generation counter, so loads still in flight discard their results
 * instead of writing into the cleared state.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Utility.Singleton;
using Lobby;
namespace Utility
{
    /// <summary>
    /// The private dictionaries below are indexed by the flag key, except _typeToFlagKey, which
    /// maps back to it. Only the methods of this class change them, and they update them together
    /// so a key's flag, instance, timestamp and pending list stay consistent.
    /// </summary>
    public class LobbyCreate : Singleton<LobbyCreate>
    {
        /// <summary>
        /// These are the parent transforms for instantiated panels, and each Clone method
        /// hard-codes which one its prefab goes under. Instances are created with
        /// instantiateInWorldSpace false, so they keep the prefab's local layout relative to that
        /// layer.
        /// </summary>
        public Transform OtherLayer;
        public Transform FriendLayer;
        public Transform LeftLayer;
        public Transform TopLayer;
        public Transform RightLayer;
        public Transform StoreLayer;
        public Transform GachaLayer;
        public Transform CharacterLayer;
        public Transform StoryLayer;
        public Transform LobbyLayer;

        /// <summary>
        /// Holds the per-key creation flag. It becomes true when a load starts and stays true
        /// through success. A failed load, ReleaseCanvas or DiscardCanvas sets it false, and
        /// ReleaseAllAndReset clears it.
        /// </summary>
        private readonly Dictionary<string, bool> _creationFlags
            = new Dictionary<string, bool>();
        /// <summary>
        /// Holds the loaded instance for each key plus the action to run before it is released.
        /// CloneUIInternal's action unregisters the controller type from the lobby service locator;
        /// CloneThemeMiniGame stores null.
        /// </summary>
        private readonly Dictionary<string, (GameObject go, Action onDispose)> _clonedInstances
            = new Dictionary<string, (GameObject, Action)>();
        /// <summary>
        /// Records Time.realtimeSinceStartup of the last load or MarkAccessed call for each key,
        /// read by IsHot to keep recently used panels from being released.
        /// </summary>
        private readonly Dictionary<string, float> _lastAccessTime
            = new Dictionary<string, float>();
        /// <summary>
        /// Holds the callback list for each key whose load is still in flight. Its presence is what
        /// tells a repeat request to queue instead of firing at once, and it is removed as soon as
        /// the load completes.
        /// </summary>
        private readonly Dictionary<string, List<Action>> _pendingCallbacks
            = new Dictionary<string, List<Action>>();
        /// <summary>
        /// Maps a controller type to its flag key so MarkAccessedByType can stamp the right entry.
        /// CloneUIInternal fills it when a load starts, CloneThemeMiniGame when a load succeeds,
        /// and only ReleaseAllAndReset clears it.
        /// </summary>
        private readonly Dictionary<Type, string> _typeToFlagKey
            = new Dictionary<Type, string>();
        /// <summary>
        /// Each IsCreate* property reads the creation flag under a key spelled exactly like the
        /// property name. It is already true while the panel is still loading, so it does not prove
        /// the instance exists yet; use the Clone callback for that.
        /// </summary>
        public bool IsCreateDeleteAccountMessage => GetCreationFlag("IsCreateDeleteAccountMessage");
        public bool IsCreateFirstReserve => GetCreationFlag("IsCreateFirstReserve");
        public bool IsCreateBeginnerGift => GetCreationFlag("IsCreateBeginnerGift");
        public bool IsCreateBattlePass => GetCreationFlag("IsCreateBattlePass");
        public bool IsCreatePassInstructions => GetCreationFlag("IsCreatePassInstructions");
        public bool IsCreateAdvancedRewardsManage => GetCreationFlag("IsCreateAdvancedRewardsManage");
        public bool IsCreateMailMessage => GetCreationFlag("IsCreateMailMessage");
        public bool IsCreateEditorName => GetCreationFlag("IsCreateEditorName");
        public bool IsCreateEditorIcon => GetCreationFlag("IsCreateEditorIcon");
        public bool IsCreateCommunity => GetCreationFlag("IsCreateCommunity");
        public bool IsCreateTermsOfService => GetCreationFlag("IsCreateTermsOfService");
        public bool IsCreatePrivacyPolicy => GetCreationFlag("IsCreatePrivacyPolicy");
        public bool IsCreateLogOut => GetCreationFlag("IsCreateLogOut");
        public bool IsCreateSetting => GetCreationFlag("IsCreateSetting");
        public bool IsCreateAccountManage => GetCreationFlag("IsCreateAccountManage");
        public bool IsCreateBindAccount => GetCreationFlag("IsCreateBindAccount");
        public bool IsCreateFAQ => GetCreationFlag("IsCreateFAQ");
        public bool IsCreateLanguage => GetCreationFlag("IsCreateLanguage");
        public bool IsCreateSupportCenter => GetCreationFlag("IsCreateSupportCenter");
        public bool IsCreateSerialRedeem => GetCreationFlag("IsCreateSerialRedeem");
        public bool IsCreateAnnouncement => GetCreationFlag("IsCreateAnnouncement");
        public bool IsCreateDeleteAccount => GetCreationFlag("IsCreateDeleteAccount");
        public bool IsCreateDeleteAccountTip => GetCreationFlag("IsCreateDeleteAccountTip");
        public bool IsCreateRanking => GetCreationFlag("IsCreateRanking");



        public bool IsCreateFullChannelChat => GetCreationFlag("IsCreateFullChannelChat");
        public bool IsCreateFriendList => GetCreationFlag("IsCreateFriendList");
        public bool IsCreateFriendDetail => GetCreationFlag("IsCreateFriendDetail");
        public bool IsCreateChat => GetCreationFlag("IsCreateChat");
        public bool IsCreateDiscuss => GetCreationFlag("IsCreateDiscuss");
        public bool IsCreateActivity => GetCreationFlag("IsCreateActivity");
        public bool IsCreateUserProfile => GetCreationFlag("IsCreateUserProfile");
        public bool IsCreateBattleRecord => GetCreationFlag("IsCreateBattleRecord");

        public bool IsCreateStore => GetCreationFlag("IsCreateStore");
        public bool IsCreateStoreMessageBox => GetCreationFlag("IsCreateStoreMessageBox");

        public bool IsCreateGacha => GetCreationFlag("IsCreateGacha");
        public bool IsCreateGachaAnimation => GetCreationFlag("IsCreateGachaAnimation");
        /// <summary>
        /// This flag is set by CloneGachaResult, which loads the GachaResult3 prefab; the key
        /// itself has no 3.
        /// </summary>
        public bool IsCreateGachaResult => GetCreationFlag("IsCreateGachaResult");
        public bool IsCreateGachaSpinRecord => GetCreationFlag("IsCreateGachaSpinRecord");
        public bool IsCreateGachaExchange => GetCreationFlag("IsCreateGachaExchange");
        public bool IsCreateGachaExchangeCount => GetCreationFlag("IsCreateGachaExchangeCount");
        public bool IsCreateGachaInfomation => GetCreationFlag("IsCreateGachaInfomation");

        public bool IsCreateCharacteListUI => GetCreationFlag("IsCreateCharacteListUI");
        public bool IsCreateSkin => GetCreationFlag("IsCreateSkin");
        public bool IsCreateSetSkin => GetCreationFlag("IsCreateSetSkin");
        public bool IsCreateFightDeploy => GetCreationFlag("IsCreateFightDeploy");
        public bool IsCreateSkillInfo => GetCreationFlag("IsCreateSkillInfo");
        public bool IsCreateStudentSkill => GetCreationFlag("IsCreateStudentSkill");
        public bool IsCreatePropertyTip => GetCreationFlag("IsCreatePropertyTip");

        /// <summary>
        /// This flag is set by ClonePlot, which loads the student story prefab under StoryLayer.
        /// </summary>
        public bool IsCreatePlot => GetCreationFlag("IsCreatePlot");

        public bool IsCreateMainStoryMap => GetCreationFlag("IsCreateMainStoryMap");
        public bool IsCreateStoryChapter => GetCreationFlag("IsCreateStoryChapter");
        public bool IsCreateCurrentRank => GetCreationFlag("IsCreateCurrentRank");
        public bool IsCreateCurrentRankAwards => GetCreationFlag("IsCreateCurrentRankAwards");

        public bool IsCreateEmoji => GetCreationFlag("IsCreateEmoji");
        /// <summary>
        /// This flag is set by CloneAccountUpLv, whose method name differs from the key.
        /// </summary>
        public bool IsCreateAccountLevel => GetCreationFlag("IsCreateAccountLevel");

        public bool IsCreateEtherWorkshop => GetCreationFlag("IsCreateEtherWorkshop");
        public bool IsCreateEtherDecomposition => GetCreationFlag("IsCreateEtherDecomposition");
        public bool IsCreateAccountStatus => GetCreationFlag("IsCreateAccountStatus");
        public bool IsCreateTiroFrame => GetCreationFlag("IsCreateTiroFrame");
        public bool IsCreateEtherWarning => GetCreationFlag("IsCreateEtherWarning");
        public bool IsCreateEtherExchange => GetCreationFlag("IsCreateEtherExchange");
        public bool IsCreateOverallRanking => GetCreationFlag("IsCreateOverallRanking");
        public bool IsCreateMainStoryFirstView => GetCreationFlag("IsCreateMainStoryFirstView");

        public bool IsCreateChatList => GetCreationFlag("IsCreateChatList");

        public bool IsCreateEtherInfo => GetCreationFlag("IsCreateEtherInfo");
        public bool IsCreateAchievement => GetCreationFlag("IsCreateAchievement");
        public bool IsCreateTutorialBook => GetCreationFlag("IsCreateTutorialBook");
        public bool IsCreateAchieveListInfo => GetCreationFlag("IsCreateAchieveListInfo");
        public bool IsCreateCharacterFullImage => GetCreationFlag("IsCreateCharacterFullImage");

        public bool IsCreateSP1 => GetCreationFlag("IsCreateSP1");
        public bool IsCreateSP1Exchange => GetCreationFlag("IsCreateSP1Exchange");
        public bool IsCreateSkillDemo => GetCreationFlag("IsCreateSkillDemo");

        public bool IsCreateSocietiesInit => GetCreationFlag("IsCreateSocietiesInit");
        public bool IsCreateSocietiesInfo => GetCreationFlag("IsCreateSocietiesInfo");
        public bool IsCreateSocietiesClubInfo => GetCreationFlag("IsCreateSocietiesClubInfo");
        public bool IsCreateSocietiesLevel => GetCreationFlag("IsCreateSocietiesLevel");
        public bool IsCreateSocietiesMember => GetCreationFlag("IsCreateSocietiesMember");
        public bool IsCreateSocietiesManage => GetCreationFlag("IsCreateSocietiesManage");
        public bool IsCreateSocietiesRank => GetCreationFlag("IsCreateSocietiesRank");
        public bool IsCreateSocietiesBadge => GetCreationFlag("IsCreateSocietiesBadge");
        public bool IsCreateSocietiesAppoint => GetCreationFlag("IsCreateSocietiesAppoint");
        public bool IsCreateSocietiesMemberModal => GetCreationFlag("IsCreateSocietiesMemberModal");
        public bool IsCreateSocietiesTextEdit => GetCreationFlag("IsCreateSocietiesTextEdit");
        public bool IsCreateSocietiesNews => GetCreationFlag("IsCreateSocietiesNews");
        public bool IsCreateSocietiesExchange => GetCreationFlag("IsCreateSocietiesExchange");
        public bool IsCreateSocietiesDispatch => GetCreationFlag("IsCreateSocietiesDispatch");
        public bool IsCreateSocietiesDailyBoss => GetCreationFlag("IsCreateSocietiesDailyBoss");
        public bool IsCreateSocietiesWeekBoss => GetCreationFlag("IsCreateSocietiesWeekBoss");
        public bool IsCreateSocietiesBossChallenge => GetCreationFlag("IsCreateSocietiesBossChallenge");
        public bool IsCreateSocietiesBossRule => GetCreationFlag("IsCreateSocietiesBossRule");
        public bool IsCreateSocietiesDailyBossRule => GetCreationFlag("IsCreateSocietiesDailyBossRule");
        public bool IsCreateSocietiesTrainInfo => GetCreationFlag("IsCreateSocietiesTrainInfo");
        public bool IsCreateSocietiesTip => GetCreationFlag("IsCreateSocietiesTip");
        public bool IsCreateSocietiesRaceGroup => GetCreationFlag("IsCreateSocietiesRaceGroup");
        public bool IsCreateSocietiesRaceGroupRule => GetCreationFlag("IsCreateSocietiesRaceGroupRule");
        public bool IsCreateSocietiesRaceGroupRound => GetCreationFlag("IsCreateSocietiesRaceGroupRound");
        public bool IsCreateSocietiesRaceGroupSeason => GetCreationFlag("IsCreateSocietiesRaceGroupSeason");
        public bool IsCreateSocietiesRaceGroupPrize => GetCreationFlag("IsCreateSocietiesRaceGroupPrize");
        public bool IsCreateSocietiesRaceGroupTrackDetail => GetCreationFlag("IsCreateSocietiesRaceGroupTrackDetail");
        public bool IsCreateSocietiesWeekPrize => GetCreationFlag("IsCreateSocietiesWeekPrize");
        public bool IsCreateSocietiesRewardPreview => GetCreationFlag("IsCreateSocietiesRewardPreview");
        public bool IsCreateSocietiesReview => GetCreationFlag("IsCreateSocietiesReview");
        public bool IsCreateSocietiesPlan => GetCreationFlag("IsCreateSocietiesPlan");
        public bool IsCreateSocietiesShop => GetCreationFlag("IsCreateSocietiesShop");
        public bool IsCreateSocietiesMilestone => GetCreationFlag("IsCreateSocietiesMilestone");
        public bool IsCreateSocietiesWeekBossRank => GetCreationFlag("IsCreateSocietiesWeekBossRank");

        public bool IsCreateMonthlySign => GetCreationFlag("IsCreateMonthlySign");


        // 永不釋放的 flag key（保護群組）。
        private static readonly HashSet<string> _neverReleaseSet = new HashSet<string>
        {
            "IsCreateCharacteListUI",
            "IsCreateSkin",
            "IsCreateSetSkin",
            "IsCreateFightDeploy",
            "IsCreateSkillInfo",
            "IsCreateStudentSkill",
            "IsCreatePropertyTip",
            "IsCreateEditorIcon",
            "IsCreateEditorName",
            "IsCreateUserProfile",
            "IsCreateBattleRecord",
        };

        // 防閃爍保護：剛被 MarkAccessed 過的面板在此時間窗（90s）內不會被釋放。
        private const float HOT_PROTECTION_SEC = 90f;

        // ReleaseAllAndReset 使用的「世代號」：每次 reset 時 +1，
        // 讓仍在飛行中（尚未完成）的 Addressables 非同步 clone 在回呼時發現世代過期，
        // 自己回收剛 Instantiate 出來的實例，而不是把它寫進已 Clear 的字典成為孤兒。
        private int _generation;

        /// <summary>
        /// A missing key counts as false, so a panel never requested and one that has been released
        /// both read as not created.
        /// </summary>
        private bool GetCreationFlag(string key)
        {
            return _creationFlags.ContainsKey(key) && _creationFlags[key];
        }

        /// <summary>
        /// This overwrites any previous value. Keys are never removed here, only by the Clear in
        /// ReleaseAllAndReset.
        /// </summary>
        private void SetCreationFlag(string key, bool value)
        {
            _creationFlags[key] = value;
        }

        // ---------------------------
        // 泛型 clone（共用字典，flag key 由呼叫端明傳）
        // ---------------------------
        /// <summary>
        /// Clone a UI from Addressables using explicit flag key for creation/dispatch.
        /// flagKey 依呼叫端明傳，使字典/GetCreationFlag 的鍵永遠穩定。
        /// </summary>
        private void CloneUIInternal<T>(string flagKey, string addressKey, Transform parent,
            Action cb, bool checkFlag = true) where T : MonoBehaviour, IGameService
        {
            // The key is already created or loading. If a pending list exists, the load is still
            // in flight and cb is queued to run with the others. Without one, the instance already
            // exists and cb runs synchronously inside this call. Passing checkFlag false skips
            // this test and starts another load that replaces the key's pending list; every Clone
            // method here keeps the default true.
            if (checkFlag && GetCreationFlag(flagKey))
            {
                if (_pendingCallbacks.TryGetValue(flagKey, out var queue))
                {
                    if (cb != null) queue.Add(cb);
                }
                else
                {
                    cb?.Invoke();
                }
                return;
            }
            // Setting the flag before the async load begins makes a second call in the same frame
            // take the queue branch above instead of instantiating a duplicate.
            SetCreationFlag(flagKey, true);
            // The type is mapped now, so MarkAccessedByType already stamps this key while the
            // instance is still loading.
            _typeToFlagKey[typeof(T)] = flagKey;
            // This list object is both stored in _pendingCallbacks and captured by the completion
            // handler. Callbacks appended by later calls during the load are therefore run by the
            // loop below.
            var callbackQueue = new List<Action>();
            if (cb != null) callbackQueue.Add(cb);
            _pendingCallbacks[flagKey] = callbackQueue;
            // Captures the generation at request time. For example, captured 3, then
            // ReleaseAllAndReset raises _generation to 4, so the handler sees 3 != 4 and discards
            // the result.
            int gen = _generation;
            Addressables.InstantiateAsync(addressKey, parent, instantiateInWorldSpace: false, trackHandle: true)
                .Completed += handle =>
                {
                    // On a stale generation, a successfully created instance is released, none of
                    // the queued callbacks run, and nothing is written, since the reset already
                    // cleared every dictionary.
                    if (gen != _generation)
                    {
                        // 切場後（世代已變），此面板已不屬於目前場景，不可存入字典（會成為殘留孤兒）。
                        if (handle.Status == AsyncOperationStatus.Succeeded && handle.Result != null)
                            Addressables.ReleaseInstance(handle.Result);
                        return;
                    }
                    // The pending list is removed before the callbacks run. Any Clone call made
                    // after this point, including one from inside a callback, finds no list and,
                    // with the flag set, invokes its callback directly. Otherwise it would append
                    // to a list that is never run again.
                    _pendingCallbacks.Remove(flagKey);

                    // On success, the controller type T is registered with the lobby service
                    // locator just below. The instance is then stored before any callback runs, so
                    // callbacks and later requests find it in _clonedInstances.
                    if (handle.Status == AsyncOperationStatus.Succeeded)
                    {
                        // 實例一持有立即放入字典，防止 dispatch 被頻繁呼叫時建立重複面板。
                        Lobby.LobbyServiceLocator.Inst.RegisterMono<T>(null, true, null, false);
                        // The stored dispose action undoes the service-locator registration with
                        // UnregisterSafe. ReleaseCanvas, DiscardCanvas and ReleaseAllAndReset each
                        // invoke it before releasing the GameObject.
                        _clonedInstances[flagKey] = (handle.Result, () => Lobby.LobbyServiceLocator.Inst.UnregisterSafe(typeof(T)));
                        // A fresh instance starts hot, so ReleaseCanvas refuses it for its first
                        // 90 seconds even if it was never shown.
                        _lastAccessTime[flagKey] = Time.realtimeSinceStartup;
                    }
                    else
                    {
                        // Logs the address key and the operation exception, so failing prefabs can
                        // be identified from the log.
                        Debug.LogError($"[LobbyCreate] Failed to load {addressKey}: {handle.OperationException}");
                        // Clearing the flag lets the next Clone call for this key retry the load.
                        // The queued callbacks still run below, so they must cope with the panel
                        // not existing.
                        SetCreationFlag(flagKey, false);
                    }
                    // 單一 callback 拋例外不可中斷其餘 callback。
                    for (int idx = 0; idx < callbackQueue.Count; idx++)
                    {
                        // Each callback gets its own try block: an exception is logged and the
                        // remaining callbacks still run, in the order they were requested.
                        try
                        {
                            callbackQueue[idx]?.Invoke();
                        }
                        catch (Exception ex)
                        {
                            Debug.LogError($"[LobbyCreate] {addressKey} 的回呼拋例外，已隔離不中斷其餘回呼：\n{ex}");
                        }
                    }
                    // The atlas diagnostic pass is scheduled only for a successful, non-null
                    // instance, and only after all callbacks have run.
                    if (handle.Status == AsyncOperationStatus.Succeeded && handle.Result != null)
                        AtlasBindingDiagnostics.ScanAndRepairNextFrame("Clone:" + flagKey, handle.Result.transform);
                };
        }

        /// <summary>記錄某面板 flagKey 的最近存取時間，防止被清理誤殺。</summary>
        public void MarkAccessed(string flagKey)
        {
            // Null or empty keys are ignored rather than stored as entries.
            if (string.IsNullOrEmpty(flagKey)) return;
            // Restarts the hot window: a panel stamped at 100 s stays protected from ReleaseCanvas
            // until 190 s.
            _lastAccessTime[flagKey] = Time.realtimeSinceStartup;
        }

        /// <summary>依 controller 型別找出其 flagKey 並記錄存取時間。</summary>
        public void MarkAccessedByType(Type type)
        {
            // A null type is ignored.
            if (type == null) return;
            // Types never cloned, or whose mapping was cleared by ReleaseAllAndReset, are ignored
            // silently.
            if (_typeToFlagKey.TryGetValue(type, out var flagKey))
                _lastAccessTime[flagKey] = Time.realtimeSinceStartup;
        }

        private bool IsHot(string flagKey)
        {
            // No timestamp means not hot, which is the case after ReleaseCanvas or DiscardCanvas
            // removed it.
            if (!_lastAccessTime.TryGetValue(flagKey, out var lastTime)) return false;
            // The comparison is strictly less than 90 seconds. A panel last accessed at 10 s is
            // still hot at 99.9 s and releasable at 100 s.
            return Time.realtimeSinceStartup - lastTime < HOT_PROTECTION_SEC;
        }

        private bool IsShowing(string flagKey)
        {
            // An absent key or a destroyed GameObject (Unity's overloaded null check) counts as
            // not showing.
            if (!_clonedInstances.TryGetValue(flagKey, out var inst)) return false;
            if (inst.go == null) return false;
            // Only a BaseUIController on the instance root with IsCanvasShown true counts as
            // showing. A prefab without that component is never treated as visible.
            return inst.go.TryGetComponent<BaseUIController>(out var c) && c.IsCanvasShown;
        }

        /// <summary>
        /// Checks only the protected set. A key that passes may still be refused by ReleaseCanvas
        /// for being hot, shown or not loaded.
        /// </summary>
        public bool CanRelease(string flagKey) => !_neverReleaseSet.Contains(flagKey);

        /// <summary>
        /// 回傳可被釋放的 clone flagKeys（非保護群組 + 非 hot + 非 showing）。
        /// </summary>
        public List<string> GetReleasableClonedFlagKeys()
        {
            // Keys are collected into a new list, so the caller can call ReleaseCanvas on each one
            // without modifying _clonedInstances while it is being enumerated.
            var releasable = new List<string>();
            foreach (var kv in _clonedInstances)
            {
                // Protected keys are skipped first, then hot ones, then visible ones. Keys still
                // loading have no entry in _clonedInstances, so they never appear here.
                if (_neverReleaseSet.Contains(kv.Key)) continue;
                if (IsHot(kv.Key)) continue;
                if (IsShowing(kv.Key)) continue;
                releasable.Add(kv.Key);
            }
            return releasable;
        }

        /// <summary>
        /// 釋放單一面板。
        /// 回傳 true 表示已實際釋放；false 表示跳過（保護群 / hot / showing / 已不存在）。
        /// 本方法自行再做一次 gate 檢查（不相信 caller 已經檢查完）。
        /// </summary>
        public bool ReleaseCanvas(string flagKey)
        {
            // Repeats the same three gates because state can change between listing and releasing,
            // for example if a panel is shown or re-accessed in between.
            if (_neverReleaseSet.Contains(flagKey)) return false;
            if (IsHot(flagKey)) return false;
            if (IsShowing(flagKey)) return false;
            // A cleared flag means there is nothing to release. A key still loading has its flag
            // set but no instance yet, so the next check skips it.
            if (!GetCreationFlag(flagKey)) return false;
            if (!_clonedInstances.TryGetValue(flagKey, out var inst)) return false;
            // The dispose action runs first, unregistering the controller from the service locator
            // while its GameObject still exists.
            inst.onDispose?.Invoke();
            // A GameObject already destroyed elsewhere skips ReleaseInstance, but its entry is
            // still removed below.
            if (inst.go != null) Addressables.ReleaseInstance(inst.go);
            _clonedInstances.Remove(flagKey);
            // Dropping the timestamp means a later reload gets a fresh hot window starting from
            // its own load time.
            _lastAccessTime.Remove(flagKey);
            // With the flag false, the next Clone call for this key instantiates the panel again.
            SetCreationFlag(flagKey, false);
            return true;
        }

        /// <summary>
        /// Unlike ReleaseCanvas, this applies no gates, so protected, hot and visible panels are
        /// removed too.
        /// </summary>
        public void DiscardCanvas(string flagKey)
        {
            if (_clonedInstances.TryGetValue(flagKey, out var inst))
            {
                inst.onDispose?.Invoke();
                if (inst.go != null) Addressables.ReleaseInstance(inst.go);
                _clonedInstances.Remove(flagKey);
            }
            // The timestamp and flag are cleared even when no instance was recorded for the key.
            _lastAccessTime.Remove(flagKey);
            SetCreationFlag(flagKey, false);
        }

        public void ReleaseAllAndReset()
        {
            // Disposes every instance, including those in the protected set. The dictionaries are
            // cleared only after the loop because a Dictionary cannot change while its Values are
            // being enumerated.
            foreach (var kv in _clonedInstances.Values)
            {
                kv.onDispose?.Invoke();
                if (kv.go != null) Addressables.ReleaseInstance(kv.go);
            }
            _clonedInstances.Clear();
            _creationFlags.Clear();
            _lastAccessTime.Clear();
            _typeToFlagKey.Clear();
            // Dropping the pending lists means callbacks queued for in-flight loads are never
            // invoked.
            _pendingCallbacks.Clear();
            // Bumping the generation makes every completion handler still in flight release its
            // instance and return without touching state.
            _generation++;
        }

        // ---------------------------
        // Clone methods（全部走共用 CloneUIInternal，flagKey 明傳保鍵穩定）
        // ---------------------------

        // 生涯戰績
        public void CloneCurrentRank(Action cb)
            => CloneUIInternal<CanvasCurrentRank>("IsCreateCurrentRank",
                "Cav_CurrentRank.prefab", OtherLayer, cb);

        /// <summary>
        /// Goes under OtherLayer like CloneCurrentRank. The flag key ends in Awards, while the
        /// prefab and controller use Award.
        /// </summary>
        public void CloneCurrentRankAwards(Action cb)
            => CloneUIInternal<CanvasCurrentRankAward>("IsCreateCurrentRankAwards",
                "Cav_CurrentRankAward.prefab", OtherLayer, cb);

        /// <summary>
        /// Each wrapper passes a flag key matching an IsCreate* property, an Addressables key and a
        /// parent layer. Its callback fires once the panel exists, or after the error is logged if
        /// the load fails.
        /// </summary>
        public void CloneDeleteAccountMessage(Action cb)
            => CloneUIInternal<CanvasDeleteAccountMessage>("IsCreateDeleteAccountMessage",
                "Cav_DeleteAccountMessage.prefab", OtherLayer, cb);

        public void CloneFirstReserve(Action cb)
            => CloneUIInternal<CanvasFirstReserve>("IsCreateFirstReserve",
                "Cav_FirstReserve.prefab", OtherLayer, cb);

        /// <summary>
        /// Placed under StoreLayer alongside the store panels.
        /// </summary>
        public void CloneBeginnerGift(Action cb)
            => CloneUIInternal<CanvasBeginnerGift>("IsCreateBeginnerGift",
                "Cav_BeginnerGift.prefab", StoreLayer, cb);

        /// <summary>
        /// The battle pass and its two companion panels below all go under TopLayer.
        /// </summary>
        public void CloneBattlePass(Action cb)
            => CloneUIInternal<CanvasBattlePass>("IsCreateBattlePass",
                "Cav_BattlePass.prefab", TopLayer, cb);

        public void ClonePassInstructions(Action cb)
            => CloneUIInternal<CanvasPassInstructions>("IsCreatePassInstructions",
                "Cav_PassInstructions.prefab", TopLayer, cb);

        /// <summary>
        /// Shares TopLayer with the battle pass panels and, like them, is not protected.
        /// </summary>
        public void CloneAdvancedRewardsManage(Action cb)
            => CloneUIInternal<CanvasAdvancedRewardsManage>("IsCreateAdvancedRewardsManage",
                "Cav_AdvancedRewardsManage.prefab", TopLayer, cb);

        /// <summary>
        /// The CanvasMail controller is tracked under the IsCreateMailMessage key and placed under
        /// LeftLayer.
        /// </summary>
        public void CloneMailMessage(Action cb)
            => CloneUIInternal<CanvasMail>("IsCreateMailMessage",
                "Cav_MailMessage.prefab", LeftLayer, cb);

        // 自主調整角色屬性
        public void CloneEditorName(Action cb)
            => CloneUIInternal<CanvasUserProfileEditorName>("IsCreateEditorName",
                "Cav_EditorName.prefab", TopLayer, cb);

        /// <summary>
        /// In the protected set, as is CloneEditorName, so ReleaseCanvas never frees it; only
        /// DiscardCanvas and ReleaseAllAndReset remove it.
        /// </summary>
        public void CloneEditorIcon(Action cb)
            => CloneUIInternal<CanvasUserProfileEditorIcon>("IsCreateEditorIcon",
                "Cav_EditorIcon.prefab", TopLayer, cb);

        // 社群
        public void CloneCommunity(Action cb)
            => CloneUIInternal<CanvasCommunity>("IsCreateCommunity",
                "Cav_Community.prefab", RightLayer, cb);

        // 服務條款
        public void CloneTermsOfService(Action cb)
            => CloneUIInternal<CanvasTermsOfService>("IsCreateTermsOfService",
                "Cav_TermsOfService.prefab", RightLayer, cb);

        // 隱私條款
        public void ClonePrivacyPolicy(Action cb)
            => CloneUIInternal<CanvasPrivacyPolicy>("IsCreatePrivacyPolicy",
                "Cav_PrivacyPolicy.prefab", RightLayer, cb);

        // 登出
        public void CloneLogOut(Action cb)
            => CloneUIInternal<LogOutActor>("IsCreateLogOut",
                "LogOut.prefab", RightLayer, cb);

        // 設定
        public void CloneSetting(Action cb)
            => CloneUIInternal<CanvasSetting>("IsCreateSetting",
                "Cav_Setting.prefab", RightLayer, cb);

        // 帳號管理
        public void CloneAccountManage(Action cb)
            => CloneUIInternal<CanvasAccountManage>("IsCreateAccountManage",
                "Cav_AccountManage.prefab", RightLayer, cb);

        // 綁定帳號
        public void CloneBindAccount(Action cb)
            => CloneUIInternal<CanvasBindAccount>("IsCreateBindAccount",
                "Cav_BindAccount.prefab", RightLayer, cb);

        // FAQ
        public void CloneFAQ(Action cb)
            => CloneUIInternal<CanvasFAQ>("IsCreateFAQ",
                "Cav_FAQ.prefab", RightLayer, cb);

        // 語言
        public void CloneLanguage(Action cb)
            => CloneUIInternal<CanvasLanguage>("IsCreateLanguage",
                "Cav_Language.prefab", RightLayer, cb);

        // 客服中心
        public void CloneSupportCenter(Action cb)
            => CloneUIInternal<CanvasSupportCenter>("IsCreateSupportCenter",
                "Cav_SupportCenter.prefab", RightLayer, cb);

        // 序號兌換
        public void CloneSerialRedeem(Action cb)
            => CloneUIInternal<CanvasSerialRedeem>("IsCreateSerialRedeem",
                "Cav_SerialRedeem.prefab", RightLayer, cb);

        // 公告
        public void CloneAnnouncement(Action cb)
            => CloneUIInternal<CanvasAnnouncement>("IsCreateAnnouncement",
                "Cav_Announcement.prefab", RightLayer, cb);

        // 刪除帳號
        public void CloneDeleteAccount(Action cb)
            => CloneUIInternal<CanvasDeleteAccount>("IsCreateDeleteAccount",
                "Cav_DeleteAccount.prefab", RightLayer, cb);

        /// <summary>
        /// Shares RightLayer with the account and settings panels above.
        /// </summary>
        public void CloneDeleteAccountTip(Action cb)
            => CloneUIInternal<CanvasDeleteAccountTip>("IsCreateDeleteAccountTip",
                "Cav_DeleteAccountTip.prefab", RightLayer, cb);

        // 排行榜
        public void CloneRanking(Action cb)
            => CloneUIInternal<CanvasRanking>("IsCreateRanking",
                "Cav_Ranking.prefab", RightLayer, cb);

        // 總力戰排行榜
        public void CloneOverallRanking(Action cb)
            => CloneUIInternal<CanvasOverallRanking>("IsCreateOverallRanking",
                "Cav_OverallRanking.prefab", RightLayer, cb);


        // 好友系統
        public void CloneFriendList(Action cb)
            => CloneUIInternal<CanvasFriendList>("IsCreateFriendList",
                "Cav_FriendList.prefab", FriendLayer, cb);

        /// <summary>
        /// Goes under FriendLayer with the friend list and chat panels.
        /// </summary>
        public void CloneFriendDetail(Action cb)
            => CloneUIInternal<CanvasFriendDetail>("IsCreateFriendDetail",
                "Cav_FriendDetail.prefab", FriendLayer, cb);

        /// <summary>
        /// Goes under FriendLayer; its address key is passed to Addressables exactly as written.
        /// </summary>
        public void CloneChat(Action cb)
            => CloneUIInternal<CanvasChat>("IsCreateChat",
                "cav_Chat.prefab", FriendLayer, cb);

        /// <summary>
        /// Protected and placed under TopLayer, so once loaded it survives ReleaseCanvas.
        /// </summary>
        public void CloneUserProfile(Action cb)
            => CloneUIInternal<CanvasUserProfile>("IsCreateUserProfile",
                "Cav_UserProfile.prefab", TopLayer, cb);

        /// <summary>
        /// Protected even though it sits under RightLayer rather than CharacterLayer.
        /// </summary>
        public void CloneBattleRecord(Action cb)
            => CloneUIInternal<CanvasBattleRecord>("IsCreateBattleRecord",
                "Cav_BattleRecord.prefab", RightLayer, cb);

        // 商店
        public void CloneStore(Action cb)
            => CloneUIInternal<CanvasStore>("IsCreateStore",
                "Cav_Store.prefab", StoreLayer, cb);

        /// <summary>
        /// Store dialog placed under StoreLayer; it is not protected.
        /// </summary>
        public void CloneStoreMessageBox(Action cb)
            => CloneUIInternal<CanvasStoreMessageBox>("IsCreateStoreMessageBox",
                "Cav_StoreMessageBox.prefab", StoreLayer, cb);

        // 轉蛋
        public void CloneGacha(Action cb)
            => CloneUIInternal<CanvasGacha>("IsCreateGacha",
                "Cav_Gacha.prefab", GachaLayer, cb);

        /// <summary>
        /// The gacha panels from CloneGacha through CloneGachaInfomation all go under GachaLayer
        /// and none is protected.
        /// </summary>
        public void CloneGachaAnimation(Action cb)
            => CloneUIInternal<CanvasGachaAnimation>("IsCreateGachaAnimation",
                "Cav_GachaAnimation.prefab", GachaLayer, cb);

        /// <summary>
        /// Registers the CanvasGachaResult3 controller type, so MarkAccessedByType must be given
        /// that type for this key.
        /// </summary>
        public void CloneGachaResult(Action cb)
            => CloneUIInternal<CanvasGachaResult3>("IsCreateGachaResult",
                "Cav_GachaResult3.prefab", GachaLayer, cb);

        public void CloneGachaSpinRecord(Action cb)
            => CloneUIInternal<CanvasGachaSpinRecord>("IsCreateGachaSpinRecord",
                "Cav_GachaSpinRecord.prefab", GachaLayer, cb);

        public void CloneGachaExchange(Action cb)
            => CloneUIInternal<CanvasGachaExchange>("IsCreateGachaExchange",
                "Cav_GachaExchange.prefab", GachaLayer, cb);

        public void CloneGachaExchangeCount(Action cb)
            => CloneUIInternal<CanvasGachaExchangeCount>("IsCreateGachaExchangeCount",
                "Cav_GachaExchangeCount.prefab", GachaLayer, cb);

        public void CloneGachaInfomation(Action cb)
            => CloneUIInternal<CanvasGachaInfomation>("IsCreateGachaInfomation",
                "Cav_GachaInfomation.prefab", GachaLayer, cb);

        // 角色
        public void CloneCharacteListUI(Action cb)
            => CloneUIInternal<CanvasCharacterUI>("IsCreateCharacteListUI",
                "Cav_CharacteListUI.prefab", CharacterLayer, cb);

        /// <summary>
        /// Every CharacterLayer panel from CloneCharacteListUI through ClonePropertyTip is in the
        /// protected set.
        /// </summary>
        public void CloneSkin(Action cb)
            => CloneUIInternal<CanvasSkin>("IsCreateSkin",
                "Cav_Skin.prefab", CharacterLayer, cb);
        /// <summary>
        /// Protected like the other skin and character panels.
        /// </summary>
        public void CloneSetSkin(Action cb)
            => CloneUIInternal<CanvasSetSkin>("IsCreateSetSkin",
                "Cav_SetSkin.prefab", CharacterLayer, cb);

        // 編隊
        public void CloneFightDeploy(Action cb)
            => CloneUIInternal<CanvasFightDeploy>("IsCreateFightDeploy",
                "Cav_FightDeploy.prefab", CharacterLayer, cb);

        // 技能
        public void CloneSkillInfo(Action cb)
            => CloneUIInternal<CanvasSkillInfo>("IsCreateSkillInfo",
                "Cav_SkillInfo.prefab", CharacterLayer, cb);

        public void CloneStudentSkill(Action cb)
            => CloneUIInternal<CanvasStudentSkill>("IsCreateStudentSkill",
                "Cav_StudentSkill.prefab", CharacterLayer, cb);

        /// <summary>
        /// Protected; placed under CharacterLayer.
        /// </summary>
        public void ClonePropertyTip(Action cb)
            => CloneUIInternal<CanvasPropertyTip>("IsCreatePropertyTip",
                "Cav_PropertyTip.prefab", CharacterLayer, cb);

        // 情節
        public void ClonePlot(Action cb)
            => CloneUIInternal<CanvasStudentStory>("IsCreatePlot",
                "Cav_StudentStory.prefab", StoryLayer, cb);

        /// <summary>
        /// The story panels here go under StoryLayer and can be released once idle and hidden.
        /// </summary>
        public void CloneStoryChapter(Action cb)
            => CloneUIInternal<CanvasMainStoryChapter>("IsCreateStoryChapter",
                "Cav_StoryChapter.prefab", StoryLayer, cb);

        /// <summary>
        /// Main story map under StoryLayer; not protected.
        /// </summary>
        public void CloneMainStoryMap(Action cb)
            => CloneUIInternal<CanvasMainStoryMap>("IsCreateMainStoryMap",
                "Cav_MainStoryMap.prefab", StoryLayer, cb);

        /// <summary>
        /// Under StoryLayer; tracked by IsCreateMainStoryFirstView.
        /// </summary>
        public void CloneMainStoryFirstView(Action cb)
            => CloneUIInternal<CanvasMainStoryFirstView>("IsCreateMainStoryFirstView",
                "Cav_MainStoryFirstView.prefab", StoryLayer, cb);

        /// <summary>
        /// Registers CanvasEmojiSetting under the IsCreateEmoji key, under OtherLayer.
        /// </summary>
        public void CloneEmoji(Action cb)
            => CloneUIInternal<CanvasEmojiSetting>("IsCreateEmoji",
                "Cav_EmojiSetting.prefab", OtherLayer, cb);

        /// <summary>
        /// Sets IsCreateAccountLevel, not a key named after the method.
        /// </summary>
        public void CloneAccountUpLv(Action cb)
            => CloneUIInternal<CanvasAccountUpLv>("IsCreateAccountLevel",
                "Cav_AccountUpLv.prefab", OtherLayer, cb);

        /// <summary>
        /// The ether panels go under OtherLayer and none is protected.
        /// </summary>
        public void CloneEtherWorkshop(Action cb)
            => CloneUIInternal<CanvasEtherWorkshop>("IsCreateEtherWorkshop",
                "Cav_EtherWorkshop.prefab", OtherLayer, cb);

        public void CloneEtherDecomposition(Action cb)
            => CloneUIInternal<CanvasEtherDecomposition>("IsCreateEtherDecomposition",
                "Cav_EtherDecomposition.prefab", OtherLayer, cb);

        public void CloneEtherWarning(Action cb)
            => CloneUIInternal<CanvasEtherWarning>("IsCreateEtherWarning",
                "Cav_EtherWarning.prefab", OtherLayer, cb);

        public void CloneEtherExchange(Action cb)
            => CloneUIInternal<CanvasEtherExchange>("IsCreateEtherExchange",
                "Cav_EtherExchange.prefab", OtherLayer, cb);

        public void CloneEtherInfo(Action cb)
            => CloneUIInternal<CanvasEtherInfo>("IsCreateEtherInfo",
                "Cav_EtherInfo.prefab", OtherLayer, cb);

        public void CloneAccountStatus(Action cb)
            => CloneUIInternal<CanvasAccountStatus>("IsCreateAccountStatus",
                "Cav_AccountStatus.prefab", OtherLayer, cb);

        /// <summary>
        /// Under OtherLayer; tracked by IsCreateTiroFrame.
        /// </summary>
        public void CloneTiroFrame(Action cb)
            => CloneUIInternal<CanvasTiroFrame>("IsCreateTiroFrame",
                "Cav_TiroFrame.prefab", OtherLayer, cb);

        /// <summary>
        /// The only panel here placed under LobbyLayer.
        /// </summary>
        public void CloneChatList(Action cb)
            => CloneUIInternal<CanvasChatList>("IsCreateChatList",
                "Cav_ChatList.prefab", LobbyLayer, cb);

        /// <summary>
        /// The Societies panels all go under RightLayer and none is protected, so ReleaseCanvas can
        /// free each once it is hidden and idle for 90 seconds.
        /// </summary>
        public void CloneSocietiesInit(Action cb)
            => CloneUIInternal<CanvasSocietiesInit>("IsCreateSocietiesInit",
                "Cav_SocietiesInit.prefab", RightLayer, cb);

        public void CloneSocietiesInfo(Action cb)
            => CloneUIInternal<CanvasSocietiesInfo>("IsCreateSocietiesInfo",
                "Cav_SocietiesInfo.prefab", RightLayer, cb);

        public void CloneSocietiesClubInfo(Action cb)
            => CloneUIInternal<CanvasSocietiesClubInfo>("IsCreateSocietiesClubInfo",
                "Cav_SocietiesClubInfo.prefab", RightLayer, cb);

        public void CloneSocietiesLevel(Action cb)
            => CloneUIInternal<CanvasSocietiesLevel>("IsCreateSocietiesLevel",
                "Cav_SocietiesLevel.prefab", RightLayer, cb);

        public void CloneSocietiesMember(Action cb)
            => CloneUIInternal<CanvasSocietiesMember>("IsCreateSocietiesMember",
                "Cav_SocietiesMember.prefab", RightLayer, cb);

        public void CloneSocietiesManage(Action cb)
            => CloneUIInternal<CanvasSocietiesManage>("IsCreateSocietiesManage",
                "Cav_SocietiesManage.prefab", RightLayer, cb);

        public void CloneSocietiesRank(Action cb)
            => CloneUIInternal<CanvasSocietiesRank>("IsCreateSocietiesRank",
                "Cav_SocietiesRank.prefab", RightLayer, cb);

        public void CloneSocietiesBadge(Action cb)
            => CloneUIInternal<CanvasSocietiesBadge>("IsCreateSocietiesBadge",
                "Cav_SocietiesBadge.prefab", RightLayer, cb);

        public void CloneSocietiesAppoint(Action cb)
            => CloneUIInternal<CanvasSocietiesAppoint>("IsCreateSocietiesAppoint",
                "Cav_SocietiesAppoint.prefab", RightLayer, cb);

        public void CloneSocietiesTextEdit(Action cb)
            => CloneUIInternal<CanvasSocietiesTextEdit>("IsCreateSocietiesTextEdit",
                "Cav_SocietiesTextEdit.prefab", RightLayer, cb);

        public void CloneSocietiesMemberModal(Action cb)
            => CloneUIInternal<CanvasSocietiesMemberModal>("IsCreateSocietiesMemberModal",
                "Cav_SocietiesMemberModal.prefab", RightLayer, cb);

        public void CloneSocietiesNews(Action cb)
            => CloneUIInternal<CanvasSocietiesNews>("IsCreateSocietiesNews",
                "Cav_SocietiesNews.prefab", RightLayer, cb);

        public void CloneSocietiesExchange(Action cb)
            => CloneUIInternal<CanvasSocietiesExchange>("IsCreateSocietiesExchange",
                "Cav_SocietiesExchange.prefab", RightLayer, cb);

        public void CloneSocietiesDailyBoss(Action cb)
            => CloneUIInternal<CanvasSocietiesDailyBoss>("IsCreateSocietiesDailyBoss",
                "Cav_SocietiesDailyBoss.prefab", RightLayer, cb);

        public void CloneSocietiesBossRule(Action cb)
            => CloneUIInternal<CanvasSocietiesBossRule>("IsCreateSocietiesBossRule",
                "Cav_SocietiesBossRule.prefab", RightLayer, cb);

        public void CloneSocietiesDailyBossRule(Action cb)
            => CloneUIInternal<CanvasSocietiesDailyBossRule>("IsCreateSocietiesDailyBossRule",
                "Cav_SocietiesDailyBossRule.prefab", RightLayer, cb);

        public void CloneSocietiesTrainInfo(Action cb)
            => CloneUIInternal<CanvasSocietiesTrainInfo>("IsCreateSocietiesTrainInfo",
                "Cav_SocietiesTrainInfo.prefab", RightLayer, cb);

        public void CloneSocietiesTip(Action cb)
            => CloneUIInternal<CanvasSocietiesTip>("IsCreateSocietiesTip",
                "Cav_SocietiesTip.prefab", RightLayer, cb);

        public void CloneSocietiesRaceGroup(Action cb)
            => CloneUIInternal<CanvasSocietiesRaceGroup>("IsCreateSocietiesRaceGroup",
                "Cav_SocietiesRaceGroup.prefab", RightLayer, cb);

        public void CloneSocietiesRaceGroupRule(Action cb)
            => CloneUIInternal<CanvasSocietiesRaceGroupRule>("IsCreateSocietiesRaceGroupRule",
                "Cav_SocietiesRaceGroupRule.prefab", RightLayer, cb);

        public void CloneSocietiesRaceGroupRound(Action cb)
            => CloneUIInternal<CanvasSocietiesRaceGroupRound>("IsCreateSocietiesRaceGroupRound",
                "Cav_SocietiesRaceGroupRound.prefab", RightLayer, cb);

        public void CloneSocietiesRaceGroupSeason(Action cb)
            => CloneUIInternal<CanvasSocietiesRaceGroupSeason>("IsCreateSocietiesRaceGroupSeason",
                "Cav_SocietiesRaceGroupSeason.prefab", RightLayer, cb);

        public void CloneSocietiesRaceGroupPrize(Action cb)
            => CloneUIInternal<CanvasSocietiesRaceGroupPrize>("IsCreateSocietiesRaceGroupPrize",
                "Cav_SocietiesRaceGroupPrize.prefab", RightLayer, cb);

        public void CloneSocietiesRaceGroupTrackDetail(Action cb)
            => CloneUIInternal<CanvasSocietiesRaceGroupTrackDetail>("IsCreateSocietiesRaceGroupTrackDetail",
                "Cav_SocietiesRaceGroupTrackDetail.prefab", RightLayer, cb);

        public void CloneSocietiesWeekPrize(Action cb)
            => CloneUIInternal<CanvasSocietiesWeekPrize>("IsCreateSocietiesWeekPrize",
                "Cav_SocietiesWeekPrize.prefab", RightLayer, cb);

        /// <summary>
        /// Monthly sign panel under RightLayer; not protected.
        /// </summary>
        public void CloneMonthlySign(Action cb)
            => CloneUIInternal<CanvasMonthlySign>("IsCreateMonthlySign",
                "Cav_MonthlySign.prefab", RightLayer, cb);

        /// <summary>Dynamically clone a theme-specific MiniGameCanvas by addressKey.</summary>
        public void CloneThemeMiniGame(string addressKey, Action<GameObject> cb)
        {
            // flagKey = 實際 addressKey（動態載入，無 Is 旗標變數，刻意維持實際 addressKey
            // 作為 flagKey——這是 dynamic load 唯一能辨識的字串，不需重構）。
            string flagKey = addressKey;

            // 實例已存在 → 更新時間戳、觸發回呼後返回
            if (_clonedInstances.TryGetValue(flagKey, out var inst) && inst.go != null)
            {
                // Whether an instance already exists is decided by a live dictionary entry, not
                // the flag. If found, the timestamp is refreshed and the GameObject is handed over
                // synchronously.
                _lastAccessTime[flagKey] = Time.realtimeSinceStartup;
                cb?.Invoke(inst.go);
                return;
            }

            // 正在載入中 → 排入 batch
            if (_pendingCallbacks.TryGetValue(flagKey, out var batch)) { batch.Add(() =>
            {
                // The instance is looked up when the batch runs, after a successful load has
                // stored it. After a failed load the callback receives null.
                cb?.Invoke(_clonedInstances.TryGetValue(flagKey, out var i) ? i.go : null);
            }); return; }

            // 首次載入
            SetCreationFlag(flagKey, true);
            // The first caller's callback is wrapped the same way, so every caller receives either
            // the GameObject or null.
            var callbackQueue = new List<Action> { () =>
            {
                cb?.Invoke(_clonedInstances.TryGetValue(flagKey, out var i) ? i.go : null);
            }};
            _pendingCallbacks[flagKey] = callbackQueue;
            // Captured so the completion handler can detect an intervening ReleaseAllAndReset, as
            // in CloneUIInternal.
            int gen = _generation;

            // Theme mini-games always go under RightLayer; the positional false is
            // instantiateInWorldSpace.
            Addressables.InstantiateAsync(addressKey, RightLayer, false, trackHandle: true)
                .Completed += handle =>
                {
                    // A stale generation releases the new instance and returns without running
                    // callbacks or writing state.
                    if (gen != _generation)
                    {
                        if (handle.Status == AsyncOperationStatus.Succeeded && handle.Result != null)
                            Addressables.ReleaseInstance(handle.Result);
                        return;
                    }

                    // Removed before the callbacks run, so any later request sees either a stored
                    // instance or, after failure, a cleared flag.
                    _pendingCallbacks.Remove(flagKey);

                    if (handle.Status == AsyncOperationStatus.Succeeded)
                    {
                        // Stored with no dispose action because nothing is registered with the
                        // service locator for these panels.
                        _clonedInstances[flagKey] = (handle.Result, null);
                        _lastAccessTime[flagKey] = Time.realtimeSinceStartup;
                        // The runtime controller type is mapped to the address key only when the
                        // root carries a BaseUIController, which lets MarkAccessedByType refresh
                        // these panels too.
                        if (handle.Result.TryGetComponent<BaseUIController>(out var bc))
                            _typeToFlagKey[bc.GetType()] = flagKey;
                    }
                    else
                    {
                        Debug.LogError($"[LobbyCreate] Failed to load {addressKey}: {handle.OperationException}");
                        // Clearing the flag lets a later request retry, and the callbacks below
                        // then receive null.
                        SetCreationFlag(flagKey, false);
                    }
                    // 單一 callback 拋例外不可中斷其餘 callback。
                    for (int idx = 0; idx < callbackQueue.Count; idx++)
                    {
                        // Exceptions are isolated per callback, as in CloneUIInternal.
                        try
                        {
                            callbackQueue[idx]?.Invoke();
                        }
                        catch (Exception ex)
                        {
                            Debug.LogError($"[LobbyCreate] {addressKey} 的回呼拋例外，已隔離不中斷其餘回呼：\n{ex}");
                        }
                    }
                    // Diagnostics are scheduled only for a successful load, after every callback
                    // has run.
                    if (handle.Status == AsyncOperationStatus.Succeeded && handle.Result != null)
                        AtlasBindingDiagnostics.ScanAndRepairNextFrame("Clone:" + flagKey, handle.Result.transform);
                };
        }

        /// <summary>
        /// More Societies panels follow, still under RightLayer and unprotected.
        /// </summary>
        public void CloneSocietiesRewardPreview(Action cb)
            => CloneUIInternal<CanvasSocietiesRewardPreview>("IsCreateSocietiesRewardPreview",
                "Cav_SocietiesRewardPreview.prefab", RightLayer, cb);

        public void CloneSocietiesBossChallenge(Action cb)
            => CloneUIInternal<CanvasSocietiesBossChallenge>("IsCreateSocietiesBossChallenge",
                "Cav_SocietiesBossChallenge.prefab", RightLayer, cb);

        public void CloneSocietiesWeekBoss(Action cb)
            => CloneUIInternal<CanvasSocietiesWeekBoss>("IsCreateSocietiesWeekBoss",
                "Cav_SocietiesWeekBoss.prefab", RightLayer, cb);

        public void CloneSocietiesReview(Action cb)
            => CloneUIInternal<CanvasSocietiesReview>("IsCreateSocietiesReview",
                "Cav_SocietiesReview.prefab", RightLayer, cb);

        public void CloneSocietiesPlan(Action cb)
            => CloneUIInternal<CanvasSocietiesPlan>("IsCreateSocietiesPlan",
                "Cav_SocietiesPlan.prefab", RightLayer, cb);

        public void CloneSocietiesShop(Action cb)
            => CloneUIInternal<CanvasSocietiesShop>("IsCreateSocietiesShop",
                "Cav_SocietiesShop.prefab", RightLayer, cb);

        public void CloneSocietiesMilestone(Action cb)
            => CloneUIInternal<CanvasSocietiesMilestone>("IsCreateSocietiesMilestone",
                "Cav_SocietiesMilestone.prefab", RightLayer, cb);

        public void CloneSocietiesWeekBossRank(Action cb)
            => CloneUIInternal<CanvasSocietiesWeekBossRank>("IsCreateSocietiesWeekBossRank",
                "Cav_SocietiesWeekBossRank.prefab", RightLayer, cb);

        public void CloneSocietiesDispatch(Action cb)
            => CloneUIInternal<CanvasSocietiesDispatch>("IsCreateSocietiesDispatch",
                "Cav_SocietiesDispatch.prefab", RightLayer, cb);

        /// <summary>
        /// The achievement, tutorial and full-image panels go under RightLayer.
        /// </summary>
        public void CloneAchievement(Action cb)
            => CloneUIInternal<CanvasAchievement>("IsCreateAchievement",
                "Cav_Achievement.prefab", RightLayer, cb);

        public void CloneTutorialBook(Action cb)
            => CloneUIInternal<CanvasTutorialBook>("IsCreateTutorialBook",
                "Cav_TutorialBook.prefab", RightLayer, cb);

        public void CloneAchieveListInfo(Action cb)
            => CloneUIInternal<CanvasAchieveListInfo>("IsCreateAchieveListInfo",
                "Cav_AchieveListInfo.prefab", RightLayer, cb);

        public void CloneCharacterFullImage(Action cb)
            => CloneUIInternal<CanvasCharacterFullImage>("IsCreateCharacterFullImage",
                "Cav_CharacterFullImage.prefab", RightLayer, cb);

        /// <summary>
        /// The SP1 panels and the skill demo go under OtherLayer.
        /// </summary>
        public void CloneSP1(Action cb)
            => CloneUIInternal<CanvasSP1>("IsCreateSP1",
                "Cav_SP1.prefab", OtherLayer, cb);

        public void CloneSP1Exchange(Action cb)
            => CloneUIInternal<CanvasSP1Exchange>("IsCreateSP1Exchange",
                "Cav_SP1Exchange.prefab", OtherLayer, cb);

        /// <summary>
        /// Under OtherLayer; tracked by the IsCreateSkillDemo key like the other wrappers.
        /// </summary>
        public void CloneSkillDemo(Action cb)
            => CloneUIInternal<CanvasSkillDemo>("IsCreateSkillDemo",
                "Cav_SkillDemo.prefab", OtherLayer, cb);
    }
}
