/*
 * Drives the in-game settings overlay: the return button, the rules button and a panel of up to
 * eight emoji send buttons opened from the chat button. The base controller's setup hooks find the
 * objects, attach click handlers and subscribe to tutorial and game events. Those events then
 * refresh or reset visibility as a table initialises, starts fighting, resets, shows a result or
 * quits. Each emoji send carries a sequence key, and every slot stays locked until the matching
 * reply, a failure or a timer. A return click either leaves replay mode at once or waits briefly
 * before asking the server to give up, and later events can cancel that wait.
 */
using DG.Tweening;
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Other;

namespace Utility
{
    /// <summary>
    /// 遊戲設定Canvas
    /// 管理遊戲內的設定功能，包含返回、條件、表情等按鈕
    /// </summary>
    public class CanvasGameSetting : BaseUIController, Event.IEventListener<BaseTutorialEvent>, Event.IEventListener<QUAMEDOR.GameEvent>
    {
        #region Constants
        /// <summary>
        /// Sets the size of _emojiRects and the number of slots looked up, btn_Emoji_1 to
        /// btn_Emoji_8; it is also the slot limit passed when emoji data is fetched.
        /// </summary>
        private const int TOTAL_EMOJI_COUNT = 8;
        /// <summary>
        /// Seconds that every slot stays locked after the server confirms this client's emoji, as a
        /// cooldown.
        /// </summary>
        private const float EMOJI_LOCK_DURATION_SEC = 1f;
        /// <summary>
        /// Seconds to wait for a reply to a sent emoji before ClearEmojiLock unlocks the slots
        /// anyway.
        /// </summary>
        private const float EMOJI_RESPONSE_TIMEOUT_SEC = 5f;
        #endregion

        #region UI References
        private GameObject _btnReturn;
        private GameObject _btnConditions;
        private GameObject _btnBlock;
        private Image _btnChat;
        private GameObject _emojiLayout;
        /// <summary>
        /// One actor per slot, in the same order as _emojiRects, so index i in both names the same
        /// button.
        /// </summary>
        private List<SendEmojiActor> _sendEmojiActors = new List<SendEmojiActor>();
        private RectTransform[] _emojiRects;
        #endregion

        #region State
        /// <summary>
        /// Whether the emoji panel is meant to be open; the block button's visibility follows it.
        /// </summary>
        private bool _isEmojiPanelOpen = false;
        /// <summary>
        /// Set by a return click so repeat clicks are ignored; cleared when a fight starts, the
        /// user resets or giving up fails.
        /// </summary>
        private bool _isReturning = false;
        /// <summary>
        /// Only ever increments, so each send gets a new key such as emoji_1, then emoji_2.
        /// </summary>
        private int _emojiSendSeq;
        /// <summary>
        /// Key of the emoji still awaiting a server reply, or null when none is pending; replies
        /// are matched against it.
        /// </summary>
        private string _pendingEmojiKey;
        /// <summary>
        /// Owns the delayed give-up request from a return click; null when no request is waiting.
        /// </summary>
        private CancellationTokenSource _giveupCts;
        // 離開房間報名：UserReset 是進入新房間，先撤銷尚未送出的離開判定。
        private const int GIVEUP_DELAY_MS = 500;
        #endregion

        #region Event Handlers - QUAMEDOR/GameEvent
        /// <summary>
        /// 處理 QUAMEDOR 遊戲事件
        /// </summary>
        public void OnEventTrigger(QUAMEDOR.GameEvent events)
        {
            // Each branch re-derives button and panel state from shared game data, so earlier
            // events matter only through _isReturning, _isEmojiPanelOpen and the emoji lock.
            switch (events.Type)
            {
                case QUAMEDOR.GameEventType.TableInit:
                    // 桌台初始化時更新按鈕顯示狀態
                    UpdateReturnButtonVisibility();
                    UpdateConditionsButtonVisibility();
                    UpdateEmoji();
                    break;
                case QUAMEDOR.GameEventType.TableFight:
                    // 桌台戰鬥開始後才更新按鈕顯示狀態
                    _isReturning = false;
                    UpdateReturnButtonVisibility();
                    UpdateConditionsButtonVisibility();
                    UpdateEmoji();
                    break;
                // Clears any pending give-up and emoji lock before refreshing, so the new room
                // starts unlocked with no delayed request.
                case QUAMEDOR.GameEventType.UserReset:
                    _isReturning = false;
                    CancelGiveup();
                    ClearEmojiLock();
                    UpdateReturnButtonVisibility();
                    UpdateConditionsButtonVisibility();
                    UpdateEmoji();
                    break;
                // Both buttons are hidden directly, without the visibility rules, and any pending
                // give-up is dropped.
                case QUAMEDOR.GameEventType.TableResult:
                    CancelGiveup();
                    _btnReturn.SetActive(false);
                    _btnConditions.SetActive(false);
                    break;
                // Clearing the flag lets the player press return again.
                case QUAMEDOR.GameEventType.UserGiveupFailed:
                    _isReturning = false;
                    break;
                // QuitRoom is also raised by this class when a replay is left; here it closes the
                // panel and unlocks the emoji slots.
                case QUAMEDOR.GameEventType.QuitRoom:
                    CancelGiveup();
                    _btnConditions.SetActive(false);
                    ResetEmojiPanel();
                    ClearEmojiLock();
                    break;
                // Only a reply carrying this client's pending key counts; the lock then switches
                // from the response timeout to the shorter cooldown and the panel closes. In
                // PVE-type modes or a tutorial nothing changes here.
                case QUAMEDOR.GameEventType.UserEmoji:
                    if (!IsPVEMode() && !TutorialData.Inst.IsTutorial && IsPendingEmojiResponse(events))
                    {
                        _pendingEmojiKey = null;
                        LockSendEmoji();
                        ResetEmojiPanel();
                    }
                    break;
                // A failed send unlocks the slots at once instead of waiting for the timeout.
                case QUAMEDOR.GameEventType.UserEmojiFailed:
                    if (IsPendingEmojiResponse(events))
                    {
                        ClearEmojiLock();
                    }
                    break;
            }
        }
        #endregion

        #region Event Handlers - BaseTutorial/Event
        /// <summary>
        /// 處理教學事件
        /// 教學開始時隱藏返回按鈕和條件按鈕
        /// </summary>
        public void OnEventTrigger(BaseTutorialEvent events)
        {
            switch (events.Type)
            {
                case BaseTutorialType.StartBaseTutorial:
                    // Hiding return first keeps it hidden in replay mode, where
                    // UpdateReturnButtonVisibility leaves the button alone.
                    _btnReturn.SetActive(false);
                    UpdateReturnButtonVisibility();
                    UpdateConditionsButtonVisibility();
                    break;
            }
        }
        #endregion

        #region Initialize
        /// <summary>
        /// 初始化UI元素
        ///
        /// UI 結構：
        /// - btn_Return: 離開按鈕
        /// - btn_Chat: 聊天按鈕
        /// - btn_Block: 表情遮罩按鈕
        /// - EmojiLayout: 表情面板
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();

            // btn_Chat must carry an Image, because the Image rather than the GameObject is
            // stored.
            _btnReturn = Utilities.Select(RootTransformCache, transform, "btn_Return");
            _btnConditions = Utilities.Select(RootTransformCache, transform, "btn_Conditions");
            _btnBlock = Utilities.Select(RootTransformCache, transform, "btn_Block");
            _btnChat = Utilities.Select(RootTransformCache, transform, "btn_Chat").GetComponent<Image>();
            _emojiLayout = Utilities.Select(RootTransformCache, transform, "EmojiLayout");

            // Slot i is the object named btn_Emoji_{i+1}, e.g. i = 0 finds btn_Emoji_1; each must
            // carry both a RectTransform and a SendEmojiActor.
            _emojiRects = new RectTransform[TOTAL_EMOJI_COUNT];
            for (int i = 0; i < TOTAL_EMOJI_COUNT; i++)
            {
                string emojiKey = $"btn_Emoji_{i + 1}";
                _emojiRects[i] = Utilities.Select(RootTransformCache, transform, emojiKey).GetComponent<RectTransform>();
                SendEmojiActor actor = _emojiRects[i].GetComponent<SendEmojiActor>();
                // Routing each actor's send through SendEmoji makes every send use the sequence
                // key and the lock timer instead of the actor's own fallback.
                actor.SetOnSend((emojiName) => SendEmoji(emojiName));
                _sendEmojiActors.Add(actor);
            }
        }
        #endregion

        #region UI Click Events
        /// <summary>
        /// 初始化UI點擊事件
        /// </summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            // Chat and block share one toggle; since the block button is shown only while the
            // panel is open, tapping it closes the panel.
            _btnReturn.AddComponent<Utility.UI.ClickEventWithSound>().OnClickCall = OnClickReturn;
            _btnConditions.AddComponent<Utility.UI.ClickEventWithSound>().OnClickCall = OnClickConditions;
            _btnChat.gameObject.AddComponent<Utility.UI.ClickEventWithSound>().OnClickCall = OnClickEmojiToggle;
            _btnBlock.AddComponent<Utility.UI.ClickEventWithSound>().OnClickCall = OnClickEmojiToggle;
        }
        #endregion

        #region Event Registration
        /// <summary>
        /// 註冊事件監聽
        /// </summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            Utility.Event.EventMGR.Subscribe<BaseTutorialEvent>(this);
            Utility.Event.EventMGR.Subscribe<QUAMEDOR.GameEvent>(this);
        }

        /// <summary>
        /// 取消註冊事件監聽
        /// </summary>
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            Utility.Event.EventMGR.UnSubscribe<BaseTutorialEvent>(this);
            Utility.Event.EventMGR.UnSubscribe<QUAMEDOR.GameEvent>(this);
        }
        #endregion

        #region Data Initialization
        /// <summary>
        /// 初始化數據
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();

            // Chat stays hidden until a game event runs UpdateReturnButtonVisibility, which
            // decides whether emoji controls apply.
            _btnChat.gameObject.SetActive(false);
            _btnReturn.SetActive(ShouldShowReturnButton());

            UpdateConditionsButtonVisibility();
            // Closes the panel, clears every slot and unlocks all actors so no state from an
            // earlier table carries over.
            ResetEmojiPanel();
            ResetActor();
            ClearEmojiLock();
        }
        #endregion

        #region Unity Lifecycle
        protected override void OnDestroy()
        {
            // Cancelling first stops a delayed give-up from firing after this object is gone.
            CancelGiveup();
            base.OnDestroy();
        }
        #endregion

        #region Emoji System
        /// <summary>
        /// 更新表情數據
        /// </summary>
        private void UpdateEmoji()
        {
            // Slots are cleared before refilling, so slots with no new data hold no emoji and show
            // the default icon.
            ResetEmojiPanel();
            ResetActor();
            UpdateEmojiData();
        }

        /// <summary>
        /// 鎖定發送表情
        /// </summary>
        private void LockSendEmoji()
        {
            // Only each actor's flag changes; while it is set, a click shows the cooldown tip
            // instead of sending.
            foreach (SendEmojiActor item in _sendEmojiActors)
            {
                item.Lock(true);
            }

            // 開始鎖定計時
            CancelInvoke(nameof(ClearEmojiLock));
            // With the CancelInvoke above it, this replaces any earlier timer, e.g. the 5-second
            // response wait becomes a 1-second cooldown.
            Invoke(nameof(ClearEmojiLock), EMOJI_LOCK_DURATION_SEC);
        }

        /// <summary>
        /// 發送表情（內部方法）
        /// </summary>
        private void SendEmoji(string emojiName)
        {
            // The sequence increments before the key is built, so the first send after load uses
            // emoji_1.
            _emojiSendSeq++; _pendingEmojiKey = $"emoji_{_emojiSendSeq}";
            // The key goes to the server with the emoji name; the reply is matched by its "s"
            // field in IsPendingEmojiResponse.
            ClientSend.Inst.UserEmoji(emojiName, _pendingEmojiKey);
            foreach (SendEmojiActor item in _sendEmojiActors)
            {
                item.Lock(true);
            }

            // 開始等待回應計時
            CancelInvoke(nameof(ClearEmojiLock));
            // If no reply arrives in time, ClearEmojiLock drops the pending key and unlocks, so a
            // later reply no longer matches and is ignored.
            Invoke(nameof(ClearEmojiLock), EMOJI_RESPONSE_TIMEOUT_SEC);
        }

        /// <summary>
        /// True only if a send is pending and the event's JSON "s" value equals its key; a missing
        /// JSON object gives a null key and so false.
        /// </summary>
        private bool IsPendingEmojiResponse(QUAMEDOR.GameEvent events)
        {
            if (_pendingEmojiKey == null) return false;

            string targetKey = (string)events.JObject?["s"];
            return targetKey == _pendingEmojiKey;
        }

        /// <summary>
        /// 清除表情鎖定
        /// </summary>
        private void ClearEmojiLock()
        {
            // 取消計時器
            CancelInvoke(nameof(ClearEmojiLock));

            // Clearing the key makes any late reply to the old send fail the match.
            _pendingEmojiKey = null;

            // 解鎖按鈕
            UnLockSendEmoji();
        }

        /// <summary>
        /// 解鎖發送表情
        /// </summary>
        private void UnLockSendEmoji()
        {
            foreach (SendEmojiActor item in _sendEmojiActors)
            {
                item.Lock(false);
            }
        }
        #endregion

        #region UI Click Handlers
        /// <summary>
        /// 返回按鈕點擊處理
        /// </summary>
        private async void OnClickReturn()
        {
            // Blocks repeat clicks while a return is underway, and all clicks while auto fight
            // runs.
            if (_isReturning)
            {
                return;
            }

            if (CanvasAutoFight.IsAutoRunning)
            {
                return;
            }

            _isReturning = true;

            // In replay mode the return tears down the replay locally and raises QuitRoom without
            // any server request.
            if (CacheData.Inst.EnterRecord)
            {
                RecordEvent.Trigger(RecordEventType.Quit, 0);
                CharacterSkillEvent.Trigger(CharacterSkillEventType.ClearAll, 0);
                RecordEvent.Trigger(RecordEventType.ClearAllPackets, 0);
                CacheData.Inst.EnterRecord = false;
                SoundMGR.Inst.StopTrack(SoundMGR.SoundManagerTracks.Track2);
                SoundMGR.Inst.PauseTrack(SoundMGR.SoundManagerTracks.Track1);
                QUAMEDOR.GameEvent.Trigger(QUAMEDOR.GameEventType.QuitRoom, QUAMEDOR.QuitRoomType.Null);
            }
            else
            {
                // Cancels any earlier pending request, then links the new one to the destroy token
                // so destruction also cancels it.
                CancelGiveup();
                var cts = CancellationTokenSource.CreateLinkedTokenSource(SafeGetDestroyToken());
                _giveupCts = cts;
                // A real-time delay, so time-scale changes do not stretch it; cancellation returns
                // true instead of throwing.
                bool cancelled = await Cysharp.Threading.Tasks.UniTask
                    .Delay(GIVEUP_DELAY_MS, Cysharp.Threading.Tasks.DelayType.Realtime, cancellationToken: cts.Token)
                    .SuppressCancellationThrow();
                // CancelGiveup may already have disposed this source and cleared the field, so it
                // is disposed here only if the field still points to it.
                if (ReferenceEquals(_giveupCts, cts))
                {
                    _giveupCts = null;
                    cts.Dispose();
                }
                if (cancelled) return;
                // A null account is sent as an empty string.
                ClientSend.Inst.UserGiveup(GameData.Inst.UserPlayerData.Account ?? "");
            }
        }

        /// <summary>
        /// Cancels and disposes the current delayed give-up and clears the field; does nothing when
        /// none is pending.
        /// </summary>
        private void CancelGiveup()
        {
            if (_giveupCts == null) return;
            _giveupCts.Cancel();
            _giveupCts.Dispose();
            _giveupCts = null;
        }

        /// <summary>
        /// 條件按鈕點擊處理
        /// </summary>
        private void OnClickConditions()
        {
            GameRuleTipEvent.Trigger(GameRuleTipEventType.ShowCanvas, 0);
        }

        /// <summary>
        /// 更新條件按鈕可見性
        /// 教學遊戲或沒有規則提示時隱藏條件按鈕
        /// </summary>
        private void UpdateConditionsButtonVisibility()
        {
            bool hasRuleToShow = HasRuleToShow();
            _btnConditions.SetActive(hasRuleToShow);
        }

        /// <summary>
        /// False in a tutorial; for Eazy and EazyGanK true when the current scene has at least one
        /// rule; false for every other game type.
        /// </summary>
        private static bool HasRuleToShow()
        {
            if (TutorialData.Inst.IsTutorial)
                return false;

            // 僅在實際有規則資料時才顯示。
            switch (CacheData.Inst.GetCardGameType())
            {
                case CardGameType.Eazy:
                case CardGameType.EazyGanK:
                    return SceneTable.Inst.GetRules(GameData.Inst.SceneID).Count > 0;
            }

            return false;
        }
        #endregion

        #region Emoji Panel Handlers
        /// <summary>
        /// 表情按鈕切換處理
        /// </summary>
        private void OnClickEmojiToggle()
        {
            _isEmojiPanelOpen = !_isEmojiPanelOpen;
            _btnBlock.SetActive(_isEmojiPanelOpen);

            if (_isEmojiPanelOpen)
            {
                OpenEmojiPanel();
            }
            else
            {
                CloseEmojiPanel();
            }
        }
        #endregion

        #region Return Button Visibility
        /// <summary>
        /// 判斷是否應該顯示返回按鈕
        /// </summary>
        private bool ShouldShowReturnButton()
        {
            // Outside Prod the button always shows; in Prod it shows for Match, friend PK, or a
            // PVE-type room while no guide is running.
            return StaticData.Inst.Environment != Environment.Prod
                || CacheData.Inst.GetCardGameType() == CardGameType.Match
                || GameData.Inst.IsFriendPK
                || IsProdReturnPveRoom(CacheData.Inst.GetCardGameType());
        }

        /// <summary>
        /// Covers four PVE-type game types; any of them still hides the button while the guide
        /// runs.
        /// </summary>
        private static bool IsProdReturnPveRoom(int gameType)
        {
            return (gameType == CardGameType.PVE
                || gameType == CardGameType.EazyGanK
                || gameType == CardGameType.CasualPVE
                || gameType == CardGameType.Eazy)
                && !CacheData.Inst.IsGuideRunning;
        }

        /// <summary>
        /// 更新返回按鈕可見性
        /// </summary>
        private void UpdateReturnButtonVisibility()
        {
            // 教學中隱藏返回按鈕
            if (TutorialData.Inst.IsTutorial)
            {
                // In replay mode outside a tutorial, the return button is left as it is.
                _btnReturn.SetActive(false);
            }
            else if (!CacheData.Inst.EnterRecord)
            {
                _btnReturn.SetActive(ShouldShowReturnButton());
            }

            // Emoji controls need a live, non-tutorial game of a type outside IsPVEMode; the panel
            // also needs to have been toggled open.
            bool shouldShowEmojiControls = !CacheData.Inst.EnterRecord
                && !TutorialData.Inst.IsTutorial
                && !IsPVEMode();

            _btnChat.gameObject.SetActive(shouldShowEmojiControls);
            if (_emojiLayout != null)
            {
                _emojiLayout.SetActive(shouldShowEmojiControls && _isEmojiPanelOpen);
            }
        }

        /// <summary>
        /// Wider than IsProdReturnPveRoom: it also counts Match, Single and Rookies, all of which
        /// hide emoji controls.
        /// </summary>
        private static bool IsPVEMode()
        {
            int gameType = CacheData.Inst.GetCardGameType();

            return gameType == CardGameType.PVE
                || gameType == CardGameType.EazyGanK
                || gameType == CardGameType.CasualPVE
                || gameType == CardGameType.Eazy
                || gameType == CardGameType.Match
                || gameType == CardGameType.Single
                || gameType == CardGameType.Rookies;
        }
        #endregion

        #region Emoji Panel Management
        /// <summary>
        /// 重置表情面板狀態
        /// 必須在返回桌面前清除，避免表情面板殘留
        /// </summary>
        private void ResetEmojiPanel()
        {
            // Closing the layout, clearing the flag and hiding the block together keep all three
            // in the closed state.
            CloseEmojiPanel();
            _isEmojiPanelOpen = false;
            _btnBlock.SetActive(false);
        }

        /// <summary>
        /// 更新表情數據
        /// 從角色備註中獲取表情並綁定到按鈕
        /// </summary>
        private void UpdateEmojiData()
        {
            int characterID = GameData.Inst.UserPlayerData.CharacterID;
            // An entry is dropped if it is null, not a playable emoji target, has PrizeType
            // "Emoji", or maps to no character id above zero.
            List<EmojiData> emojiDatas = CharacterRemarkTool.Inst.GetAccountEmojiSlots(characterID, TOTAL_EMOJI_COUNT);
            List<EmojiData> sendableEmojiDatas = new List<EmojiData>();
            if (emojiDatas != null)
            {
                foreach (EmojiData emojiData in emojiDatas)
                {
                    if (emojiData == null ||
                        !ItemTable.IsPlayableEmojiTarget(emojiData.TargetID) ||
                        emojiData.PrizeType == "Emoji" ||
                        ItemTable.GetEmojiCharacterID(emojiData.TargetID) <= 0)
                    {
                        continue;
                    }

                    sendableEmojiDatas.Add(emojiData);
                }
            }

            // Kept entries fill slots from the first, so with five sendable entries slots 0 to 4
            // show and 5 to 7 hide, whatever their original positions.
            for (int i = 0; i < TOTAL_EMOJI_COUNT; i++)
            {
                bool hasEmojiData = i < sendableEmojiDatas.Count;
                _emojiRects[i].gameObject.SetActive(hasEmojiData);
                if (hasEmojiData)
                {
                    _sendEmojiActors[i].SetData(sendableEmojiDatas[i]);
                }
            }
        }
        /// <summary>
        /// 關閉表情面板
        /// </summary>
        private void CloseEmojiPanel()
        {
            _emojiLayout.SetActive(false);
        }

        /// <summary>
        /// 開啟表情面板
        /// </summary>
        private void OpenEmojiPanel()
        {
            _emojiLayout.SetActive(true);
        }

        /// <summary>
        /// 重置表情Actor
        /// </summary>
        private void ResetActor()
        {
            foreach (SendEmojiActor item in _sendEmojiActors)
            {
                item.Reset();
            }
        }
        #endregion
    }

}
