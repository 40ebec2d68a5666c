/*
 * Drives the lobby screen by turning incoming lobby, background, service, beginner-gift, chat and
 * account-level events into layout changes. It also opens sub-screens behind a Waiting overlay,
 * and after each navigation it sets `_isLock` so further clicks are ignored for a short window.
 * Entry buttons are gated by `LockSystemActor` components cached per button name. Two staged flows
 * share the login popup queue, and each has a version-checked timeout: the system-unlock sequence
 * and the character-gift animation. The unlock sequence animates every entry whose flag differs
 * between `SystemConditionInfo_Before` and `_After`, holding a reference-counted Block overlay
 * while it runs. The character-gift animation plays from the first-reserve button. `InitializeUI`
 * must run before `ShowCanvas` or any event handler, since it fills every cached field they read.
 */
using System;
using System.Threading;
using AppleAuth.Enums;
using AppleAuth.Native;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Google;
using QUAMEDOR;
using SuperScrollView;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// The six `IEventListener` interfaces are subscribed in `RegisterEvent` and removed in
    /// `UnregisterEvent`, so each `OnEventTrigger` overload below only fires between those two
    /// calls.
    /// </summary>
    public class CanvasLobby : BaseUIController, IEventListener<LobbyEvent>, IEventListener<BackgroundEvent>, IEventListener<BaseService.BaseServiceEvent>, IEventListener<BeginnerGiftEvent>, IEventListener<ChatEvent>, IEventListener<AccountUpLvEvent>
    {
        /// <summary>
        /// True from the moment a gift animation starts until `FinishCharacterGift` runs; while
        /// set, `TryPlayGetCharacterGiftAnimation` returns at once, so only one animation runs at a
        /// time.
        /// </summary>
        private bool _isPlayingCharacterGift;
        /// <summary>
        /// Bumped for every gift animation started. The finish callback and the timeout both carry
        /// the version they were created with and act only if it still matches, so a late callback
        /// from an earlier run does nothing.
        /// </summary>
        private int _characterGiftVersion;
        /// <summary>
        /// After 10000 ms (10 s) of real time, `GuardCharacterGift` forces the animation closed if
        /// it has not finished by itself.
        /// </summary>
        private const int CHARACTER_GIFT_TIMEOUT_MS = 10000;
        /// <summary>
        /// Key under which the gift retry is registered with `LobbyLoginPopupQueue.RunWhenIdle`
        /// while a login popup is playing.
        /// </summary>
        private const string CharacterGiftQueueKey = "LobbyCharacterGift";
        /// <summary>
        /// Minimum gap, in seconds of `Time.realtimeSinceStartup`, between two batches of server
        /// red-point requests in `RefreshAllRedPoints`.
        /// </summary>
        private const float RED_POINT_REFRESH_MIN_INTERVAL = 1f;
        /// <summary>
        /// Source tags passed to the `ClientSend` requests in `RefreshAllRedPoints`; they are sent
        /// as they stand and are not read elsewhere in this class.
        /// </summary>
        private const string CHAPTER_RED_POINT_SOURCE = "Cache";
        private const string FRIEND_LIST_CACHE_SOURCE = "CacheData";
        private const string MISSION_NEWBIE_RED_POINT_SOURCE = "RedPoint";
        /// <summary>
        /// These four groups are always toggled together: all on when the lobby itself is shown,
        /// all off for other targets or when a room was kicked or dissolved.
        /// </summary>
        private GameObject _layoutTop, _layoutLeft, _layoutRight, _layoutFight;
        private RectTransform _rightMenuLayout, _btnMenu;
        private LobbyLayoutCanvasGroup _canvasGroupBottom;
        /// <summary>
        /// Owned by `OnLock`: each new lock cancels and disposes the previous source so only the
        /// latest delay can clear `_isLock`; `OnDestroy` cancels it as well.
        /// </summary>
        private CancellationTokenSource _cancelToken;
        [SerializeField] private BottomLayoutButtonStatus _bottomLayoutButtonStatus;
        [SerializeField] private Character _character;
        private RectTransform _bottomView;
        private SafeAreaBottomIntrude _bottomViewIntrude;
        private CanvasGroup _bottomNavGroup;
        private Canvas _bottomNavCanvas;
        /// <summary>
        /// `_isLock` is true for `LOCK_DELAY_MS` after any navigation and makes the navigation
        /// handlers return early. `_isLockMenuBtn` is true while the right-menu open/close
        /// animation is running.
        /// </summary>
        private bool _isLock, _isLockMenuBtn;
        /// <summary>
        /// Number of current holders of the Block overlay: `AcquireBlock` shows it when the count
        /// goes from 0 to 1, and `ReleaseBlock` hides it when the count drops back to 0.
        /// </summary>
        private int _blockOwnerCount;
        /// <summary>
        /// Marks that the pending-guide path owns one Block count, so repeated `ShowLobby` events
        /// acquire it only once and `StartGuide` releases it only once.
        /// </summary>
        private bool _isGuideBlockHeld;
        [SerializeField] private LobbyFightSettingActor _lobbyFightSettingActor;
        private GameObject _btnFirstReserve, _btnModeLayoutBg, _tiroRedPoint, _accountUpLvRedPoint;
        private GameObject _TiroView, _BattlePassView, _FirstReserveView, _AccountView;
        private GameObject _ClubView;
        private Image _imgClub;
        private Image _imgClubIcon;
        private Text txt_club;
        private GameObject _objClubLock;
        [SerializeField] private GetCharacterGiftActor _getCharacterGiftActor;
        /// <summary>
        /// Local Y of the collapsed right menu. `ShowMenu` compares the position for exact equality
        /// with this value or with 0, so a press while the tween is mid-way matches neither and is
        /// ignored.
        /// </summary>
        private const float RIGHT_MENU_ORIGINAL_Y = 2000f;
        private const int CHARACTER_TRY_DELAY_MS = 100;
        /// <summary>
        /// Length in milliseconds of the post-navigation click lock set by `OnLock`.
        /// </summary>
        private const int LOCK_DELAY_MS = 500;
        private const float MENU_ANIM_DURATION = 0.4f;
        /// <summary>
        /// Delay before the collapse tween starts moving, which gives the item scale-down animation
        /// time to begin first.
        /// </summary>
        private const float MENU_COLLAPSE_MOVE_DELAY = 0.15f;
        private const int DEFAULT_CHARACTER_ID = 100001;
        private const int DEFAULT_SKIN_ID = 100101;
        private const int MAX_SCORE_CARD_GAME_ID = 40001; // 牌局入口積分判定的最高分牌局
        private const int MENU_UNLOCK_SCORE = 60; // 右側選單的解鎖門檻：最高分牌局 ≥ 60 分
        private const string BTN_BATTLE_PASS = "btn_BattlePass";
        private const string BTN_FIRST_RESERVE = "btn_FirstReserve";
        private const string BTN_TIRO = "btn_Tiro";
        private const string BTN_ACCOUNT_UP_LV = "btn_AccountUpLv";
        private const string BTN_GACHA = "btn_Gacha";
        private const string BTN_CHARACTER = "btn_Character";
        private const string BTN_MAIN_STORY = "btn_Battle";
        private const string BTN_MALL = "btn_Mall";
        private const string BTN_START_BATTLE = "btn_StartBattle";
        private const string BTN_SET_MODE = "btn_SetMode";
        private const string ACCOUNT_VIEW = "AccountView";
        private const string TIRO_VIEW = "TiroView";
        private const string BATTLE_PASS_VIEW = "BattlePassView";
        private const string FIRST_RESERVE_VIEW = "FirstReserveView";
        private const string CLUB_VIEW = "ClubView";
        private const string LOC_CLUB_LOCKED = "8403";
        private const string CLUB_UNLOCK_CHAPTER_KEY = "S1C01";
        private const int CLUB_UNLOCK_STAGE_NO = 5;
        private static readonly Color ClubLockedColor = new Color(0.2f, 0.2f, 0.2f, 1f);
        private static readonly Color ClubLockedTextColor = Color.gray;
        private bool _isClubLocked = true;
        private const string LOC_MALL_LOCKED = "8376";
        private const string LOC_ENTRY_LOCKED = "54";
        /// <summary>
        /// Buttons whose `LockSystemActor` is cached by `CacheLockSystemActors`; the array order
        /// must match the order in which `Utilities.SelectMulti` returns the objects, because index
        /// i is paired with name i.
        /// </summary>
        private static readonly string[] LOCK_SYSTEM_BUTTON_NAMES = new string[]
        {
            BTN_GACHA,
            BTN_CHARACTER,
            BTN_MALL,
            BTN_START_BATTLE
        };
        /// <summary>
        /// Keyed by button name. A missing or null entry counts as unlocked in `GetUnlockStatus`
        /// and as finished in `IsUnlockShowFinished`.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, LockSystemActor> _lockSystemActors = new System.Collections.Generic.Dictionary<string, LockSystemActor>(LOCK_SYSTEM_BUTTON_NAMES.Length);
        private RightViewLoopScrollInitialize _rightViewLoopScrollInitialize;
        [SerializeField] private CharacterGiftScrollMGR _characterGiftScrollMGR;
        [SerializeField] private TopUISafeAreaActor[] _topSafeAreaActors;
        private Text txt_storyTitle, txt_gachaTitle, txt_chacacterTitle, txt_storeTitle,txt_FirstReserveTitle,txt_TiroTitle,txt_AccountUpLvTitle,txt_BattlePassTitle;
        private EventEnableActor _eventEnableActor;
        /// <summary>
        /// Once set by a finish event, these flags force the matching entry hidden on every later
        /// refresh, whatever the system condition says. Logout clears both, and
        /// `ReopenFirstReserveIfHasGift` clears the first-reserve one.
        /// </summary>
        private bool isTiroFinish = false;
        private bool isFirstReserveFinish = false;
        private const int UNLOCK_SEQUENCE_TIMEOUT_MS = 15000; // 正常演出遠短於此
        private const string UnlockQueueKey = "LobbyUnlockSequence"; // 登入彈窗與系統解鎖共用佇列鍵，避免兩者同時演出
        /// <summary>
        /// `_unlockSequenceRunning` covers the whole animated run. `_pendingUnlockRefresh` records
        /// that another condition update arrived during the run, so `UnlockEvent` is called again
        /// once it finishes. `_unlockSequenceVersion` lets a stale timeout recognise itself.
        /// `_unlockSequenceTarget` is the `After` snapshot taken when the run started.
        /// </summary>
        private bool _unlockSequenceRunning;
        private bool _pendingUnlockRefresh;
        private int _unlockSequenceVersion;
        private SystemConditionInfo _unlockSequenceTarget;
        /// <summary>
        /// Starts at negative infinity so the interval check in `RefreshAllRedPoints` passes on the
        /// very first call.
        /// </summary>
        private float _lastRedPointRefreshTime = float.NegativeInfinity;
        public string ProviderType = "";

        private void RefreshFirstReserveButton()
        {
            // The button is shown when at least one product is not in the Lock buy status. A null
            // or empty list hides it; for example, statuses [Lock, Lock] hide it and [Lock,
            // anything else] show it.
            var products = CacheData.Inst.StoreNewbie.List;
            bool hasAvailableGift = false;
            if (products != null)
            {
                for (int i = 0; i < products.Count; i++)
                {
                    if (products[i].BuyStatus != Convert.ToInt32(BeginnerGiftBuyStatus.Lock))
                    {
                        hasAvailableGift = true;
                        break;
                    }
                }
            }

            _btnFirstReserve.SetActive(hasAvailableGift);
        }

        /// <summary>
        /// 首充禮面板已關閉但有可領感謝禮時重開。
        /// 感謝禮是資料型商品（不消耗記錄，沒有對應按鈕可回頭領），
        /// 玩家錯過一次後按鈕就不用回來。用感謝禮得到的角色要獲得演出才能看到，
        /// 所以必須重開，讓 TryPlayGetCharacterGiftAnimation 能掛到按鈕上。
        /// 一定要讓 RefreshFirstReserveButton 在這之後跑（它會依 BuyStatus 決定按鈕存不存在）。
        /// </summary>
        private void ReopenFirstReserveIfHasGift(System.Collections.Generic.List<BeginnerGiftProductInfo> products)
        {
            // Acts only after the panel was marked finished and the new product list has entries;
            // otherwise the finished state is left alone.
            if (!isFirstReserveFinish || products == null || products.Count == 0)
            {
                return;
            }
            // The flag is cleared even when `SystemConditionInfo_Before` is null; in that case the
            // view's visibility is left unchanged until the next `RefreshUnlockViews` or
            // `UnlockEvent`.
            isFirstReserveFinish = false;
            SystemConditionInfo condition = CacheData.Inst.SystemConditionInfo_Before;
            if (condition != null)
            {
                _FirstReserveView.SetActive(condition.FirstReserve);
            }
        }

        private void RefreshChatRedPoint(ChatUnreadInfo info)
        {
        }

        private bool HasAnyUnread(ChatUnreadInfo info)
        {
            if (info == null || info.List == null)
            {
                return false;
            }
            for (int i = 0; i < info.List.Count; i++)
            {
                ChatUnreadItem item = info.List[i];
                if (item != null && item.UnreadCount > 0)
                {
                    return true;
                }
            }
            return false;
        }

        private void RefreshAccountUpLvRedPoint()
        {
            if (_accountUpLvRedPoint == null)
            {
                return;
            }
            // A null prize info counts as nothing to claim, so the red point is hidden.
            bool hasClaimable = CacheData.Inst.AccountUpLvPrizeInfo != null
                && CacheData.Inst.AccountUpLvPrizeInfo.HasClaimableReward();
            _accountUpLvRedPoint.SetActive(hasClaimable);
        }

        /// <summary>
        /// 播放「獲得角色」演出，只在真正需要時才佔用 Waiting 遮罩。
        /// 一定要先檢查有沒有東西可播，再開 Waiting 顯示；不可反過來，否則
        /// Waiting 會在「目標按鈕還沒出現」時開始走計時器，逾時後被視為演出失敗，
        /// pendingId 就不會被清掉，下次進大廳就一定再播一次。
        /// </summary>
        /// <param name="clearIfMissing">傳 true 表示贈禮清單已更新：
        /// 找不到演出來源時就把識別碼清掉，免得同一份演出一直等下去；其他時機傳 false。
        /// </param>
        private void TryPlayGetCharacterGiftAnimation(bool clearIfMissing = false)
        {
            int pendingId = CacheData.Inst.PendingGetCharacterGiftId;
            // Zero means no animation is pending.
            if (pendingId == 0 || _isPlayingCharacterGift)
            {
                return;
            }
            // A negative index means the gift scroll has no item for this character, so there is
            // nothing to animate from.
            if (_characterGiftScrollMGR.IndexOfCharacter(pendingId) < 0)
            {
                // 贈禮清單沒有對應項目；需要時才清掉識別碼
                if (clearIfMissing)
                {
                    CacheData.Inst.PendingGetCharacterGiftId = 0;
                }
                return;
            }
            // The pending id is kept, so the next `ShowCanvas` or gift-list update tries again
            // once the lobby itself is visible.
            if (!IsShow || CacheData.Inst.NowLobbyTarget != LobbyTarget.Lobby)
            {
                return;
            }
            if (!_btnFirstReserve.activeInHierarchy)
            {
                // 首充禮按鈕尚未出現，識別碼會留到條件成立再播；也不佔 Waiting 遮罩
                return;
            }
            // The retry is queued instead of played, and it rechecks every condition when it runs,
            // because the state may have changed by then.
            if (LobbyLoginPopupQueue.IsBusy)
            {
                // 登入彈窗正在演出：角色獲得演出必須排在彈窗之後；彈窗結束時會自動重新檢查
                LobbyLoginPopupQueue.RunWhenIdle(CharacterGiftQueueKey, () =>
                {
                    // Unity's overloaded `==` makes a destroyed component compare equal to null,
                    // so a queued callback that outlives the lobby does nothing.
                    if (this == null)
                    {
                        return;
                    }
                    TryPlayGetCharacterGiftAnimation(clearIfMissing);
                });
                return;
            }
            // The busy flag is set before Waiting starts, so a re-entrant call made during Waiting
            // or `Play` returns at the first check.
            _isPlayingCharacterGift = true;
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            int version = ++_characterGiftVersion;
            // The watchdog starts before `Play`, so even a `Play` that never invokes its callback
            // is closed after the timeout and the Waiting overlay is released.
            GuardCharacterGift(version, pendingId).Forget();
            // 獲得角色演出：以首充禮按鈕為起點播放
            // Character Got animation, played from the First Reserve button
            _getCharacterGiftActor.Play(_btnFirstReserve.transform as RectTransform, pendingId, () =>
            {
                FinishCharacterGift(version, pendingId);
            });
        }

        /// <summary>
        /// 結束角色獲得演出：解除 Waiting 遮罩並清掉識別碼（只清本次流程動的那份）。
        /// 由演出結束回呼或逾時收尾呼叫；只要演出/收尾任一先到，另一個就只會被版本號守衛略過。
        /// </summary>
        private void FinishCharacterGift(int version, int pendingId)
        {
            // Whichever of the finish callback and the timeout arrives second finds
            // `_isPlayingCharacterGift` already false, or a newer version, and returns.
            if (version != _characterGiftVersion || !_isPlayingCharacterGift)
            {
                // 已被結束過（或演出被換掉了），不能再來一次：避免把別次流程的識別碼誤清掉
                return;
            }
            _isPlayingCharacterGift = false;
            WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
            // The id is cleared only if it still matches. If a different character became pending
            // during the animation, that newer id survives and will play later.
            if (CacheData.Inst.PendingGetCharacterGiftId == pendingId)
            {
                CacheData.Inst.PendingGetCharacterGiftId = 0;
            }
        }

        private async UniTaskVoid GuardCharacterGift(int version, int pendingId)
        {
            // The `true` argument makes the delay ignore `Time.timeScale`, so the 10 s are real
            // time. No cancellation token is passed, so the destroyed-object check below covers
            // the lobby being torn down meanwhile.
            await UniTask.Delay(CHARACTER_GIFT_TIMEOUT_MS, true, PlayerLoopTiming.Update, default);
            if (this == null || version != _characterGiftVersion || !_isPlayingCharacterGift)
            {
                return;
            }
            Debug.LogError("[CanvasLobby] 獲得角色演出逾時未收尾，強制收尾避免 Waiting 遮罩卡住畫面");
            FinishCharacterGift(version, pendingId);
        }


        public void OnEventTrigger(BaseService.BaseServiceEvent events)
        {
            switch (events.Type)
            {
                // On a room reconnect, any stored skin-acquire return is dropped, so `GoTo` cannot
                // consume it later.
                case BaseService.BaseServiceEventType.RoomReconnect:
                    CacheData.Inst.ClearSkinAcquireReturn();
                    break;
                // Logout restores the bottom bar and resets the fight settings. It also clears
                // both finish flags, so the Tiro and first-reserve entries follow the system
                // conditions again after the next login.
                case BaseService.BaseServiceEventType.TriggerLogOut:
                    LobbyEvent.Trigger(LobbyEventType.ShowLobbyBottom);
                    _lobbyFightSettingActor.Reset();
                    isTiroFinish = false;
                    isFirstReserveFinish = false;
                    break;
            }
        }

        public void OnEventTrigger(BeginnerGiftEvent events)
        {
            if (events.Type == BeginnerGiftEventType.SetProductList)
            {
                // The order matters. The panel is reopened before `RefreshFirstReserveButton`
                // decides whether the button exists, and the gift scroll is rebuilt before the
                // animation check, so `IndexOfCharacter` searches the new list.
                ReopenFirstReserveIfHasGift(events.Products);
                RefreshFirstReserveButton();
                _characterGiftScrollMGR.RefreshCharacterGiftScroll(events.Products);
                // 贈禮清單已更新：找不到演出來源時清掉識別碼
                TryPlayGetCharacterGiftAnimation(true);
            }
        }

        public void OnEventTrigger(AccountUpLvEvent events)
        {
            if (events.Type == AccountUpLvEventType.AccountUpLvPrizeList || events.Type == AccountUpLvEventType.PrizeRedeem)
            {
                RefreshAccountUpLvRedPoint();
            }
        }

        public void OnEventTrigger(ChatEvent events)
        {
            if (events.Type == ChatEventType.ChatUnread)
            {
                RefreshChatRedPoint(events.ChatUnreadInfo);
            }
        }

        // 事件處理 可以理解成switch
        public void OnEventTrigger(Utility.LobbyEvent events)
        {
            switch (events.Type)
            {
                case LobbyEventType.GoTo:
                    // The skin-acquire return is consumed only when returning to the lobby outside
                    // both try-fight modes. Because `&&` short-circuits,
                    // `TryConsumeSkinAcquireReturn` is not called at all in the other cases, so
                    // the stored return stays untouched.
                    CacheData.Inst.DropSkinAcquireReturnIfLeft(events.LobbyTarget);
                    SkinAcquireReturnInfo acquireReturn = default;
                    bool consumedSkinReturn = events.LobbyTarget == LobbyTarget.Lobby
                        && !CacheData.Inst.IsEnterTryFight
                        && !CacheData.Inst.IsEnterSkinTryFight
                        && CacheData.Inst.TryConsumeSkinAcquireReturn(out acquireReturn);
                    //Bottom按鈕狀態
                    if (CacheData.Inst.IsEnterTryFight || CacheData.Inst.IsEnterSkinTryFight)
                    {
                        _bottomLayoutButtonStatus.SetStatus(LobbyTarget.Character);
                    }
                    else if (CacheData.Inst.GetCardGameType() == Convert.ToInt32(TypeID.CardGameType.Room) || CacheData.Inst.GetCardGameType() == Convert.ToInt32(TypeID.CardGameType.ChineseRoom))
                    {
                        //不顯示bottom按鈕 Do Nothing
                    }
                    else
                    {
                        _bottomLayoutButtonStatus.SetStatus(events.LobbyTarget);
                    }
                    // When a trial leads into a match fight, the character page is not reopened,
                    // so the match flow is not interrupted.
                    bool isCharacterTryToMatchFight = events.LobbyTarget == LobbyTarget.MatchFight;
                    //判斷修改大廳的背景及顯示
                    if (CacheData.Inst.IsEnterTryFight)//試煉->練習->角色
                    {
                        
                        if (!isCharacterTryToMatchFight)
                        {
                            ClientSend.Inst.StorePurchaselist("角色介面");
                            ShowCharacterTry().Forget();
                            // The bottom view is placed at its shown position right away, while
                            // the character page itself opens after the delay in
                            // `ShowCharacterTry`.
                            _bottomView.localPosition = new Vector3(0f, BottomViewShownY, 0f);
                        }
                    }
                    else if (CacheData.Inst.IsEnterSkinTryFight)//外觀試穿 -> 練習 -> 角色外觀
                    {
                        if (!isCharacterTryToMatchFight)
                        {
                            ClientSend.Inst.StorePurchaselist("角色介面");
                            ShowCharacterSetSkin().Forget();
                            _bottomView.localPosition = new Vector3(0f, BottomViewShownY, 0f);
                        }
                    }
                    else if (CacheData.Inst.QuitRoomType != QuitRoomType.Null)//離開牌局
                    {
                        // `Reset` runs first, putting characters and the mode list back before the
                        // room-exit screen is chosen. Quit types other than those listed only get
                        // this reset and the bottom-view placement.
                        Reset();
                        switch (CacheData.Inst.QuitRoomType)
                        {
                            case QuitRoomType.Kick://踢人
                            case QuitRoomType.Dissolve://解散
                                _layoutLeft.SetActive(false);
                                _layoutRight.SetActive(false);
                                _layoutTop.SetActive(false);
                                _layoutFight.SetActive(false);

                                //查驗裝備角色ID
                                var characterID = UserEditorHandler.Inst.FightCharacterID;
                                // `ShowCharacterInfo` still honours `_isLock` and the character
                                // entry lock, so it can return without opening anything.
                                ShowCharacterInfo(characterID);
                                break;
                            case QuitRoomType.Recruit://Tiro 離開牌局返回抽卡面板
                                ShowGacha();
                                break;
                        }
                        _bottomView.localPosition = new Vector3(0f, BottomViewShownY, 0f);
                    }
                    else if (events.LobbyTarget == LobbyTarget.Lobby)
                    {
                        _layoutLeft.SetActive(true);
                        _layoutRight.SetActive(true);
                        _layoutTop.SetActive(true);
                        _layoutFight.SetActive(true);
                        _canvasGroupBottom.Show(events.HideTime);
                        //結束配牌
                        ShowCanvas();
                    }
                    else
                    {
                        _layoutLeft.SetActive(false);
                        _layoutRight.SetActive(false);
                        _layoutTop.SetActive(false);
                        _layoutFight.SetActive(false);
                        Reset();
                    }
                    // This runs after the layout branch; `ShowCharacterSetSkinFromAcquire` waits
                    // and then rechecks that the target is still the lobby before opening
                    // anything.
                    if (consumedSkinReturn)
                    {
                        ShowCharacterSetSkinFromAcquire(acquireReturn).Forget();
                    }
                    break;
                //事件打開/關閉GachaBottom物件
                case LobbyEventType.ShowLobbyBottom:
                    _canvasGroupBottom.Show(events.HideTime);
                    break;
                case LobbyEventType.HideLobbyBottom:
                    _canvasGroupBottom.Hide(events.HideTime);
                    break;
                case LobbyEventType.ShowLobby:
                    CacheData.Inst.SetNowPosition(NowPosition.Lobby);
                    _layoutLeft.SetActive(true);
                    _layoutRight.SetActive(true);
                    _layoutTop.SetActive(true);
                    _layoutFight.SetActive(true);
                    if (CacheData.Inst.CardGameListInfo != null)
                    {
                        _lobbyFightSettingActor.SetModeTypeListData(CacheData.Inst.CardGameListInfo.List, events.AllUpdate);
                    }
                    ShowCanvas();
                    // 有未完成導覽時由這裡持有 Block，直到導覽開始
                    if (UserEditorHandler.Inst.GuideStatePoint == -1)
                    {
                        if (!_isGuideBlockHeld)
                        {
                            _isGuideBlockHeld = true;
                            AcquireBlock();
                        }
                        StartGuide(this.GetCancellationTokenOnDestroy()).Forget();
                    }
                    break;
                case LobbyEventType.KickOut:
                    CacheData.Inst.ClearSkinAcquireReturn();
                    LobbyEvent.Trigger(LobbyEventType.ShowLobbyBottom);
                    _characterGiftScrollMGR.Reset();
                    break;
                //系統條件更新
                case LobbyEventType.SystemCondition:
                    // Lock actors are refreshed first, so the unlock sequence and later click
                    // checks see the new unlock state.
                    RefreshLockSystemActors();
                    _lobbyFightSettingActor.RefreshSelect();
                    UnlockEvent();
                    break;
                //HideUI
                case LobbyEventType.HideLobby:
                    HideCanvas();
                    break;
                //第一次加值禮物
                case LobbyEventType.HideFirstReserve:
                    CacheData.Inst.StoreNewbie.FirstRecharged = true;
                    _btnFirstReserve.SetActive(false);
                    break;
                case LobbyEventType.ClickCharacterGoToList:
                    ShowCharacter();
                    break;
                case LobbyEventType.ClickCharacterGoToInfo:
                    ShowCharacterInfo(events.CharacterID);
                    break;
                //更新牌局模式
                case LobbyEventType.GetCardGameList:
                    // Card-game scores feed both the club threshold and the right-menu threshold,
                    // so both are recomputed even when the list in the event is null.
                    if (events.CardGameListInfo?.List != null)
                    {
                        _lobbyFightSettingActor.SetModeTypeListData(events.CardGameListInfo.List, true);
                    }
                    // 牌局積分異動會影響社團門檻判斷，這裡重新整理一次
                    UnlockClub();
                    RefreshMenuVisible();
                    break;
                //Tiro完成
                case LobbyEventType.TiroFinish:
                    // Setting the flag before hiding keeps the entry hidden through later
                    // `UnlockEvent` and `RefreshUnlockViews` calls.
                    isTiroFinish = true;
                    _TiroView.SetActive(false);
                    break;
                case LobbyEventType.FirstReserveFinish:
                    isFirstReserveFinish = true;
                    _FirstReserveView.SetActive(false);
                    break;
            }
        }
        // BackGround事件
        public void OnEventTrigger(BackgroundEvent events)
        {
            if(events.Type == BackgroundEventType.OnUISwitch)
            {
                // `UISwitch` true shows the lobby and false hides it; hiding also runs `Reset`.
                if (events.UISwitch)
                {
                    ShowCanvas();
                }
                else
                {
                    HideCanvas();
                }
            }
        }

        private async UniTaskVoid StartGuide(CancellationToken token)
        {
            try
            {
                // The delay is cancelled when the lobby is destroyed. In that case the `finally`
                // still releases the guide's Block count and the exception skips `CloneGuide`. If
                // `OnDestroy` already zeroed the count, `ReleaseBlock` simply returns.
                await UniTask.Delay(2000, false, PlayerLoopTiming.Update, token);
            }
            finally
            {
                if (_isGuideBlockHeld)
                {
                    _isGuideBlockHeld = false;
                    ReleaseBlock();
                }
            }

            // The Block is released before the guide prefab is cloned, so the screen is unblocked
            // while the guide loads.
            BaseCreate.Inst.CloneGuide(() =>
            {
                CanvasGuide guide = BaseServiceLocator.Inst.GetService<CanvasGuide>();
                guide?.TryStartFreshGuide();
            });
        }

        // 關閉選擇模式
        private void CloseList()
        {
            _lobbyFightSettingActor.OnCloseModeTypeList();
            _btnModeLayoutBg.SetActive(false);
        }

        // 呼叫功能新增List
        private void ShowSetMode()
        {
            // 無論開關狀態為何都載入顯示，避免第二次點擊被吞掉（開列表內關閉鈕會呼叫 OnCloseModeTypeList 負責關閉並更新 IsOpenModeList）
            _lobbyFightSettingActor.OnSetMode();
            // The background catcher is shown exactly when the list ended up open after
            // `OnSetMode`, so a tap outside can close it through `CloseList`.
            _btnModeLayoutBg.SetActive(_lobbyFightSettingActor.IsOpenModeList);
        }

        public void OpenModeList()
        {
            // Unlike the mode button, this public entry only opens the list and never toggles it
            // closed; a null actor makes it do nothing.
            if (_lobbyFightSettingActor == null || _lobbyFightSettingActor.IsOpenModeList)
            {
                return;
            }

            ShowSetMode();
        }

        public void SelectRankingMode()
        {
            if (_lobbyFightSettingActor == null)
            {
                return;
            }

            _lobbyFightSettingActor.SelectRankingMode();
        }

        // 供大廳登入流程顯示目前身分組任務進度
        public void ShowCurrentRank()
        {
            if (_lobbyFightSettingActor == null)
            {
                return;
            }

            _lobbyFightSettingActor.ShowCurrentRank();
        }

        // 展示AccountUpLv資料畫面
        private void ShowAccountUpLv()
        {
            if (!GetUnlockStatus(BTN_ACCOUNT_UP_LV)) { return; }
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            LobbyCreate.Inst.CloneAccountUpLv(() => { ClientSend.Inst.AccountUpLv("key");});
        }

        // 展示BattlePass資料畫面
        private void ShowBattlePass()
        {
            PassTicketInfoListComment.ViewPassTicketID = 0;
            if (!GetUnlockStatus(BTN_BATTLE_PASS)) { return; }
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            LobbyCreate.Inst.CloneBattlePass(() =>
            {
                LobbyCreate.Inst.ClonePassInstructions(() =>
                {
                    LobbyCreate.Inst.CloneAdvancedRewardsManage(() =>
                    {
                        ClientSend.Inst.PassticketInfo("");
                    });
                });
            });
        }

        // QA 入口只在測試旗標開啟時存在，且限定於前三種環境
        private static bool IsQAEntryEnabled()
        {
            // Both conditions are required: the `SkillTest` flag, and an environment equal to one
            // of the three listed values.
            if (!CacheData.Inst.SkillTest)
            {
                return false;
            }
            Utility.Environment currentEnvironment = StaticData.Inst.Environment;
            return currentEnvironment == Utility.Environment.Development
                   || currentEnvironment == Utility.Environment.PreProduction
                   || currentEnvironment == Utility.Environment.Production;
        }

        private void ShowQA()
        {
            if (!IsQAEntryEnabled())
            {
                return;
            }
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            BaseCreate.Inst.CloneQA(() =>
            {
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                LobbyEvent.Trigger(LobbyEventType.ShowQA);
            });
        }

        // 點選社團入口：未解鎖時顯示訊息，已開啟則進入封裝後的社團入口
        private void ShowClub()
        {
            // The checks run in order: the post-navigation lock, an already-open societies canvas,
            // then the club unlock rule. Only a locked club shows the localized tip.
            if (_isLock)
            {
                return;
            }
            if (CanvasSocietiesInfo.IsOpened)
            {
                return;
            }
            if (!IsClubUnlocked())
            {
                TipEvent.Trigger(TipEventType.Fade, LocalizationMGR.Inst.GetLocalizedString(LOC_CLUB_LOCKED));
                return;
            }
            HideCurrentRankWindow();
            SocietiesEntry.Open();
            // `OnLock` is called right after `SocietiesEntry.Open`, so further taps are ignored
            // for `LOCK_DELAY_MS`.
            OnLock();
        }

        // 關閉「目前牌位」面板，避免它覆蓋在接著開啟的介面之上
        private static void HideCurrentRankWindow()
        {
            CurrentRankEvent.Trigger(CurrentRankEventType.HideCurrentRank, 0L, 0L, 0L, 0, 0, 0, null);
        }

        /// <summary>
        /// 下方導航列是否接收這個螢幕座標。
        /// 看的是元件本身還在不在渲染、有沒有接收點擊；
        /// 大廳未顯示或導航列不在場時回 false。
        /// </summary>
        /// <param name="screenPoint">螢幕像素座標</param>
        public bool IsBottomNavHit(Vector2 screenPoint)
        {
            // A hit requires the lobby to be shown and the bottom view to be active in the
            // hierarchy; otherwise any point is reported as a miss.
            if (!IsShow
                || _bottomView == null
                || !_bottomView.gameObject.activeInHierarchy)
            {
                return false;
            }
            // The `CanvasGroup` is looked up lazily, once, and then cached.
            if (_bottomNavGroup == null && _canvasGroupBottom != null)
            {
                _bottomNavGroup = _canvasGroupBottom.GetComponent<CanvasGroup>();
            }
            // A group that blocks no raycasts or is fully transparent counts as a miss, even if
            // the point lies inside the rectangle.
            if (_bottomNavGroup != null && (!_bottomNavGroup.blocksRaycasts || _bottomNavGroup.alpha <= 0f))
            {
                return false;
            }
            if (_bottomNavCanvas == null)
            {
                _bottomNavCanvas = _bottomView.GetComponentInParent<Canvas>();
            }
            Canvas rootCanvas = _bottomNavCanvas != null ? _bottomNavCanvas.rootCanvas : null;
            // For a Screen Space Overlay root canvas, Unity's `RectTransformUtility` expects a
            // null camera. Other render modes use the canvas's world camera, which may itself be
            // null.
            Camera eventCamera = rootCanvas != null && rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? rootCanvas.worldCamera
                : null;
            return RectTransformUtility.RectangleContainsScreenPoint(_bottomView, screenPoint, eventCamera);
        }

        /// <summary>
        /// 展示Tiro資料畫面
        /// </summary>
        private void ShowTiroFrame()
        {
            // `GetUnlockStatus` returns true for buttons without a `LockSystemActor`; of the names
            // this class collects, only the gacha, character, mall and start-battle buttons can be
            // blocked by it.
            if (!GetUnlockStatus(BTN_TIRO)) { return; }
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            LobbyCreate.Inst.CloneTiroFrame(() =>
            {
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                TiroEvent.Trigger(TiroEventType.ShowCanvas);
            });
        }

        private void ShowFirstReserve()
        {
            if (!GetUnlockStatus(BTN_FIRST_RESERVE)) { return; }
            // Waiting is raised before the prefab is cloned and lowered in the clone callback,
            // before the canvas is asked to show.
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            LobbyCreate.Inst.CloneBeginnerGift(() =>
            {
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                BeginnerGiftEvent.Trigger(BeginnerGiftEventType.ShowCanvas);
            });
        }

        private void ShowFullChannel()
        {
        }

        // 點選右側選單項目時觸發功能
        private void OnClickRightIcon(MenuListInfo menuListInfo, Transform obj)
        {
            // Any `btnName` not listed is ignored.
            switch (menuListInfo.btnName)
            {
                case "gift":
                    ShowNowActivity();
                    break;
                case "announcement":
                    ShowAnnouncement();
                    break;
                case "task":
                    ShowMission();
                    break;
                case "friends":
                    ShowFriend();
                    break;
                case "mail":
                    ShowMail();
                    break;
                case "checkin":
                    MonthlySignEntry.OpenFromEntrance();
                    break;
                case "achievement":
                    ShowAchievement();
                    break;
                case "set":
                    ShowSetting();
                    break;
                case "record":
                    ShowBattleRecord();
                    break;
                case "ranking":
                    ShowRankingList();
                    break;
                case "help":
                    ShowTutorialBook(); // 開啟教學敘事書
                    break;
            }
        }

        // 展開 收起
        private void ShowMenu()
        {
            if (_isLockMenuBtn) { return; }
            if (!IsMenuUnlocked()) { return; }
            // Exact float comparisons are used. They hold because `ApplyShowLayout` and the tweens
            // always leave the menu at exactly 0 or `RIGHT_MENU_ORIGINAL_Y`.
            if (_rightMenuLayout.localPosition.y == RIGHT_MENU_ORIGINAL_Y)//選單打開
            {
                _isLockMenuBtn = true;
                // `SetLink` ties the tween to the menu object's lifetime. When expanding,
                // `_isLockMenuBtn` is cleared by the item scale animation's callback; when
                // collapsing, it is cleared by the move's completion.
                _rightMenuLayout.DOLocalMoveY(0f, MENU_ANIM_DURATION).SetLink(_rightMenuLayout.gameObject).onComplete += () =>
                {
                    CacheData.Inst.IsOpenMenuList = true;
                };
                _rightViewLoopScrollInitialize.PlayItemScaleAnim(true, () => { _isLockMenuBtn = false; });
            }
            else if (_rightMenuLayout.localPosition.y == 0)//選單收起
            {
                _isLockMenuBtn = true;
                _rightMenuLayout.DOLocalMoveY(RIGHT_MENU_ORIGINAL_Y, MENU_ANIM_DURATION).SetDelay(MENU_COLLAPSE_MOVE_DELAY).SetEase(Ease.InQuad).SetLink(_rightMenuLayout.gameObject).onComplete += () =>
                {
                    CacheData.Inst.IsOpenMenuList = false;
                    _isLockMenuBtn = false;
                };
                _rightViewLoopScrollInitialize.PlayItemScaleAnim(false);
            }
        }

        // 顯示活動stage清單
        private void ShowNowActivity()
        {
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Activity);
        }
        private void ShowRankingList()
        {
            // Waiting covers the clone, and the ranking canvas is shown only after the clone
            // callback has lowered it.
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            LobbyCreate.Inst.CloneOverallRanking(() =>
            {
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                OverallRankingEvent.Trigger(OverallRankingEventType.ShowCanvas);
            });
        }

        // 顯示公告List
        private void ShowAnnouncement()
        {
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            LobbyCreate.Inst.CloneAnnouncement(() =>
            {
                // This callback only sends the list request; no `EndWaiting` is raised here.
                ClientSend.Inst.AnnouncementList("reload");
            });
        }

        // 顯示教學敘事書
        private void ShowTutorialBook()
        {
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            LobbyCreate.Inst.CloneTutorialBook(() =>
            {
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                // The tutorial book is shown only if its service has been registered after
                // cloning; otherwise nothing is shown.
                if (LobbyServiceLocator.Inst.TryGetService<CanvasTutorialBook>(out var tutorialBook))
                {
                    tutorialBook.ShowCanvas();
                }
            });
        }

        // 成就List
        private void ShowAchievement()
        {
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            LobbyCreate.Inst.CloneAchievement(() =>
            {
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                bool hasAchievement = LobbyServiceLocator.Inst.TryGetService<CanvasAchievement>(out var achievement);
                if (hasAchievement)
                {
                    // 先標記「收到進度資訊就顯示」；若領取請求沒送出，就取消這個標記
                    // Mark "show on the next progress info"; cancel it if the collect request was not sent
                    achievement.RequestShowCanvasOnNextProgressInfo();
                }
                // `MissionCollectList` returning false means no request was sent, so the mark is
                // withdrawn to stop a later, unrelated progress reply from popping the canvas
                // open.
                if (!ClientSend.Inst.MissionCollectList() && hasAchievement)
                {
                    achievement.CancelShowCanvasOnNextProgressInfo();
                }
            });
        }

        // 戰績List
        private void ShowBattleRecord()
        {
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            LobbyCreate.Inst.CloneBattleRecord(() =>
            {
                ClientSend.Inst.BattleReviewScore();
            });
        }

        // 挑戰List
        private void ShowMission()
        {
            // 開啟QuestListCanvas時統一使用事件觸發方式
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.DailTopic); // 打開選單 引數1：選單用於Enum引入 引數2：沒用正常新增時使用
        }

        // 好友List
        private void ShowFriend()
        {
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            // The four prefabs are cloned one after another. Waiting ends only after the last one,
            // and the friend and blacklist requests are sent only once every friend-related view
            // exists.
            LobbyCreate.Inst.CloneFriendList(() =>
            {
                LobbyCreate.Inst.CloneFriendDetail(() =>
                {
                    LobbyCreate.Inst.CloneUserProfile(() =>
                    {
                        LobbyCreate.Inst.CloneChat(() =>
                        {
                            WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                            ClientSend.Inst.FriendList("key");
                            ClientSend.Inst.BlacklistList("");
                        });
                    });
                });
            });
        }

        // 信箱
        private void ShowMail()
        {
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            LobbyCreate.Inst.CloneMailMessage(() =>
            {
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                ClientSend.Inst.MailList("");
            });
        }

        // 設定選項
        private void ShowSetting()
        {
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            LobbyCreate.Inst.CloneSetting(() =>
            {
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Setting); // 打開選單 引數1：選單用於Enum引入 引數2：沒用正常新增時使用
            });
        }

        // 展示Gacha資料畫面
        private void ShowGacha()
        {
            if (_isLock) { return; }
            if (!GetUnlockStatus(BTN_GACHA)) { return; }
            // Pressing the gacha button while already on the gacha page does nothing. `OnLock`
            // runs in the open callback, so the click lock starts when the page finishes opening.
            if (CacheData.Inst.NowLobbyTarget != LobbyTarget.Gacha)
            {
                WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
                UICreationService.Inst.OpenGacha(() =>
                {
                    OnLock();
                });
            }
        }

        // 展示Store資料畫面
        private void ShowMall()
        {
            if (_isLock) { return; }
            // A locked mall shows its localized message through the mall's own lock actor, when
            // that actor exists.
            if (!GetUnlockStatus(BTN_MALL))
            {
                if (_lockSystemActors.TryGetValue(BTN_MALL, out LockSystemActor actor) && actor != null)
                {
                    actor.Message(LocalizationMGR.Inst.GetLocalizedString(LOC_MALL_LOCKED)).Forget();
                }
                return;
            }
            // Nothing happens if the current target already counts as a mall target; the rank
            // window is hidden only when the store is actually opened.
            if (!MallRoom.IsMallTarget(CacheData.Inst.NowLobbyTarget))
            {
                HideCurrentRankWindow();
                OpenMallStoreTab();
            }
        }

        /// <summary>
        /// 入口引導專用：和玩家點商城按鈕開同一個商城，
        /// 但不經過入口鎖定檢查與鎖定訊息。
        /// </summary>
        public void GuideOpenMall()
        {
            // The same store opening as `ShowMall`, but without the `_isLock` check, the
            // entry-lock check or the locked message.
            if (!MallRoom.IsMallTarget(CacheData.Inst.NowLobbyTarget))
            {
                OpenMallStoreTab();
            }
        }

        // 開啟商城的商店分頁
        private void OpenMallStoreTab()
        {
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            // The lock is taken before the async open and taken again in the callback. The second
            // `OnLock` cancels the first delay, so `_isLock` stays true until `LOCK_DELAY_MS`
            // after the store has opened.
            OnLock();
            UICreationService.Inst.OpenStore(StoreTarget.None, () =>
            {
                OpenStore();
                OnLock();
            }, false);
        }

        // 展示MainStory資料畫面
        private void ShowMainStory()
        {

            if (_isLock) { return; }

            // Nothing happens while already on the main story page; the lock starts when the open
            // callback fires.
            if (CacheData.Inst.NowLobbyTarget != LobbyTarget.MainStory)
            {
                HideCurrentRankWindow();
                WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
                UICreationService.Inst.OpenMainStory(() =>
                {
                    MainStoryEvent.Trigger(MainStoryEventType.ShowMainStory);
                    LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.MainStory);
                    OnLock();
                });
                

            }
        }
        //展示指定角色畫面
        private void ShowCharacterInfo(int characterID)
        {
            if (_isLock) { return; }
            if (!GetUnlockStatus(BTN_CHARACTER)) { return; }
            // Nothing happens when the character page is already the current target.
            if (CacheData.Inst.NowLobbyTarget != LobbyTarget.Character)
            {
                WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
                UICreationService.Inst.OpenCharacter(() => 
                { 
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                // 更新角色及戰袍
                LobbyCharacterEvent.Trigger(LobbyCharacterEventType.SetCharacterList,0,0,CacheData.Inst.CharacterListInfo);
                // 更新戰袍
                LobbyCharacterEvent.Trigger(LobbyCharacterEventType.SetSkinListInfo,0,0,null,null,CacheData.Inst.SkinListInfo);
                // 切換至角色
                LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Character);
                // The bottom bar is hidden on the assumption that the skill page opens. If no
                // character resolves (an empty character list), it is shown again.
                LobbyEvent.Trigger(LobbyEventType.HideLobbyBottom);
                int resolvedId = ResolveStudentSkillEntryCharacterID(characterID);
                if (resolvedId != 0)
                {
                    StudentSkillEvent.Trigger(StudentSkillEventType.Open, resolvedId);
                }
                else
                {
                    LobbyEvent.Trigger(LobbyEventType.ShowLobbyBottom);
                }
                OnLock();
                });
            }
        }

        // 展示角色基本資料
        private void ShowCharacter()
        {
            if (_isLock) { return; }
            if (!GetUnlockStatus(BTN_CHARACTER)) { return; }
            if (CacheData.Inst.NowLobbyTarget != LobbyTarget.Character)
            {
                HideCurrentRankWindow();
                WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
                UICreationService.Inst.OpenCharacter(() => { 
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                // 更新角色及戰袍
                LobbyCharacterEvent.Trigger(LobbyCharacterEventType.SetCharacterList,0,0,CacheData.Inst.CharacterListInfo);
                // 更新戰袍
                LobbyCharacterEvent.Trigger(LobbyCharacterEventType.SetSkinListInfo,0,0,null,null,CacheData.Inst.SkinListInfo);
                // 切換至角色
                LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Character);
                OnLock();
                
                
                });
            }
            
        }

        /// <summary>
        /// 決定角色頁要開啟哪個角色：
        /// 優先 preferredID，其次目前裝備的角色，都不在角色列表中則用列表第一個。
        /// 角色列表為空時回 0，呼叫端不開角色頁。
        /// </summary>
        private static int ResolveStudentSkillEntryCharacterID(int preferredID)
        {
            // A null or empty character list returns 0, which callers treat as "don't open the
            // skill page".
            var list = CacheData.Inst.CharacterListInfo?.Characters;
            if (list == null || list.Count == 0)
            {
                return 0;
            }
            int equippedID = UserEditorHandler.Inst.FightCharacterID;
            bool hasPreferred = false;
            bool hasEquipped = false;
            for (int i = 0; i < list.Count; i++)
            {
                CharacterDataInfo character = list[i];
                if (character == null)
                {
                    continue;
                }
                if (character.CharacterID == preferredID)
                {
                    hasPreferred = true;
                }
                if (character.CharacterID == equippedID)
                {
                    hasEquipped = true;
                }
            }
            // Preference order. For example, with list ids [3, 5], preferred 7 and equipped 5, the
            // result is 5; with preferred 3 it is 3; with preferred 7 and equipped 9 it falls back
            // to the first entry, 3. Null entries are skipped in the search.
            if (hasPreferred)
            {
                return preferredID;
            }
            if (hasEquipped)
            {
                return equippedID;
            }
            return list[0].CharacterID;
        }

        //展示角色試煉基本資料
        private async UniTask ShowCharacterTry()
        {
            // The try flag is cleared on the early exit too, so the next `GoTo` does not take the
            // trial branch again.
            if (_isLock || CacheData.Inst.NowLobbyTarget == LobbyTarget.Character)
            {
                CacheData.Inst.IsEnterTryFight = false;
                return;
            }
            // This delay uses scaled time (`ignoreTimeScale` false) and has no cancellation token.
            await UniTask.Delay(CHARACTER_TRY_DELAY_MS, false, PlayerLoopTiming.Update); // 等待動畫
            // The flag is cleared before the `GoTo` below. That event re-enters `OnEventTrigger`,
            // and the nested call must take the normal path instead of calling `ShowCharacterTry`
            // again.
            CacheData.Inst.IsEnterTryFight = false;
            // 更新角色及戰袍
            LobbyCharacterEvent.Trigger(LobbyCharacterEventType.SetCharacterList, 0, 0, CacheData.Inst.CharacterListInfo);
            // 更新戰袍
            LobbyCharacterEvent.Trigger(LobbyCharacterEventType.SetSkinListInfo, 0, 0, null, null, CacheData.Inst.SkinListInfo);
            
            // 切換至角色
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Character);
            LobbyEvent.Trigger(LobbyEventType.HideLobbyBottom);
            int resolvedId = ResolveStudentSkillEntryCharacterID(CacheData.Inst.RecordTryFightCharacter);
            if (resolvedId != 0)
            {
                // `BackFromPractice` is used here, where the other entry points use `Open` or
                // `OpenToSkin`.
                StudentSkillEvent.Trigger(StudentSkillEventType.BackFromPractice, resolvedId);
            }
            else
            {
                LobbyEvent.Trigger(LobbyEventType.ShowLobbyBottom);
            }
            OnLock();
        }

        //展示角色外觀基本資料
        private async UniTask ShowCharacterSetSkin()
        {
            if (_isLock || CacheData.Inst.NowLobbyTarget == LobbyTarget.Character)
            {
                CacheData.Inst.IsEnterSkinTryFight = false;
                return;
            }
            await UniTask.Delay(CHARACTER_TRY_DELAY_MS, false, PlayerLoopTiming.Update); // 等待動畫
            CacheData.Inst.IsEnterSkinTryFight = false;
            // Any resolved id, including 0 for an empty list, is passed to
            // `EnterCharacterSetSkin`, which shows the bottom bar again for 0.
            EnterCharacterSetSkin(ResolveStudentSkillEntryCharacterID(CacheData.Inst.RecordTryFightCharacter));
        }

        private async UniTaskVoid ShowCharacterSetSkinFromAcquire(SkinAcquireReturnInfo info)
        {
            await UniTask.Delay(CHARACTER_TRY_DELAY_MS, false, PlayerLoopTiming.Update);
            // The player may have navigated away during the delay, so the lobby target and the
            // component's lifetime are checked again.
            if (this == null || CacheData.Inst.NowLobbyTarget != LobbyTarget.Lobby)
            {
                return;
            }
            // 角色不在角色表中時不開啟
            int characterID = CharacterTable.Inst.FindDataByID(info.CharacterID) != null ? info.CharacterID : 0;
            if (characterID == 0)
            {
                return;
            }
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            UICreationService.Inst.OpenCharacter(() =>
            {
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                // The same checks are repeated after the asynchronous open, and the skill canvas
                // service must exist before the skin page is requested.
                if (this == null || CacheData.Inst.NowLobbyTarget != LobbyTarget.Lobby)
                {
                    return;
                }
                if (!LobbyServiceLocator.Inst.TryGetService<CanvasStudentSkill>(out _))
                {
                    return;
                }
                EnterCharacterSetSkin(characterID, info.SkinID);
            });
        }

        private void EnterCharacterSetSkin(int characterID, int focusSkinID = 0)
        {
            LobbyCharacterEvent.Trigger(LobbyCharacterEventType.SetCharacterList, 0, 0, CacheData.Inst.CharacterListInfo);
            LobbyCharacterEvent.Trigger(LobbyCharacterEventType.SetSkinListInfo, 0, 0, null, null, CacheData.Inst.SkinListInfo);
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Character);
            LobbyEvent.Trigger(LobbyEventType.HideLobbyBottom);
            if (characterID != 0)
            {
                // `focusSkinID` 0 is the default used by the try-fight return path; the acquire
                // path passes the acquired skin so the skin page can focus on it.
                StudentSkillEvent.Trigger(StudentSkillEventType.OpenToSkin, characterID, 0, 0, 0, false, null, focusSkinID);
            }
            else
            {
                LobbyEvent.Trigger(LobbyEventType.ShowLobbyBottom);
            }
            OnLock();
        }

        // 從外部頁面回到大廳時，先用目前裝備角色更新背景
        public void LeaveToLobbyHome()
        {
            // Unlike `ShowLobby`, this path ignores `_isLock` and the current target, skips
            // `StoreOut`, and sets no click lock.
            HideCurrentRankWindow();
            ApplyLobbyBackgroundCharacter();

            CacheData.Inst.SetNowPosition(NowPosition.Lobby);
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby);
        }

        private void ApplyLobbyBackgroundCharacter()
        {
            if (CacheData.Inst.CharacterListInfo == null)
            {
                return;
            }

            int characterID = UserEditorHandler.Inst.FightCharacterID;
            int skinID = 0;
            // `Characters` is searched for the equipped id. A match with a nonzero `SkinID`
            // supplies the skin; otherwise `DEFAULT_SKIN_ID` is used.
            CharacterDataInfo characterData = CacheData.Inst.CharacterListInfo.Characters.Find(x => x.CharacterID == characterID);
            if (characterData != null)
            {
                skinID = characterData.SkinID;
            }

            // For example, an equipped id of 0 becomes `DEFAULT_CHARACTER_ID`, and because no
            // entry matched, the skin becomes `DEFAULT_SKIN_ID` too. An equipped character whose
            // `SkinID` is 0 keeps its own id but gets `DEFAULT_SKIN_ID`.
            if (characterID == 0)
            {
                characterID = DEFAULT_CHARACTER_ID;
            }
            if (skinID == 0)
            {
                skinID = DEFAULT_SKIN_ID;
            }

            BackgroundEvent.Trigger(BackgroundEventType.SetCharacterSkin, characterID, $"{skinID}");
        }

        // 展示Lobby資料畫面
        private void ShowLobby()
        {
            if (_isLock) { return; }

            HideCurrentRankWindow();

            // Nothing happens while already in the lobby except hiding the rank window.
            if (CacheData.Inst.NowLobbyTarget != LobbyTarget.Lobby)
            {
                // `StoreOut` reads `NowLobbyTarget`, so it runs before the `GoTo` event is raised.
                ApplyLobbyBackgroundCharacter();
                // 若由商城離開，先關閉商城
                StoreOut();
                CacheData.Inst.SetNowPosition(NowPosition.Lobby);
                LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby);
                OnLock();
            }
        }

        public void GoLobbyHome()
        {
            ShowLobby();
        }

        // 展示Store資料畫面
        private void OpenStore()
        {
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            MallRoom.Enter(MallTab.Store);
            return;
        }

        // 目前在商城時，回大廳前先關閉商城
        private void StoreOut()
        {
            if (CacheData.Inst.NowLobbyTarget == LobbyTarget.Shop)
            {
                LobbyServiceLocator.Inst.GetService<CanvasStore>().DoClose();
            }
        }

        public void RefreshRedPointsAfterReconnect()
        {
            // Resetting the timestamp makes the next call pass the interval check, so a reconnect
            // always re-sends the server requests as long as the socket is open.
            _lastRedPointRefreshTime = float.NegativeInfinity;
            RefreshAllRedPoints();
        }

        // 重新整理大廳各入口的紅點資料，避免重連後舊資料誤導玩家
        private void RefreshAllRedPoints()
        {
            // The local red points (account level, tutorial book, societies) are refreshed on
            // every call; only the server requests below are throttled.
            RefreshAccountUpLvRedPoint();
            
            // 刷新教學敘事書紅點
            RedPointEvent.Trigger(RedPointEventType.TutorialBook_RedPoint, 
                TutorialCardData.IsHandbookUnlocked() && TutorialCardReadData.Inst.HasUnread());
            
            SocietiesRoom.RefreshLobbyRedDot();

            // 請求有最短間隔；連線未開啟或已登出時不送出，也不蓋時間戳記
            if (Time.realtimeSinceStartup - _lastRedPointRefreshTime < RED_POINT_REFRESH_MIN_INTERVAL)
            {
                return;
            }
            // The timestamp is written only after this check, so a call skipped because the socket
            // was closed or the player logged out does not delay the next real send.
            if (WebSocketService.Inst == null || !WebSocketService.Inst.IsOpen || CacheData.Inst.IsLogOut)
            {
                return;
            }
            _lastRedPointRefreshTime = Time.realtimeSinceStartup;
            
            // 填充紅點快取資料
            ClientSend.Inst.AccountUpLv("redpoint");
            ClientSend.Inst.PassticketInfo(MISSION_NEWBIE_RED_POINT_SOURCE);
            ClientSend.Inst.MissionNewbieList(MISSION_NEWBIE_RED_POINT_SOURCE);
            ClientSend.Inst.StoreNewbieGiftList();
            // An empty id list is passed for both chapter requests, together with the cache source
            // tag.
            ClientSend.Inst.ChapterMainList(new System.Collections.Generic.List<string>(), CHAPTER_RED_POINT_SOURCE);
            ClientSend.Inst.ChapterCharacterList(new System.Collections.Generic.List<string>(), CHAPTER_RED_POINT_SOURCE);
            ClientSend.Inst.AnnouncementList(MISSION_NEWBIE_RED_POINT_SOURCE);
            ClientSend.Inst.MailList(MISSION_NEWBIE_RED_POINT_SOURCE);
            ClientSend.Inst.FriendList(FRIEND_LIST_CACHE_SOURCE);
            ClientSend.Inst.InviteInfo(FRIEND_LIST_CACHE_SOURCE);
            ClientSend.Inst.GroupRankPrizeList(CacheData.Inst.SeasonID, MISSION_NEWBIE_RED_POINT_SOURCE);
        }

        // 底部 View 顯示位置：高度一半扣掉安全區縮入量
        private float BottomViewShownY => _bottomView.sizeDelta.y / 2f
                                           - (_bottomViewIntrude == null ? 0f : _bottomViewIntrude.Shift);

        public override void ShowCanvas()
        {
            //設定多語系
            txt_storyTitle.text = LocalizationMGR.Inst.GetLocalizedString("65");
            txt_gachaTitle.text = LocalizationMGR.Inst.GetLocalizedString("62");
            txt_chacacterTitle.text = LocalizationMGR.Inst.GetLocalizedString("8168");
            txt_storeTitle.text = LocalizationMGR.Inst.GetLocalizedString("61");
            txt_club.text = LocalizationMGR.Inst.GetLocalizedString("8133");
            txt_FirstReserveTitle.text = LocalizationMGR.Inst.GetLocalizedString("8256");
            txt_TiroTitle.text = LocalizationMGR.Inst.GetLocalizedString("8257");
            txt_AccountUpLvTitle.text = LocalizationMGR.Inst.GetLocalizedString("8258");
            txt_BattlePassTitle.text = LocalizationMGR.Inst.GetLocalizedString("75");
            // 英文「CHARACTER」較長，縮到單行放得下
            FitOneLine(txt_chacacterTitle);
            // 系統入口標題逐字斷行，字級壓到一致
            FitWrapSameSize(txt_AccountUpLvTitle, txt_TiroTitle, txt_BattlePassTitle, txt_FirstReserveTitle);
            // The order matters. `base.ShowCanvas` has to come before the gift check, which
            // requires `IsShow`, and `ApplyShowLayout` calls `RefreshFirstReserveButton`, which
            // decides whether the first-reserve button the gift animation starts from is active.
            base.ShowCanvas();
            RefreshAllRedPoints();
            UnlockClub();
            RefreshMenuVisible();
            ApplyShowLayout();
            // 每次顯示大廳時檢查是否有待播的角色獲得演出
            // Check for a pending character-acquired animation each time the lobby is shown
            TryPlayGetCharacterGiftAnimation();
            RefreshMonthlySignEntry();
            // 進大廳時打一次月簽到狀態查詢
            // Send one monthly check-in state query on lobby show
            MonthlySignEntry.RequestState();
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            // Hiding also resets character positions and the mode list, and raises `LobbyMoveOut`.
            Reset();
        }

        protected override void OnDestroy()
        {
            // Cancelling stops a pending `OnLock` delay.
            _cancelToken?.Cancel();
            _cancelToken?.Dispose();
            _cancelToken = null;
            // 銷毀時釋放仍持有的 Block
            if (_blockOwnerCount > 0)
            {
                _blockOwnerCount = 0;
                BlockEvent.Trigger(BlockEventType.HideBlock);
            }
            base.OnDestroy();
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();
            // content
            txt_storyTitle = Utilities.Select(RootTransformCache, transform, "txt_storyTitle").GetComponent<Text>();
            txt_gachaTitle = Utilities.Select(RootTransformCache, transform, "txt_gachaTitle").GetComponent<Text>();
            txt_chacacterTitle = Utilities.Select(RootTransformCache, transform, "txt_chacacterTitle").GetComponent<Text>();
            txt_storeTitle = Utilities.Select(RootTransformCache, transform, "txt_storeTitle").GetComponent<Text>();
            txt_FirstReserveTitle = Utilities.Select(RootTransformCache, transform, "txt_FirstReserveTitle").GetComponent<Text>();
            txt_TiroTitle = Utilities.Select(RootTransformCache, transform, "txt_TiroTitle").GetComponent<Text>();
            txt_AccountUpLvTitle = Utilities.Select(RootTransformCache, transform, "txt_AccountUpLvTitle").GetComponent<Text>();
            txt_BattlePassTitle = Utilities.Select(RootTransformCache, transform, "txt_BattlePassTitle").GetComponent<Text>();
            _eventEnableActor = Utilities.Select(RootTransformCache, transform, "rect_System").GetComponent<EventEnableActor>();
            // The actor is initialized here, before any `UnlockEvent` can ask it to play an unlock
            // animation.
            _eventEnableActor.Initialize();
            // 各系統介面
            _AccountView = Utilities.Select(RootTransformCache, transform, ACCOUNT_VIEW);
            _TiroView = Utilities.Select(RootTransformCache, transform, TIRO_VIEW);
            _BattlePassView = Utilities.Select(RootTransformCache, transform, BATTLE_PASS_VIEW);
            _FirstReserveView = Utilities.Select(RootTransformCache, transform, FIRST_RESERVE_VIEW);
            _ClubView = Utilities.Select(RootTransformCache, transform, CLUB_VIEW);
            _imgClub = Utilities.Select(RootTransformCache, transform, "img_Club").GetComponent<Image>();
            _imgClubIcon = Utilities.Select(RootTransformCache, transform, "img_ClubIcon").GetComponent<Image>();
            txt_club = Utilities.Select(RootTransformCache, transform, "txt_club").GetComponent<Text>();
            _objClubLock = Utilities.Select(RootTransformCache, transform, "img_ClubLock");
            _layoutTop = Utilities.Select(RootTransformCache, transform, "TopLayout");
            _layoutLeft = Utilities.Select(RootTransformCache, transform, "LeftView");
            _layoutRight = Utilities.Select(RootTransformCache, transform, "RighView");
            _layoutFight = Utilities.Select(RootTransformCache, transform, "FightSetting");
            _btnMenu = Utilities.Select(RootTransformCache, transform, "btn_Menu").GetComponent<RectTransform>();
            _rightMenuLayout = Utilities.Select(RootTransformCache, transform, "img_Background").GetComponent<RectTransform>();
            _btnFirstReserve = Utilities.Select(RootTransformCache, transform, BTN_FIRST_RESERVE);
            _btnModeLayoutBg = Utilities.Select(RootTransformCache, transform, "btn_CloseModeLayoutBg");
            _canvasGroupBottom = Utilities.Select(RootTransformCache, transform, "BottomLayout").GetOrAddComponent<LobbyLayoutCanvasGroup>();
            _bottomView = Utilities.Select(RootTransformCache, transform, "BottomView").GetComponent<RectTransform>();
            _bottomViewIntrude = _bottomView.GetComponent<SafeAreaBottomIntrude>();
            _rightViewLoopScrollInitialize = Utilities.Select(RootTransformCache, transform, "RightLoopVerticalScroll").GetComponent<RightViewLoopScrollInitialize>();
            // The red-point objects are looked up by child path under their buttons.
            _tiroRedPoint = Utilities.Select(RootTransformCache, transform, $"{BTN_TIRO}/img_TiroRed");
            _accountUpLvRedPoint = Utilities.Select(RootTransformCache, transform, $"{BTN_ACCOUNT_UP_LV}/img_AccountRed");
            // 收集入口鎖定組件
            CacheLockSystemActors();
            // 各系統
            _lobbyFightSettingActor.InitializeUI();
            _rightViewLoopScrollInitialize.Initialize();
            // 註冊右側選單點擊
            _rightViewLoopScrollInitialize.RegisterEvent(OnClickRightIcon);
            // 設定狀態
            _btnModeLayoutBg.SetActive(false);
            // character初始化
            _character.Initialization();
            // 設定右側選單列表
            _rightViewLoopScrollInitialize.SetList();
            if (_tiroRedPoint != null)
            {
                _tiroRedPoint.SetActive(false);
            }
            _getCharacterGiftActor.Initialize();
            _characterGiftScrollMGR.PreloadCharacterGiftItems();
            // 贈禮區預設隱藏
            _characterGiftScrollMGR.gameObject.SetActive(false);
            //介面物件初始化
            _AccountView.SetActive(false);
            _TiroView.SetActive(false);
            _BattlePassView.SetActive(false);
            _FirstReserveView.SetActive(false);

            foreach (TopUISafeAreaActor actor in _topSafeAreaActors)
            {
                actor.ApplyNotchOffsetToUserFrame();
            }
        }
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            //系統元件 點擊註冊
            Utilities.Select(RootTransformCache, transform, BTN_BATTLE_PASS).AddComponent<ClickEventWithSound>().OnClickCall = ShowBattlePass;
            Utilities.Select(RootTransformCache, transform, BTN_ACCOUNT_UP_LV).AddComponent<ClickEventWithSound>().OnClickCall = ShowAccountUpLv;
            Utilities.Select(RootTransformCache, transform, BTN_FIRST_RESERVE).AddComponent<ClickEventWithSound>().OnClickCall = ShowFirstReserve;


            //右側選單
            Utilities.Select(RootTransformCache, transform, "btn_Menu").AddComponent<ClickEventWithSound>().OnClickCall = ShowMenu;
            Utilities.Select(RootTransformCache, transform, "btn_CloseModeLayoutBg").AddComponent<ClickEvent>().OnClickCall = CloseList;

            Utilities.Select(RootTransformCache, transform, BTN_TIRO).AddComponent<ClickEventWithSound>().OnClickCall = ShowTiroFrame;

            //mode setting
            Utilities.Select(RootTransformCache, transform, BTN_SET_MODE).AddComponent<ClickEventWithSound>().OnClickCall =
                ShowSetMode;

            // 主線故事
            Utilities.Select(RootTransformCache, transform, BTN_MAIN_STORY).AddComponent<ClickEventWithSound>().OnClickCall = ShowMainStory;
            // 角色
            Utilities.Select(RootTransformCache, transform, BTN_CHARACTER).AddComponent<ClickEventWithSound>().OnClickCall = ShowCharacter;
            // 大廳
            Utilities.Select(RootTransformCache, transform, "btn_Lobby").AddComponent<ClickEventWithSound>().OnClickCall = ShowLobby;
            // 抽卡
            Utilities.Select(RootTransformCache, transform, BTN_GACHA).AddComponent<ClickEventWithSound>().OnClickCall = ShowGacha;
            // 商城
            Utilities.Select(RootTransformCache, transform, BTN_MALL).AddComponent<ClickEventWithSound>().OnClickCall = ShowMall;
            // Fullchat
            Utilities.Select(RootTransformCache, transform, "btn_FullChat").AddComponent<ClickEventWithSound>().OnClickCall = ShowFullChannel;
            // QA 入口只在測試旗標開啟時顯示
            var qaButton = Utilities.Select(RootTransformCache, transform, "btn_QA");
            qaButton.AddComponent<ClickEventWithSound>().OnClickCall = ShowQA;
            // QA visibility is decided once, at setup; `ShowQA` repeats the same check when
            // clicked.
            qaButton.SetActive(IsQAEntryEnabled());
            // 社團入口：未解鎖時點擊會顯示「尚未解鎖」提示
            Utilities.Select(RootTransformCache, transform, "btn_club").AddComponent<ClickEventWithSound>().OnClickCall = ShowClub;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            //EventMGR 通常在BaseCanvas執行subscribe
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<BackgroundEvent>(this);
            EventMGR.Subscribe<BaseService.BaseServiceEvent>(this);
            EventMGR.Subscribe<BeginnerGiftEvent>(this);
            EventMGR.Subscribe<ChatEvent>(this);
            EventMGR.Subscribe<AccountUpLvEvent>(this);
            // The monthly-sign subscription is a plain C# event, so it is removed explicitly in
            // `UnregisterEvent`.
            MonthlySignEntry.Changed += RefreshMonthlySignEntry;
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            MonthlySignEntry.Changed -= RefreshMonthlySignEntry;
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<BackgroundEvent>(this);
            EventMGR.UnSubscribe<BaseService.BaseServiceEvent>(this);
            EventMGR.UnSubscribe<BeginnerGiftEvent>(this);
            EventMGR.UnSubscribe<ChatEvent>(this);
            EventMGR.UnSubscribe<AccountUpLvEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
        }

        /// <summary>
        /// 收集按鈕上的入口鎖定組件
        /// Collects the entry-lock components on the buttons
        /// </summary>
        private void CacheLockSystemActors()
        {
            _lockSystemActors.Clear();
            // A null result leaves the dictionary empty, and every entry then counts as unlocked.
            GameObject[] buttons = Utilities.SelectMulti(RootTransformCache, transform, LOCK_SYSTEM_BUTTON_NAMES);
            if (buttons == null)
            {
                return;
            }
            for (int i = 0; i < buttons.Length; i++)
            {
                if (buttons[i] == null)
                {
                    continue;
                }
                // Buttons without a `LockSystemActor` get no entry; a later duplicate name would
                // overwrite an earlier one.
                if (buttons[i].TryGetComponent<LockSystemActor>(out LockSystemActor actor))
                {
                    _lockSystemActors[LOCK_SYSTEM_BUTTON_NAMES[i]] = actor;
                }
            }
        }

        /// <summary>
        /// 系統條件更新時刷新各入口鎖定狀態
        /// </summary>
        private void RefreshLockSystemActors()
        {
            foreach (LockSystemActor actor in _lockSystemActors.Values)
            {
                actor.Refresh();
            }
        }

        private bool GetUnlockStatus(string buttonName)
        {
            // A missing or null actor means the entry has no lock and is treated as open.
            if (!_lockSystemActors.TryGetValue(buttonName, out LockSystemActor actor) || actor == null)
            {
                return true;
            }
            return actor.GetUnlockStatus();
        }

        /// <summary>
        /// 引導用的入口解鎖狀態查詢，未解鎖時顯示鎖定訊息
        /// </summary>
        /// <param name="target">要開啟的入口畫面</param>
        public bool CheckEntryUnlocked(LobbyTarget target)
        {
            string buttonName;
            switch (target)
            {
                case LobbyTarget.Gacha:
                    buttonName = BTN_GACHA;
                    break;
                case LobbyTarget.Shop:
                    buttonName = BTN_MALL;
                    break;
                case LobbyTarget.Character:
                    buttonName = BTN_CHARACTER;
                    break;
                case LobbyTarget.BattlePass:
                    if (CacheData.Inst.SystemConditionInfo_Before?.PassTicket == true)
                    {
                        return true;
                    }
                    ShowEntryLockedMessage().Forget();
                    return false;
                default:
                    return true;
            }
            if (GetUnlockStatus(buttonName))
            {
                return true;
            }
            ShowEntryLockedMessage().Forget();
            return false;
        }

        private static async UniTaskVoid ShowEntryLockedMessage()
        {
            // Without a message box service, no message is shown, but the caller still gets
            // `false`.
            CanvasMessageBox messageBox = BaseServiceLocator.Inst.GetService<CanvasMessageBox>();
            if (messageBox == null)
            {
                return;
            }
            await messageBox.ShowOKWindowResult("", LocalizationMGR.Inst.GetLocalizedString(LOC_ENTRY_LOCKED), false);
        }

        /// <summary>
        /// AccountUpLv 入口是否顯示中
        /// </summary>
        public bool IsAccountUpLvEntryShown()
        {
            return _AccountView != null && _AccountView.activeInHierarchy;
        }

        public bool IsTiroEntryShown()
        {
            return _TiroView != null && _TiroView.activeInHierarchy;
        }

        /// <summary>
        /// 系統解鎖演出正在排隊或正在播放
        /// </summary>
        public bool IsUnlockSequenceRunning()
        {
            // Also true while the sequence is only waiting in the login popup queue and has not
            // started yet.
            return _unlockSequenceRunning || LobbyLoginPopupQueue.IsQueued(UnlockQueueKey);
        }

        public void SetBottomButtonStatus(LobbyTarget target)
        {
            _bottomLayoutButtonStatus.SetStatus(target);
        }

        public bool IsMallUnlockShowFinished()
        {
            return IsUnlockShowFinished(BTN_MALL);
        }

        public bool IsGachaUnlockShowFinished()
        {
            return IsUnlockShowFinished(BTN_GACHA);
        }

        private bool IsUnlockShowFinished(string buttonName)
        {
            if (!_lockSystemActors.TryGetValue(buttonName, out LockSystemActor actor) || actor == null)
            {
                return true;
            }
            return actor.IsUnlockShowFinished();
        }

        public RectTransform GetMallEntryRect()
        {
            // Looked up by name on every call rather than cached; a missing object gives null.
            GameObject button = Utilities.Select(RootTransformCache, transform, BTN_MALL);
            return button != null ? button.transform as RectTransform : null;
        }

        /// <summary>
        /// 取得主線故事入口矩形，供新手導覽高亮
        /// </summary>
        public RectTransform GetMainStoryEntryRect()
        {
            return GetEntryRect(BTN_MAIN_STORY);
        }

        /// <summary>
        /// 取得角色入口矩形，供新手導覽高亮
        /// </summary>
        public RectTransform GetCharacterEntryRect()
        {
            return GetEntryRect(BTN_CHARACTER);
        }

        /// <summary>
        /// 取得 AccountUpLv 入口矩形，供新手導覽高亮
        /// </summary>
        public RectTransform GetAccountUpLvEntryRect()
        {
            return GetEntryRect(BTN_ACCOUNT_UP_LV);
        }

        /// <summary>
        /// 取得 Tiro 入口矩形，供新手導覽高亮
        /// </summary>
        public RectTransform GetTiroEntryRect()
        {
            return GetEntryRect(BTN_TIRO);
        }

        /// <summary>
        /// 取得 BattlePass 入口矩形，供新手導覽高亮
        /// </summary>
        public RectTransform GetBattlePassEntryRect()
        {
            return GetEntryRect(BTN_BATTLE_PASS);
        }

        /// <summary>
        /// 取得開始戰鬥入口矩形，供新手導覽高亮
        /// </summary>
        public RectTransform GetStartBattleEntryRect()
        {
            return GetEntryRect(BTN_START_BATTLE);
        }

        /// <summary>
        /// 取得配牌模式按鈕矩形，供新手導覽高亮
        /// </summary>
        public RectTransform GetSetModeEntryRect()
        {
            // These guide helpers return null when the fight setting actor is not assigned.
            return _lobbyFightSettingActor != null
                ? _lobbyFightSettingActor.GetSetModeRect()
                : null;
        }

        /// <summary>
        /// 取得牌局排名模式項目矩形，供展開後指名第一項高亮
        /// Returns the rect of the ranking-mode row, used to spotlight the first item on expand.
        /// </summary>
        public RectTransform GetRankingModeItemRect()
        {
            return _lobbyFightSettingActor != null
                ? _lobbyFightSettingActor.GetRankingModeItemRect()
                : null;
        }

        /// <summary>
        /// 取得牌局模式選擇列矩形
        /// </summary>
        public RectTransform GetModeTypeEntryRect()
        {
            return _lobbyFightSettingActor != null
                ? _lobbyFightSettingActor.GetModeTypeRect()
                : null;
        }

        /// <summary>
        /// 取得入口物件矩形
        /// </summary>
        /// <param name="buttonName">入口物件名稱</param>
        private RectTransform GetEntryRect(string buttonName)
        {
            GameObject button = Utilities.Select(RootTransformCache, transform, buttonName);
            return button != null ? button.transform as RectTransform : null;
        }

        /// <summary>
        /// 播放角色入口的解鎖演出
        /// </summary>
        public void PlayCharacterUnlockShow()
        {
            // Nothing plays if the character button has no lock actor.
            if (_lockSystemActors.TryGetValue(BTN_CHARACTER, out LockSystemActor actor) && actor != null)
            {
                actor.PlayUnlockShow();
            }
        }

        /// <summary>
        /// 月簽到入口狀態變動時，刷新右側選單的解鎖狀態
        /// </summary>
        private void RefreshMonthlySignEntry()
        {
            _rightViewLoopScrollInitialize?.RefreshUnlockState();
        }

        private void ApplyShowLayout()
        {
            RefreshFirstReserveButton();
            // 角色位置復位
            foreach (var transforms in _character.FindModules<CharacterMovement>())
            {
                transforms.SetDelayTime(0);
                transforms.SetDuration(0);
                transforms.DoMovement(null);
            }
            _bottomView.localPosition = new Vector3(0f, BottomViewShownY, 0f);
            _rightViewLoopScrollInitialize.SetList();
            // The menu position is restored from the cached open flag to one of the two exact
            // values that `ShowMenu` compares against.
            _rightMenuLayout.localPosition = CacheData.Inst.IsOpenMenuList ? Vector3.zero : new Vector3(0, RIGHT_MENU_ORIGINAL_Y, 0);
            _rightViewLoopScrollInitialize.ResetItemScale();
            LobbyEvent.Trigger(LobbyEventType.LobbyMoveIn);
        }
        /// <summary>
        /// 大廳的位置重製與圖片還原
        /// </summary>
        private void Reset()
        {
            // 角色位置復位
            foreach (var transforms in _character.FindModules<CharacterMovement>())
            {
                // Each movement module is reset, and `LobbyMoveOut` is then raised for listeners
                // outside this class.
                transforms.ResetModule();
            }
            _btnModeLayoutBg.SetActive(false);
            _lobbyFightSettingActor.OnReset();
            LobbyEvent.Trigger(LobbyEventType.LobbyMoveOut);
        }

        private async UniTaskVoid OnLock()
        {
            _isLock = true;
            // The previous delay is cancelled before a new source is created, so only the latest
            // delay can clear `_isLock`. A cancelled call never reaches the reset line.
            _cancelToken?.Cancel();
            _cancelToken?.Dispose();
            _cancelToken = null;
            _cancelToken = new CancellationTokenSource();
            // This delay uses scaled time. Destroy is handled through `OnDestroy` cancelling
            // `_cancelToken`.
            await UniTask.Delay(LOCK_DELAY_MS, false, PlayerLoopTiming.Update, _cancelToken.Token); // 等待動畫
            _isLock = false;
        }

        /// <summary>
        /// 第一次看到新解鎖的系統 播放動畫後刷新
        /// </summary>
        private void UnlockEvent()
        {
            // 登入彈窗與本段都依大廳目前的系統條件動畫，務必逐段循序演出
            // （SystemConditionInfo_After 會被下段結尾覆寫，這裡必須當下讀走，不能延後回呼）
            if (LobbyLoginPopupQueue.IsBusy)
            {
                LobbyLoginPopupQueue.RunWhenIdle(UnlockQueueKey, () =>
                {
                    if (this != null)
                    {
                        UnlockEvent();
                    }
                });
                return;
            }
            // An update that arrives during a run is not dropped: the flag makes
            // `FinishUnlockSequence` call this method again.
            if (_unlockSequenceRunning)
            {
                _pendingUnlockRefresh = true;
                return;
            }
            // Without an `After` snapshot there is nothing to animate, so the views are set
            // straight from `Before`.
            if (CacheData.Inst.SystemConditionInfo_After != null)
            {
                _unlockSequenceRunning = true;
                // The snapshot is stored because `After` can be replaced by a new update while the
                // animations play.
                _unlockSequenceTarget = CacheData.Inst.SystemConditionInfo_After;
                int version = ++_unlockSequenceVersion;
                GuardUnlockSequence(version).Forget();
                // The watchdog starts before the Block is taken, so the Block is released even if
                // no animation callback ever fires.
                AcquireBlock();

                // `SystemConditionInfo_Before` is dereferenced here, so it must be set whenever
                // `After` is. Each flag that differs between the two is queued in the fixed order
                // Account, Tiro, BattlePass, FirstReserve; unchanged flags are applied at once
                // from `Before`. For example, `PassTicket` false→true queues only
                // `BATTLE_PASS_VIEW`.
                var unlock = new System.Collections.Generic.List<string>();
                if (CacheData.Inst.SystemConditionInfo_Before.CampusTour != CacheData.Inst.SystemConditionInfo_After.CampusTour)
                {
                    unlock.Add(ACCOUNT_VIEW);
                }
                else
                {
                    _AccountView.SetActive(CacheData.Inst.SystemConditionInfo_Before.CampusTour);
                }
                if (CacheData.Inst.SystemConditionInfo_Before.NewbieTraining != CacheData.Inst.SystemConditionInfo_After.NewbieTraining)
                {
                    unlock.Add(TIRO_VIEW);
                }
                else if (isTiroFinish)
                {
                    _TiroView.SetActive(false);
                }
                else
                {
                    _TiroView.SetActive(CacheData.Inst.SystemConditionInfo_Before.NewbieTraining);
                }
                if (CacheData.Inst.SystemConditionInfo_Before.PassTicket != CacheData.Inst.SystemConditionInfo_After.PassTicket)
                {
                    unlock.Add(BATTLE_PASS_VIEW);
                }
                else
                {
                    _BattlePassView.SetActive(CacheData.Inst.SystemConditionInfo_Before.PassTicket);
                }
                if (CacheData.Inst.SystemConditionInfo_Before.FirstReserve != CacheData.Inst.SystemConditionInfo_After.FirstReserve)
                {
                    unlock.Add(FIRST_RESERVE_VIEW);
                }
                else if (isFirstReserveFinish)
                {
                    _FirstReserveView.SetActive(false);
                }
                else
                {
                    _FirstReserveView.SetActive(CacheData.Inst.SystemConditionInfo_Before.FirstReserve);
                }
                PlayUnlockSequence(unlock, 0);
            }
            else
            {
                RefreshUnlockViews();
            }
        }

        private void PlayUnlockSequence(System.Collections.Generic.List<string> unlock, int index)
        {
            if (this == null)
            {
                return;
            }
            // An empty list finishes at once. Otherwise each view is made visible in its
            // animation's callback, and only then does the next one start, so the animations never
            // overlap.
            if (unlock == null || index >= unlock.Count)
            {
                FinishUnlockSequence();
                return;
            }
            string viewName = unlock[index];
            _eventEnableActor.Play(viewName, GetUnlockViewRect(viewName), () =>
            {
                ApplyUnlockView(viewName);
                PlayUnlockSequence(unlock, index + 1);
            });
        }

        /// <summary>
        /// Unknown names give a null rect.
        /// </summary>
        private RectTransform GetUnlockViewRect(string viewName)
        {
            GameObject view;
            switch (viewName)
            {
                case ACCOUNT_VIEW:
                    view = _AccountView;
                    break;
                case TIRO_VIEW:
                    view = _TiroView;
                    break;
                case BATTLE_PASS_VIEW:
                    view = _BattlePassView;
                    break;
                case FIRST_RESERVE_VIEW:
                    view = _FirstReserveView;
                    break;
                default:
                    view = null;
                    break;
            }
            return view != null ? view.transform as RectTransform : null;
        }

        // 以 Block 鎖住操作；0→1 顯示、計數歸零才隱藏
        private void AcquireBlock()
        {
            if (_blockOwnerCount++ == 0)
            {
                BlockEvent.Trigger(BlockEventType.ShowBlock);
            }
        }

        private void ReleaseBlock()
        {
            // An extra release at 0 is ignored, so the count never goes negative and `HideBlock`
            // is not sent twice.
            if (_blockOwnerCount == 0)
            {
                return;
            }
            if (--_blockOwnerCount == 0)
            {
                BlockEvent.Trigger(BlockEventType.HideBlock);
            }
        }

        // 卡死安全網：解鎖演出若逾時未收尾，強制收尾釋放 Block
        private async UniTaskVoid GuardUnlockSequence(int version)
        {
            // This delay uses scaled time and ends early only when the lobby's destroy token
            // fires.
            await UniTask.Delay(UNLOCK_SEQUENCE_TIMEOUT_MS, false, PlayerLoopTiming.Update, SafeGetDestroyToken());
            // `FinishUnlockSequence` bumps the version, so a watchdog from an already-finished run
            // fails this check and returns.
            if (version != _unlockSequenceVersion || !_unlockSequenceRunning)
            {
                return;
            }
            Debug.LogError("[CanvasLobby] 系統解鎖演出逾時未收尾，強制收尾避免 Block 遮罩卡住畫面");
            FinishUnlockSequence();
        }

        private void FinishUnlockSequence()
        {
            // The running flag makes this idempotent between the normal end of the sequence and
            // the timeout.
            if (!_unlockSequenceRunning)
            {
                return;
            }
            _unlockSequenceRunning = false;
            _unlockSequenceVersion++;
            if (CacheData.Inst.SystemConditionInfo_After != null)
            {
                var target = _unlockSequenceTarget ?? CacheData.Inst.SystemConditionInfo_After;
                // If `After` was replaced during the run, only the snapshot that was animated is
                // committed as `Before`. The newer `After` is kept and the sequence runs again.
                // For example, snapshot S1 is animated, S2 arrives, and then `Before` = S1,
                // `After` stays S2, and `UnlockEvent` compares S1 with S2.
                bool replacedDuringSequence = !ReferenceEquals(target, CacheData.Inst.SystemConditionInfo_After);
                CacheData.Inst.SystemConditionInfo_Before = target;
                if (!replacedDuringSequence)
                {
                    CacheData.Inst.SystemConditionInfo_After = null;
                }
                else
                {
                    _pendingUnlockRefresh = true;
                }
            }
            _unlockSequenceTarget = null;
            // The views are refreshed from the committed `Before` and the Block is released before
            // any rerun, which then takes its own Block.
            RefreshUnlockViews();
            ReleaseBlock();
            if (_pendingUnlockRefresh)
            {
                _pendingUnlockRefresh = false;
                UnlockEvent();
            }
        }

        private void UnlockClub()
        {
            if (_ClubView == null)
            {
                return;
            }
            // The club entry's tint, text colour and lock icon all follow the same unlock result,
            // and each part is skipped if its object is missing.
            _ClubView.SetActive(true);//一定會顯示，點到未解鎖則顯示提示
            _isClubLocked = !IsClubUnlocked();
            Color tint = _isClubLocked ? ClubLockedColor : Color.white;
            if (_imgClub != null)
            {
                _imgClub.color = tint;
            }
            if (_imgClubIcon != null)
            {
                _imgClubIcon.color = tint;
            }
            if (txt_club != null)
            {
                txt_club.color = _isClubLocked ? ClubLockedTextColor : Color.white;
            }
            if (_objClubLock != null)
            {
                _objClubLock.SetActive(_isClubLocked);
            }
        }

        /// <summary>
        /// 判斷社團入口是否已解鎖：主線 S1C01 第 5 關已闖關 且 牌局最高積分 ≥ CLUB_UNLOCK_SCORE
        /// 未解鎖時入口顯示為灰色，點擊會顯示「尚未解鎖」訊息
        /// </summary>
        private bool IsClubUnlocked()
        {
            // Both parts are required: the stage condition first, then the score threshold from
            // `ClubSettingTable`.
            if (!IsClubUnlockStageCleared())
            {
                return false;
            }
            ClubSettingClass clubSetting = ClubSettingTable.Inst?.Setting;
            if (clubSetting == null)
            {
                //查不到設定時不鎖定
                return true;
            }
            // With no club setting available, a cleared stage alone unlocks the club.
            return GetMaxCharacterScore() >= clubSetting.CLUB_UNLOCK_SCORE;
        }

        /// <summary>
        /// 社團解鎖用的闖關判定：S1C01 第 5 關以後的關卡都算已過
        /// </summary>
        private static bool IsClubUnlockStageCleared()
        {
            return MainChapterUnlock.IsStageClearedWithMaxLast(CLUB_UNLOCK_CHAPTER_KEY, CLUB_UNLOCK_STAGE_NO);
        }

        private static int GetMaxCharacterScore()
        {
            // A null list gives 0 without logging.
            var cardGames = CacheData.Inst?.CardGameListInfo?.List;
            if (cardGames == null)
            {
                return 0;
            }
            // Returns the `GameScore` of the first entry with the `MAX_SCORE_CARD_GAME_ID` id, not
            // a maximum over the list. For example, entries (40001, 55) and (40002, 90) give 55.
            foreach (var card in cardGames)
            {
                if (card != null && card.CardgameID == MAX_SCORE_CARD_GAME_ID)
                {
                    return card.GameScore;
                }
            }

            // 找不到最高分牌局時以 0 分計，並記錄錯誤以利排查
            Debug.LogError($"[CanvasLobby] CardGameList 找不到 CardgameID={MAX_SCORE_CARD_GAME_ID} 的牌局，社團入口的積分門檻無從判定（以 0 分計）");
            return 0;
        }

        /// <summary>
        /// 判斷右側選單是否已解鎖：最高積分（同 IsClubUnlocked 使用的牌局積分）≥ MENU_UNLOCK_SCORE
        /// </summary>
        private static bool IsMenuUnlocked()
        {
            // For example, a score of 59 keeps the menu button hidden, while 60 shows it.
            return GetMaxCharacterScore() >= MENU_UNLOCK_SCORE;
        }

        /// <summary>
        /// 依右側選單解鎖狀態更新選單按鈕的顯示
        /// </summary>
        private void RefreshMenuVisible()
        {
            if (_btnMenu == null)
            {
                return;
            }
            // Only the menu button's visibility changes here; an already-open menu layout keeps
            // its position.
            _btnMenu.gameObject.SetActive(IsMenuUnlocked());
        }

        private void RefreshUnlockViews()
        {
            // Club and menu are refreshed even when `Before` is null; the four system entries then
            // keep their current visibility.
            UnlockClub();
            RefreshMenuVisible();
            SystemConditionInfo condition = CacheData.Inst.SystemConditionInfo_Before;
            if (condition == null)
            {
                return;
            }
            _AccountView.SetActive(condition.CampusTour);
            if (isTiroFinish)
            {
                _TiroView.SetActive(false);
            }
            else
            {
                _TiroView.SetActive(condition.NewbieTraining);
            }
            _BattlePassView.SetActive(condition.PassTicket);
            if (isFirstReserveFinish)
            {
                _FirstReserveView.SetActive(false);
            }
            else
            {
                _FirstReserveView.SetActive(condition.FirstReserve);
            }
        }

        private void ApplyUnlockView(string viewName)
        {
            // The snapshot being animated takes priority over a newer `After`, which takes
            // priority over `Before`; if all three are null, nothing changes.
            SystemConditionInfo condition = _unlockSequenceTarget ?? CacheData.Inst.SystemConditionInfo_After ?? CacheData.Inst.SystemConditionInfo_Before;
            if (condition == null)
            {
                return;
            }
            switch (viewName)
            {
                case ACCOUNT_VIEW:
                    _AccountView.SetActive(condition.CampusTour);
                    break;
                case TIRO_VIEW:
                    if (isTiroFinish)
                    {
                        _TiroView.SetActive(false);
                    }
                    else
                    {
                        _TiroView.SetActive(condition.NewbieTraining);
                    }
                    break;
                case BATTLE_PASS_VIEW:
                    _BattlePassView.SetActive(condition.PassTicket);
                    break;
                case FIRST_RESERVE_VIEW:
                    if (isFirstReserveFinish)
                    {
                        _FirstReserveView.SetActive(false);
                    }
                    else
                    {
                        _FirstReserveView.SetActive(condition.FirstReserve);
                    }
                    // 首充禮入口顯示後再檢查角色獲得演出
                    TryPlayGetCharacterGiftAnimation();
                    break;
            }
        }

        /// <summary>
        /// 把文字縮到單行可放下；給只差些微長度的單行標題用
        /// </summary>
        /// <param name="text">要縮的文字</param>
        private static void FitOneLine(Text text)
        {
            if (text == null)
            {
                return;
            }
            // The minimum is clamped to the maximum, so a minimum above the maximum leaves the
            // size at the maximum.
            int maxSize = text.resizeTextMaxSize;
            int minSize = Mathf.Min(text.resizeTextMinSize, maxSize);
            // Best-fit is turned off so Unity does not override the chosen `fontSize`, and
            // overflow is allowed so the measurement is a single unwrapped line.
            text.resizeTextForBestFit = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.fontSize = maxSize;
            float width = text.rectTransform.rect.width;
            // Shrinks one point at a time from the maximum. For example, with max 40, min 20 and a
            // 300-unit rect, widths of 330, 320, 308, 299 stop at size 37; if nothing fits, it
            // stops at 20.
            while (text.fontSize > minSize && MeasurePreferred(text, text.fontSize, false) > width)
            {
                text.fontSize--;
            }
        }

        /// <summary>
        /// 把一組逐字斷行的標題壓到字級一致（取最小那個、仍是各自寬度/行數內能放下的最大字級），
        /// 各鈕才看起來一樣大
        /// </summary>
        /// <param name="texts">要對齊字級的標題</param>
        private static void FitWrapSameSize(params Text[] texts)
        {
            // Each title is shrunk by wrapped height inside its own rect, and all of them then get
            // the smallest resulting size. For example, fitted sizes 32, 28, 30 and 30 all become
            // 28.
            int common = int.MaxValue;
            foreach (Text text in texts)
            {
                if (text == null)
                {
                    continue;
                }
                int maxSize = text.resizeTextMaxSize;
                int minSize = Mathf.Min(text.resizeTextMinSize, maxSize);
                text.resizeTextForBestFit = false;
                text.horizontalOverflow = HorizontalWrapMode.Wrap;
                text.fontSize = maxSize;
                float height = text.rectTransform.rect.height;
                while (text.fontSize > minSize && MeasurePreferred(text, text.fontSize, true) > height)
                {
                    text.fontSize--;
                }
                common = Mathf.Min(common, text.fontSize);
            }
            // If every text is null, no size is applied.
            if (common == int.MaxValue)
            {
                return;
            }
            foreach (Text text in texts)
            {
                if (text != null)
                {
                    text.fontSize = common;
                }
            }
        }

        /// <summary>
        /// 按 fontSize 量測文字所需寬度或高度（Unity Text 無直接 API）。isHeight=true 時以目前寬度量測所需高度
        /// </summary>
        private static float MeasurePreferred(Text text, int fontSize, bool isHeight)
        {
            // A width of 0 leaves the line unconstrained for the width measurement. The height
            // measurement uses the text's current rect width, so wrapping matches what is drawn.
            Vector2 size = isHeight ? new Vector2(text.rectTransform.rect.width, 0f) : Vector2.zero;
            TextGenerationSettings settings = text.GetGenerationSettings(size);
            // A scale factor of 1 keeps the result in the same units as `rect.width` and
            // `rect.height` it is compared with, whatever the canvas scaling.
            settings.scaleFactor = 1f;
            settings.fontSize = fontSize;
            settings.resizeTextForBestFit = false;
            TextGenerator generator = text.cachedTextGeneratorForLayout;
            return isHeight
                ? generator.GetPreferredHeight(text.text, settings)
                : generator.GetPreferredWidth(text.text, settings);
        }
    }
}
