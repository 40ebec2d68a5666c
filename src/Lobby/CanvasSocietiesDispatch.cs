/*
 * Drives a four-phase club dispatch panel whose state comes from server snapshots: choose a task
 * direction, pick one student, watch the running countdown, then claim the reward. Events from the
 * event manager open and close the panel and deliver snapshots, start and claim results, and
 * recommendation changes. Each snapshot passes through SetSnapshot into RefreshAll, which picks
 * the phase and redraws the header, cards, student page and result pages. Local selection state
 * (_selectedDirection, _selectedCharacterID) only decides between the Dir and Student phases. The
 * Running and Done phases come from the snapshot's slot. Start and claim requests each have a
 * timestamp guard against resending, and a countdown task asks for a fresh snapshot once the end
 * time passes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Public.Tools;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// 社團派遣 CanvasSocietiesDispatch。
    /// 派遣選項 / 狀態 / 獎勵 全來自伺服器快照，程式碼只送方向與角色 ID。
    ///
    /// 四個階段（切階段 = 只切子物件）：
    ///   PhaseDir     選擇派遣任務
    ///   PhaseStudent banner + 角色列表 + 已選條 + 底按鈕列(派遣/推薦)
    ///   PhaseRunning 派遣中倒數 + 角色卡 + 資源插圖 + 獎勵
    ///   PhaseDone    派遣完成 + 領取獎勵
    /// </summary>
    public class CanvasSocietiesDispatch : BaseUIController, IEventListener<SocietiesDispatchEvent>, IEventListener<LobbyEvent>, IEventListener<SocietiesNotifyEvent>
    {
        /// <summary>
        /// Set to true in ShowCanvas and to false in HideCanvas, so other code can ask whether the
        /// panel is open without holding a reference to it.
        /// </summary>
        public static bool IsOpened { get; private set; }
        /// <summary>
        /// Running and Done are only chosen from the snapshot slot in ApplyPhaseFromSnapshot. Dir
        /// and Student depend on whether _selectedDirection is 0.
        /// </summary>
        private enum DispatchPhase
        {
            Dir,        // 選擇派遣任務
            Student,    // 出發學員
            Running,    // 派遣進行中
            Done,       // 派遣完成，可領取
        }
        // 場景圖上方的半透明白色遮罩（img_SceneVeil）
        private static readonly Color SceneVeilColor = new Color(1f, 1f, 1f, 0.78f);
        // 要套資訊框的節點（見 SocietiesInfoFrame）
        private static readonly string[] InfoFrameNodes = { "DirReward", "SelectedRow", "img_ConfirmWarning", "RunReward", "DoneReward" };
        // 學員階段 banner 底圖，依方向
        [SerializeField] private Sprite[] _bannerSprites;
        // 「獲得 資源」左側對應的小插圖，依方向
        [SerializeField] private Sprite[] _resourceIcons;
        // 結果頁場景底圖，依方向
        [SerializeField] private Sprite[] _sceneSprites;

        // 結果場景相框邊內縮（px）
        private const float SceneFrameInset = 3f;

        // 角色卡圖片區左緣在整張卡片寬度中的比例
        private const float CardLeftRatio = 0.16480447f;
        /// <summary>
        /// Half-transparent black tint for the dispatch-button overlay built in BuildDispatchDim.
        /// </summary>
        private static readonly Color DispatchDimColor = new Color(0f, 0f, 0f, 0.5f);
        /// <summary>
        /// ApplyScene looks up the literal path "SceneClip/img_Scene". If these names change
        /// without that path, the lookup fails and BuildSceneLayers adds a new set of layers on
        /// every call.
        /// </summary>
        private const string NodeSceneClip = "SceneClip";
        private const string NodeScene = "img_Scene";
        private const string NodeSceneVeil = "img_SceneVeil";

        // 角色列表選中框
        [SerializeField] private Sprite _selectedCheckSprite;

        // 發派按鈕上的遮罩子物件（未選角色時顯示，掛在 btn_Dispatch 下）
        private const string NodeDispatchDim = "img_DispatchDim";
        /// <summary>
        /// Found or created by BuildDispatchDim. RefreshSelectedCharacter shows it while no student
        /// is selected, and it can be null when the button has no Image.
        /// </summary>
        private GameObject _dispatchDim;

        // 狀態標題文字 / 分隔線 與面板左右邊的留白
        private const float StatusTitleInset = 40f;
        /// <summary>
        /// Passed to every SocietiesAwardRow.Bind call, covering the task, selected-row, running
        /// and done reward rows.
        /// </summary>
        [SerializeField] private UnityEngine.U2D.SpriteAtlas _frameAtlas; // 獎勵列框圖集
        private const string NodeTrainResource = "Resource2"; // 訓練值：點圖/文開加成說明彈窗
        private const string NodeTrainRow = "btn_TrainRow";   // 目標訓練值列：點擊開加成說明彈窗
        private const string NodeRunTag = "img_RunTag";       // 派遣中態：點擊切回選擇派遣任務
        private const string NodeDoneTag = "img_DoneTag";     // 派遣完成態：點擊切回選擇派遣任務
        /// <summary>
        /// Together with ExpireRetryMax, this limits ClockAsync to at most 5 snapshot requests
        /// after the countdown reaches zero, spaced at least 3 real seconds apart.
        /// </summary>
        private const float ExpireRetryInterval = 3f;
        #region 頁頭
        /// <summary>
        /// Header texts, filled once in CacheHeaderNodes. Their values are cleared by
        /// ClearHeaderValues and written by RefreshResourceBar and ApplyStaticLocalization.
        /// </summary>
        private UnityEngine.UI.Text _txtTitle;
        private UnityEngine.UI.Text _txtFunds;
        private UnityEngine.UI.Text _txtExp;
        private UnityEngine.UI.Text _txtTrainValue;
        private UnityEngine.UI.Text _txtTrainBonus;
        private UnityEngine.UI.Text _txtTrainNext;
        private UnityEngine.UI.Text _txtResourceLabelFund;
        private UnityEngine.UI.Text _txtResourceLabelExp;
        private UnityEngine.UI.Text _txtResourceLabelTrain;
        private UnityEngine.UI.Text _txtDirBack;
        private const int ExpireRetryMax = 5;
        #endregion

        #region 

        /// <summary>
        /// Message IDs, each passed to SocietiesBossDefine.Msg together with the matching Txt
        /// constant below as the second argument.
        /// </summary>
        private const int MsgCloseHint = 825;
        private const int MsgTrainBonusLabel = 31351;
        private const int MsgSectionDir = 31352;

        private const int MsgRewardLabel = 31354;
        private const int MsgDirHint = 31355;
        private const int MsgSectionStatus = 31356;
        private const int MsgAfterReward = 31357;
        private const int MsgLockNote = 31358;
        private const int MsgConfirmTitle = 31359;
        private const int MsgConfirmWarning = 31378;
        /// <summary>
        /// Fallback texts paired with the Msg IDs above in ApplyStaticLocalization.
        /// </summary>
        private const string TxtTrainBonusLabel = "訓練加成";
        private const string TxtSectionDir = "選擇派遣任務";
        private const string TxtRewardLabel = "派遣獎勵";
        private const string TxtDirHint = "選擇任務後，安排學員出發";
        private const string TxtSectionStatus = "派遣狀態";
        private const string TxtAfterReward = "完成後獲得";
        private const string TxtLockNote = "派遣期間無法取消或更換學員";
        private const string TxtConfirmTitle = "確認派遣";
        private const string TxtConfirmWarning = "派遣期間無法取消或更換學員；\n該學員暫時無法參加鎮壓實驗體與首領討伐戰。";
        private const string TxtCloseHint = "點擊空白處關閉";

        /// <summary>
        /// Name of the child under each coin progress segment. RefreshCoinProgress and
        /// ClearHeaderValues toggle this child to show a filled segment.
        /// </summary>
        private const string NodeSegmentFill = "img_Fill";
        /// <summary>
        /// Filled in child order from the Image children of CoinProgressTrack, so segment i is the
        /// i-th child that has an Image.
        /// </summary>
        private readonly List<Image> _coinProgressSegments = new List<Image>();
        #endregion
        #region 方向卡片
        /// <summary>
        /// Holds up to three cards from DirItem0..DirItem2. Missing ones are skipped, so card i
        /// shows DirList[i] of the snapshot.
        /// </summary>
        private readonly List<SocietiesDispatchDirItemActor> _dirCards = new List<SocietiesDispatchDirItemActor>();
        /// <summary>
        /// Reward row under DirReward. RefreshDirReward fills it with the awards of the first
        /// direction that has any.
        /// </summary>
        private readonly SocietiesAwardRow _dirAwardRow = new SocietiesAwardRow();
        #endregion
        #region 學員階段
        private UnityEngine.UI.Text _txtBannerDirName;
        private UnityEngine.UI.Text _txtBannerOut;
        // 角色列表 / 已選條
        private SocietiesDispatchCharacterLoopScrollInitialize _characterScroll;
        private GameObject _characterEmpty;
        private UnityEngine.UI.Image _imgSelAvatar;
        /// <summary>
        /// Captured once at setup, before FitCardToArea resizes and moves the avatar image. Every
        /// later fit therefore uses the slot's original bounds rather than the last fitted ones.
        /// </summary>
        private Rect _selAvatarArea;
        private UnityEngine.UI.Text _txtSelName;
        private UnityEngine.UI.Text _txtSelDuration;
        private UnityEngine.UI.Text _txtSelOut;
        private readonly SocietiesAwardRow _selAwardRow = new SocietiesAwardRow();
        // 底按鈕列（派遣 / 推薦）
        private GameObject _btnDispatch;
        private GameObject _btnRecommend;
        private UnityEngine.UI.Text _txtRecommend;
        #endregion
        #region 結果階段
        /// <summary>
        /// Groups the widgets of one result page. BuildResultView fills one copy for the running
        /// page and one for the done page, and each copy gets its own award row.
        /// </summary>
        private struct ResultView
        {
            public Image Panel;
            public SocietiesDispatchCharacterItemActor Card;
            public Image ResourceIcon;
            public UnityEngine.UI.Text Resource;
            public UnityEngine.UI.Text AwardName;
            public SocietiesAwardRow Awards;
        }
        private UnityEngine.UI.Text _txtRunTitle;   // 進度條上方「<方向>」
        private UnityEngine.UI.Text _txtCountdown;  // 進度條右側倒數
        private ResultView _runView;
        private UnityEngine.UI.Text _txtDoneDetail;
        private ResultView _doneView;
        #endregion

        /// <summary>
        /// Confirm popup root. It is hidden in CacheOverlayNodes and shown by ShowConfirm.
        /// </summary>
        private GameObject _confirmRoot;
        private Image _imgConfirmAvatar;
        private Rect _confirmAvatarArea;
        private UnityEngine.UI.Text _txtConfirmHead;        // 角色名 → 派遣方向
        private UnityEngine.UI.Text _txtConfirmDuration;
        /// <summary>
        /// Copied from the selection in ShowConfirm. OnClickConfirmOk sends what the popup showed,
        /// and the avatar callback checks it before applying a late-loaded icon.
        /// </summary>
        private int _confirmDirection;
        private long _confirmCharacterID;
        #region 提示 Toast
        // 非阻擋提示：標題 + 可留白的副標列，警告時另顯示圖示。
        private GameObject _toastRoot;
        private CanvasGroup _toastGroup;
        private UnityEngine.UI.Text _txtToastTitle;
        private UnityEngine.UI.Text _txtToastSub;
        private Sequence _toastTween;
        private GameObject _toastIcon;
        /// <summary>
        /// False until the first ApplyToastLayout call. That call records the title and subtitle
        /// geometry and the alignment, and later layouts start from those originals.
        /// </summary>
        private bool _toastLayoutCached;
        private Vector2 _toastTitlePos;
        private Vector2 _toastTitleSize;
        private Vector2 _toastSubPos;
        private Vector2 _toastSubSize;
        private TextAnchor _toastAlign;
        /// <summary>
        /// Together with ToastHold and ToastFadeOut, each toast lasts 0.2 + 2 + 0.3 = 2.5 seconds
        /// before its root is deactivated.
        /// </summary>
        private const float ToastFadeIn = 0.2f;
        private const float ToastHold = 2f;
        private const float ToastFadeOut = 0.3f;
        private const float ToastSidePadding = 40f; // 訊息橫條左右各內縮 40px
        #endregion

        #region Locales 鍵
        /// <summary>
        /// Keys passed to LocalizationMGR through Loc or LocFormat.
        /// </summary>
        private const string LocKeyCancel = "14";
        private const string LocKeyConfirm = "71";
        private const string LocKeyTitle = "30050";
        private const string LocKeyCoinName = "1122";
        private const string LocKeyCoinProgress = "31334";
        private const string LocKeyResourceFund = "31307";
        private const string LocKeyResourceExp = "31308";
        private const string LocKeyResourceTrain = "31309";
        private const string LocKeyDuration = "31312";
        private const string LocKeyRecommendSet = "31316";
        private const string LocKeyRecommendCancel = "31317";
        private const string LocKeyRecommendUpdated = "31318";
        private const string LocKeyStartDispatch = "31320";
        private const string LocKeyDispatchStarted = "31322";
        private const string LocKeyRemain = "31324";
        private const string LocKeyDoneTitle = "31325";
        private const string LocKeyClaim = "782";
        private const string LocKeyTrainBonusUp = "31327";
        private const string LocKeyTrainBonus = "31035";
        private const string LocKeyBusy = "31329";
        private const string LocKeyNotDone = "31330";
        private const string LocKeyNothingToClaim = "31331";
        private const string LocKeyDirInvalid = "31332";
        private const string LocKeySwitchDir = "31335";
        private const string LocKeyNeedStudent = "31336";
        /// <summary>
        /// Passed to LegacyTextSingleLine.Set for the selected-student name and the duration label.
        /// </summary>
        private const int SelTextMinFontSize = 20;
        private const string LocKeyTeam = "31337";
        /// <summary>
        /// Passed to LocFormat with LocKeyTeam to build the team-size label.
        /// </summary>
        private const int TeamSize = 1;
        private const string LocKeyCharacterDispatched = "31050";
        private const string LocKeySectionStudent = "31319";
        private const string LocKeyRunningTag = "31323";
        private const string LocKeyRemainLabel = "8211";
        #endregion
        /// <summary>
        /// Updated only when an OpenDispatch event carries MyInfo. Its ClubID is compared with
        /// _headerClubID.
        /// </summary>
        private SocietiesMyInfo _myInfo;
        /// <summary>
        /// Set to -1 when the header is cleared and to the current club ID once RefreshResourceBar
        /// writes values. On open, a mismatch clears header numbers left over from another club.
        /// </summary>
        private long _headerClubID = -1L;
        /// <summary>
        /// Null while waiting for the first snapshot after opening. Most refresh and click paths
        /// return early or treat the slot as idle when it is null.
        /// </summary>
        private SocietiesDispatchSnapshot _snapshot;
        private DispatchPhase _phase = DispatchPhase.Dir;
        /// <summary>
        /// A value of 0 means no direction is chosen, which puts the idle slot in the Dir phase.
        /// Any other value puts it in the Student phase.
        /// </summary>
        private int _selectedDirection;
        private long _selectedCharacterID;
        /// <summary>
        /// Taken from each snapshot and from RecommendChanged events. It decides which card is
        /// marked recommended and whether the recommend button reads as set or cancel.
        /// </summary>
        private int _recommendDirection;
        /// <summary>
        /// Linked to the destroy token in RestartClock, and cancelled and disposed in StopClock
        /// before any new countdown starts.
        /// </summary>
        private CancellationTokenSource _clockCts;
        /// <summary>
        /// Counts snapshot requests made after the countdown expired. SetSnapshot resets it unless
        /// the new slot is still running with no time left.
        /// </summary>
        private int _expireRequestCount;
        /// <summary>
        /// float.MinValue works as a "never sent" marker. For example, realtimeSinceStartup of 12
        /// minus float.MinValue is huge, so the first interval check always passes.
        /// </summary>
        private float _expireRequestAt = float.MinValue;
        private float _claimSentAt = float.MinValue;
        private const float ClaimInFlightTimeout = 5f;
        private float _startSentAt = float.MinValue;
        private const float StartInFlightTimeout = 5f;
        /// <summary>
        /// Keeps StartWaiting and EndWaiting paired. BeginWaitSnapshot triggers StartWaiting only
        /// when this is false, and EndWaitSnapshot triggers EndWaiting only when it is true.
        /// </summary>
        private bool _waitingSnapshot;
        /// <summary>
        /// Server time minus local UTC time, in ms. For example, ServerNow 1,000,500 with local
        /// 1,000,000 gives 500, which ServerNowMs adds to local time.
        /// </summary>
        private long _serverTimeOffset;
        private bool _serverTimeOffsetValid;

        #region 事件處理
        /// <summary>
        /// Central handler for dispatch events. Each branch updates local state and then redraws
        /// either through RefreshAll or through the specific refresh methods.
        /// </summary>
        public void OnEventTrigger(SocietiesDispatchEvent events)
        {
            switch (events.Type)
            {
                // Runs in order: keep the new MyInfo, clear stale header values on a club change,
                // reset the selection, enter the waiting state (which drops the old snapshot and
                // hides all phases), request data, then show the panel.
                case SocietiesDispatchEventType.OpenDispatch:
                    if (events.MyInfo != null)
                        _myInfo = events.MyInfo;
                    // With no MyInfo the club counts as 0. After a clear, _headerClubID is -1, so
                    // the header is cleared again until a snapshot records the club.
                    if ((_myInfo?.ClubID ?? 0L) != _headerClubID)
                        ClearHeaderValues();
                    ResetSelection();
                    BeginWaitSnapshot();
                    RequestDispatchInfo();
                    ShowCanvas();
                    break;
                case SocietiesDispatchEventType.CloseDispatch:
                    HideCanvas();
                    break;
                case SocietiesDispatchEventType.SetDispatchInfo:
                    SetSnapshot(events.Snapshot);
                    break;
                case SocietiesDispatchEventType.DispatchStarted:
                    OnDispatchStarted(events.Slot);
                    break;
                // Resets the start guard so the player can retry at once instead of waiting out
                // StartInFlightTimeout.
                case SocietiesDispatchEventType.DispatchStartFailed:
                    _startSentAt = float.MinValue;
                    break;

                // Only closes the waiting indicator. Any snapshot already held stays in place.
                // After a fresh open it is still null, so the phase roots hidden by
                // BeginWaitSnapshot stay hidden.
                case SocietiesDispatchEventType.DispatchInfoFailed:
                    EndWaitSnapshot();
                    break;
                case SocietiesDispatchEventType.DispatchClaimed:
                    OnDispatchClaimed(events.Claim);
                    break;
                // Applies the new recommendation locally without waiting for a snapshot, then
                // redraws the card marks and button label and shows a toast.
                case SocietiesDispatchEventType.RecommendChanged:
                    _recommendDirection = events.Direction;
                    RefreshDirCards();
                    RefreshRecommendButton();
                    ShowPageToast(Loc(LocKeyRecommendUpdated));
                    break;
            }
        }
        /// <summary>
        /// Closing all lobby children also closes this panel.
        /// </summary>
        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.CloseAllLobbyChirld)
                HideCanvas();
        }

        // 廣播通知（推薦方向已變更）→ 即時重新要求快照
        public void OnEventTrigger(SocietiesNotifyEvent events)
        {
            // Ignored while the panel is hidden, because OpenDispatch requests a snapshot anyway.
            if (!IsShow || events.Info == null)
                return;
            if (events.Info.TypeEnum != SocietiesNotifyType.RecommendDirectionChanged)
                return;
            RequestDispatchInfo();
        }
        #endregion
        #region 開關
        /// <summary>
        /// Static texts are applied again on every open. RestartClock returns early while the
        /// snapshot is still null, as it is right after OpenDispatch.
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            IsOpened = true;
            ApplyStaticLocalization();
            RestartClock();
        }
        /// <summary>
        /// Beyond hiding, this stops the waiting indicator, the countdown, the popup and the toast,
        /// and empties every reward row.
        /// </summary>
        public override void HideCanvas()
        {
            base.HideCanvas();
            IsOpened = false;
            EndWaitSnapshot();
            StopClock();
            HideConfirm();
            HideToast();
            ClearAwardRows();
        }
        #endregion
        #region 初始化
        /// <summary>
        /// Node caching runs before BuildInfoFrames. CacheHeaderNodes collects the progress
        /// segments before its ClearHeaderValues call, because that call walks them.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            CacheHeaderNodes();
            CachePhaseNodes();
            CacheDirCards();
            CacheStudentNodes();
            CacheResultNodes();
            CacheOverlayNodes();
            BuildInfoFrames();
        }
        /// <summary>
        /// EnsureRaycastArea and EnableRaycast run before their BindClick calls, so nodes without a
        /// clickable Graphic can still receive clicks.
        /// </summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            BindClick("btn_CloseView", HideCanvas, SoundType.Cancel);
            BindClick("img_Mask", HideCanvas, SoundType.Cancel);
            BindClick("btn_DirBack", OnClickDirBack, SoundType.Cancel);
            BindClick("btn_Dispatch", OnClickDispatch, SoundType.ButtonClick);
            BindClick("btn_Claim", OnClickClaim, SoundType.ButtonClick);
            BindClick("btn_Recommend", OnClickRecommend, SoundType.ButtonClick);
            BindClick("btn_ConfirmOk", OnClickConfirmOk, SoundType.ButtonClick);
            BindClick("btn_ConfirmCancel", HideConfirm, SoundType.Cancel);
            BindClick("img_ConfirmMask", HideConfirm, SoundType.Cancel);
            EnsureRaycastArea(NodeTrainResource);
            BindClick(NodeTrainResource, CanvasSocietiesTrainInfo.Open, SoundType.ButtonClick);
            EnsureRaycastArea(NodeTrainRow);
            BindClick(NodeTrainRow, CanvasSocietiesTrainInfo.Open, SoundType.ButtonClick);
            EnableRaycast(NodeRunTag);
            BindClick(NodeRunTag, OnClickStatusTag, SoundType.ButtonClick);
            EnableRaycast(NodeDoneTag);
            BindClick(NodeDoneTag, OnClickStatusTag, SoundType.ButtonClick);
        }
        /// <summary>
        /// Subscribes to the three event types this class implements. UnregisterEvent undoes each
        /// subscription.
        /// </summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<SocietiesDispatchEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<SocietiesNotifyEvent>(this);
        }
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<SocietiesDispatchEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<SocietiesNotifyEvent>(this);
        }
        /// <summary>
        /// Starts the panel hidden, which also sets IsOpened to false and clears any waiting state.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            HideCanvas();
        }
        /// <summary>
        /// Cancels the countdown and the toast tween and ends any waiting state before the base
        /// teardown.
        /// </summary>
        protected override void OnDestroy()
        {
            EndWaitSnapshot();
            StopClock();
            KillToast();
            ClearAwardRows();
            base.OnDestroy();
        }
        /// <summary>
        /// Collects every child of CoinProgressTrack that has an Image as a segment. A missing
        /// track leaves the list empty, so the progress bar draws nothing.
        /// </summary>
        private void CacheCoinProgressNodes()
        {
            _txtCoinProgressValue = SelectText("txt_CoinProgressValue");
            _txtCoinProgressLabel = SelectText("txt_CoinProgressLabel");
            _coinProgressSegments.Clear();
            GameObject track = Select("CoinProgressTrack");
            if (track == null)
                return;
            for (int i = 0; i < track.transform.childCount; i++)
            {
                Image img = track.transform.GetChild(i).GetComponent<Image>();
                if (img != null)
                    _coinProgressSegments.Add(img);
            }
        }
        /// <summary>
        /// Shows how many claims the current cycle holds. For example, with need 5 and ClaimedCount
        /// 12, filled is 12 % 5 = 2, the text reads "2 / 5", and segments 0 and 1 show their fill.
        /// </summary>
        private void RefreshCoinProgress()
        {
            // 分段條依現有格數填；格數應等於 ExchangeRPerDispatch
            int need = Singleton<ClubSettingTable>.Inst?.ExchangeRPerDispatch ?? 0;
            // A missing table or a non-positive count skips the refresh. This also avoids dividing
            // by zero in the modulo below.
            if (need <= 0)
                return;
            long filled = (_snapshot?.ClaimedCount ?? 0L) % need;

            SetText(_txtCoinProgressValue, $"{filled} / {need}");
            // When the table asks for more segments than the prefab has, only the existing ones
            // are drawn and a warning is logged.
            if (_coinProgressSegments.Count > 0 && need > _coinProgressSegments.Count)
                Debug.LogWarning($"[CanvasSocietiesDispatch] EXCHANGE_R_PER_DISPATCH={need} 比 prefab 的" +
                                 $" {_coinProgressSegments.Count} 個進度格多，多出來的不會顯示——表改了要補節點。");
            for (int i = 0; i < _coinProgressSegments.Count; i++)
            {
                Image seg = _coinProgressSegments[i];
                if (seg == null)
                    continue;
                // Segments beyond need are hidden. For example, with 8 nodes and need 5, segments
                // 5 to 7 are deactivated and their fill is left untouched.
                bool active = i < need;
                seg.gameObject.SetActive(active);
                Transform fill = seg.transform.Find(NodeSegmentFill);
                if (active && fill != null)
                    fill.gameObject.SetActive(i < filled);
            }
        }
        /// <summary>
        /// Blanks every header number and turns off every segment fill, and marks the header as
        /// belonging to no club.
        /// </summary>
        private void ClearHeaderValues()
        {
            _headerClubID = -1L;
            SetText(_txtFunds, string.Empty);
            SetText(_txtExp, string.Empty);
            SetText(_txtTrainValue, string.Empty);
            SetText(_txtTrainBonus, string.Empty);
            SetText(_txtTrainNext, string.Empty);
            SetText(_txtCoinProgressValue, string.Empty);
            for (int i = 0; i < _coinProgressSegments.Count; i++)
            {
                Transform fill = _coinProgressSegments[i] != null
                    ? _coinProgressSegments[i].transform.Find(NodeSegmentFill)
                    : null;
                if (fill != null)
                    fill.gameObject.SetActive(false);
            }
        }
        /// <summary>
        /// Caches header, label and button texts, then clears their values so old numbers never
        /// show before the first snapshot.
        /// </summary>
        private void CacheHeaderNodes()
        {
            _txtTitle = SelectText("txt_Title");
            _txtFunds = SelectText("txt_Funds");
            CacheCoinProgressNodes();
            _txtExp = SelectText("txt_ClubExp");
            _txtTrainValue = SelectText("txt_TrainValue");
            _txtTrainBonus = SelectText("txt_TrainBonus");
            _txtTrainNext = SelectText("txt_TrainNext");
            _txtResourceLabelFund = SelectText("txt_ResourceLabel0");
            _txtResourceLabelExp = SelectText("txt_ResourceLabel1");
            _txtResourceLabelTrain = SelectText("txt_ResourceLabel2");
            _txtDirBack = SelectText("txt_DirBack");
            _txtDispatchButton = SelectText("txt_Dispatch");
            _txtSelTeam = SelectText("txt_SelTeam");
            _txtDoneTitle = SelectText("txt_DoneTitle");
            ClearHeaderValues();
        }
        /// <summary>
        /// These fields are filled in CacheHeaderNodes, CachePhaseNodes, CacheDirCards and
        /// CacheStudentNodes.
        /// </summary>
        private UnityEngine.UI.Text _txtDispatchButton;
        private UnityEngine.UI.Text _txtSelTeam;
        private UnityEngine.UI.Text _txtDoneTitle;
        private GameObject _phaseDir;
        private GameObject _phaseStudent;
        private GameObject _phaseRunning;
        private GameObject _phaseDone;
        private UnityEngine.UI.Text _txtCoinProgressValue;
        private UnityEngine.UI.Text _txtCoinProgressLabel;
        private UnityEngine.UI.Text _txtDirRewardName;
        private UnityEngine.UI.Image _imgBannerBg;
        /// <summary>
        /// The four phase roots. ApplyPhaseActive activates exactly one of them.
        /// </summary>
        private void CachePhaseNodes()
        {
            _phaseDir = Select("PhaseDir");
            _phaseStudent = Select("PhaseStudent");
            _phaseRunning = Select("PhaseRunning");
            _phaseDone = Select("PhaseDone");
        }
        /// <summary>
        /// Cards start hidden. A DirItem node without the actor component is skipped and not
        /// hidden.
        /// </summary>
        private void CacheDirCards()
        {
            _dirCards.Clear();
            for (int i = 0; i < 3; i++)
            {
                GameObject item = Select($"DirItem{i}");
                SocietiesDispatchDirItemActor actor = item?.GetComponent<SocietiesDispatchDirItemActor>();
                if (actor == null)
                    continue;
                _dirCards.Add(actor);
                item.SetActive(false);
            }
            _txtDirRewardName = SelectText("txt_DirRewardName");
            // The reward row binds to the DirReward transform, or to null when that node is
            // missing.
            _dirAwardRow.Bind(Select("DirReward")?.transform, _frameAtlas);
            _dirAwardRow.UseHexShardIcon();
        }
        /// <summary>
        /// The scroll's click callback and check sprite are assigned before Initialize is called.
        /// </summary>
        private void CacheStudentNodes()
        {
            _imgBannerBg = Select("img_DirBannerBg")?.GetComponent<Image>();
            _txtBannerDirName = SelectText("txt_BannerDirName");
            _txtBannerOut = SelectText("txt_BannerOut");
            _characterEmpty = Select("txt_CharacterEmpty");
            _characterScroll = Select("CharacterLoopScroll")?.GetComponent<SocietiesDispatchCharacterLoopScrollInitialize>();
            if (_characterScroll != null)
            {
                _characterScroll.OnClickCharacter = OnPickCharacter;
                _characterScroll.SelectedCheck = _selectedCheckSprite;
                _characterScroll.Initialize();
            }
            _imgSelAvatar = Select("img_SelAvatar")?.GetComponent<Image>();
            // The slot rectangle is read here, before any icon has been fitted into the slot.
            _selAvatarArea = AvatarArea(_imgSelAvatar);
            _txtSelName = SelectText("txt_SelName");
            _txtSelDuration = SelectText("txt_SelDuration");
            _txtSelOut = SelectText("txt_SelOut");
            _selAwardRow.Bind(Select("SelectedRow")?.transform, _frameAtlas);
            _selAwardRow.UseHexShardIcon();
            _btnDispatch = Select("btn_Dispatch");
            _dispatchDim = BuildDispatchDim(_btnDispatch);
            _btnRecommend = Select("btn_Recommend");
            _txtRecommend = SelectText("txt_Recommend");
        }
        // 發派按鈕未選角色時的遮罩：沿用按鈕本身 Image 的圖與切片方式
        private static GameObject BuildDispatchDim(GameObject button)
        {
            Image artwork = button != null ? button.GetComponent<Image>() : null;
            if (artwork == null)
                return null;
            Transform existing = button.transform.Find(NodeDispatchDim);
            if (existing != null)
                return existing.gameObject;

            GameObject dim = new GameObject(NodeDispatchDim, typeof(RectTransform), typeof(Image));
            RectTransform dimRect = (RectTransform)dim.transform;
            dimRect.SetParent(button.transform, false);
            Stretch(dimRect);
            // Last sibling draws the overlay over the button's other children. With raycastTarget
            // off, it does not catch pointer raycasts.
            dimRect.SetAsLastSibling();

            Image dimImage = dim.GetComponent<Image>();
            dimImage.sprite = artwork.sprite;
            dimImage.type = artwork.type;
            dimImage.pixelsPerUnitMultiplier = artwork.pixelsPerUnitMultiplier;
            dimImage.color = DispatchDimColor;
            dimImage.raycastTarget = false;
            dim.SetActive(false);
            return dim;
        }
        /// <summary>
        /// Builds the running and done views first, because BuildStatusTitle needs each view's
        /// Panel to place its copied title.
        /// </summary>
        private void CacheResultNodes()
        {
            _txtCountdown = SelectText("txt_Countdown");
            _runView = BuildResultView("Run");
            _doneView = BuildResultView("Done");
            // 狀態標題：複製區段標題 + 分隔線放到各自面板之後；缺節點時沿用舊標題。
            _txtRunTitle = BuildStatusTitle("Run", "txt_RunTitle", _runView.Panel);
            _txtDoneDetail = BuildStatusTitle("Done", "txt_DoneDetail", _doneView.Panel);
        }
        /// <summary>
        /// Clones the section header, divider and slash and places them right after the panel as a
        /// status title. It returns the cloned Text and hides the old title, or returns the old
        /// title unchanged when a piece is missing.
        /// </summary>
        private Text BuildStatusTitle(string prefix, string oldTitleNode, Image panel)
        {
            Text oldTitle = SelectText(oldTitleNode);
            Text section = SelectText("txt_Section" + prefix);
            RectTransform line = Select("img_SectionLine" + prefix)?.transform as RectTransform;
            RectTransform slash = Select("img_SectionSlash" + prefix)?.transform as RectTransform;
            RectTransform row = panel != null ? panel.rectTransform : null;
            // The position math works in the panel's parent space, so the section header must
            // share that parent and carry a SocietiesSectionHeader.
            if (section == null || line == null || slash == null || row == null ||
                section.GetComponent<SocietiesSectionHeader>() == null ||
                section.transform.parent != row.parent)
                return oldTitle;

            Transform parent = row.parent;
            // Moving slash, then line, then section to the same index leaves the order panel,
            // section, line, slash.
            int at = row.GetSiblingIndex() + 1;
            GameObject sectionCopy = Instantiate(section.gameObject, parent, false);
            GameObject lineCopy = Instantiate(line.gameObject, parent, false);
            GameObject slashCopy = Instantiate(slash.gameObject, parent, false);
            sectionCopy.name = "txt_StatusTitle" + prefix;
            lineCopy.name = "img_StatusTitleLine" + prefix;
            slashCopy.name = "img_StatusTitleSlash" + prefix;
            slashCopy.transform.SetSiblingIndex(at);
            lineCopy.transform.SetSiblingIndex(at);
            sectionCopy.transform.SetSiblingIndex(at);

            RectTransform sectionRect = (RectTransform)sectionCopy.transform;
            RectTransform lineRect = (RectTransform)lineCopy.transform;
            RectTransform slashRect = (RectTransform)slashCopy.transform;
            // Example: a panel at x 0, 600 wide, pivot 0.5 gives rowLeft -300 and rowRight 300. A
            // 200-wide section with pivot 0.5 lands at -260 + 100 = -160.
            float rowLeft = row.anchoredPosition.x - row.sizeDelta.x * row.pivot.x;
            float rowRight = rowLeft + row.sizeDelta.x;
            // The copies take the old title's height, so the new title sits where the old one did.
            float labelY = oldTitle != null ? oldTitle.rectTransform.anchoredPosition.y : sectionRect.anchoredPosition.y;
            float textLeft = rowLeft + StatusTitleInset;
            sectionRect.anchoredPosition = new Vector2(
                textLeft + sectionRect.sizeDelta.x * sectionRect.pivot.x,
                labelY);
            // Example with ruleRight 260: a 20-wide slash with pivot 0.5 goes to 250 and a
            // 300-wide line goes to 110. Both right edges end at 260.
            float ruleRight = rowRight - StatusTitleInset;
            slashRect.anchoredPosition = new Vector2(
                ruleRight + slashRect.sizeDelta.x * (slashRect.pivot.x - 1f),
                labelY);
            lineRect.anchoredPosition = new Vector2(
                ruleRight - lineRect.sizeDelta.x * (1f - lineRect.pivot.x),
                labelY);

            Text clone = sectionCopy.GetComponent<Text>();
            // The cloned header is bound to its own Text and line, not to the originals it was
            // copied from.
            sectionCopy.GetComponent<SocietiesSectionHeader>().Bind(clone, lineRect);
            if (oldTitle != null)
                oldTitle.gameObject.SetActive(false);
            return clone;
        }

        /// <summary>
        /// With prefix "Run" this looks up img_RunPanel, RunCard, img_RunResIcon, txt_RunResource,
        /// txt_RunAwardName and RunReward. A missing node leaves that field null.
        /// </summary>
        private ResultView BuildResultView(string prefix)
        {
            ResultView view = new ResultView
            {
                Panel = Select($"img_{prefix}Panel")?.GetComponent<Image>(),
                Card = Select($"{prefix}Card")?.GetComponent<SocietiesDispatchCharacterItemActor>(),
                ResourceIcon = Select($"img_{prefix}ResIcon")?.GetComponent<Image>(),
                Resource = SelectText($"txt_{prefix}Resource"),
                AwardName = SelectText($"txt_{prefix}AwardName"),
                Awards = new SocietiesAwardRow(),
            };
            view.Awards.Bind(Select($"{prefix}Reward")?.transform, _frameAtlas);
            view.Awards.UseHexShardIcon();
            return view;
        }
        // 確認彈窗與提示 Toast
        private void CacheOverlayNodes()
        {
            _confirmRoot = Select("ConfirmPopup");
            _imgConfirmAvatar = Select("img_ConfirmAvatar")?.GetComponent<Image>();
            _confirmAvatarArea = AvatarArea(_imgConfirmAvatar);
            _txtConfirmHead = SelectText("txt_ConfirmHead");
            _txtConfirmDuration = SelectText("txt_ConfirmDuration");
            SetActive(_confirmRoot, false);

            _toastRoot = Select("DispatchToast");
            _txtToastTitle = SelectText("txt_ToastTitle");
            _txtToastSub = SelectText("txt_ToastSub");
            if (_toastRoot != null)
            {
                _toastGroup = _toastRoot.GetComponent<CanvasGroup>();
                if (_toastGroup == null)
                    _toastGroup = _toastRoot.AddComponent<CanvasGroup>();
                _toastGroup.blocksRaycasts = false;
                _toastRoot.SetActive(false);
            }
        }

        /// <summary>
        /// Runs once at setup over every InfoFrameNodes entry. Missing nodes reach Build as null.
        /// </summary>
        private void BuildInfoFrames()
        {
            for (int i = 0; i < InfoFrameNodes.Length; i++)
                SocietiesInfoFrame.Build(Select(InfoFrameNodes[i])?.GetComponent<Image>());
        }

        // 靜態文字
        private void ApplyStaticLocalization()
        {
            SetText(_txtTitle, Loc(LocKeyTitle));
            SetText(_txtCoinProgressLabel, Loc(LocKeyCoinName));
            SetText(SelectText("txt_CoinProgressSub"), Loc(LocKeyCoinProgress));
            SetText(_txtResourceLabelFund, Loc(LocKeyResourceFund));
            SetText(_txtResourceLabelExp, Loc(LocKeyResourceExp));
            SetText(_txtResourceLabelTrain, Loc(LocKeyResourceTrain));
            SetText(SelectText("txt_TrainBonusLabel"),
                SocietiesBossDefine.Msg(MsgTrainBonusLabel, TxtTrainBonusLabel));
            SetText(_txtDirBack, Loc(LocKeySwitchDir));
            SetText(_txtDispatchButton, Loc(LocKeyStartDispatch));
            SetText(_txtSelTeam, LocFormat(LocKeyTeam, TeamSize));
            SetText(_txtDoneTitle, Loc(LocKeyDoneTitle));
            SetText(SelectText("txt_Claim"), Loc(LocKeyClaim));
            SetText(SelectText("txt_SectionDir"),
                SocietiesBossDefine.Msg(MsgSectionDir, TxtSectionDir));
            SetText(SelectText("txt_DirRewardLabel"),
                SocietiesBossDefine.Msg(MsgRewardLabel, TxtRewardLabel));
            SetText(SelectText("txt_DirHint"),
                SocietiesBossDefine.Msg(MsgDirHint, TxtDirHint));
            SetText(SelectText("txt_SectionStudent"), Loc(LocKeySectionStudent));
            Utility.LegacyTextSingleLine.Set(
                SelectText("txt_SelDurationLabel"),
                LocFormat(LocKeyDuration, string.Empty).Trim(),
                SelTextMinFontSize);
            SetText(SelectText("txt_SelRewardLabel"),
                SocietiesBossDefine.Msg(MsgRewardLabel, TxtRewardLabel));
            SetText(SelectText("txt_SectionRun"),
                SocietiesBossDefine.Msg(MsgSectionStatus, TxtSectionStatus));
            SetText(SelectText("txt_SectionDone"),
                SocietiesBossDefine.Msg(MsgSectionStatus, TxtSectionStatus));
            SetText(SelectText("txt_RunTag"), Loc(LocKeyRunningTag));
            SetText(SelectText("txt_RunRemainLabel"), Loc(LocKeyRemainLabel));
            SetText(SelectText("txt_RunRewardLabel"),
                SocietiesBossDefine.Msg(MsgAfterReward, TxtAfterReward));
            SetText(SelectText("txt_DoneRewardLabel"),
                SocietiesBossDefine.Msg(MsgAfterReward, TxtAfterReward));
            SetText(SelectText("txt_RunFooter"),
                SocietiesBossDefine.Msg(MsgLockNote, TxtLockNote));
            SetText(SelectText("txt_ConfirmTitle"),
                SocietiesBossDefine.Msg(MsgConfirmTitle, TxtConfirmTitle));
            SetText(SelectText("txt_ConfirmWarning"),
                SocietiesBossDefine.Msg(MsgConfirmWarning, TxtConfirmWarning));
            SetText(SelectText("txt_ConfirmCancel"), Loc(LocKeyCancel));
            SetText(SelectText("txt_ConfirmOk"), Loc(LocKeyConfirm));
            SetText(SelectText("txt_CloseHint"),
                SocietiesBossDefine.Msg(MsgCloseHint, TxtCloseHint));
            // Attached to the close hint on every open.
            CloseHintFlash.Attach(SelectText("txt_CloseHint"));
        }
        #endregion

        #region 刷新
        // 狀態以伺服器快照為準：派遣中 / 可領取只依快照切換。
        private void RefreshAll()
        {
            ApplyPhaseFromSnapshot();
            RefreshResourceBar();
            RefreshCoinProgress();
            RefreshDirCards();
            RefreshStudentPhase();
            RefreshResultPhase();
            RestartClock();
        }
        /// <summary>
        /// A missing snapshot or slot counts as idle, just like a slot that reports IsIdle.
        /// </summary>
        private bool IsSlotIdle => _snapshot?.Slot == null || _snapshot.Slot.IsIdle;

        #endregion
        #region 階段
        /// <summary>
        /// Running wins over Done. Only an idle or missing slot falls back to the local choice,
        /// where direction 0 gives Dir and any other value gives Student.
        /// </summary>
        private void ApplyPhaseFromSnapshot()
        {
            SocietiesDispatchSlot slot = _snapshot?.Slot;
            if (slot != null && slot.IsRunning)
                _phase = DispatchPhase.Running;
            else if (slot != null && slot.IsDone)
                _phase = DispatchPhase.Done;
            else
                _phase = _selectedDirection == 0 ? DispatchPhase.Dir : DispatchPhase.Student;
            ApplyPhaseActive();
        }
        private void ApplyPhaseActive()
        {
            SetActive(_phaseDir, _phase == DispatchPhase.Dir);
            SetActive(_phaseStudent, _phase == DispatchPhase.Student);
            SetActive(_phaseRunning, _phase == DispatchPhase.Running);
            SetActive(_phaseDone, _phase == DispatchPhase.Done);
        }
        #endregion
        /// <summary>
        /// Records the club these numbers belong to. Values use N0 with the invariant culture, so
        /// 1234567 shows as "1,234,567".
        /// </summary>
        private void RefreshResourceBar()
        {
            if (_snapshot == null)
                return;
            _headerClubID = _myInfo?.ClubID ?? 0L;
            SetText(_txtFunds, _snapshot.ClubFund.ToString("N0", CultureInfo.InvariantCulture));
            SetText(_txtExp, _snapshot.ClubExp.ToString("N0", CultureInfo.InvariantCulture));
            SetText(_txtTrainValue, _snapshot.TrainValue.ToString("N0", CultureInfo.InvariantCulture));
            SetText(_txtTrainBonus, SocietiesBossDefine.BonusLabel(SocietiesBossDefine.TrainBonusWire(_snapshot.TrainValue)));
            SetText(_txtTrainNext, SocietiesBossDefine.TrainSubText(_snapshot.TrainValue, true));
        }

        #region 方向階段
        /// <summary>
        /// Card i shows DirList[i] and is marked recommended when its direction equals
        /// _recommendDirection. Cards without a matching entry are hidden.
        /// </summary>
        private void RefreshDirCards()
        {
            IList<SocietiesDispatchDir> dirs = _snapshot?.DirList;
            for (int i = 0; i < _dirCards.Count; i++)
            {
                SocietiesDispatchDir dir = dirs != null && i < dirs.Count ? dirs[i] : null;
                if (dir == null)
                {
                    _dirCards[i].gameObject.SetActive(false);
                    continue;
                }
                _dirCards[i].ConfigureCard(dir, dir.Direction == _recommendDirection, OnClickDirection);
            }
            RefreshDirReward();
        }

        // 獎勵以派遣任務的設定為準：取第一個帶獎勵的任務
        private void RefreshDirReward()
        {
            List<SocietiesAwardInfo> awards = null;
            List<SocietiesDispatchDir> dirs = _snapshot?.DirList;
            if (dirs != null)
            {
                for (int i = 0; i < dirs.Count && awards == null; i++)
                    if (dirs[i]?.Awards != null && dirs[i].Awards.Count > 0)
                        awards = dirs[i].Awards;
            }
            SetText(_txtDirRewardName, FirstAwardName(awards));
            _dirAwardRow.Show(awards);
        }

        /// <summary>
        /// Names only the first award. A null or empty list, or a null first entry, gives an empty
        /// string.
        /// </summary>
        private static string FirstAwardName(List<SocietiesAwardInfo> awards)
        {
            if (awards == null || awards.Count == 0 || awards[0] == null)
                return string.Empty;
            return SocietiesAwardInfo.ItemName(awards[0].PrizeType, awards[0].TargetID);
        }

        #endregion
        #region 學員階段（派遣 / 換方向 / 推薦）
        /// <summary>
        /// Does nothing outside the Student phase. A selected direction missing from the snapshot
        /// leaves the duration and reward texts empty.
        /// </summary>
        private void RefreshStudentPhase()
        {
            if (_phase != DispatchPhase.Student)
                return;
            SocietiesDispatchDir dir = _snapshot?.FindDir(_selectedDirection);
            SetText(_txtBannerDirName, DirectionNameOf(_selectedDirection));
            SetText(_txtBannerOut, SocietiesDispatchDefine.ResourceLabelOf(dir));
            // A direction without a banner sprite keeps whatever banner was shown before.
            Sprite banner = SocietiesDispatchDirItemActor.SpriteOf(_bannerSprites, _selectedDirection);
            if (_imgBannerBg != null && banner != null)
                _imgBannerBg.sprite = banner;

            SetText(_txtSelDuration, dir != null ? SocietiesDispatchDefine.DurationLabel(dir.DurationMs) : string.Empty);
            SetText(_txtSelOut, FirstAwardName(dir != null ? dir.Awards : null));
            _selAwardRow.Show(dir != null ? dir.Awards : null);

            RefreshSelectedCharacter();
            RefreshRecommendButton();
        }

        /// <summary>
        /// Shows the chosen student's name and avatar, or the need-student prompt with the avatar
        /// off. The dispatch overlay follows the same selected flag.
        /// </summary>
        private void RefreshSelectedCharacter()
        {
            bool studentSelected = _selectedCharacterID > 0;
            Utility.LegacyTextSingleLine.Set(
                _txtSelName,
                studentSelected ? CharacterName(_selectedCharacterID) : Loc(LocKeyNeedStudent),
                SelTextMinFontSize);
            if (_imgSelAvatar != null)
                _imgSelAvatar.enabled = studentSelected;
            if (studentSelected)
            {
                long characterID = _selectedCharacterID;
                // The captured ID makes a slow icon load for an earlier pick drop its sprite once
                // the selection has moved on.
                ApplyCharacterIcon(_imgSelAvatar, _selAvatarArea, characterID, () => _selectedCharacterID == characterID);
            }
            SetActive(_dispatchDim, !studentSelected);
        }

        #endregion
        #region 進度 / 結果階段
        /// <summary>
        /// Fills one result page from the slot: scene, character card, resource icon and label, and
        /// awards. The direction entry may be null, which empties the texts and the row.
        /// </summary>
        private void ApplyResultView(ResultView view, SocietiesDispatchSlot slot, SocietiesDispatchDir dir)
        {
            ApplyScene(view.Panel, slot.Direction);
            ApplyResultCard(view.Card, slot.CharacterID);
            Sprite resIcon = SocietiesDispatchDirItemActor.SpriteOf(_resourceIcons, slot.Direction);
            if (view.ResourceIcon != null)
            {
                view.ResourceIcon.sprite = resIcon;
                view.ResourceIcon.enabled = resIcon != null;
            }
            SetText(view.Resource, SocietiesDispatchDefine.ResourceLabelOf(dir));
            SetText(view.AwardName, FirstAwardName(dir != null ? dir.Awards : null));
            view.Awards?.Show(dir != null ? dir.Awards : null);
        }

        // 派遣中 / 完成的角色卡
        private static void ApplyResultCard(SocietiesDispatchCharacterItemActor card, long characterID)
        {
            if (card == null)
                return;
            SocietiesDispatchCharacter ch = SocietiesDispatchDefine.BuildOwnedCharacters(0)
                .Find(c => c.CharacterID == characterID);
            card.ConfigureCell(ch, false, null);
        }

        // 場景底圖：面板本身換成相框圖（方向 1 的場景圖），內層建 SceneClip 裁出相框邊，
        // SceneClip 下放 img_Scene（場景圖，撐滿）與 img_SceneVeil（半透明白遮罩）。
        // 場景圖就是相框圖時不顯示內層。
        private void ApplyScene(Image panel, int direction)
        {
            if (panel == null)
                return;
            Sprite scene = SocietiesDispatchDirItemActor.SpriteOf(_sceneSprites, direction);
            // Without a scene sprite for the direction, the panel keeps its current look.
            if (scene == null)
                return;
            Sprite frame = SocietiesDispatchDirItemActor.SpriteOf(_sceneSprites, 1);
            if (frame != null)
                panel.sprite = frame;
            panel.enabled = true;

            bool isFrame = scene == frame;
            Image layer = panel.transform.Find("SceneClip/img_Scene")?.GetComponent<Image>();
            if (isFrame)
            {
                if (layer != null)
                    layer.transform.parent.gameObject.SetActive(false);
                return;
            }
            // Layers are built the first time they are needed and reused afterwards through the
            // path lookup above.
            if (layer == null)
                layer = BuildSceneLayers(panel, frame);
            layer.transform.parent.gameObject.SetActive(true);
            layer.sprite = scene;
            AspectRatioFitter fitter = layer.GetComponent<AspectRatioFitter>();
            Rect rect = scene.rect;
            // The fitter gets the scene's own proportions. For example, a 1920×1080 sprite gives
            // 1.777…, which EnvelopeParent uses to cover the clip without stretching.
            if (fitter != null && rect.height > 0f)
                fitter.aspectRatio = rect.width / rect.height;
        }

        // 首次使用時在面板下建立場景圖層
        private static Image BuildSceneLayers(Image panel, Sprite frame)
        {
            GameObject clip = new GameObject(NodeSceneClip, typeof(RectTransform));
            RectTransform clipRect = (RectTransform)clip.transform;
            clipRect.SetParent(panel.transform, false);
            Stretch(clipRect);
            clipRect.offsetMin = new Vector2(SceneFrameInset, SceneFrameInset);
            clipRect.offsetMax = new Vector2(-SceneFrameInset, -SceneFrameInset);
            // A Mask shaped by the frame sprite, with its own graphic hidden, clips the scene to
            // the frame's shape.
            if (frame != null)
            {
                // 有相框圖時依圖形遮罩，否則退為單純矩形裁切
                Image frameMask = clip.AddComponent<Image>();
                frameMask.sprite = frame;
                frameMask.raycastTarget = false;
                clip.AddComponent<Mask>().showMaskGraphic = false;
            }
            else
            {
                clip.AddComponent<RectMask2D>();
            }

            GameObject sceneGo = new GameObject(NodeScene, typeof(RectTransform), typeof(Image), typeof(AspectRatioFitter));
            RectTransform sceneRect = (RectTransform)sceneGo.transform;
            sceneRect.SetParent(clipRect, false);
            Stretch(sceneRect);
            Image scene = sceneGo.GetComponent<Image>();
            scene.raycastTarget = false;
            AspectRatioFitter fitter = sceneGo.GetComponent<AspectRatioFitter>();
            fitter.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;

            GameObject veilGo = new GameObject(NodeSceneVeil, typeof(RectTransform), typeof(Image));
            RectTransform veilRect = (RectTransform)veilGo.transform;
            veilRect.SetParent(clipRect, false);
            Stretch(veilRect);
            Image veil = veilGo.GetComponent<Image>();
            veil.raycastTarget = false;
            veil.color = SceneVeilColor;

            clipRect.SetAsFirstSibling();
            return scene;
        }

        /// <summary>
        /// Fills the parent exactly with a centered pivot. Callers may change the offsets
        /// afterwards, as SceneClip does.
        /// </summary>
        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.pivot = new Vector2(0.5f, 0.5f);
        }
        #endregion
        #region 操作（派遣 / 領取 / 推薦）
        /// <summary>
        /// While a dispatch is running or waiting to be claimed, a card click only shows the busy
        /// toast and returns to the phase the snapshot dictates.
        /// </summary>
        private void OnClickDirection(int direction)
        {
            if (!IsSlotIdle)
            {
                ShowBusyToastAndReturnToStatus();
                return;
            }
            _selectedDirection = direction;
            _phase = DispatchPhase.Student;
            ApplyPhaseActive();
            FillCharacterList();
            RefreshStudentPhase();
        }
        /// <summary>
        /// While the slot is busy, the status tag lets the player browse the task cards. Any card
        /// click then leads back to the status page through ShowBusyToastAndReturnToStatus.
        /// </summary>
        private void OnClickStatusTag()
        {
            if (IsSlotIdle)
                return;
            _phase = DispatchPhase.Dir;
            ApplyPhaseActive();
            RefreshDirCards();
            ShowBusyToast();
        }
        /// <summary>
        /// Shows the busy toast and recomputes the phase, which gives Running or Done while the
        /// slot is busy.
        /// </summary>
        private void ShowBusyToastAndReturnToStatus()
        {
            ShowBusyToast();
            ApplyPhaseFromSnapshot();
        }

        // 換方向：回到選擇派遣任務，並清除已選方向與角色
        private void OnClickDirBack()
        {
            _selectedDirection = 0;
            _selectedCharacterID = 0;
            _phase = DispatchPhase.Dir;
            ApplyPhaseActive();
            RefreshDirCards();
            RefreshRecommendButton();
        }

        // 角色列表：以快照中目前派遣中的角色 ID 建立
        private void FillCharacterList()
        {
            List<SocietiesDispatchCharacter> list = SocietiesDispatchDefine.BuildOwnedCharacters(
                _snapshot?.Slot != null ? _snapshot.Slot.CharacterID : 0L);
            SetActive(_characterEmpty, list.Count == 0);
            if (_characterScroll == null)
                return;
            // The selected ID is set before the list is loaded, so the current pick shows as
            // checked.
            _characterScroll.SelectedID = _selectedCharacterID;
            _characterScroll.SetListBank(list);
        }

        /// <summary>
        /// IDs of 0 or less are ignored. The character held by a busy slot is refused with a
        /// warning toast, and the selection stays as it was.
        /// </summary>
        private void OnPickCharacter(long characterID)
        {
            if (characterID <= 0)
                return;
            if (_snapshot?.Slot != null && !_snapshot.Slot.IsIdle && _snapshot.Slot.CharacterID == characterID)
            {
                ShowPageToast(Loc(LocKeyCharacterDispatched), true);
                return;
            }
            _selectedCharacterID = characterID;
            if (_characterScroll != null)
            {
                _characterScroll.SelectedID = characterID;
                _characterScroll.RefreshData();
            }
            RefreshSelectedCharacter();
        }

        // 開始派遣：檢查方向與角色後開啟確認彈窗
        private void OnClickDispatch()
        {
            if (_snapshot == null)
                return;
            if (!IsSlotIdle)
            {
                ShowBusyToastAndReturnToStatus();
                return;
            }
            if (_selectedDirection == 0)
            {
                ShowPageToast(Loc(LocKeyDirInvalid), true);
                return;
            }
            if (_selectedCharacterID <= 0)
            {
                ShowPageToast(Loc(LocKeyNeedStudent), true);
                return;
            }
            ShowConfirm(_selectedDirection, _selectedCharacterID);
        }

        /// <summary>
        /// Records what is confirmed, then fills the popup with "name → direction" and the duration
        /// template. An unknown direction gives an empty duration.
        /// </summary>
        private void ShowConfirm(int direction, long characterID)
        {
            _confirmDirection = direction;
            _confirmCharacterID = characterID;
            SocietiesDispatchDir dir = _snapshot?.FindDir(direction);
            string durationText = dir != null ? SocietiesDispatchDefine.DurationLabel(dir.DurationMs) : string.Empty;
            SetText(_txtConfirmHead, $"{CharacterName(characterID)} → {DirectionNameOf(direction)}");
            SetText(_txtConfirmDuration, LocFormat(LocKeyDuration, durationText));
            ApplyCharacterIcon(_imgConfirmAvatar, _confirmAvatarArea, characterID,
                () => _confirmCharacterID == characterID);
            SetActive(_confirmRoot, true);
        }
        private void HideConfirm()
        {
            SetActive(_confirmRoot, false);
        }
        // 送出派遣請求；狀態由伺服器回覆決定。送出後 5 秒內不重送
        private void OnClickConfirmOk()
        {
            HideConfirm();
            if (!IsShow || !IsSlotIdle || _confirmCharacterID <= 0)
                return;
            if (Time.realtimeSinceStartup - _startSentAt < StartInFlightTimeout)
                return;
            _startSentAt = Time.realtimeSinceStartup;
            // The direction goes out as DirectionWire text, not as the number.
            Singleton<ClientSend>.Inst.ClubDispatchStart(DirectionWire(_confirmDirection), _confirmCharacterID);
        }

        /// <summary>
        /// Puts the returned slot into the snapshot, clears the selection and redraws to Running,
        /// then asks for a full snapshot to fill in the rest.
        /// </summary>
        private void OnDispatchStarted(SocietiesDispatchSlot slot)
        {
            _startSentAt = float.MinValue;
            if (_snapshot == null || slot == null)
                return;
            _snapshot.Slot = slot;
            _selectedDirection = 0;
            _selectedCharacterID = 0;
            RefreshAll();
            RequestDispatchInfo();
            SocietiesDispatchDir dir = _snapshot.FindDir(slot.Direction);
            if (dir != null)
                ShowPageToast(LocFormat(LocKeyDispatchStarted, SocietiesDispatchDefine.DurationLabel(dir.DurationMs)));
        }

        /// <summary>
        /// A running slot shows "not done" plus the remaining time. A slot that is neither running
        /// nor done shows the nothing-to-claim hint. A claim is sent at most once per 5 seconds
        /// until a reply or snapshot resets the guard.
        /// </summary>
        private void OnClickClaim()
        {
            SocietiesDispatchSlot slot = _snapshot?.Slot;
            if (slot == null)
                return;
            if (slot.IsRunning)
            {
                ShowPageToast($"{Loc(LocKeyNotDone)} {LocFormat(LocKeyRemain, SocietiesDispatchDefine.FormatCountdown(RemainMs(slot.EndTime)))}", true);
                return;
            }
            if (!slot.IsDone)
            {
                ShowPageToast(Loc(LocKeyNothingToClaim), true);
                return;
            }
            if (Time.realtimeSinceStartup - _claimSentAt < ClaimInFlightTimeout)
                return;
            _claimSentAt = Time.realtimeSinceStartup;
            Singleton<ClientSend>.Inst.ClubDispatchClaim();
        }

        // 推薦 / 取消推薦：切換語意，需有設定推薦的權限
        private void OnClickRecommend()
        {
            if (_snapshot == null || !_snapshot.CanSetRecommend)
                return;
            if (_selectedDirection == 0)
            {
                ShowPageToast(Loc(LocKeyDirInvalid), true);
                return;
            }
            int target = _selectedDirection == _recommendDirection ? 0 : _selectedDirection;
            Singleton<ClientSend>.Inst.ClubDispatchRecommend(DirectionWire(target));
        }

        #endregion
        /// <summary>
        /// The old bonus is read before the claim overwrites the snapshot. Without a snapshot it
        /// falls back to the claim's value, so old equals new and no tip appears.
        /// </summary>
        private void OnDispatchClaimed(SocietiesDispatchClaimResult claim)
        {
            if (claim == null)
                return;
            _claimSentAt = float.MinValue;
            int oldBonus = SocietiesBossDefine.TrainBonusWire(_snapshot?.TrainValue ?? claim.TrainValue);
            if (_snapshot != null)
            {
                // When the claim carries no slot, a new default slot replaces the claimed one.
                _snapshot.Slot = claim.Slot ?? new SocietiesDispatchSlot();
                _snapshot.ClubFund = claim.ClubFund;
                _snapshot.ClubExp = claim.ClubExp;
                _snapshot.TrainValue = claim.TrainValue;
                _snapshot.TrainBonus = claim.TrainBonus;
            }
            _selectedDirection = 0;
            _selectedCharacterID = 0;
            RefreshAll();
            RequestDispatchInfo();
            int newBonus = SocietiesBossDefine.TrainBonusWire(claim.TrainValue);
            // A tip appears only when the bonus tier computed from TrainValue went up.
            if (newBonus > oldBonus)
                ShowTipText(LocFormat(LocKeyTrainBonusUp,
                    SocietiesBossDefine.BonusPercentText(newBonus)));
        }
        #region 倒數（用伺服器 end_time 自己算，不輪詢）
        /// <summary>
        /// Any earlier countdown is cancelled first, so at most one ClockAsync loop runs. A new one
        /// starts only while the panel is shown and the slot is running.
        /// </summary>
        private void RestartClock()
        {
            StopClock();
            if (!IsShow)
                return;
            SocietiesDispatchSlot slot = _snapshot?.Slot;
            if (slot == null || !slot.IsRunning)
                return;
            _clockCts = CancellationTokenSource.CreateLinkedTokenSource(SafeGetDestroyToken());
            ClockAsync(slot.EndTime, _clockCts.Token).Forget();
        }
        private void StopClock()
        {
            if (_clockCts == null)
                return;
            _clockCts.Cancel();
            _clockCts.Dispose();
            _clockCts = null;
        }
        // 每秒一跳；倒數到 0 後要求快照，每 3 秒重試一次，最多 5 次
        private async UniTaskVoid ClockAsync(long endTime, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                long remain = RemainMs(endTime);
                SetText(_txtCountdown, SocietiesDispatchDefine.FormatCountdown(remain));
                if (remain <= 0)
                {
                    if (_expireRequestCount >= ExpireRetryMax)
                        return;
                    if (_expireRequestCount == 0 || Time.realtimeSinceStartup - _expireRequestAt >= ExpireRetryInterval)
                    {
                        _expireRequestCount++;
                        _expireRequestAt = Time.realtimeSinceStartup;
                        RequestDispatchInfo();
                    }
                }
                bool canceled = await UniTask.Delay(TimeSpan.FromSeconds(1), false, PlayerLoopTiming.Update, token).SuppressCancellationThrow();
                if (canceled)
                    return;
            }
        }
        /// <summary>
        /// An end time of 0 or less counts as finished, and past end times clamp to 0 instead of
        /// going negative.
        /// </summary>
        private long RemainMs(long endTime)
        {
            if (endTime <= 0)
                return 0;
            long remain = endTime - ServerNowMs();
            return remain >= 0 ? remain : 0;
        }
        private void RequestDispatchInfo()
        {
            SocietiesRefresh.DispatchInfo("");
        }
        /// <summary>
        /// After any snapshot with ServerNow, time is local UTC plus the stored offset. Before that
        /// it comes from the ServerTimeStamp service, or is 0 when that service is absent.
        /// </summary>
        private long ServerNowMs()
        {
            if (_serverTimeOffsetValid)
                return LocalNowMs() + _serverTimeOffset;
            return MonoSingleton<GeneralServiceLocator>.Inst.GetService<ServerTimeStamp>()?.GetTimeStamp() ?? 0L;
        }
        private static long LocalNowMs()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
        #endregion

        #region 狀態與輔助
        private void ShowBusyToast()
        {
            ShowPageToast(Loc(LocKeyBusy), true);
        }
        /// <summary>
        /// Clears the local choice and shows the Dir phase. OpenDispatch calls this before the
        /// waiting state hides every phase again.
        /// </summary>
        private void ResetSelection()
        {
            _selectedDirection = 0;
            _selectedCharacterID = 0;
            _phase = DispatchPhase.Dir;
            ApplyPhaseActive();
        }
        /// <summary>
        /// Shown only with recommend permission and only in the Student phase. It reads as cancel
        /// when the selected direction is the recommended one.
        /// </summary>
        private void RefreshRecommendButton()
        {
            bool show = _snapshot != null && _snapshot.CanSetRecommend && _phase == DispatchPhase.Student;
            SetActive(_btnRecommend, show);
            if (!show)
                return;
            bool cancel = _selectedDirection != 0 && _selectedDirection == _recommendDirection;
            SetText(_txtRecommend, Loc(cancel ? LocKeyRecommendCancel : LocKeyRecommendSet));
        }
        /// <summary>
        /// An idle or missing slot leaves both result pages as they were. Otherwise only the page
        /// matching IsRunning is filled.
        /// </summary>
        private void RefreshResultPhase()
        {
            SocietiesDispatchSlot slot = _snapshot?.Slot;
            if (slot == null || slot.IsIdle)
                return;
            string dirName = DirectionNameOf(slot.Direction);
            SocietiesDispatchDir dir = _snapshot?.FindDir(slot.Direction);
            if (slot.IsRunning)
            {
                SetText(_txtRunTitle, dirName);
                SetText(_txtCountdown, SocietiesDispatchDefine.FormatCountdown(RemainMs(slot.EndTime)));
                ApplyResultView(_runView, slot, dir);
            }
            else
            {
                SetText(_txtDoneDetail, dirName);
                ApplyResultView(_doneView, slot, dir);
            }
        }
        /// <summary>
        /// The result views' rows are accessed with ?. because a view that has not been built yet
        /// has a null Awards.
        /// </summary>
        private void ClearAwardRows()
        {
            _dirAwardRow.Clear();
            _selAwardRow.Clear();
            _runView.Awards?.Clear();
            _doneView.Awards?.Clear();
        }
        // 送給伺服器的方向字串：方向 0 為空字串，否則取任務設定的方向文字，沒有時用預設方向名
        private string DirectionWire(int direction)
        {
            if (direction == 0)
                return string.Empty;
            SocietiesDispatchDir dir = _snapshot?.FindDir(direction);
            if (dir == null || string.IsNullOrEmpty(dir.DirectionText))
                return SocietiesDispatchDefine.DirectionName(direction);
            return dir.DirectionText;
        }
        /// <summary>
        /// Uses the snapshot entry's own name when the direction is listed, otherwise the default
        /// name for the number.
        /// </summary>
        private string DirectionNameOf(int direction)
        {
            SocietiesDispatchDir dir = _snapshot?.FindDir(direction);
            return dir != null ? SocietiesDispatchDefine.DirectionNameOf(dir) : SocietiesDispatchDefine.DirectionName(direction);
        }
        /// <summary>
        /// Drops the old snapshot and both send guards, stops the countdown and hides all four
        /// phases. The waiting indicator is started only if it is not already on.
        /// </summary>
        private void BeginWaitSnapshot()
        {
            _snapshot = null;
            _startSentAt = float.MinValue;
            _claimSentAt = float.MinValue;
            StopClock();
            SetActive(_phaseDir, false);
            SetActive(_phaseStudent, false);
            SetActive(_phaseRunning, false);
            SetActive(_phaseDone, false);
            if (_waitingSnapshot)
                return;
            _waitingSnapshot = true;
            Utility.WaitingEvent.Trigger(WaitingEventType.StartWaiting);
        }

        private void EndWaitSnapshot()
        {
            if (!_waitingSnapshot)
                return;
            _waitingSnapshot = false;
            Utility.WaitingEvent.Trigger(WaitingEventType.EndWaiting);
        }

        /// <summary>
        /// Snapshots drive these rules: the claim guard clears unless the slot is still Done, the
        /// start guard clears once the slot is busy, the time offset updates, and a busy slot wipes
        /// the local selection.
        /// </summary>
        private void SetSnapshot(SocietiesDispatchSnapshot snapshot)
        {
            if (snapshot == null)
                return;
            _snapshot = snapshot;
            if (snapshot.Slot == null || !snapshot.Slot.IsDone)
                _claimSentAt = float.MinValue;
            if (snapshot.Slot != null && !snapshot.Slot.IsIdle)
                _startSentAt = float.MinValue;
            EndWaitSnapshot();
            _recommendDirection = snapshot.RecommendDirection;
            if (snapshot.ServerNow > 0L)
            {
                _serverTimeOffset = snapshot.ServerNow - LocalNowMs();
                _serverTimeOffsetValid = true;
            }
            // A snapshot that still shows a running slot with no time left keeps the expiry retry
            // count. The 5-request limit therefore holds across repeated stale snapshots.
            if (!(snapshot.Slot != null && snapshot.Slot.IsRunning && RemainMs(snapshot.Slot.EndTime) <= 0))
            {
                _expireRequestCount = 0;
                _expireRequestAt = float.MinValue;
            }
            if (snapshot.Slot != null && !snapshot.Slot.IsIdle)
            {
                _selectedDirection = 0;
                _selectedCharacterID = 0;
            }
            RefreshAll();
        }

        /// <summary>
        /// Falls back to "#" plus the ID, for example "#1042", when the table row, its name ID or
        /// the localized text is missing.
        /// </summary>
        private static string CharacterName(long characterID)
        {
            if (characterID <= 0)
                return string.Empty;
            CharacterClass data = Singleton<CharacterTable>.Inst?.FindDataByID((int)characterID);
            if (data == null || data.CHARACTERS_NAME_ID <= 0)
                return $"#{characterID}";
            string name = Utility.Singleton.MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(data.CHARACTERS_NAME_ID.ToString());
            return !string.IsNullOrEmpty(name) ? name : $"#{characterID}";
        }

        /// <summary>
        /// Uses the character's first skin. No skin hides the image. The loaded sprite is applied
        /// only if the target still exists and isCurrent still holds.
        /// </summary>
        private void ApplyCharacterIcon(Image target, Rect area, long characterID, Func<bool> isCurrent)
        {
            if (target == null)
                return;
            CharacterClass data = Singleton<CharacterTable>.Inst?.FindDataByID((int)characterID);
            int skinID = data?.CHARACTERS_SKINS != null && data.CHARACTERS_SKINS.Count > 0 ? data.CHARACTERS_SKINS[0] : 0;
            if (skinID <= 0)
            {
                target.enabled = false;
                return;
            }
            Singleton<ResourceService>.Inst.GetSkinIconSprite(skinID, sprite =>
            {
                if (target == null || !isCurrent())
                    return;
                target.sprite = sprite;
                target.enabled = sprite != null;
                if (sprite != null)
                    FitCardToArea(target, sprite, area);
            });
        }
        /// <summary>
        /// Treats the pivot as centered. Example: position (10, 20) and size (100, 140) give a rect
        /// from (-40, -50) to (60, 90).
        /// </summary>
        private static Rect AvatarArea(Image target)
        {
            if (target == null)
                return Rect.zero;
            RectTransform rect = target.rectTransform;
            return new Rect(rect.anchoredPosition - rect.sizeDelta * 0.5f, rect.sizeDelta);
        }

        // 依卡片圖片區比例縮放卡片，讓圖片區寬度撐滿插槽並以上緣對齊
        private const float CardWidthRatio = 0.6703911f;
        private const float CardTopRatio = 0.20485175f;
        /// <summary>
        /// Example: area width 134.08 and a 400×500 sprite give scale 0.5 and size 200×250. The
        /// left edge lands 32.96 left of the slot and the top 51.2 above it.
        /// </summary>
        private static void FitCardToArea(Image target, Sprite sprite, Rect area)
        {
            if (area.width <= 0f)
                return;
            Rect sp = sprite.rect;
            float scale = area.width / (sp.width * CardWidthRatio);
            Vector2 size = new Vector2(sp.width, sp.height) * scale;
            float left = area.xMin - sp.width * CardLeftRatio * scale;
            float top = area.yMax + sp.height * CardTopRatio * scale;
            RectTransform rect = target.rectTransform;
            target.preserveAspect = false;
            rect.sizeDelta = size;
            rect.anchoredPosition = new Vector2(left + size.x * rect.pivot.x, top - size.y * (1f - rect.pivot.y));
        }
        /// <summary>
        /// Lookups go through Utilities.Select with the cached root. A missing node gives null,
        /// which every caller checks.
        /// </summary>
        private GameObject Select(string node)
        {
            return Utility.Other.Utilities.Select(RootTransformCache, transform, node);
        }
        private Text SelectText(string node)
        {
            return Select(node)?.GetComponent<Text>();
        }
        /// <summary>
        /// GetOrAddComponent means binding the same node again replaces its callback and sound
        /// instead of adding a second handler.
        /// </summary>
        private void BindClick(string node, Action call, SoundType soundType = SoundType.ButtonClick)
        {
            GameObject go = Select(node);
            if (go == null)
                return;
            ClickEventWithSound click = Utility.Extensions.ExtensionMethods.GetOrAddComponent<ClickEventWithSound>(go);
            click.SoundType = soundType;
            click.OnClickCall = call;
        }

        // 節點沒有 Graphic 時補一個完全透明的 Image，讓點擊生效
        private void EnsureRaycastArea(string node)
        {
            GameObject target = Select(node);
            if (target == null || target.GetComponent<Graphic>() != null)
                return;
            Image hit = target.AddComponent<Image>();
            hit.color = Color.clear;
            hit.raycastTarget = true;
            hit.canvasRenderer.cullTransparentMesh = true;
        }

        private void EnableRaycast(string node)
        {
            Graphic target = Select(node)?.GetComponent<Graphic>();
            if (target != null)
                target.raycastTarget = true;
        }

        private static void SetText(Text target, string value)
        {
            if (target != null)
                target.text = value;
        }
        private static void SetActive(GameObject target, bool active)
        {
            if (target != null)
                target.SetActive(active);
        }

        #region 回應提示（DispatchToast）

        // 0.2s 淡入 / 停 2s / 淡出；淡出結束收掉 GO
        private void ShowPageToast(string text, bool warning = false)
        {
            if (_toastRoot == null || _toastGroup == null)
            {
                ShowTipText(text);
                return;
            }
            SplitToastText(text ?? string.Empty, out string title, out string sub);
            SetText(_txtToastTitle, title);
            SetText(_txtToastSub, sub);
            ApplyToastLayout(warning, !string.IsNullOrEmpty(sub));

            KillToast();
            _toastRoot.SetActive(true);
            _toastGroup.alpha = 0f;
            _toastTween = DOTween.Sequence()
                .Append(_toastGroup.DOFade(1f, ToastFadeIn))
                .AppendInterval(ToastHold)
                .Append(_toastGroup.DOFade(0f, ToastFadeOut))
                .OnComplete(() => SetActive(_toastRoot, false));
        }
        private void HideToast()
        {
            KillToast();
            SetActive(_toastRoot, false);
        }
        private void KillToast()
        {
            if (_toastTween != null && _toastTween.IsActive())
                _toastTween.Kill();
            _toastTween = null;
        }

        // 以全形逗號或 ". " 拆成標題＋副標；否則整句當標題
        private static void SplitToastText(string text, out string title, out string sub)
        {
            int split = text.IndexOf('，');
            if (split > 0)
            {
                title = text.Substring(0, split);
                sub = text.Substring(split + 1).Trim();
                return;
            }
            split = text.IndexOf(". ", StringComparison.Ordinal);
            if (split > 0 && split + 2 < text.Length)
            {
                title = text.Substring(0, split + 1);
                sub = text.Substring(split + 2).Trim();
                return;
            }
            title = text.Trim();
            sub = string.Empty;
        }

        // warning：顯示圖示，沿用 prefab 原本的文字位置與對齊。
        // 非 warning：標題 / 副標改為整條寬度（扣左右內縮）並置中。
        private void ApplyToastLayout(bool warning, bool hasSub)
        {
            if (_txtToastTitle == null || _txtToastSub == null)
                return;

            RectTransform titleRect = _txtToastTitle.rectTransform;
            RectTransform subRect = _txtToastSub.rectTransform;
            if (!_toastLayoutCached)
            {
                _toastLayoutCached = true;
                _toastTitlePos = titleRect.anchoredPosition;
                _toastTitleSize = titleRect.sizeDelta;
                _toastSubPos = subRect.anchoredPosition;
                _toastSubSize = subRect.sizeDelta;
                _toastAlign = _txtToastTitle.alignment;
                _toastIcon = Select("img_ToastIcon");
            }

            SetActive(_toastIcon, warning);

            float width = _toastTitleSize.x;
            float x = _toastTitlePos.x;
            TextAnchor align = _toastAlign;
            if (!warning && _toastRoot.transform is RectTransform bar)
            {
                width = bar.rect.width - ToastSidePadding * 2f;
                x = 0f;
                align = TextAnchor.MiddleCenter;
            }
            // 無副標時標題垂直置中到標題與副標原位的中點
            float titleY = hasSub ? _toastTitlePos.y : (_toastTitlePos.y + _toastSubPos.y) * 0.5f;
            titleRect.anchoredPosition = new Vector2(x, titleY);
            titleRect.sizeDelta = new Vector2(width, _toastTitleSize.y);
            subRect.anchoredPosition = new Vector2(x, _toastSubPos.y);
            subRect.sizeDelta = new Vector2(width, _toastSubSize.y);
            _txtToastTitle.alignment = align;
            _txtToastSub.alignment = align;
            SetActive(_txtToastSub.gameObject, hasSub);
        }

        /// <summary>
        /// Fade tip used when the panel's own toast is unavailable and for the training-bonus-up
        /// message.
        /// </summary>
        private static void ShowTipText(string content)
        {
            TipEvent.Trigger(TipEventType.Fade, content);
        }

        #endregion

        /// <summary>
        /// Loc and LocFormat read LocalizationMGR on every call.
        /// </summary>
        private static string Loc(string locKey)
        {
            return Utility.Singleton.MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(locKey);
        }
        private static string LocFormat(string locKey, params object[] args)
        {
            return Utility.Singleton.MonoSingleton<LocalizationMGR>.Inst.GetLocalizedStringFormat(locKey, args);
        }
        #endregion
    }
}
