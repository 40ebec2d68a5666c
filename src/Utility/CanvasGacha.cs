/*
 * Drives the gacha page: it reacts to lobby, gacha, wallet and reconnect events, builds the pool
 * scroll list from the server's pool info and swaps the pool scene, wallet icon and character fade
 * data whenever the selected pool changes. A spin runs as a chain of events: SpinResult stores the
 * awards, AnimationStep1 hides the UI layers and plays a sweep transition into three Spine layers,
 * OnTouch picks a rarity sound and raises AnimationStep2, and the rarity-specific book opening
 * then raises FinishStep2 after a fixed delay. DefaultPos puts every layer, tween and Spine back
 * to the idle pool screen. The flags _isEnteringPage, _isApplyingPoolInfoUpdate and
 * _poolSelectionCallbackFired let OnSelectionChanged tell a user's pool switch from one made by
 * code. _isPoolInfoUpdatePending holds back pool refreshes until the page is back on the idle pool
 * screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using QUAMEDOR;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Extensions;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;
using static Utility.Other.Utilities;

namespace Utility
{
    /// <summary>
    /// 扭蛋頁的畫面（CanvasGacha）。
    /// 負責初始化、排序、切換卡池、播放入場/轉場/結束動畫，以及與以太兌換場景的交互。
    /// </summary>
    public class CanvasGacha : BaseUIController,
        IEventListener<LobbyEvent>,
        IEventListener<GachaEvent>, IEventListener<WalletEvent>,
        IEventListener<BaseService.BaseServiceEvent>
    {
        #region Fields

        /// <summary>卡池輪播列（水平滾動卡池列表）。</summary>
        [SerializeField] private GachaPoolScrollView _gachaPoolScrollView;
        /// <summary>扭蛋機 Spine – 背景層。</summary>
        private SkeletonGraphic _spineBG;
        /// <summary>扭蛋機 Spine – 桌面層。</summary>
        private SkeletonGraphic _spineTable;
        /// <summary>扭蛋機 Spine – 中層 / 書本。</summary>
        private SkeletonGraphic _spineBook;
        // 書本轉場時會被位移/淡出的 UI 層
        private RectTransform _rectLayerTop;
        private RectTransform _rectLayerBottom;
        /// <summary>
        /// The top, bottom and info-frame canvas groups are faded out and made non-interactive in
        /// BookPlayStep1, and only DefaultPos restores them through SetCanvasGroupVisible, so input
        /// stays blocked until a reset runs.
        /// </summary>
        private CanvasGroup _canvasGroupLayerTop;
        private CanvasGroup _canvasGroupLayerBottom;
        private CanvasGroup _canvasGroupInfoFrame;
        private const float InfoFrameFadeDuration = 0.1f;   // InfoFrame 切換動畫速度（秒）

        // ---- 多語系 Key ----
        private const string LangExchange = "57";          // 兌換
        /// <summary>
        /// These keys are resolved on every ShowCanvas call, so the three labels pick up the
        /// current language each time the page is shown.
        /// </summary>
        private const string LangRecord   = "112";         // 記錄
        private const string LangInfo     = "8325";        // 說明
        // Text – 依語系設定
        private Text _txtExchange, _txtRecord, _txtInfo;
        /// <summary>
        /// Snapshot of the server pool info that PoolCallback, SetSkinData, SyncPoolPosition and
        /// OnSelectionChanged index through Player[0].Pools. It is set by GoTo, OnReconnect and
        /// ApplyPoolInfoUpdate. GoTo sets it to null when it targets another page, and
        /// OnSelectionChanged then ignores selections.
        /// </summary>
        private GachaInformationInfo _gachaTableFightInfo;
        /// <summary>目前選取的卡池 ID。</summary>
        private int _poolID;
        
        /// <summary>書本入場/退場的掃光轉場。</summary>
        [SerializeField] private GachaSweepTransition _sweepTransition;
        /// <summary>卡池場景。</summary>
        [SerializeField] private GachaPoolScene _poolScene;
        /// <summary>常駐卡池的場景鍵。</summary>
        private const string GeneralPoolSuffix = "all";
        /// <summary>常駐卡池的 PoolType。</summary>
        private const string PoolTypeGeneral = "常駐池";
        /// <summary>常駐卡池名稱、座右銘的多語系鍵（Localization_Mall 表）。</summary>
        private const string LocKeyGeneralPoolName = "7162";
        private const string LocKeyGeneralPoolQuote = "7163";
        /// <summary>
        /// Used both for the ±1500 slide and for the fade of the top and bottom layers in
        /// BookPlayStep1, so the two effects end together.
        /// </summary>
        private const float LayerHideDuration = 0.4f;        // 上下 UI 層隱藏動畫時間（秒）
        private const float CharacterHideSpeed = 0.1f;       // 角色淡出時間（秒）
        
        // ---- 角色顯示（本頁透明角色舞台，見 Scripts/UI/Common/Character）----
        /// <summary>角色與動態背景的入口。</summary>
        [SerializeField] private Character _character;
        /// <summary>本頁按鈕的安全區偏移設定（刘海機型，見 TopUISafeAreaActor）。</summary>
        [SerializeField] private TopUISafeAreaActor[] _topSafeAreaActors;
        private GachaCharacterFadeAction _fadeAction;         // 角色淡入/淡出控制
        /// <summary>畫面暗幕。</summary>
        private Image _imgBlack;
        private GachaWalletActor _gachaWalletActor;           // 顯示目前卡池的儲值幣圖示
        private GachaSpinInformationActor _gachaSpinInformationActor;
        private CancellationTokenSource _step2Cts;            // 結果卡片動畫專用取消源，與書本等待分開管理
        /// <summary>
        /// Set when a pool update arrives off the idle screen, or on reconnect during a result or
        /// inside EtherWorkshop. It is consumed by DefaultPos or OnEtherWorkshopClosed and cleared
        /// by Close and GoTo.
        /// </summary>
        private bool _isPoolInfoUpdatePending;                // 記錄是否有 pending 的更新
        private bool _isApplyingPoolInfoUpdate;               // 套用卡池更新指令流程中
        /// <summary>
        /// Reset before SetSkinData and set by OnSelectionChanged. If it is still false afterwards,
        /// the scroll view did not report the selection and the caller applies the pool by hand.
        /// </summary>
        private bool _poolSelectionCallbackFired;             // 卡池選取回呼是否有被觸發
        private bool _isEnteringPage;                         // 進入頁面中
        private bool _isResultPending;                        // 是否有待顯示的結果
        /// <summary>
        /// Incremented by OnOpenExchange, HideCanvas and each WaitMove call. A delayed WaitMove
        /// only acts if no increment happened during its wait.
        /// </summary>
        private int  _moveVersion;                            // 避免 OnCloseExchange 舊的延遲動畫打亂新的位置
        /// <summary>
        /// Award groups of the latest SpinResult; OnTouchCheckRarity scans every group for the
        /// highest rarity.
        /// </summary>
        private List<List<GachaUserSpinAwardsSkillInfo>> _listInfo = new List<List<GachaUserSpinAwardsSkillInfo>>();
        private readonly MallTabBar _mallTabBar = new MallTabBar();
        /// <summary>
        /// Owned by WaitBook, which cancels and recreates it on each call, so only the newest 500
        /// ms wait can raise OnBookFinish.
        /// </summary>
        private CancellationTokenSource _cancelToken = new CancellationTokenSource();
        /// <summary>
        /// Shared empty list handed to the fade action for general pools; it is never added to.
        /// </summary>
        private static readonly List<int> NoPoolCharacters = new List<int>();

        // Spine 動畫名稱常數
        private const string AnimBookStartLoopBg     = "book_start_loop_bg";      // 背景：入場後循環
        /// <summary>
        /// The StartLoop variants are set directly by the SpinAgain path of InitializeBackground,
        /// with no start animation before them.
        /// </summary>
        private const string AnimBookStartLoopTable  = "book_start_loop_table";   // 桌面：入場後循環
        private const string AnimBookDropsMiddle     = "book_drops_middle";       // 備用（目前未作主動使用）
        private const string AnimBookStartLoopMiddle = "book_start_loop_middle"; // 中層：入場後循環
        private const string AnimBookOpenLoopMiddle  = "book_open_loop_middle";  // 中層：書本靜止展開態
        /// <summary>
        /// Start animations play once in PlayBookStartSpine, and each layer's Complete handler then
        /// switches that layer to its matching Loop animation.
        /// </summary>
        private const string AnimBookStartBg        = "book_start_bg";      // 背景：轉場啟動動畫
        private const string AnimBookLoopBg         = "book_loop_bg";       // 背景：常駐循環
        private const string AnimBookStartTable     = "book_start_table";   // 桌面：轉場啟動動畫
        private const string AnimBookLoopTable      = "book_loop_table";    // 桌面：常駐循環
        private const string AnimBookStartMiddle    = "book_start_middle";  // 中層：轉場啟動動畫
        private const string AnimBookLoopMiddle     = "book_loop_middle";   // 中層：常駐循環
        /// <summary>
        /// The Open animations play once in BookPlayStep2 together with the middle layer's
        /// book_open_middle_lv{level}, whose name is built at runtime.
        /// </summary>
        private const string AnimBookOpenTable      = "book_open_table";    // 桌面：書本展開動畫
        private const string AnimBookOpenBg         = "book_open_bg";       // 背景：書本展開動畫
        #endregion

        #region Public Methods

        /// <summary>
        /// 取得扭蛋頁「立即扭蛋」按鈕的 RectTransform（用於新手教學箭頭對齊）。
        /// </summary>
        public RectTransform GetGacha1ButtonRect()
        {
            // Looks the button up by name under the cached root. A missing object gives null, and
            // the as-cast also gives null if the transform is not a RectTransform.
            GameObject go = Utilities.Select(RootTransformCache, transform, "btn_Gacha1");
            if (go == null) return null;
            return go.transform as RectTransform;
        }

        #endregion

        #region Event Callbacks

        /// <summary>
        /// [BaseService] 斷線重連後，若目前正停留在扭蛋相關畫面，
        /// 重新跑一次「進房」流程。
        /// </summary>
        public void OnEventTrigger(BaseService.BaseServiceEvent events)
        {
            // Only room reconnects matter here; every other service event is ignored.
            if (events.Type != BaseService.BaseServiceEventType.RoomReconnect) return;

            NowPosition currentPosition = Singleton<CacheData>.Inst.GetNowPosition();
            // Covers every gacha sub-screen plus EtherWorkshop; at any other position the
            // reconnect is left alone.
            if (currentPosition is NowPosition.Gacha or NowPosition.GachaDefault or NowPosition.GachaEvent
                or NowPosition.GachaSpinStart or NowPosition.GachaSpinResult or NowPosition.GachaSpinRecord
                or NowPosition.GachaInfo or NowPosition.GachaExchange or NowPosition.GachaExchangeInput
                or NowPosition.EtherWorkshop)
            {
                // The waiting overlay is raised before room re-entry is requested.
                WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
                MallRoom.ReEnterAfterReconnect();
            }
        }

        /// <summary>儲值幣數量更新 → 刷新扭蛋頁錢包圖示。</summary>
        public void OnEventTrigger(WalletEvent events)
        {
            // ApplyPoolInfoUpdate also raises WalletUpdate itself, so a pool refresh reaches this
            // path as well.
            if (events.Type == WalletEventType.WalletUpdate)
            {
                _gachaSpinInformationActor.UpdatePoolInfo();
            }
        }

        /// <summary>扭蛋頁核心事件總入口：卡池更新/切換、抽卡結果轉場、以太兌換交互…</summary>
        public void OnEventTrigger(GachaEvent events)
        {
            // Several cases raise further GachaEvents, such as ResultDetail from OnReconnect, and
            // those come back through this same handler.
            switch (events.Type)
            {
                // 抽卡結果播放入場動畫
                case GachaEventType.SpinResult:
                    // Only records the awards and marks a result as pending; the animation itself
                    // is driven by the later AnimationStep events. OnReconnect reads
                    // _isResultPending to decide whether to finish the result first.
                    _isResultPending = true;
                    Singleton<CacheData>.Inst.SetNowPosition(NowPosition.GachaSpinStart);
                    _listInfo = events.GachaUserSpinInfo.SpinAwards;
                    break;

                // 用戶表示滿意結果後觸發的書本結束動畫
                case GachaEventType.ResultDetail:
                    _isResultPending = false;
                    // Cancelling the step-2 wait keeps a late FinishStep2 from firing after the
                    // user has moved past the result.
                    CancelStep2();
                    _sweepTransition.Stop();                // 結束抽卡結果的書本結束動畫後停止掃光，下次啟動再從頭播放
                    if (_poolScene.IsVisible)
                    {
                        // InitializeBackground with isAgain hides the pool scene and brings back
                        // the Spine layers; it only runs if the pool scene is currently showing.
                        InitializeBackground(isAgain: true, playSound: true);
                    }
                    // The book is re-initialized and held on the open pose without looping.
                    _spineBook.Initialize(true);
                    _spineBook.AnimationState.SetAnimation(0, AnimBookOpenLoopMiddle, false); // 保持書本靜止展開態
                    break;

                // 書本在手指點擊時動畫（步驟1-5）
                case GachaEventType.AnimationStep1:
                    BookPlayStep1();
                    break;

                // 書本展開動畫（步驟6-10）
                case GachaEventType.AnimationStep2:
                    // The level is the string "1" to "3" that OnTouchCheckRarity passes when it
                    // raises this event.
                    BookPlayStep2(events.ResultLevel).Forget();
                    break;

                // 動畫完成，重置位置
                case GachaEventType.ResultFinish:
                    // DefaultPos also applies any pending pool update; the wallet icon is then
                    // synced to the current pool.
                    DefaultPos(playSound: false);
                    SyncPoolPosition();
                    break;

                // 再抽一次時的快速重置
                case GachaEventType.SpinAgain:
                    InitializeBackground(isAgain: true, playSound: true);
                    break;

                // 點擊中央區域時檢查稀有度並播放相應聲效
                case GachaEventType.OnTouch:
                    OnTouchCheckRarity();
                    break;
                
                // 開啟以太兌換室
                case GachaEventType.OnOpenExchange:
                    // Bumping the version voids any WaitMove still waiting from an earlier close,
                    // so it cannot restart movement while the exchange is open.
                    _moveVersion++;
                    foreach (CharacterMovement module in _character.FindModules<CharacterMovement>())
                    {
                        module.Kill();
                        module.DoOutMovement();
                    }
                    break;
                
                case GachaEventType.OpenEtherWorkshop:
                    Exchange();
                    break;
                    
                // 關閉以太兌換室
                case GachaEventType.OnCloseExchange:
                    // WaitMove waits 300 ms before replaying movement, so a quick reopen can
                    // cancel it through _moveVersion.
                    WaitMove();
                    SyncPoolPosition();
                    break;

                case GachaEventType.OnReconnect:
                    // During a result the pool refresh is deferred: ResultDetail finishes the book
                    // here, and the pending flag is later consumed by DefaultPos, for example on
                    // ResultFinish.
                    if (_isResultPending && Singleton<CacheData>.Inst.GetNowPosition() == NowPosition.GachaSpinStart)
                    {
                        // 抽卡結果演出進行中：先收尾結果動畫，並標記待更新卡池
                        _isPoolInfoUpdatePending = true;
                        GachaEvent.Trigger(GachaEventType.ResultDetail);
                    }
                    else
                    {
                        // 依目前位置重建扭蛋頁
                        _gachaTableFightInfo = events.GachaInformationInfo;
                        _isPoolInfoUpdatePending = false;
                        switch (Singleton<CacheData>.Inst.GetNowPosition())
                        {
                            case NowPosition.Gacha:
                            case NowPosition.GachaDefault:
                            case NowPosition.GachaEvent:
                            case NowPosition.GachaSpinStart:
                            case NowPosition.GachaSpinResult:
                            case NowPosition.GachaSpinRecord:
                            case NowPosition.GachaInfo:
                                // All idle and result positions fall back to the plain Gacha
                                // position before the page is rebuilt.
                                Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Gacha);
                                DefaultPos(playSound: false);
                                LobbyEvent.Trigger(LobbyEventType.ShowLobbyBottom, LobbyTarget.None,
                                    StoreTarget.None);
                                // 依目前（重連後）的伺服器池資料重建畫面
                                var connPlayer = _gachaTableFightInfo?.Player is { Count: > 0 } ? _gachaTableFightInfo.Player[0] : null;
                                List<GachaInformationPoolInfo> connPools = connPlayer?.Pools;
                                if (connPools is { Count: > 0 })
                                {
                                    // SetSkinData selects index 0 in the scroll view, and
                                    // PoolCallback then applies the first pool's wallet icon,
                                    // _poolID and scene directly.
                                    SetSkinData(connPools.Count, 0);
                                    PoolCallback(connPools[0].ID);
                                }

                                ShowCanvas();
                                break;
                            case NowPosition.GachaExchange:
                            case NowPosition.GachaExchangeInput:
                                // 重連後需重拉兌換列表
                                Singleton<ClientSend>.Inst.GachaPoolUserExchangeOpen();
                                break;
                            case NowPosition.EtherWorkshop:
                                // 製魂工坊常駐於 Gacha 下，關閉時再統一刷新
                                _isPoolInfoUpdatePending = true;
                                break;
                        }
                    }
                    break;
                    
                // 獎品更新：刷新目前卡池的錢包圖示
                case GachaEventType.OnPrizeUpdate:
                {
                    // Reads the cached info rather than _gachaTableFightInfo and matches the
                    // current _poolID. If no pool matches, the icon is left as it is.
                    GachaInformationInfo info = Singleton<CacheData>.Inst.GachaInformationInfo;
                    var infoPools = info?.Player is { Count: > 0 } ? info.Player[0]?.Pools : null;
                    // A null pool list becomes an empty one, so the loop simply does nothing.
                    foreach (var pool in infoPools ?? new List<GachaInformationPoolInfo>())
                    {
                        if (pool.ID != _poolID) continue;
                        _gachaWalletActor.SetItemSprite(pool.PoolType);
                        break;
                    }
                    break;
                }
                
                // Hall 池目錄更新（切換/重登/重連）：即時刷新目前卡池的角色動態背景
                case GachaEventType.OnPoolsUpdate:
                    // The character data is refreshed from the cached pool list; the fade-in is
                    // only played on the idle screen.
                    RefreshPoolCharacters();
                    break;
                    
                // 扭蛋相關資訊獲取後 - 卡池更新
                case GachaEventType.OnPoolInfoUpdate:
                    // Applied at once only on the idle screen, otherwise stored as pending.
                    ApplyPoolInfoUpdate();
                    break;
                    
                // 關閉製魂工坊 - 檢查是否需要更新動畫
                case GachaEventType.OnCloseEtherWorkshop:
                    // A deferred update is applied here, and pool expiry is checked again.
                    OnEtherWorkshopClosed();
                    break;
            }
        }

        /// <summary>大廳事件：離開時隱藏扭蛋頁；以 GoTo 切入時更新卡池目錄並播放入場動畫。</summary>
        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                // 關閉扭蛋頁
                case LobbyEventType.Close:
                    // The pending flag is dropped, so an update held while the page was open is
                    // not applied on leaving.
                    HideCanvas();
                    _isPoolInfoUpdatePending = false;
                    DefaultPos(playSound: false);
                    break;
                
                // 前往扭蛋頁面
                case LobbyEventType.GoTo:
                {
                    // Order matters: the position is set first, the pending flag is cleared so
                    // DefaultPos cannot apply stale cached data over the fresh info, and only then
                    // is the list built and selected.
                    if (events.LobbyTarget == LobbyTarget.Gacha)
                    {
                        Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Gacha);
                        GachaEvent.Trigger(GachaEventType.OnPrizeUpdate);
                        _gachaTableFightInfo = events.GachaInformationInfo;
                        _isPoolInfoUpdatePending = false;
                        DefaultPos(false);
                        
                        // 卡池選取回呼未被觸發時，手動選取第一個卡池
                        var info = _gachaTableFightInfo;
                        var player = info?.Player is { Count: > 0 } ? info.Player[0] : null;
                        List<GachaInformationPoolInfo> pools = player?.Pools;
                        // _isEnteringPage stops OnSelectionChanged from playing the book
                        // transition during this first selection. The finally block clears it even
                        // if SetSkinData throws.
                        _isEnteringPage = true;
                        _poolSelectionCallbackFired = false;
                        try
                        {
                            SetSkinData(pools?.Count ?? 0, 0);
                            // Fallback for when the scroll view did not report the selection: the
                            // first pool's characters, fade and callback are applied by hand.
                            if (!_poolSelectionCallbackFired && pools is { Count: > 0 })
                            {
                                SetPoolCharacters(pools[0]);
                                _fadeAction.PlayFadeAction(false);
                                PoolCallback(pools[0].ID);
                            }
                        }
                        finally
                        {
                            _isEnteringPage = false;
                        }
                        // DefaultPos already ran InitializeBackground once. This second call
                        // restarts WaitBook, which cancels the earlier 500 ms wait, so
                        // OnBookFinish fires once, about 500 ms after this point.
                        ShowCanvas();
                        // 書本入場動畫
                        InitializeBackground(isAgain: false, playSound: false);

                        // 從招募轉跳時，最後再關閉載入
                        if (Singleton<CacheData>.Inst.QuitRoomType == QuitRoomType.Recruit)
                        {
                            // When the page was entered from recruiting, the loading screen is
                            // hidden only after the page is fully set up.
                            Singleton<CacheData>.Inst.QuitRoomType = QuitRoomType.Null;
                            AuthLoadingEvent.Trigger(AuthLoadingEventType.HideCanvas, 0);
                        }
                    }
                    else
                    {
                        // Clearing the info makes OnSelectionChanged ignore selections while the
                        // page is away.
                        _gachaTableFightInfo = null;
                        HideCanvas();
                    }
                    break;
                }
            }
        }
        
        #endregion

        #region Menu Management

        /// <summary>
        /// Sets the visibility state of a canvas group.
        /// </summary>
        /// <param name="cg">Canvas group to modify.</param>
        /// <param name="visible">Whether the canvas group should be visible.</param>
        private void SetCanvasGroupVisible(CanvasGroup cg, bool visible)
        {
            // Visibility is all-or-nothing: alpha together with raycast blocking and
            // interactivity.
            cg.alpha = visible ? 1 : 0;
            cg.blocksRaycasts = visible;
            cg.interactable = visible;
        }

        /// <inheritdoc />
        public override void ShowCanvas()
        {
            // Each show re-selects the Library tab, re-localizes the three labels, redraws the
            // visible pool cells and restarts every character movement module.
            base.ShowCanvas();
            _mallTabBar.SetSelected(MallTab.Library); 
            
            // Initialize UI
            _txtExchange.text = MonoSingleton<Localization.LocalizationMGR>.Inst.GetLocalizedString(LangExchange);
            _txtRecord.text   = MonoSingleton<Localization.LocalizationMGR>.Inst.GetLocalizedString(LangRecord);
            _txtInfo.text     = MonoSingleton<Localization.LocalizationMGR>.Inst.GetLocalizedString(LangInfo);
            _gachaPoolScrollView.RefreshVisibleCells();
            _gachaSpinInformationActor.UpdatePoolInfo();
            foreach (CharacterMovement module in _character.FindModules<CharacterMovement>())
            {
                module.DoMovement();
            }
        }

        /// <inheritdoc />
        public override void HideCanvas()
        {
            // Bumping _moveVersion voids pending WaitMove calls. Stopping the sweep, cancelling
            // the step-2 wait and resetting characters, fade and pool scene leaves nothing running
            // while hidden.
            base.HideCanvas();
            _moveVersion++;
            _isResultPending = false;
            _sweepTransition.Stop();
            CancelStep2();
            ResetCharacter();
            _fadeAction.Reset();
            _poolScene.Unload();
        }

        /// <summary>等待以太兌換面板關閉動畫（0.3s）後重新播放角色移動，確保角色位置正確還原。</summary>
        private async UniTaskVoid WaitMove()
        {
            // Example: a close sets the version to 5, and an open 100 ms later raises it to 6; at
            // 300 ms the first wait sees 5 ≠ 6 and returns without moving the characters.
            int version = ++_moveVersion;   // 版本號：避免舊的延遲覆蓋新狀態
            
            await UniTask.Delay(300);
            // this == null uses Unity's destroyed-object check, so a wait that outlives the
            // component stops here.
            if (this == null || version != _moveVersion) return;    // 物件已銷毀或已有新版本時略過
            
            CharacterMovement[] modules = _character.FindModules<CharacterMovement>();
            foreach (CharacterMovement module in modules)
            {
                module.Kill();
                module.DoMovement();
            }
        }

        /// <summary>重置角色所有移動模組到初始狀態，用於隱藏頁面時。</summary>
        private void ResetCharacter()
        {
            CharacterMovement[] modules = _character.FindModules<CharacterMovement>();
            foreach (CharacterMovement module in modules)
            {
                module.ResetModule();
            }
        }
        
        #endregion
        
        #region Initialization
        /// <inheritdoc />
        protected override void InitializeUI()
        {
            // LayerTop and LayerBottom are looked up more than once; the same objects receive the
            // actor, RectTransform and CanvasGroup components.
            base.InitializeUI();
            _gachaPoolScrollView.OnSelectionChanged(OnSelectionChanged);
            _gachaWalletActor = Select(RootTransformCache, transform, "LayerTop").GetOrAddComponent<GachaWalletActor>();
            _gachaWalletActor.InitializeUI();
            _gachaSpinInformationActor = Select(RootTransformCache, transform, "LayerBottom").GetOrAddComponent<GachaSpinInformationActor>();
            _gachaSpinInformationActor.InitializeUI();
            // The information actor calls back into OnPoolExpired when the shown pool runs out.
            _gachaSpinInformationActor.OnPoolExpired = OnPoolExpired;
            _spineBG = Select(RootTransformCache, transform, "spine_BG").GetOrAddComponent<SkeletonGraphic>();
            _spineTable = Select(RootTransformCache, transform, "spine_Table").GetOrAddComponent<SkeletonGraphic>();
            _spineBook = Select(RootTransformCache, transform, "spine_Book").GetOrAddComponent<SkeletonGraphic>();
            _imgBlack = Select(RootTransformCache, transform, "img_black").GetOrAddComponent<Image>();
            _rectLayerTop           = Select(RootTransformCache, transform, "LayerTop").GetOrAddComponent<RectTransform>();
            _rectLayerBottom        = Select(RootTransformCache, transform, "LayerBottom").GetOrAddComponent<RectTransform>();
            _canvasGroupLayerTop    = Select(RootTransformCache, transform, "LayerTop").GetOrAddComponent<CanvasGroup>();
            _canvasGroupLayerBottom = Select(RootTransformCache, transform, "LayerBottom").GetOrAddComponent<CanvasGroup>();
            GameObject infoFrameGo = Select(RootTransformCache, transform, "InfoFrame");
            // Reuses an existing CanvasGroup on InfoFrame or adds one, so the fades in
            // BookPlayStep1 and DefaultPos always have a target.
            _canvasGroupInfoFrame = infoFrameGo.GetComponent<CanvasGroup>();
            if (_canvasGroupInfoFrame == null)
                _canvasGroupInfoFrame = infoFrameGo.AddComponent<CanvasGroup>();

            // 角色/背景舞台
            _fadeAction = Select(RootTransformCache, transform, "Character")
                .GetOrAddComponent<GachaCharacterFadeAction>();
            // The character stage is initialized before any FindModules call in ShowCanvas,
            // HideCanvas or WaitMove.
            _character.Initialization();

            _txtExchange = Select(RootTransformCache, transform, "txt_Exchange").GetComponent<Text>();
            _txtRecord   = Select(RootTransformCache, transform, "txt_Record").GetComponent<Text>();
            _txtInfo     = Select(RootTransformCache, transform, "txt_Info").GetComponent<Text>();

            // The notch offset is applied once at initialization, not on each show.
            foreach (TopUISafeAreaActor actor in _topSafeAreaActors)
            {
                actor.ApplyNotchOffsetToUserFrame();
            }
        }

        /// <inheritdoc />
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            // Each button gets a sound-playing click component, created if it is not already
            // there.
            Select(RootTransformCache, transform, "btn_Info")
                .GetOrAddComponent<ClickEventWithSound>().OnClickCall = GachaInformation;
            Select(RootTransformCache, transform, "btn_Promotion")
                .GetOrAddComponent<ClickEventWithSound>().OnClickCall = Promotion;
            Select(RootTransformCache, transform, "btn_Exchange")
                .GetOrAddComponent<ClickEventWithSound>().OnClickCall = Exchange;
            Select(RootTransformCache, transform, "btn_Record")
                .GetOrAddComponent<ClickEventWithSound>().OnClickCall = SpinRecord;
            // The tab bar binds against this page's transform; ShowCanvas later marks Library as
            // selected.
            _mallTabBar.Bind(transform);
        }

        /// <inheritdoc />
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            // Matches UnregisterEvent one for one, so each event type is subscribed exactly once.
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<WalletEvent>(this);
            EventMGR.Subscribe<GachaEvent>(this);
            EventMGR.Subscribe<BaseService.BaseServiceEvent>(this);
        }

        /// <inheritdoc />
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<WalletEvent>(this);
            EventMGR.UnSubscribe<GachaEvent>(this);
            EventMGR.UnSubscribe<BaseService.BaseServiceEvent>(this);
        }
        
        /// <inheritdoc />
        protected override void InitializeData()
        {
            base.InitializeData();
            // The page starts hidden, which also stops any transition and resets the characters
            // and pool scene.
            HideCanvas();
        }
        
        #endregion

        #region Button Event Handlers
        
        #region Show Spine Gacha BG

        /// <summary>
        /// 初始化背景動畫。
        /// </summary>
        /// <param name="isAgain">
        /// false = 離開扭蛋第一次進入 - 播放轉場動畫
        /// true  = 抽卡點擊後快速重置（再抽一次）- 直接顯示循環動畫
        /// </param>
        /// <param name="playSound">是否播放書本開啟音效。</param>
        private void InitializeBackground(bool isAgain = false, bool playSound = true)
        {
            // The open sound only plays on the first-entry path when playSound is true; DefaultPos
            // and GoTo pass false during page entry.
            if (!isAgain && playSound)
                SoundEvent.Trigger(SoundEventType.Add, SceneType.Lobby, SoundStateType.SFX, "GachaBookOn");

            if (!isAgain)
            {
                // ---- 第一次進入（或離開後重踏進）----
                // 隱藏書本 Spine，顯示卡池場景
                SetBookSpineVisible(false);
                _poolScene.SetVisible(true);
                WaitBook();
            }
            else
            {
                // ---- 再抽一次（SpinAgain）----
                // 卡池場景先藏起，避免在 Spine 書本下短暫露出
                _poolScene.SetVisible(false);

                // 立即切換為各層 Spine 並播放 loop 動畫
                SetBookSpineVisible(true);
                _spineBG.Initialize(true);
                _spineBG.AnimationState.SetAnimation(0, AnimBookStartLoopBg, true);
                _spineTable.Initialize(true);
                _spineTable.AnimationState.SetAnimation(0, AnimBookStartLoopTable, true);
                _spineBook.Initialize(true);
            }
        }

        #region 背景動畫輔助方法

        /// <summary>
        /// 設置書本盒子三層 Spine 的可見性。
        /// </summary>
        private void SetBookSpineVisible(bool visible)
        {
            // All three layers are switched together, so they are never partly visible.
            _spineBG.gameObject.SetActive(visible);
            _spineTable.gameObject.SetActive(visible);
            _spineBook.gameObject.SetActive(visible);
        }
        
        /// <summary>
        /// 延遲 0.5 秒後通知書本動畫完成。
        /// </summary>
        private async UniTaskVoid WaitBook()
        {
            // Cancels and disposes the previous wait before creating a new one, so only the newest
            // call can raise OnBookFinish.
            if (_cancelToken != null)
            {
                _cancelToken.Cancel();
                _cancelToken.Dispose();
                _cancelToken = null;
            }
            
            _cancelToken = new CancellationTokenSource();
            try
            {
                // A cancelled wait throws OperationCanceledException, which is swallowed so the
                // replaced call ends silently.
                await UniTask.Delay(500, cancellationToken: _cancelToken.Token);
                GachaEvent.Trigger(GachaEventType.OnBookFinish);
            }
            catch (OperationCanceledException)
            {
            }
        }

        #endregion

        #endregion

        #region Gacha Exchange Methods

        /// <summary>
        /// 檢查抽中的角色稀有度，根據最高稀有度播放相應的聲效。
        /// </summary>
        private void OnTouchCheckRarity()
        {
            // Rank as a string: "0" none, "1" R, "2" SR, "3" SSR. Example: awards SR, R, SSR give
            // "2", then R is skipped because the rank is no longer "0", then "3". Only
            // SkillCurrency prizes that have a skill table row count.
            string maxValue = "0";
            
            foreach (List<GachaUserSpinAwardsSkillInfo> item in _listInfo)
            {
                foreach (GachaUserSpinAwardsSkillInfo award in item)
                {
                    if (award.PrizeType != "SkillCurrency") continue;

                    SkillClass row = Singleton<SkillTable>.Inst.FindDataByID(award.TargetID);
                    if (row == null) continue;
                        
                    // 优先级: R < SR < SSR
                    switch (row.RARITY)
                    {
                        case "SSR":
                            maxValue = "3";
                            break;
                        case "R" when maxValue == "0":
                            maxValue = "1";
                            break;
                        case "SR" when maxValue != "3":
                            maxValue = "2";
                            break;
                    }
                }
            }
            // With no qualifying award the result is treated as R, so a sound still plays and the
            // lv1 animation is requested.
            if (maxValue == "0")
                maxValue = "1";
            switch (maxValue)
            {
                case "1":
                    SoundEvent.Trigger(SoundEventType.Add, SceneType.Lobby, SoundStateType.SFX, "book_open_R");
                    break;
                case "2":
                    SoundEvent.Trigger(SoundEventType.Add, SceneType.Lobby, SoundStateType.SFX, "book_open_SR");
                    break;
                case "3":
                    SoundEvent.Trigger(SoundEventType.Add, SceneType.Lobby, SoundStateType.SFX, "book_open_SSR");
                    break;
                default:
                    SoundEvent.Trigger(SoundEventType.Add, SceneType.Lobby, SoundStateType.SFX, "book_open_R");
                    break;
            }
            // The rank string becomes the level that BookPlayStep2 puts into
            // book_open_middle_lv{level}.
            GachaEvent.Trigger(GachaEventType.AnimationStep2, null, maxValue);
        }
        
        /// <summary>Step 1 書本動畫</summary>
        private void BookPlayStep1()
        {
            // Characters fade out over 0.1 s, and all three UI layers stop taking input before
            // their tweens start.
            _fadeAction.StopFadeAction(CharacterHideSpeed);
            _poolScene.HideGeneralCharacter(CharacterHideSpeed);
            
            _canvasGroupLayerTop.blocksRaycasts    = false;
            _canvasGroupLayerTop.interactable      = false;
            _canvasGroupLayerBottom.blocksRaycasts = false;
            _canvasGroupLayerBottom.interactable   = false;
            _canvasGroupInfoFrame.blocksRaycasts   = false;
            _canvasGroupInfoFrame.interactable     = false;
            
            // The black cover fades to half opacity over 1.5 s, longer than the 0.4 s layer slide
            // and fade.
            _imgBlack.DOFade(0.5f, 1.5f);
            _rectLayerTop.DOLocalMove(new Vector3(0, 1500, 0), LayerHideDuration);
            _rectLayerBottom.DOLocalMove(new Vector3(0, -1500, 0), LayerHideDuration);
            _canvasGroupLayerTop.DOFade(0, LayerHideDuration);
            _canvasGroupLayerBottom.DOFade(0, LayerHideDuration);
            _canvasGroupInfoFrame.DOFade(0, InfoFrameFadeDuration);
            
            // The sweep transition calls PlayBookStartSpine, which swaps the pool scene for the
            // Spine book.
            _sweepTransition.Play(PlayBookStartSpine);
        }

        /// <summary>
        /// 掃光轉場時啟動：隱藏卡池場景，切換為三層 Spine 並播放啟動動畫，完成後轉為循環動畫。
        /// </summary>
        private void PlayBookStartSpine()
        {
            // The pool scene is hidden before the Spine layers appear, so the two never show at
            // once.
            _poolScene.SetVisible(false);
            SetBookSpineVisible(true);

            _spineBG.Initialize(true);
            // Initialize(true) resets the skeleton before each SetAnimation; the Complete handlers
            // switch each layer from its start animation to its loop.
            _spineBG.AnimationState.SetAnimation(0, AnimBookStartBg, false).Complete += _ =>
            {
                _spineBG.Initialize(true);
                _spineBG.AnimationState.SetAnimation(0, AnimBookLoopBg, true);
            };
            
            _spineTable.Initialize(true);
            _spineTable.AnimationState.SetAnimation(0, AnimBookStartTable, false).Complete += _ =>
            {
                _spineTable.Initialize(true);
                _spineTable.AnimationState.SetAnimation(0, AnimBookLoopTable, true);
            };
            
            _spineBook.Initialize(true);
            _spineBook.AnimationState.SetAnimation(0, AnimBookStartMiddle, false).Complete += _ =>
            {
                // 書本開啟動畫完成後通知結果邏輯，播放循環動畫等待使用者點擊。
                GachaEvent.Trigger(GachaEventType.FinishStep1);
                _spineBook.AnimationState.SetAnimation(0, AnimBookLoopMiddle, true);
            };
        }
        
        /// <summary>Step 2 書本結果動畫：書本翻開顯示稀有度卡片 → 等待後觸發完成事件。</summary>
        private async UniTaskVoid BookPlayStep2(string level)
        {
            // 書本翻開：背景、桌面、中層各自播放翻開動畫
            _spineTable.Initialize(true);
            _spineTable.AnimationState.SetAnimation(0, AnimBookOpenTable, false);
            _spineBG.Initialize(true);
            _spineBG.AnimationState.SetAnimation(0, AnimBookOpenBg, false);
            _spineBook.gameObject.SetActive(true);
            _spineBook.Initialize(true);
            // The level is "1" to "3", so the name resolves to one of three opening animations.
            var middleAnim = $"book_open_middle_lv{level}";    // 依稀有度（1~3）播放對應展開動畫
            _spineBook.AnimationState.SetAnimation(0, middleAnim, false)
                .Complete += _ =>
                GachaEvent.Trigger(GachaEventType.BookAnimationFinish);
            // Example: "1" waits (int)(2.6667 × 1000) = 2666 ms; "2" and "3" wait 3833 ms. Any
            // other level keeps 0, so FinishStep2 fires almost at once.
            float waitTime = 0f;
            switch (level)
            {
                case "1":
                    waitTime = 80f / 30f;
                    break;
                case "2":
                    waitTime = 115f / 30f;
                    break;
                case "3":
                    waitTime = 115f / 30f;
                    break;
            }
            
            // Only the newest step-2 wait can raise FinishStep2; ResultDetail, DefaultPos and
            // HideCanvas cancel it too.
            CancelStep2();
            _step2Cts = new CancellationTokenSource();
            bool isCanceled = await UniTask.Delay(
                (int)(waitTime * 1000f),
                cancellationToken: _step2Cts.Token
            ).SuppressCancellationThrow();
            // A cancelled wait returns without FinishStep2, so a reset result does not move on.
            if (isCanceled) return;

            GachaEvent.Trigger(GachaEventType.FinishStep2);
        }

        /// <summary>取消待機中的步驟2動畫任務。</summary>
        private void CancelStep2()
        {
            // Safe to call repeatedly: after the first call the field is null and later calls
            // return at once.
            if (_step2Cts == null) return;
            _step2Cts.Cancel();
            _step2Cts.Dispose();
            _step2Cts = null;
        }

        #endregion
        
        /// <summary>開啟扭蛋說明面板</summary>
        private void GachaInformation()
        {
            // OnInformation is raised only after the information panel has been created.
            Singleton<LobbyCreate>.Inst.CloneGachaInfomation(() =>
            {
                GachaEvent.Trigger(GachaEventType.OnInformation);
            });
        }
        /// <summary>開啟宣傳照片頁面</summary>
        private void Promotion()
        {
            // Nothing happens when the lobby target is already Character.
            if(Singleton<CacheData>.Inst.NowLobbyTarget != LobbyTarget.Character)
            {
                WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
                Singleton<UICreationService>.Inst.OpenCharacter(()=>
                {
                    WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                    LobbyCharacterEvent.Trigger(
                        LobbyCharacterEventType.SetCharacterList,
                        characterList: Singleton<CacheData>.Inst.CharacterListInfo
                    );
                    LobbyCharacterEvent.Trigger(
                        LobbyCharacterEventType.SetSkinListInfo,
                        skinListInfo: Singleton<CacheData>.Inst.SkinListInfo
                    );
                    LobbyEvent.Trigger(LobbyEventType.GoTo, lobbyTarget: LobbyTarget.Character);
                });
            }
        }
        /// <summary>開啟以太兌換室</summary>
        private void Exchange()
        {
            // The five workshop panels are created one after another in nested callbacks; the
            // waiting overlay ends and the exchange list is requested only after the last one.
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            Singleton<LobbyCreate>.Inst.CloneEtherWorkshop(()=>
            {
                Singleton<LobbyCreate>.Inst.CloneEtherDecomposition(()=>
                {
                    Singleton<LobbyCreate>.Inst.CloneEtherWarning(()=>
                    {
                        Singleton<LobbyCreate>.Inst.CloneEtherExchange(()=>
                        {
                            Singleton<LobbyCreate>.Inst.CloneEtherInfo(()=>
                            {
                                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                                Singleton<ClientSend>.Inst.SkilletherExchangelist("");
                            });
                        });
                    });
                });
            });
        }
        /// <summary>開啟抽卡記錄面板</summary>
        private void SpinRecord()
        {
            // The record is requested after its panel exists, so the reply has a panel to fill.
            Singleton<LobbyCreate>.Inst.CloneGachaSpinRecord(()=>
            {
                Singleton<ClientSend>.Inst.GachaUserRecord();
            });
        }
        #endregion

        #region Methods
        /// <summary>
        /// 依目前卡池刷新錢包圖示（僅在扭蛋頁、抽卡結果或兌換畫面時）。
        /// </summary>
        private void SyncPoolPosition()
        {
            // Only on the idle, result and exchange positions is the wallet icon synced; elsewhere
            // it stays unchanged.
            NowPosition position = Singleton<CacheData>.Inst.GetNowPosition();
            if (position != NowPosition.Gacha && position != NowPosition.GachaSpinStart
                                              && position != NowPosition.GachaSpinResult
                                              && position != NowPosition.GachaExchange
                                              && position != NowPosition.GachaExchangeInput)
                return;

            List<GachaInformationPlayerInfo> players = _gachaTableFightInfo?.Player;
            List<GachaInformationPoolInfo> poolList = players is { Count: > 0 } ? players[0].Pools : null;
            if (poolList == null) return;

            foreach (GachaInformationPoolInfo gachaPool in poolList)
            {
                if (gachaPool.ID != _poolID) continue;
                _gachaWalletActor.SetItemSprite(gachaPool.PoolType);
                break;
            }
        }

        /// <summary>
        /// 卡池回呼：切換目前卡池 ID、刷新卡池資訊並顯示卡池場景。
        /// </summary>
        private void PoolCallback(int poolID)
        {
            // Expects _gachaTableFightInfo with at least one player. If no pool has this ID,
            // nothing changes and _poolID keeps its old value.
            foreach (GachaInformationPoolInfo pool in _gachaTableFightInfo.Player[0].Pools)
            {
                if (pool.ID != poolID) continue;
                
                // 切換儲值貨幣圖示
                _gachaWalletActor.SetItemSprite(pool.PoolType);
                _poolID = poolID;
                _gachaSpinInformationActor.SetPoolInformation(pool, poolID);
                ShowPoolScene(pool);
                break;
            }
        }

        /// <summary>
        /// 顯示卡池場景、角色名稱與座右銘。
        /// 座右銘來自卡池主角的 CharacterClass.GET_CHARACTER_CV_DESCRIPTION[1]。
        /// 常駐卡池使用固定的名稱與座右銘。
        /// 套用卡池更新時不播放轉場。
        /// </summary>
        private void ShowPoolScene(GachaInformationPoolInfo pool)
        {
            // General pools use fixed localized text. The transition flag is off while an update
            // is being applied, so refreshes do not replay the scene entrance.
            if (IsGeneralPool(pool))
            {
                _poolScene.Show(GeneralPoolSuffix,
                    MonoSingleton<Localization.LocalizationMGR>.Inst.GetLocalizedString(LocKeyGeneralPoolName),
                    MonoSingleton<Localization.LocalizationMGR>.Inst.GetLocalizedString(LocKeyGeneralPoolQuote),
                    !_isApplyingPoolInfoUpdate);
                return;
            }

            // The scene key is the last three characters of the first character ID, so 10123 gives
            // "123"; Substring needs at least three digits.
            int characterID = pool.CharacterIDs[0];
            string key = characterID.ToString().Substring(characterID.ToString().Length - 3);

            string characterName = "";
            string quote = "";
            // A missing table row leaves the name and quote empty, and the scene is still shown.
            CharacterClass characterRow = Singleton<CharacterTable>.Inst.FindDataByID(characterID);
            if (characterRow != null)
            {
                characterName = MonoSingleton<Localization.LocalizationMGR>.Inst
                    .GetLocalizedString($"{characterRow.CHARACTERS_NAME_ID}");
                // The quote needs at least two description entries, since index 1 is read.
                if (characterRow.GET_CHARACTER_CV_DESCRIPTION != null
                    && characterRow.GET_CHARACTER_CV_DESCRIPTION.Count > 1)
                {
                    quote = MonoSingleton<Localization.LocalizationMGR>.Inst
                        .GetLocalizedString($"{characterRow.GET_CHARACTER_CV_DESCRIPTION[1]}");
                }
            }
            _poolScene.Show(key, characterName, quote, !_isApplyingPoolInfoUpdate);
        }

        /// <summary>
        /// GachaSpinInformationActor 回呼：目前卡池已截止時，
        /// 若使用者仍在卡池待機畫面，選取常駐卡池。
        /// </summary>
        private void OnPoolExpired()
        {
            NowPosition position = Singleton<CacheData>.Inst.GetNowPosition();
            // This compares the enum's numeric values: only positions from Gacha to GachaEvent
            // inclusive count as the idle pool screen.
            if (position < NowPosition.Gacha || position > NowPosition.GachaEvent)
                return;

            List<GachaInformationPlayerInfo> players = _gachaTableFightInfo?.Player;
            List<GachaInformationPoolInfo> poolList = players is { Count: > 0 } ? players[0].Pools : null;
            if (poolList == null) return;

            // Selecting the general cell leaves the switch to the scroll view's selection
            // callback; with no general pool, nothing is selected.
            int generalIndex = poolList.FindIndex(IsGeneralPool);
            if (generalIndex >= 0)
                _gachaPoolScrollView.SelectCell(generalIndex);
        }

        /// <summary>
        /// 以太兌換室關閉後：補做卡池更新的動畫，並檢查池是否已截止。
        /// </summary>
        private void OnEtherWorkshopClosed()
        {
            // A hidden page does nothing, so a pending flag stays set until the next reset.
            if (!IsShow) return;
            if (_isPoolInfoUpdatePending)
            {
                _isPoolInfoUpdatePending = false;
                ApplyPoolInfoUpdate(force: true);
            }

            // Expiry is checked after any deferred update, so the check uses the refreshed pool.
            if (_gachaSpinInformationActor.IsPoolExpired())
                OnPoolExpired();
        }

        /// <summary>是否為常駐卡池（PoolType 為「常駐池」或沒有角色）。</summary>
        private static bool IsGeneralPool(GachaInformationPoolInfo pool) =>
            pool.PoolType == PoolTypeGeneral || pool.CharacterIDs == null || pool.CharacterIDs.Count == 0;

        /// <summary>依卡池設定本頁角色的淡入/淡出資料（常駐池視為無角色）。</summary>
        private void SetPoolCharacters(GachaInformationPoolInfo pool)
        {
            if (IsGeneralPool(pool))
            {
                // General pools get the empty list and a reset, so no pool character fades in.
                _fadeAction.SetData(NoPoolCharacters);
                _fadeAction.Reset();
                return;
            }
            _fadeAction.SetData(pool.CharacterIDs);
            _fadeAction.InitFadeAction();
        }

        /// <summary>以伺服器池目錄更新刷新目前卡池的角色背景（目前卡池不在清單中則忽略）。</summary>
        private void RefreshPoolCharacters()
        {
            // Returns early before InitializeUI has created the fade action.
            if (_fadeAction == null) return;
            List<GachaInformationPlayerInfo> players = Singleton<CacheData>.Inst.GachaInformationInfo?.Player;
            if (players is not { Count: > 0 }) return;
            List<GachaInformationPoolInfo> pools = players[0].Pools;
            if (pools == null) return;
            foreach (GachaInformationPoolInfo pool in pools)
            {
                if (pool.ID != _poolID) continue;
                SetPoolCharacters(pool);
                // 僅在卡池待機畫面播放淡入
                NowPosition position = Singleton<CacheData>.Inst.GetNowPosition();
                // Character data is always refreshed, but the fade-in only plays on the idle
                // positions.
                if (position < NowPosition.Gacha || position > NowPosition.GachaEvent)
                    return;
                _fadeAction.PlayFadeAction(false);
                return;
            }
        }

        /// <summary>
        /// 處理卡池更新邏輯。
        /// 僅在卡池待機畫面或強制時套用，否則標記待更新。
        /// 保留目前卡池，找不到則選第一個。
        /// </summary>
        /// <param name="force">強制刷新旗標 - 跳過狀態檢查。</param>
        private void ApplyPoolInfoUpdate(bool force = false)
        {
            GachaInformationInfo info = Singleton<CacheData>.Inst.GachaInformationInfo;
            var infoPools = info?.Player is { Count: > 0 } ? info.Player[0]?.Pools : null;
            // With no cached pools nothing is applied, and the pending flag is left as it is.
            if (infoPools == null || infoPools.Count == 0)
                return;

            NowPosition position = Singleton<CacheData>.Inst.GetNowPosition();
            // Off the idle screen and not forced, the update is only marked pending; DefaultPos
            // and OnEtherWorkshopClosed pass force once it can be applied.
            if (!force && (position < NowPosition.Gacha || position > NowPosition.GachaEvent))
            {
                _isPoolInfoUpdatePending = true; // 先紀錄是否要進行立即卡池更新
                return;
            }

            _gachaTableFightInfo = info;
            // Keeps the selected pool when it still exists. Example: IDs [7, 12, 30] with _poolID
            // 12 give index 1; if 12 is gone, index 0 is used.
            int activeIndex = infoPools.FindIndex(pool => pool.ID == _poolID);

            if (activeIndex < 0)
                activeIndex = 0;

            // While this flag is set, OnSelectionChanged skips the book transition and
            // ShowPoolScene skips its entrance. finally clears it even on an exception.
            _isApplyingPoolInfoUpdate = true;
            _poolSelectionCallbackFired = false;
            try
            {
                SetSkinData(infoPools.Count, activeIndex);

                // Fallback when SelectCell did not report the selection, for example so the pool
                // scene and characters are still refreshed.
                if (!_poolSelectionCallbackFired)
                {
                    PoolCallback(infoPools[activeIndex].ID);
                    SetPoolCharacters(infoPools[activeIndex]);
                    _fadeAction.PlayFadeAction(false);
                }
            }
            finally
            {
                _isApplyingPoolInfoUpdate = false;
            }

            // 卡池更新後，強制刷新錢包圖示
            WalletEvent.Trigger(WalletEventType.WalletUpdate);
        }
        
        /// <summary>從伺服器傳值計算更新所需的卡池數據</summary>
        /// <param name="count">卡池數量</param>
        /// <param name="usingID">目前使用的卡池索引</param>
        public void SetSkinData(int count, int usingID)
        {
            // Builds one item per index from Player[0].Pools, so count must not exceed that list's
            // size. usingID is a list index, not a pool ID.
            var datas = Enumerable.Range(0, count)
                .Select(i => new GachaPoolItemData($"Pool {i}", _gachaTableFightInfo.Player[0].Pools[i]))
                .ToArray();

            _gachaPoolScrollView.UpdateData(datas);
            _gachaPoolScrollView.SelectCell(usingID);
        }

        /// <summary>卡池列（GachaPoolScrollView）選取變動，切換目前卡池情報。</summary>
        private void OnSelectionChanged(int index)
        {
            // Selections made while no info is loaded are ignored, for example after GoTo to
            // another page.
            if (_gachaTableFightInfo != null)
            {
                _poolSelectionCallbackFired = true;

                // 使用者主動切換卡池 → 播放書本轉場（進入頁面初始化與套用卡池資訊不播，避免打開即播）
                if (!_isApplyingPoolInfoUpdate && !_isEnteringPage)
                    InitializeBackground(isAgain: false, playSound: false);
                // Characters and fade are set before PoolCallback updates _poolID and the scene.
                SetPoolCharacters(_gachaTableFightInfo.Player[0].Pools[index]);
                _fadeAction.PlayFadeAction(false);
                PoolCallback(_gachaTableFightInfo.Player[0].Pools[index].ID);
            }
        }

        /// <summary>
        /// 將扭蛋頁 UI 與背景恢復至初始狀態，並套用待處理的卡池更新。
        /// </summary>
        private void DefaultPos(bool playSound = true)
        {
            // Running timers and tweens are stopped first, so a Step1 tween still in progress
            // cannot overwrite the positions and alphas restored below.
            CancelStep2();
            _sweepTransition.Stop();
            _imgBlack.DOKill();
            _rectLayerTop.DOKill();
            _rectLayerBottom.DOKill();
            _canvasGroupLayerTop.DOKill();
            _canvasGroupLayerBottom.DOKill();
            _canvasGroupInfoFrame.DOKill();

            // Takes the first-entry path: Spine hidden, pool scene shown, OnBookFinish after 500
            // ms.
            InitializeBackground(false, playSound);
            _poolScene.Replay();
            SetCanvasGroupVisible(_canvasGroupLayerTop, true);
            SetCanvasGroupVisible(_canvasGroupLayerBottom, true);
            SetCanvasGroupVisible(_canvasGroupInfoFrame, true);
            _rectLayerTop.localPosition    = Vector3.zero;
            _rectLayerBottom.localPosition = Vector3.zero;
            // A zero-length fade clears the black cover at once.
            _imgBlack.DOFade(0, 0f);
            _fadeAction.PlayFadeAction(true);
            
            if (_isPoolInfoUpdatePending)
            {
                // Clearing the flag first means that ApplyPoolInfoUpdate, which can re-enter
                // through the selection callback, does not apply the update a second time.
                _isPoolInfoUpdatePending = false;  // 先清除 pending，防止 OnSelectionChanged 造成觸發遞迴
                ApplyPoolInfoUpdate(force: true);
            }
        }
        #endregion
    }
}
