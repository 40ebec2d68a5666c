/*
 * Drives the lobby panel for the player's current season rank. An UpdateRankData event through
 * CurrentRankEvent stores the season, score, max score and prize-claim list, then redraws the date
 * range, countdown, rank name and icon, progress bar, status line, score pin and a row of pooled
 * tier nodes. The previous and next buttons browse other rank groups: SwitchToGroup swaps
 * _currentRankData to the browsed rank only while it rebuilds the nodes, then restores it, so the
 * info box and score stay on the player's real rank. Tapping a node either sends a throttled claim
 * request or opens a reward popup built from a pooled slot template. Update refreshes the
 * countdown once per unscaled second while the panel is shown. LobbyEvent, the back button and
 * taps on the background close the panel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Utility;
using Utility.Localization;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using DG.Tweening;
using Utility.Extensions;
using Utility.Other;
using Utility.UI;
using Cysharp.Threading.Tasks;
using Public.Tools;

namespace Lobby
{
    /// <summary>
    /// Listens to both event types through EventMGR. InitializeUI resolves every child reference by
    /// name and most of them may stay null, so nearly every method checks its fields before using
    /// them.
    /// </summary>
    public class CanvasCurrentRank : BaseUIController, 
        IEventListener<CurrentRankEvent>, IEventListener<LobbyEvent>
    {
        #region UI 參數
        /// <summary>
        /// Season start and end date, written by SetDateTimeRange as a rich-text label followed by
        /// the date range.
        /// </summary>
        private Text _txtDateTime;
        /// <summary>
        /// Countdown text, rewritten by SetNowTime on each event and each Update tick, and tinted
        /// red near the end of the season.
        /// </summary>
        private Text _txtNowTime;
        private Text _txtNowRank;
        private Text _txtNowRankScore;
        private Text _txtTipTitle;
        private Text _txtTip;
        /// <summary>
        /// Filled image whose fillAmount is the progress bar; UpdateScorePin reads this fillAmount
        /// to place the pin, so the fill has to be set before the pin moves.
        /// </summary>
        private Image _imgValue;
        private Image _imgNowRankIcon;

        // 左右按鈕
        private Button _btnPrevious;
        /// <summary>
        /// Previous and next buttons step _currentGroupIndex through the season's 1-based rank
        /// groups.
        /// </summary>
        private Button _btnNext;
        
        // ScoreLayout 相關
        private GameObject _scoreLayoutItem; // Item 預製物（載板）
        /// <summary>
        /// Parent for the node items; its rect width is split evenly between the nodes by
        /// CreateScoreItem.
        /// </summary>
        private Transform _scoreLayout;
        
        // 進度條背景
        private GameObject _imgValueBk;
        
        /// <summary>
        /// Clock icon next to the countdown, turned red together with the countdown text.
        /// </summary>
        private Image _imgClock;

        // 點空白關閉檢測 
        private BackgroundCloseActor _backgroundCloseActor;

        // 左側 Tip 捲動區，內容產生後手動捲到最上方。
        private ScrollRect _tipScrollRect;

        // 當前顯示的段位組索引
        private int _currentGroupIndex = 1;
        
        // 存儲當前積分和當前段位資料
        private int _currentScore;
        /// <summary>
        /// The player's highest score, taken from the event's ScoreMax. Reward reachability
        /// (ShowTierReward and the node data) is judged by this value, while the status line and
        /// progress bar use _currentScore.
        /// </summary>
        private int _currentScoreMax;
        /// <summary>
        /// Rank row found for the player's actual score. SwitchToGroup replaces it only for the
        /// duration of GenerateScoreItems and then puts it back.
        /// </summary>
        private RankClass _currentRankData;
        
        // 追蹤已生成的物件（用於重用）
        private readonly List<GameObject> _generatedScoreItems = new();
        /// <summary>
        /// Number of pooled items handed out in the current build; ClearScoreItems sets it back to
        /// zero so the next build reuses items from index 0 before it instantiates new ones.
        /// </summary>
        private int _usedScoreItemCount; // 當前已使用的物件數量
        /// <summary>
        /// Passed to every RankTable lookup; it stays 0 until an UpdateRankData event carries a
        /// Season greater than 0.
        /// </summary>
        private int _currentSeasonId; // 當前賽季ID
        
        // 段位階獎勵領取狀態
        private List<GroupRankPrizeList> _groupRankPrizeList;

        // 本地化 key
        private const string LOC_KEY_SEASON_DATE_TITLE = "394";
        private const string LOC_KEY_TIP_TITLE = "395";
        private const string LOC_KEY_TIP_CONTENT = "396";
        private const string LOC_KEY_UNIT_DAY = "118";
        private const string LOC_KEY_UNIT_HOUR = "119";
        private const string LOC_KEY_UNIT_MINUTE = "120";
        private const string LOC_KEY_UNIT_SECOND = "121";
        /// <summary>
        /// Inclusive limit: with exactly 12 hours left the countdown is already red.
        /// </summary>
        private const double COUNTDOWN_RED_THRESHOLD_HOURS = 12.0;
        /// <summary>
        /// Integer division of RANK_ID gives the group key, for example RANK_ID 305 / 100 = group
        /// key 3; this key is not the same as the 1-based group index used by GetRanksByIndex.
        /// </summary>
        private const int RANK_GROUP_DIVISOR = 100;
        private Text txt_NowRankTitle;
        private Text txt_NowRankScoreTitle;
        
        // 倒數計時
        private long _seasonStartMs;
        /// <summary>
        /// A value of zero or less makes Update skip the countdown entirely; it is set only when an
        /// event carries a positive NowTime.
        /// </summary>
        private long _seasonEndMs;
        /// <summary>
        /// Unscaled time at which Update may refresh the countdown next.
        /// </summary>
        private float _nextCountdownTick;
        private const float COUNTDOWN_TICK_SEC = 1f;
        /// <summary>
        /// Expression-bodied, so each read asks LocalizationMGR again and follows the current
        /// language.
        /// </summary>
        private static string TEXT_SEASON_ENDED => LocalizationMGR.Inst.GetLocalizedString("7219");

        // 倒數文字顏色
        private static readonly Color32 COUNTDOWN_COLOR = new Color32(123, 109, 137, 255);

        #region 排行頁狀態帶 + 段位資訊欄
        /// <summary>
        /// Banner background, switched between the current and browsing sprites by ApplyViewStatus.
        /// </summary>
        private Image _imgViewStatus;
        private Image _imgViewStatusLabel;
        private Text _txtInfoRank;
        private Image _imgInfoRankIcon;
        private Text _txtStatusLeft;
        private Text _txtStatusRight;
        /// <summary>
        /// Shown by UpdateStatusLine only when the displayed rank counts as reached; the points
        /// text is hidden at the same time.
        /// </summary>
        private GameObject _imgStatusReached;

        // 進度條下方的「這是你」指針
        private RectTransform _scorePin;
        /// <summary>
        /// Pin label showing the player's score, capped by FormatScore.
        /// </summary>
        private Text _txtScorePin;

        // 標題與排行榜之間的規則線：起點固定、終點跟隨標題寬度
        private RectTransform _imgRuleLine;

        // 底部「返回」提示文
        private Text _txtBack;
        private Text _txtOutsideHint;
        /// <summary>
        /// CanvasGroup on the same object as the outside hint; its alpha is pulsed by
        /// StartOutsideHintFlash, and without it the hint does not flash.
        /// </summary>
        private CanvasGroup _outsideHintGroup;

        // 日期下方那一行的錨點，依語系調整高度
        private RectTransform _nowTimeRt;

        // 各狀態的外觀
        [SerializeField] private Sprite _viewStatusCurrentBase;
        /// <summary>
        /// Assigned in the inspector; when a sprite is null, ApplyViewStatus keeps whatever sprite
        /// the image already has.
        /// </summary>
        [SerializeField] private Sprite _viewStatusBrowseBase;
        /// <summary>
        /// Filled by the LoadLocalizedSprite callbacks in ShowCanvas; until a callback has run,
        /// ApplyViewStatus leaves the label image unchanged.
        /// </summary>
        private Sprite _viewStatusCurrentLabel;
        private Sprite _viewStatusBrowseLabel;

        // 美術圖片中的文字依切圖 key 讀取本地化圖片。
        private const string CARD_KEY_VIEW_CURRENT = "03_ui_home_txt_ranked_rank_view_status_is_current_0103";
        private const string CARD_KEY_VIEW_BROWSE = "03_ui_home_txt_ranked_rank_view_status_0636";
        private const string CARD_KEY_INFO_RANK = "03_ui_home_txt_ranked_small_0105";
        private const string CARD_KEY_INFO_SCORE = "03_ui_home_txt_ranked_small_0107";
        private const string CARD_KEY_REACHED = "03_ui_home_txt_ranked_b_0647";
        /// <summary>
        /// Status-line keys; LocFormat falls back to hard-coded Traditional Chinese, Simplified
        /// Chinese or English text when a key has no usable translation.
        /// </summary>
        private const string LOC_KEY_TO_NEXT = "8477";
        private const string LOC_KEY_TO_RANK = "8478";
        private const string LOC_KEY_POINTS = "8479";
        private const string LOC_KEY_REMAINING = "869";
        private const string LOC_KEY_BACK = "211";

        // 狀態文字的語系排版參數
        private const string DATE_LABEL_COLOR = "#647483";
        private const int DATE_LABEL_SIZE = 25;
        /// <summary>
        /// Anchored y for the countdown line, picked by ApplyLocaleLayout; only the y changes, x is
        /// kept.
        /// </summary>
        private const float NOW_TIME_Y_CJK = -218.5f;
        private const float NOW_TIME_Y_EN = -263.5f;
        private const float VIEW_STATUS_WIDTH_CJK = 160f;
        private const float VIEW_STATUS_WIDTH_EN = 208f;
        private const int INFO_RANK_SIZE_CJK = 37;
        private const int INFO_RANK_SIZE_EN = 34;
        private const int STATUS_LEFT_SIZE_CJK = 27;
        private const int STATUS_LEFT_SIZE_EN = 25;
        private const int TIP_SIZE_CJK = 24;
        private const int TIP_SIZE_EN = 23;
        /// <summary>
        /// Extra space added after the tip title's preferred width when the end of the rule line is
        /// computed.
        /// </summary>
        private const float RULE_LINE_GAP = 1f;
        #region 段位階獎勵小視窗
        // 獎勵小視窗（點擊段位階節點開啟）
        private GameObject _tierRewardPopup;
        private Text _txtTierRewardTitle;
        private Text _txtTierRewardStatus;
        private Text _txtTierRewardBack;
        private Text _txtTierRewardHint;
        /// <summary>
        /// Hidden template in the reward popup; BuildTierRewardSlots clones it under the template's
        /// own parent and keeps the clones in _tierRewardSlots.
        /// </summary>
        private GameObject _tierRewardSlotTemplate;

        // 領獎請求送出後鎖定 15 秒，避免重複請求。
        private float _tierRewardClaimLockUntil;
        /// <summary>
        /// While Time.unscaledTime is below _tierRewardClaimLockUntil, further node taps send no
        /// claim; every UpdateRankData event resets the lock to 0.
        /// </summary>
        private const float TIER_REWARD_CLAIM_LOCK_SEC = 15f;

        // 獎勵品質外框（美術切圖，依獎勵 RARITY 套用）
        [SerializeField] private Sprite _tierRewardFrameR;
        /// <summary>
        /// Rarity frames: SSR and SR map to their own sprite, and any other rarity, including an
        /// item that cannot be found, uses the R frame.
        /// </summary>
        [SerializeField] private Sprite _tierRewardFrameSR;
        [SerializeField] private Sprite _tierRewardFrameSSR;
        private const string RARITY_SR = "SR";
        private const string RARITY_SSR = "SSR";

        // 獎勵小視窗文案 key
        private const string LOC_KEY_REWARD = "7223";
        private const string LOC_KEY_CLAIMED = "79";
        private const string LOC_KEY_TAP_OUTSIDE = "825";
        private const string LOC_KEY_REWARD_NEED = "8480";
        /// <summary>
        /// Reward popup title font size, chosen by IsCjkLocale each time the popup opens.
        /// </summary>
        private const int TIER_REWARD_TITLE_SIZE_CJK = 42;
        private const int TIER_REWARD_TITLE_SIZE_EN = 48;
        #endregion // end of 段位階獎勵小視窗
        #endregion // end of 排行頁狀態帶 + 段位資訊欄
        #endregion

        private void Update()
        {
            // Skips the refresh unless the panel is shown, a season end is known and the
            // one-second interval has passed; unscaled time keeps it ticking when Time.timeScale
            // is 0.
            if (!IsShow || _seasonEndMs <= 0L || Time.unscaledTime < _nextCountdownTick)
                return;
            _nextCountdownTick = Time.unscaledTime + COUNTDOWN_TICK_SEC;
            // The server timestamp is used, not the device clock, so the countdown matches server
            // time.
            long nowMs = GeneralServiceLocator.Inst.GetService<ServerTimeStamp>().GetTimeStamp();
            SetNowTime(_seasonStartMs, _seasonEndMs, nowMs);
        }

        #region 監聽
        public void OnEventTrigger(LobbyEvent events)
        {
            // KickOut always hides the panel; GoTo hides it only while it is shown and the target
            // is a page other than Lobby or None.
            switch (events.Type)
            {
                case LobbyEventType.KickOut:
                    HideCanvas();
                    break;
                case LobbyEventType.GoTo:
                    if (IsShow && events.LobbyTarget != LobbyTarget.Lobby
                               && events.LobbyTarget != LobbyTarget.None)
                    {
                        HideCanvas();
                    }
                    break;
            }
        }
        #endregion

        #region 事件處理
        public void OnEventTrigger(CurrentRankEvent events)
        {
            switch (events.Type)
            {
                case CurrentRankEventType.ShowCurrentRank:
                    ShowCanvas();
                    break;
                case CurrentRankEventType.HideCurrentRank:
                    HideCanvas();
                    break;
                case CurrentRankEventType.UpdateRankData:
                    // The prize list, max score and lock are stored before anything is drawn,
                    // because GenerateScoreItems and ShowTierReward read them; clearing the lock
                    // lets the next node tap send a claim at once.
                    _groupRankPrizeList = events.GroupRankPrizeList;
                    _currentScoreMax = events.ScoreMax;
                    _tierRewardClaimLockUntil = 0f;
                    // The season has to be set before UpdateRankInfo, because every RankTable
                    // lookup below uses _currentSeasonId.
                    if (events.Season > 0)
                    {
                        UpdateSeasonData(events.Season);
                    }
                    // The date line is rewritten only when both times are positive; otherwise the
                    // previous text stays.
                    if (events.StartTime > 0 && events.EndTime > 0)
                    {
                        SetDateTimeRange(events.StartTime, events.EndTime);
                    }
                    if (events.NowTime > 0)
                    {
                        // Start and end are copied from the same event even when they are 0; a
                        // zero end keeps Update from ticking.
                        _seasonStartMs = events.StartTime;
                        _seasonEndMs = events.EndTime;
                        _nextCountdownTick = Time.unscaledTime + COUNTDOWN_TICK_SEC;
                        SetNowTime(events.StartTime, events.EndTime, events.NowTime);
                    }
                    // A negative score leaves the rank display and nodes untouched.
                    if (events.Score >= 0)
                    {
                        UpdateRankInfo(events.Score);
                    }
                    // Showing again while already visible reapplies localization, layout and the
                    // tip scroll reset.
                    if (events.IsShow || IsShow)
                    {
                        ShowCanvas();
                    }
                    break;
            }
        }
        #endregion

        #region 開啟與關閉

        /// <summary>
        /// Every opening reapplies the localized texts and sprites, so a language change since the
        /// last opening is picked up. Layout comes after the texts because ApplyLocaleLayout
        /// measures the title's preferredWidth.
        /// </summary>
        public override void ShowCanvas()
        {
            ApplyLoc(txt_NowRankTitle, "8231");                   // Ranking title
            ApplyLoc(txt_NowRankScoreTitle, "8232");              // Current score title
            ApplyLoc(_txtTipTitle, LOC_KEY_TIP_TITLE);            // Rules
            ApplyLoc(_txtTip, LOC_KEY_TIP_CONTENT);               // Rule text
            ApplyLoc(_txtBack, LOC_KEY_BACK);                     // Back hint
            ApplyLoc(_txtTierRewardBack, LOC_KEY_BACK);           // Reward back button
            ApplyLoc(_txtTierRewardHint, LOC_KEY_TAP_OUTSIDE);    // Reward tap hint
            ApplyLoc(_txtOutsideHint, LOC_KEY_TAP_OUTSIDE);       // Close tap hint
            ApplyLocalizedSpriteNativeSize("img_InfoRankLabel", CARD_KEY_INFO_RANK);   // Rank!
            ApplyLocalizedSpriteNativeSize("img_InfoScoreLabel", CARD_KEY_INFO_SCORE); // Award points
            ApplyLocalizedSpriteNativeSize("img_StatusReached", CARD_KEY_REACHED);     // Reached

            // Load the localized labels for the current/browse status banner.
            LoadLocalizedSprite(CARD_KEY_VIEW_CURRENT, sprite => { _viewStatusCurrentLabel = sprite; ApplyViewStatus(_viewIsCurrent); });
            // Each callback stores its sprite and reapplies the banner with the last state in
            // _viewIsCurrent, so whichever arrives later still ends up on screen.
            LoadLocalizedSprite(CARD_KEY_VIEW_BROWSE, sprite => { _viewStatusBrowseLabel = sprite; ApplyViewStatus(_viewIsCurrent); });

            ApplyLocaleLayout();

            base.ShowCanvas();
            // Turns on tap-outside closing; its CloseCallback was set to CloseView in
            // InitializeUI.
            _backgroundCloseActor.OpenBackgroundClose();
            StartOutsideHintFlash();
            // One rebuild runs now and RebuildTipScrollDelayed repeats it over later frames, until
            // the tip content height stops changing.
            RebuildTipScroll();
            RebuildTipScrollDelayed().Forget();
        }

        public override void HideCanvas()
        {
            // Closes the reward popup first so that it is not still open the next time the panel
            // is shown.
            HideTierReward();
            base.HideCanvas();
        }

        // 底部「點空白處關閉」提示脈動閃爍，吸引點操作。
        private void StartOutsideHintFlash()
        {
            // DOKill stops any fade that is still running before a new one starts, so the loops
            // don't stack; alpha is reset to fully visible, then fades to 0 and back over 1 second
            // each way, with no end.
            if (_outsideHintGroup == null) return;
            _outsideHintGroup.DOKill();
            _outsideHintGroup.alpha = 1f;
            RegisterManagedTween(_outsideHintGroup.DOFade(0f, 1f).SetLoops(-1, LoopType.Yoyo));
        }

        // 共用：取得翻譯後填文字；沒有翻譯時保留原文字
        private static void ApplyLoc(Text text, string key)
        {
            // An empty or missing translation leaves the prefab's existing text as it is.
            if (text == null)
                return;
            var localizedText = LocalizationMGR.Inst.GetLocalizedString(key);
            if (!string.IsNullOrEmpty(localizedText))
                text.text = localizedText;
        }
        #endregion

        #region UI
        /// <summary>
        /// Each field is looked up by object name; the null-conditional calls leave a field null
        /// when its object or component is missing, which is why later methods check before use.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            txt_NowRankTitle = Utilities.Select(RootTransformCache, transform, "txt_NowRankTitle")?.GetComponent<Text>();
            txt_NowRankScoreTitle =
                Utilities.Select(RootTransformCache, transform, "txt_NowRankScoreTitle")?.GetComponent<Text>();
            _txtTipTitle = Utilities.Select(RootTransformCache, transform, "txt_TipTitle")?.GetComponent<Text>();
            _txtTip = Utilities.Select(RootTransformCache, transform, "txt_Tip")?.GetComponent<Text>();
            _txtDateTime = Utilities.Select(RootTransformCache, transform, "txt_DateTime")?.GetComponent<Text>();
            _txtNowTime = Utilities.Select(RootTransformCache, transform, "txt_NowTime")?.GetComponent<Text>();
            _txtNowRank = Utilities.Select(RootTransformCache, transform, "txt_NowRank")?.GetComponent<Text>();
            _txtNowRankScore = Utilities.Select(RootTransformCache, transform, "txt_NowRankScore")?.GetComponent<Text>();
            _imgValue = Utilities.Select(RootTransformCache, transform, "img_value")?.GetComponent<Image>();
            _imgNowRankIcon = Utilities.Select(RootTransformCache, transform, "img_NowRankIcon")?.GetComponent<Image>();
            
            // 左右按鈕
            _btnPrevious = Utilities.Select(RootTransformCache, transform, "btn_Previous")?.GetComponent<Button>();
            _btnNext = Utilities.Select(RootTransformCache, transform, "btn_Next")?.GetComponent<Button>();
            
            // ScoreLayout 相關
            _scoreLayout = Utilities.Select(RootTransformCache, transform, "ScoreLayout")?.transform;
            _scoreLayoutItem = Utilities.Select(RootTransformCache, transform, "Item");
            
            // 進度條背景
            _imgValueBk = Utilities.Select(RootTransformCache, transform, "img_value_bk");
            
            // 時鐘圖片組件
            _imgClock = Utilities.Select(RootTransformCache, transform, "img_NowClock")?.GetComponent<Image>();

            // 倒數文字錨點
            _nowTimeRt = _txtNowTime != null ? _txtNowTime.rectTransform : null;

            // 排行頁狀態帶與段位資訊欄
            _imgViewStatus = Utilities.Select(RootTransformCache, transform, "img_ViewStatus")?.GetComponent<Image>();
            _imgViewStatusLabel = Utilities.Select(RootTransformCache, transform, "img_ViewStatusLabel")?.GetComponent<Image>();
            _txtInfoRank = Utilities.Select(RootTransformCache, transform, "txt_InfoRank")?.GetComponent<Text>();
            _imgInfoRankIcon = Utilities.Select(RootTransformCache, transform, "img_InfoRankIcon")?.GetComponent<Image>();
            _txtStatusLeft = Utilities.Select(RootTransformCache, transform, "txt_StatusLeft")?.GetComponent<Text>();
            _txtStatusRight = Utilities.Select(RootTransformCache, transform, "txt_StatusRight")?.GetComponent<Text>();
            _imgStatusReached = Utilities.Select(RootTransformCache, transform, "img_StatusReached");
            _scorePin = Utilities.Select(RootTransformCache, transform, "img_ScorePin")?.GetComponent<RectTransform>();
            _txtScorePin = Utilities.Select(RootTransformCache, transform, "txt_ScorePin")?.GetComponent<Text>();
            _imgRuleLine = Utilities.Select(RootTransformCache, transform, "img_RuleLine")?.GetComponent<RectTransform>();
            _txtBack = Utilities.Select(RootTransformCache, transform, "txt_Back")?.GetComponent<Text>();
            _txtOutsideHint = Utilities.Select(RootTransformCache, transform, "txt_OutsideHint")?.GetComponent<Text>();
            // Taken from the same GameObject as the hint text; if there is none,
            // StartOutsideHintFlash does nothing.
            _outsideHintGroup = _txtOutsideHint != null ? _txtOutsideHint.GetComponent<CanvasGroup>() : null;

            // 段位階獎勵小視窗
            _tierRewardPopup = Utilities.Select(RootTransformCache, transform, "TierRewardPopup");
            _txtTierRewardTitle = Utilities.Select(RootTransformCache, transform, "txt_TierRewardTitle")?.GetComponent<Text>();
            _txtTierRewardStatus = Utilities.Select(RootTransformCache, transform, "txt_TierRewardStatus")?.GetComponent<Text>();
            _txtTierRewardBack = Utilities.Select(RootTransformCache, transform, "txt_TierRewardBack")?.GetComponent<Text>();
            _txtTierRewardHint = Utilities.Select(RootTransformCache, transform, "txt_TierRewardHint")?.GetComponent<Text>();
            CloseHintFlash.Attach(_txtTierRewardHint);

            _tierRewardSlotTemplate = Utilities.Select(RootTransformCache, transform, "TierRewardSlot");
            // The template and the popup start hidden; the template is only a source for clones.
            if (_tierRewardSlotTemplate != null)
                _tierRewardSlotTemplate.SetActive(false);
            if (_tierRewardPopup != null)
                _tierRewardPopup.SetActive(false);
            
            // 初始化 ScoreLayout Item
            if (_scoreLayoutItem != null)
            {
                // The item prefab sits under the layout but stays hidden; only its clones are
                // shown.
                _scoreLayoutItem.SetActive(false);
            }

            // Init background close feature.
            _backgroundCloseActor = Utilities
                .Select(RootTransformCache, transform, "BackgroundCloseFullScreenScaler")
                .GetOrAddComponent<BackgroundCloseActor>();
            _backgroundCloseActor.InitializeUI();
            // Background taps go through CloseView, which also records the lobby as the current
            // position before hiding.
            _backgroundCloseActor.CloseCallback = CloseView;
            _backgroundCloseActor.gameObject.GetOrAddComponent<BottomNavPassThroughFilter>();

            // 獎勵小視窗的遮罩也不阻擋底部導航。
            Utilities.Select(RootTransformCache, transform, "btn_TierRewardDim")
                ?.GetOrAddComponent<BottomNavPassThroughFilter>();

            // Tip scroll area that RebuildTipScroll forces to the top.
            _tipScrollRect = Utilities.Select(RootTransformCache, transform, "Scroll View")?.GetComponent<ScrollRect>();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            
            // 左右按鈕事件
            if (_btnPrevious != null)
            {
                // Clearing the listeners first keeps repeated setup from adding a second
                // OnClickPrevious or OnClickNext.
                _btnPrevious.onClick.RemoveAllListeners();
                _btnPrevious.onClick.AddListener(OnClickPrevious);
            }
            
            if (_btnNext != null)
            {
                _btnNext.onClick.RemoveAllListeners();
                _btnNext.onClick.AddListener(OnClickNext);
            }
            
            // The info button opens the awards view, the rank button requests the ranking list,
            // back closes the panel, and both popup controls close only the reward popup.
            Utilities.Select(RootTransformCache, transform, "btn_Info").AddComponent<ClickEventWithSound>().OnClickCall =
                 () => OpenAwards();
            Utilities.Select(RootTransformCache, transform, "btn_Rank").AddComponent<ClickEventWithSound>().OnClickCall =
                () => CallRankingList();
            Utilities.Select(RootTransformCache, transform, "btn_Back").AddComponent<ClickEventWithSound>().OnClickCall =
                () => CloseView();
            Utilities.Select(RootTransformCache, transform, "btn_TierRewardDim").AddComponent<ClickEventWithSound>().OnClickCall =
                () => HideTierReward();
            Utilities.Select(RootTransformCache, transform, "btn_TierRewardBack").AddComponent<ClickEventWithSound>().OnClickCall =
                () => HideTierReward();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            // Subscriptions here are matched by the UnSubscribe calls in UnregisterEvent.
            EventMGR.Subscribe<CurrentRankEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<CurrentRankEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        protected override void InitializeData()
        {
            // The panel starts hidden and waits for a ShowCurrentRank or UpdateRankData event.
            base.InitializeData();
            // 初始隱藏
            HideCanvas();
        }

        #endregion

        private void RebuildTipScroll()
        {
            if (_tipScrollRect == null)
                return;

            RectTransform content = _tipScrollRect.content;
            if (content == null)
                return;

            // Forcing canvas updates around the immediate layout rebuild makes the content height
            // current before the scroll position is set.
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);
            Canvas.ForceUpdateCanvases();

            // StopMovement cancels leftover inertia, and a vertical normalized position of 1 is
            // the top of the content.
            _tipScrollRect.StopMovement();
            _tipScrollRect.verticalNormalizedPosition = 1f;
        }

        private async UniTaskVoid RebuildTipScrollDelayed()
        {
            // The loop is cancelled if this object is destroyed while it waits for a frame.
            var token = this.GetCancellationTokenOnDestroy();
            const int maxFrames = 30;
            const int stableFramesRequired = 2;
            float lastHeight = -1f;
            int stableFrames = 0;

            // Runs for at most 30 frames and stops after the height has matched the previous frame
            // twice in a row. Example heights 0, 420, 420, 420: frame 1 stores 0, frame 2 stores
            // 420 and resets the count, frames 3 and 4 count to 2, so the loop ends after 4
            // frames.
            for (int i = 0; i < maxFrames && stableFrames < stableFramesRequired; i++)
            {
                await UniTask.NextFrame(token);
                RebuildTipScroll();

                // With no scroll rect or content the height reads 0 every frame, so the loop ends
                // after 3 frames.
                float contentHeight = _tipScrollRect != null && _tipScrollRect.content != null
                    ? _tipScrollRect.content.rect.height
                    : 0f;

                if (Mathf.Approximately(contentHeight, lastHeight))
                {
                    stableFrames++;
                }
                else
                {
                    stableFrames = 0;
                    lastHeight = contentHeight;
                }
            }
        }

        #region 视图管理
        private void CloseView()
        {
            // The lobby position is recorded before hiding; the back button and background taps
            // both come through here.
            CacheData.Inst.SetNowPosition(NowPosition.Lobby);
            HideCanvas();
        }
        #endregion

        #region 日期时间与积分设置
        
        /// <summary>
        /// 設置日期範圍（格式：2026.04.01 — 05.01，跨年時結束日期含年份）
        /// </summary>
        private void SetDateTimeRange(long startTime, long endTime)
        {
            if (_txtDateTime == null) return;
            
            // Times are Unix milliseconds, converted to the device's local time zone before
            // formatting.
            DateTime start = DateTimeOffset.FromUnixTimeMilliseconds(startTime).LocalDateTime;
            DateTime end = DateTimeOffset.FromUnixTimeMilliseconds(endTime).LocalDateTime;

            string dateTitle = LocalizationMGR.Inst.GetLocalizedString(LOC_KEY_SEASON_DATE_TITLE);
            // The end date carries a year only when it falls in a different year from the start
            // date; otherwise only month and day are shown.
            string rangeText = end.Year == start.Year
                ? end.ToString("MM.dd")
                : end.ToString("yyyy.MM.dd");
            string sizedLabel = $"<size={DATE_LABEL_SIZE}><color={DATE_LABEL_COLOR}>{dateTitle}</color></size>";
            // CJK languages keep the label and the range on one line; other languages move the
            // range to the next line.
            string lineBreak = LocalizationMGR.IsCjkLocale ? string.Empty : "\n";
            _txtDateTime.text = $"{sizedLabel}{lineBreak}{start:yyyy.MM.dd} — {rangeText}";
        }
        
        /// <summary>
        /// 設置倒數計時
        /// </summary>
        private void SetNowTime(long startTime, long endTime, long nowTime)
        {
            if (_txtNowTime == null) return;
            
            // 計算剩餘時間
            long remainingTime = endTime - nowTime;
            
            // No time left, or a negative remainder, shows the season-ended text in the normal
            // color.
            if (remainingTime <= 0)
            {
                _txtNowTime.text = TEXT_SEASON_ENDED;
                _txtNowTime.color = COUNTDOWN_COLOR;
                return;
            }
            
            // 計算天數和時間
            TimeSpan remaining = TimeSpan.FromSeconds(remainingTime / 1000);

            string dayUnit = LocalizationMGR.Inst.GetLocalizedString(LOC_KEY_UNIT_DAY);
            string hourUnit = LocalizationMGR.Inst.GetLocalizedString(LOC_KEY_UNIT_HOUR);
            string minuteUnit = LocalizationMGR.Inst.GetLocalizedString(LOC_KEY_UNIT_MINUTE);
            string secondUnit = LocalizationMGR.Inst.GetLocalizedString(LOC_KEY_UNIT_SECOND);
            // A space between number and unit is added only for CJK languages.
            string spacer = LocalizationMGR.IsCjkLocale ? " " : string.Empty;
            
            // 格式化時間
            string remainingText;
            // The remainder comes from whole seconds, since the milliseconds are cut off by the
            // integer division. Example: 90,061,000 ms is 90,061 s, which is 1 day 1 h 1 min 1 s,
            // so the first branch shows 1 day and 01 hours; 3,000,000 ms is 50 minutes, so the
            // last branch shows 50 minutes 00 seconds.
            if (remaining.TotalDays >= 1)
            {
                remainingText = $"{(int)remaining.TotalDays}{spacer}{dayUnit} {remaining.Hours:D2}{spacer}{hourUnit}";
            }
            else if (remaining.TotalHours >= 1)
            {
                remainingText = $"{(int)remaining.TotalHours}{spacer}{hourUnit} {remaining.Minutes:D2}{spacer}{minuteUnit}";
            }
            else
            {
                remainingText = $"{remaining.Minutes:D2}{spacer}{minuteUnit} {remaining.Seconds:D2}{spacer}{secondUnit}";
            }
            
            // The unit text is put into the localized remaining-time template; if that template
            // returns empty, the bare unit text is shown.
            string countdownText = LocalizationMGR.Inst.GetLocalizedStringFormat(LOC_KEY_REMAINING, remainingText);
            if (string.IsNullOrEmpty(countdownText))
                countdownText = remainingText; // key/handler 缺失時保底

            _txtNowTime.text = countdownText;

            // 剩不到 12 小時改紅色提示時間將盡
            bool isDanger = remaining.TotalHours <= COUNTDOWN_RED_THRESHOLD_HOURS;
            // Example: 11 h 59 min left is within the 12-hour limit, so both the text and the
            // clock turn red; 1 day 2 h keeps the normal color and a white clock.
            _txtNowTime.color = isDanger ? Color.red : COUNTDOWN_COLOR;
            _imgClock.color = isDanger ? Color.red : Color.white;
        }
        #endregion

        #region 段位信息與ScoreLayout
        
        /// <summary>
        /// 更新段位信息，生成ScoreLayout
        /// </summary>
        private void UpdateRankInfo(int score)
        {
            // The score is stored first, because the display methods and the pin all read
            // _currentScore.
            _currentScore = score;
            
            // 根據積分查找當前段位資料
            _currentRankData = RankTable.Inst.FindDataByScore(_currentSeasonId, score);
            
            // A score with no matching rank is passed on as possibly above the top rank;
            // HandleScoreAboveMaxRank decides whether to draw anything.
            if (_currentRankData == null)
            {
                // 積分超過最後一個段位時，查找最後一個段位資料
                HandleScoreAboveMaxRank(score);
                return;
            }
            // 獲取當前段位的段位組索引
            _currentGroupIndex = RankTable.Inst.GetGroupIndexByRankID(_currentSeasonId, _currentRankData.RANK_ID);
            
            // The display is drawn before the nodes. GenerateScoreItems works out the group again
            // from _currentRankData, while the visibility check inside UpdateRankDisplay uses the
            // _currentGroupIndex set just above.
            UpdateRankDisplay();
            GenerateScoreItems();
        }
        
        /// <summary>
        /// 處理積分超過最後一個段位的情況
        /// </summary>
        private void HandleScoreAboveMaxRank(int score)
        {
            // 查找最後一個段位組
            var groupCount = RankTable.Inst.GetGroupCount(_currentSeasonId);
            // A season with no groups leaves the panel as it was.
            if (groupCount == 0)
            {
                return;
            }
            
            // 查找最後一個段位組
            var lastGroup = RankTable.Inst.GetRanksByIndex(_currentSeasonId, groupCount);
            // groupCount doubles as the 1-based index of the last group.
            if (lastGroup == null || lastGroup.Count == 0)
            {
                return;
            }
            
            // 取最後一個段位
            var lastRank = lastGroup[^1];
            
            // 檢查積分是否真的超過最後一個段位的 RANK_END
            if (score >= lastRank.RANK_END)
            {
                // Only a score at or above the last rank's RANK_END reaches this point; a score
                // that matches no rank but is below it changes nothing on screen.
                _currentRankData = lastRank;
                _currentGroupIndex = groupCount;
                
                UpdateRankDisplay();
                GenerateScoreItems();
                
                // 進度條值設為 1
                if (_imgValue != null)
                {
                    // Forces a full bar even if the group lookup by key in UpdateRankProgressBar
                    // set it to 0.
                    _imgValue.fillAmount = 1.0f;
                }

                // Called again because the fill may have changed after UpdateRankDisplay placed
                // the pin.
                UpdateScorePin(true);
            }
        }
        
        private void UpdateSeasonData(int id)
        {
            // Both RankTable and this panel keep the season; later lookups pass _currentSeasonId
            // explicitly.
            RankTable.Inst.SetCurrentSeasonID(id);
            _currentSeasonId = id;
        }
        
        /// <summary>
        /// 更新排行顯示
        /// </summary>
        private void UpdateRankDisplay()
        {
            // The order matters: UpdateRankProgressBar sets fillAmount before UpdateScorePin reads
            // it, and the banner is always reset to the current state because this path shows the
            // player's own rank.
            UpdateRankName();
            UpdateRankScore();
            UpdateRankIcon();
            UpdateRankProgressBar();
            UpdateLastGroupVisibility();
            UpdateInfoBox();
            ApplyViewStatus(true);
            UpdateStatusLine(_currentRankData);
            UpdateScorePin(true);
        }
        
        /// <summary>
        /// 更新排行名稱
        /// </summary>
        private void UpdateRankName()
        {
            if (_txtNowRank == null || _currentRankData == null) return;
            
            // RANK_NAME is turned into a string and used as the localization key.
            _txtNowRank.text = LocalizationMGR.Inst.GetLocalizedString(_currentRankData.RANK_NAME.ToString());
        }
        
        /// <summary>
        /// 更新排行積分（當前總積分）
        /// </summary>
        private void UpdateRankScore()
        {
            // FormatScore caps at 999,999 and groups thousands with commas in the invariant
            // culture: 12345 shows as 12,345, and 1,234,567 shows as 999,999.
            if (_txtNowRankScore == null) return;
            
            // 顯示玩家當前總積分
            _txtNowRankScore.text = FormatScore(_currentScore);
        }
        
        /// <summary>
        /// 更新排行圖標
        /// </summary>
        private void UpdateRankIcon()
        {
            if (_imgNowRankIcon == null || _currentRankData == null) return;
            
            // 如果沒有圖標名稱，不更新圖標（保持現有圖標不變）
            if (string.IsNullOrEmpty(_currentRankData.RANK_ICON)) return;
            
            // An empty icon name or a missing sprite keeps the icon shown before.
            var sprite = ResourceService.Inst.GetRankIcon(_currentRankData.RANK_ICON);
            if (sprite != null)
            {
                _imgNowRankIcon.sprite = sprite;
            }
            // 如果 sprite 為 null，不更新圖標（保持現有圖標不變）
        }
        
        /// <summary>
        /// 更新進度條
        /// </summary>
        private void UpdateRankProgressBar()
        {
            if (_imgValue == null || _currentRankData == null) return;

            // 進度條以玩家所在段位組的起訖計算，而不是當前小階的 RANK_START/RANK_END。
            int groupKey = _currentRankData.RANK_ID / RANK_GROUP_DIVISOR;
            var group = RankTable.Inst.GetRankGroupByKey(_currentSeasonId, groupKey);
            if (group?.Ranks == null || group.Ranks.Count == 0)
            {
                _imgValue.fillAmount = 0f;
                return;
            }

            // Example: the group's ranks run 1000–1500, 1500–2000 and 2000–3000, so the start is
            // 1000 and the range is 2000; a score of 2200 gives (2200 − 1000) / 2000 = 0.6.
            int groupStart = group.Ranks[0].RANK_START;
            int groupRange = group.Ranks[^1].RANK_END - groupStart;
            // An empty or reversed range would mean dividing by zero or going backwards, so the
            // bar is shown empty instead.
            if (groupRange <= 0)
            {
                _imgValue.fillAmount = 0f;
                return;
            }

            // Clamped, so a score below the group start shows 0 and a score past its end shows 1.
            float progress = Mathf.Clamp01((float)(_currentScore - groupStart) / groupRange);
            _imgValue.fillAmount = progress;
        }
        
        /// <summary>
        /// 更新_imgValueBk 圖片和_scoreLayout 的顯示狀態
        /// 當當前段位組是該賽季的最後一個段位組時，隱藏
        /// </summary>
        private void UpdateLastGroupVisibility()
        {
            // 獲取該賽季的總段位組數量
            int totalGroups = RankTable.Inst.GetGroupCount(_currentSeasonId);

            // 檢查當前是否是最後一個段位組
            bool isLastGroup = _currentGroupIndex >= totalGroups;

            // 控制 _scoreLayout 的顯示狀態
            if (_scoreLayout != null)
            {
                // Uses _currentGroupIndex, the group being shown, so browsing to the last group
                // also hides the nodes and the bar background. When the season has no groups, any
                // index counts as last and both are hidden.
                _scoreLayout.gameObject.SetActive(!isLastGroup);
            }

            // 控制 _imgValueBk 圖片的顯示狀態
            if (_imgValueBk != null)
            {
                _imgValueBk.SetActive(!isLastGroup);
            }
        }

        #endregion

        #region 生成，創建，使用，清理
        
        /// <summary>
        /// 生成ScoreLayout子物件（帶回收池）
        /// </summary>
        private void GenerateScoreItems()
        {
            // Clearing comes first, so every early return below still leaves no stale nodes
            // visible.
            ClearScoreItems();
            if (_scoreLayout == null || _scoreLayoutItem == null || _currentRankData == null)
                return;
            
            // 獲取當前段位的所屬段位組（使用段位key：RANK_ID / 100）
            int rankKey = _currentRankData.RANK_ID / RANK_GROUP_DIVISOR;
            // Uses the group key from RANK_ID, while the last-group and first-group checks below
            // use the 1-based index returned by GetGroupIndexByRankID.
            var group = RankTable.Inst.GetRankGroupByKey(_currentSeasonId, rankKey);
            if (group == null || group.Ranks == null || group.Ranks.Count == 0)
                return;
            
            // 獲取ScoreLayout的寬度
            RectTransform layoutRect = _scoreLayout.GetComponent<RectTransform>();
            if (layoutRect == null) return;
            float layoutWidth = layoutRect.rect.width;
            
            // 將段位資料列表轉換為副本
            var ranksList = new List<RankClass>(group.Ranks);
            int totalGroups = RankTable.Inst.GetGroupCount(_currentSeasonId);
            
            // 檢查是否是最後一個段位組
            int currentGroupIndex = RankTable.Inst.GetGroupIndexByRankID(_currentSeasonId, _currentRankData.RANK_ID);
            // Recomputed from _currentRankData rather than read from _currentGroupIndex; during
            // SwitchToGroup _currentRankData is the browsed rank, so this matches the group being
            // shown.
            bool isLastGroup = currentGroupIndex >= totalGroups;
            
            // 賽季第一個段位組的第一格另外標記
            bool isFirstGroup = currentGroupIndex == 1;

            // 讀取下一段位組的第一個段位資料（如果存在）
            RankClass nextGroupFirstRank = null;
            if (!isLastGroup)
            {
                // The next group's first rank is added as one extra node at the far right, so the
                // player can see the next step.
                var nextGroup = RankTable.Inst.GetRanksByIndex(_currentSeasonId, currentGroupIndex + 1);
                if (nextGroup != null && nextGroup.Count > 0)
                {
                    // 獲取下一段位組的第一個段位
                    nextGroupFirstRank = nextGroup[0];
                }
            }
            
            // 計算總項目數（存在下一組段位資料時會 +1）
            int totalItems = ranksList.Count;
            // Example: a group of 3 ranks with a following group gives 4 items; the last group
            // gives just its own 3.
            int actualTotalItems = nextGroupFirstRank != null ? totalItems + 1 : totalItems;
            
            // 為當前段位組的每個段位生成一個項目
            for (int i = 0; i < ranksList.Count; i++)
            {
                // Only the first node of the season's first group gets the special flag.
                bool replaceWithPrev = isFirstGroup && i == 0;
                CreateScoreItem(ranksList[i], i, actualTotalItems, layoutWidth, isLastGroup, replaceWithPrev);
            }
            
            // 如果存在下一段位組的資料，增加一個項目
            if (nextGroupFirstRank != null)
            {
                CreateScoreItem(nextGroupFirstRank, totalItems, actualTotalItems, layoutWidth, isLastGroup, false);
            }
        }
        
        /// <summary>
        /// 創建單個ScoreLayout項目
        /// </summary>
        /// <param name="isFirstInSeason">是否為賽季第一個段位組的第一格</param>
        private void CreateScoreItem(RankClass rank, int index, int totalItems, float layoutWidth, bool isLastGroup, bool isFirstInSeason)
        {
            GameObject item;
            
            // 優先重用已有物件
            if (_usedScoreItemCount < _generatedScoreItems.Count)
            {
                // Pooled items are reused in order; a new clone is made only when the pool runs
                // out, and then it is kept for later builds.
                item = _generatedScoreItems[_usedScoreItemCount];
            }
            else // 沒有可用物件才建立新的
            {
                item = Instantiate(_scoreLayoutItem, _scoreLayout);
                _generatedScoreItems.Add(item);
            }

            _usedScoreItemCount++;
            item.SetActive(true);
            
            var group = item.GetComponent<RectTransform>();
            if (group == null) return;
            
            // 計算 X 坐標
            float xPosition;
            // Example: layout width 600 and 4 items give x = 0, 200, 400 and 600. A single item
            // sits at 0 in the last group and at the centre, 300, otherwise.
            if (totalItems == 1)
            {
                // 只有一個項目
                // 如果是最後一個段位組，顯示在最左邊（x=0）
                // 如果不是最後一個段位組，顯示在中間（x=layoutWidth/2）
                xPosition = isLastGroup ? 0f : layoutWidth * 0.5f;
            }
            else
            {
                xPosition = layoutWidth * index / (totalItems - 1);
            }
            group.anchoredPosition = new Vector2(xPosition, group.anchoredPosition.y);
            
            CurrentRankGetAwardActor currentRankGetAwardActor = item.GetComponent<CurrentRankGetAwardActor>();
            if (currentRankGetAwardActor != null)
            {
                // The handler is set again on every build, so reused items also route taps to
                // ShowTierReward.
                currentRankGetAwardActor.OnNodeClick = ShowTierReward;               // 點節點 → 彈獎勵窗
                // Node data uses the max score and the prize list. The last argument compares with
                // _currentRankData, which during browsing is the rank shown in the header, so that
                // node is the one flagged.
                currentRankGetAwardActor.SetData(rank, _currentScoreMax, _groupRankPrizeList, isFirstInSeason,
                    rank.RANK_ID == _currentRankData?.RANK_ID);
            }
        }
        
        /// <summary>
        /// 通過 Events 觸發 CurrentRankGetAwards
        /// </summary>
        private void OpenAwards()
        {
            // The awards view is cloned first, and the show event fires from the callback with
            // zero times and scores, passing only the prize list.
            LobbyCreate.Inst.CloneCurrentRankAwards(() =>
            {
                CurrentRankEvent.Trigger(
                    CurrentRankEventType.ShowCurrentRankAwards,
                    0L, 0L, 0L, 0, 0, 0,
                    _groupRankPrizeList,
                    false
                );
            });
        }

        /// <summary>
        /// 清理已生成的ScoreLayout項目（回收到池中）
        /// </summary>
        private void ClearScoreItems()
        {
            // Drops entries whose GameObjects have been destroyed, then resets and hides the rest
            // so they can be reused.
            _generatedScoreItems.RemoveAll(item => item == null);
            foreach (GameObject item in _generatedScoreItems)
            {
                item.GetComponent<CurrentRankGetAwardActor>()?.ResetActor();
                item.SetActive(false);
            }
            // Only the counter is reset; the objects stay in the pool for the next
            // GenerateScoreItems.
            _usedScoreItemCount = 0;
        }
        #endregion

        #region 左右切換段位組
        
        /// <summary>
        /// 左按鈕點擊 - 跳到上一段位組
        /// </summary>
        private void OnClickPrevious()
        {
            // Example: at index 1 a click makes it 0, it is set back to 1, and the method returns
            // without redrawing.
            var totalGroups = RankTable.Inst.GetGroupCount(_currentSeasonId);
            if (totalGroups == 0)
            {
                return;
            }
            // 段位組索引減 1
            _currentGroupIndex--;
            if (_currentGroupIndex < 1)
            {
                _currentGroupIndex = 1;
                return;
            }
            
            // 切換到新的段位組
            SwitchToGroup(_currentGroupIndex);
        }
        
        /// <summary>
        /// 右按鈕點擊 - 跳到下一段位組
        /// </summary>
        private void OnClickNext()
        {
            // Example: with 5 groups, a click at index 5 makes it 6, it is set back to 5, and
            // nothing is redrawn.
            var totalGroups = RankTable.Inst.GetGroupCount(_currentSeasonId);
            if (totalGroups == 0)
            {
                return;
            }
            // 段位組索引加 1
            _currentGroupIndex++;
            if (_currentGroupIndex > totalGroups)
            {
                _currentGroupIndex = totalGroups;
                return;
            }
            
            // 切換到新的段位組
            SwitchToGroup(_currentGroupIndex);
        }
        
        /// <summary>
        /// 切換到指定的段位組
        /// </summary>
        /// <param name="groupIndex">段位組索引（從 1 開始）</param>
        private void SwitchToGroup(int groupIndex)
        {
            // 根據組索引獲取段位組
            List<RankClass> groupRanks = RankTable.Inst.GetRanksByIndex(_currentSeasonId, groupIndex);
            // An empty group leaves the view unchanged, although _currentGroupIndex has already
            // moved.
            if (groupRanks == null || groupRanks.Count == 0)
            {
                return;
            }
            
            // 取玩家所在的段位組索引
            int playerGroupIndex = RankTable.Inst.GetGroupIndexByRankID(_currentSeasonId, _currentRankData?.RANK_ID ?? 0);
            RankClass targetRank;
            
            // A higher group shows its first rank, a lower group its last rank, and the player's
            // own group the player's current rank.
            if (groupIndex > playerGroupIndex)
            {
                // 上層段位組：取第一個
                targetRank = groupRanks[0];
            }
            else if (groupIndex < playerGroupIndex)
            {
                // 下層段位組：取最後一個
                targetRank = groupRanks[^1];
            }
            else
            {
                // 玩家所在組：取玩家當前段位
                targetRank = _currentRankData;
            }
            if (targetRank == null)
                return;
            
            // 更新段位名字和圖標
            if (_txtNowRank != null)
            {
               _txtNowRank.text = LocalizationMGR.Inst.GetLocalizedString(targetRank.RANK_NAME.ToString());
            }
            
            if (_imgNowRankIcon != null && !string.IsNullOrEmpty(targetRank.RANK_ICON))
            {
                var sprite = ResourceService.Inst.GetRankIcon(targetRank.RANK_ICON);
                if (sprite != null)
                {
                    _imgNowRankIcon.sprite = sprite;
                }
            }
            
            // 更新進度條
            UpdateProgressBarForGroup(groupIndex, playerGroupIndex);

            // 同步排行頁狀態帶與段位資訊欄
            // 玩家所在組才是「目前」，其他組代表正在瀏覽
            bool isCurrentGroup = groupIndex == playerGroupIndex && ReferenceEquals(targetRank, _currentRankData);
            // The banner shows the current state only when the browsed group is the player's and
            // the target is the very same rank object.
            ApplyViewStatus(isCurrentGroup);
            UpdateStatusLine(targetRank);
            // The pin is shown only in the player's own group.
            UpdateScorePin(groupIndex == playerGroupIndex);
            
            // 更新 ScoreLayout
            RankClass originalRankData = _currentRankData;
            // The swap makes GenerateScoreItems build the browsed group, and the restore keeps
            // every other method on the player's real rank.
            _currentRankData = targetRank;
            GenerateScoreItems();
            // Visibility is checked after the restore and follows _currentGroupIndex, the browsed
            // group.
            _currentRankData = originalRankData;

            // 根據當前段位組的所屬段位組（賽季段位組ID）檢查是否隱藏 _imgValueBk 圖片
            UpdateLastGroupVisibility();
        }
        
        /// <summary>
        /// 更新指定段位組的進度條
        /// </summary>
        private void UpdateProgressBarForGroup(int groupIndex, int playerGroupIndex)
        {
            // Groups above the player's are shown empty, groups below full, and the player's group
            // is worked out from the score.
            if (_imgValue == null) return;
            
            // 根據組類型設置進度條值
            if (groupIndex > playerGroupIndex)
            {
                // 上層段位組：0%
                _imgValue.fillAmount = 0f;
            }
            else if (groupIndex < playerGroupIndex)
            {
                // 下層段位組：100%
                _imgValue.fillAmount = 1f;
            }
            else
            {
                // 玩家所在組：根據積分計算
                UpdateRankProgressBar();
            }
        }
        #endregion
        
        #region 本地化文字組裝

        /// 積分格式化（千分位）
        private static string FormatScore(int score)
        {
            // 屬於遊戲業務約定，超出六位數以上定義 999,999 來顯示
            return Mathf.Min(score, RankScoreCap).ToString("N0", CultureInfo.InvariantCulture);
        }

        /// 遊戲業務定義的分數最大值
        private const int RankScoreCap = 999999;

        /// 取 key 的翻譯（缺少時以 tw/cn/en 保底）後代入參數
        private static string LocFormat(string key, string tw, string cn, string en, string arg)
        {
            // FallbackText.Get chooses the text for the key or one of the three fallbacks, and
            // FormatNamed puts arg into it.
            string text = FallbackText.Get(key, tw, cn, en);
            return LocalizationMGR.FormatNamed(text, arg);
        }

        /// 取某階的顯示名稱
        private static string RankName(RankClass rank)
        {
            // A null rank gives an empty name, so callers can pass a missing rank without checks.
            if (rank == null)
                return string.Empty;
            return LocalizationMGR.Inst.GetLocalizedString(rank.RANK_NAME.ToString());
        }
        #endregion

        #region 語系與分數顯示
        /// <summary>
        /// 依語系調整倒數位置、狀態帶寬度與字級，並讓規則線跟隨標題寬度
        /// </summary>
        private void ApplyLocaleLayout()
        {
            // Called from ShowCanvas after the texts are localized, because the rule-line width
            // depends on the title text's preferred width.
            bool isCjk = LocalizationMGR.IsCjkLocale;

            // 倒數文字依語系調整高度
            if (_nowTimeRt != null)
                _nowTimeRt.anchoredPosition = new Vector2(_nowTimeRt.anchoredPosition.x,
                    isCjk ? NOW_TIME_Y_CJK : NOW_TIME_Y_EN);
            if (_imgViewStatus != null)
            {
                var statusRt = _imgViewStatus.rectTransform;
                // Only the width of the banner changes; its height is kept.
                statusRt.sizeDelta = new Vector2(isCjk ? VIEW_STATUS_WIDTH_CJK : VIEW_STATUS_WIDTH_EN, statusRt.sizeDelta.y);
            }
            if (_txtInfoRank != null)
                _txtInfoRank.fontSize = isCjk ? INFO_RANK_SIZE_CJK : INFO_RANK_SIZE_EN;
            if (_txtStatusLeft != null)
                _txtStatusLeft.fontSize = isCjk ? STATUS_LEFT_SIZE_CJK : STATUS_LEFT_SIZE_EN;
            if (_txtTip != null)
                _txtTip.fontSize = isCjk ? TIP_SIZE_CJK : TIP_SIZE_EN;

            // 規則線起點固定，終點跟著標題文字寬度走
            if (_imgRuleLine != null && _txtTipTitle != null)
            {
                // Example: title at x 40 with preferred width 120, plus a gap of 1, ends at 161; a
                // rule line anchored at x 500 gets width 339. If the title reaches past the line,
                // the width is clamped to 0.
                float titleRight = _txtTipTitle.rectTransform.anchoredPosition.x + _txtTipTitle.preferredWidth + RULE_LINE_GAP;
                _imgRuleLine.sizeDelta = new Vector2(Mathf.Max(0f, _imgRuleLine.anchoredPosition.x - titleRight), _imgRuleLine.sizeDelta.y);
            }
        }

        /// <summary>
        /// 狀態帶換圖：目前檢視的段位是玩家當下所在的 = 目前；其他段位 = 瀏覽中
        /// </summary>
        private void ApplyViewStatus(bool isCurrent)
        {
            // The state is stored so the sprite callbacks in ShowCanvas can reapply it once their
            // sprites arrive.
            _viewIsCurrent = isCurrent;
            if (_imgViewStatus != null)
            {
                var baseSprite = isCurrent ? _viewStatusCurrentBase : _viewStatusBrowseBase;
                if (baseSprite != null)
                    _imgViewStatus.sprite = baseSprite;
            }
            if (_imgViewStatusLabel != null)
            {
                var label = isCurrent ? _viewStatusCurrentLabel : _viewStatusBrowseLabel;
                if (label != null)
                {
                    _imgViewStatusLabel.sprite = label;
                    // The label sprites are localized art and differ in size, so the image takes
                    // each sprite's native size.
                    _imgViewStatusLabel.SetNativeSize();
                }
            }
        }

        /// <summary>整理資訊欄（顯示目前登入玩家所在的階，不受瀏覽切換影響）</summary>
        private void UpdateInfoBox()
        {
            // Called only from UpdateRankDisplay and never from SwitchToGroup, so browsing leaves
            // the info box on the player's rank.
            if (_currentRankData == null)
                return;
            if (_txtInfoRank != null)
                _txtInfoRank.text = RankName(_currentRankData);
            if (_imgInfoRankIcon != null && !string.IsNullOrEmpty(_currentRankData.RANK_ICON))
            {
                var sprite = ResourceService.Inst.GetRankIcon(_currentRankData.RANK_ICON);
                if (sprite != null)
                    _imgInfoRankIcon.sprite = sprite;
            }
        }

        /// <summary>
        /// 整理狀態文字：已達成時顯示階名與已達標記；未達成時顯示距離下一階
        /// （或正在瀏覽的階）的名稱與還差的分數
        /// </summary>
        private void UpdateStatusLine(RankClass shown)
        {
            if (shown == null)
                return;
            // Compares IDs, so a browsed rank with the same ID as the player's is treated as the
            // current view.
            bool isCurrentView = shown.RANK_ID == _currentRankData?.RANK_ID;

            // In the current view the target is the next rank; when browsing, the target is the
            // browsed rank itself.
            var next = isCurrentView ? FindNextRank(shown) : shown;
            // Example: score 1800 and a browsed rank starting at 2000 is not reached, so the left
            // text shows the distance to that rank and the right text shows 200 points. At the top
            // rank the next rank is null, so the line counts as reached and shows the rank's own
            // name.
            bool reached = next == null || next.RANK_START <= _currentScore;

            if (_txtStatusLeft != null)
            {
                if (reached)
                {
                    _txtStatusLeft.text = RankName(shown);
                }
                else if (isCurrentView)
                {
                    // next.RANK_START > _currentScore 才會走到這裡，所以剩餘分數必 >= 1
                    _txtStatusLeft.text = LocFormat(LOC_KEY_TO_NEXT, "距離下一階 · {0}", "距离下一阶 · {0}",
                        "Next Tier · {0}", RankName(next));
                }
                else
                {
                    _txtStatusLeft.text = LocFormat(LOC_KEY_TO_RANK, "距離 {0}", "距离 {0}", "To {0}", RankName(next));
                }
            }

            if (_txtStatusRight != null)
            {
                // The points text is hidden whenever the target is reached, and the reached marker
                // below shows the opposite.
                _txtStatusRight.gameObject.SetActive(!reached);
                if (!reached)
                    _txtStatusRight.text = LocFormat(LOC_KEY_POINTS, "{0} 分", "{0} 分", "{0} pts",
                        FormatScore(next.RANK_START - _currentScore));
            }

            if (_imgStatusReached != null)
                _imgStatusReached.SetActive(reached);
        }

        /// <summary>以該階的 RANK_END 在段位表查找下一階</summary>
        private RankClass FindNextRank(RankClass rank)
        {
            // A negative RANK_END marks a rank with nothing above it.
            if (rank == null || rank.RANK_END < 0)
                return null; // 最終段位組沒有下一階
            // 以 END 分數查找會落入下一階
            var next = RankTable.Inst.FindDataByScore(_currentSeasonId, rank.RANK_END);
            // A lookup that finds nothing, or finds the same rank again, means there is no next
            // rank. Example: with ranges 1000–1500 and 1500–2000, looking up 1500 gives the second
            // rank when FindDataByScore puts a score equal to one rank's END into the following
            // rank.
            if (next == null || next.RANK_ID == rank.RANK_ID)
                return null; // 段位表資料不完整時，不可誤判成自己
            return next;
        }

        /// <summary>
        /// 進度條下方的積分指針：依 fillAmount 橫移並顯示目前積分
        /// </summary>
        private void UpdateScorePin(bool show)
        {
            if (_scorePin == null)
                return;
            // Hidden when show is false, and the position is then left as it was.
            _scorePin.gameObject.SetActive(show);
            if (!show || _imgValue == null)
                return;

            var barRt = _imgValue.rectTransform;
            // 隨 fillAmount 橫移
            float barLeft = barRt.anchoredPosition.x - barRt.rect.width * barRt.pivot.x;
            // The bar's left edge is its anchored x minus width × pivot.x. Example: x 0, width 400
            // and pivot 0.5 give −200; a fill of 0.6 puts the pin at −200 + 240 = 40.
            _scorePin.anchoredPosition = new Vector2(barLeft + barRt.rect.width * _imgValue.fillAmount,
                _scorePin.anchoredPosition.y);
            if (_txtScorePin != null)
                _txtScorePin.text = FormatScore(_currentScore);
        }
        #endregion

        #region 段位階獎勵小視窗
        // 點節點後：已達成且尚未領取 → 送出領獎請求；
        // 其他情況 → 顯示獎勵小視窗（已領取，或還差多少分可領取）。
        // 關閉方式：點遮罩 / Back。
        private void ShowTierReward(RankClass rank)
        {
            if (rank == null)
                return;
            // Reachability uses the highest score, so a tier stays reachable even if the current
            // score has dropped below it.
            bool reached = _currentScoreMax >= rank.RANK_START;

            // With no prize list, or no entry for this rank, the reward counts as not yet
            // collected.
            var group = _groupRankPrizeList?.Find(x => x.RankID == rank.RANK_ID);
            bool alreadyGot = group is { IsRewardGet: true };
            // A reached, unclaimed tier sends the claim request and does not open the popup.
            if (reached && !alreadyGot)
            {
                ClaimRankPrize();
                return;
            }

            PrizeInfo prize = PrizeTable.Inst.FindDataByID(rank.RANK_PRIZE);
            var prizeSettings = prize?.PRIZE_SETTING;
            // Nothing opens when the prize has no settings or the popup object is missing.
            if (prizeSettings == null || prizeSettings.Count == 0 || _tierRewardPopup == null)
                return;

            if (_txtTierRewardTitle != null)
            {
                _txtTierRewardTitle.text = RankName(rank) + " · " + LocalizationMGR.Inst.GetLocalizedString(LOC_KEY_REWARD);
                _txtTierRewardTitle.fontSize = LocalizationMGR.IsCjkLocale
                    ? TIER_REWARD_TITLE_SIZE_CJK
                    : TIER_REWARD_TITLE_SIZE_EN;
            }

            if (_txtTierRewardStatus != null)
            {
                // Only claimed tiers and unreached tiers get here. Example: max score 1400 and
                // RANK_START 2000 give a remaining text of 600 points.
                if (alreadyGot)
                    _txtTierRewardStatus.text = LocalizationMGR.Inst.GetLocalizedString(LOC_KEY_CLAIMED);
                else
                    _txtTierRewardStatus.text = LocFormat(LOC_KEY_REWARD_NEED, "再獲得 {0} 分可領取", "再获得 {0} 分可领取",
                        "Earn {0} more pts to claim", FormatScore(rank.RANK_START - _currentScoreMax));
            }

            BuildTierRewardSlots(prize);
            _tierRewardPopup.SetActive(true);
        }

        // 獎勵卡：每個 PRIZE_SETTING 一格（RARITY 外框 + 道具圖示 + xN）。
        private void BuildTierRewardSlots(PrizeInfo prize)
        {
            // Destroyed slots are dropped and every live slot is hidden; slots are then turned on
            // again one per valid setting.
            _tierRewardSlots.RemoveAll(slot => slot == null);
            foreach (var slot in _tierRewardSlots)
                slot.SetActive(false);
            if (_tierRewardSlotTemplate == null)
                return;

            var template = _tierRewardSlotTemplate.transform;
            // The template's own frame and icon sprites are kept as fallbacks for every slot.
            var baseFrame = template.Find("img_TierRewardFrame")?.GetComponent<Image>()?.sprite;
            var icon = template.Find("img_TierRewardIcon")?.GetComponent<Image>()?.sprite;
            int count = 0;

            foreach (PrizeSetting setting in prize.PRIZE_SETTING)
            {
                // Settings without a type or target ID are skipped and use no slot.
                if (setting == null || string.IsNullOrEmpty(setting.PRIZE_TYPE) || string.IsNullOrEmpty(setting.TARGET_ID))
                    continue;

                GameObject slot;
                // 優先重用已建立的格子，不足時才由模板建立
                if (count < _tierRewardSlots.Count)
                {
                    slot = _tierRewardSlots[count];
                }
                else
                {
                    slot = Instantiate(_tierRewardSlotTemplate, template.parent);
                    _tierRewardSlots.Add(slot);
                }
                count++;
                slot.SetActive(true);

                // 外框跟著獎勵品質（RARITY）走
                ItemClass item = FindPrizeItem(setting);
                var frame = slot.transform.Find("img_TierRewardFrame")?.GetComponent<Image>();
                if (frame != null)
                {
                    var rarityFrame = item?.RARITY switch
                    {
                        RARITY_SSR => _tierRewardFrameSSR,
                        RARITY_SR => _tierRewardFrameSR,
                        _ => _tierRewardFrameR
                    };
                    // With no rarity sprite assigned in the inspector, the slot falls back to the
                    // template's frame.
                    frame.sprite = rarityFrame != null ? rarityFrame : baseFrame;
                }

                var iconImage = slot.transform.Find("img_TierRewardIcon")?.GetComponent<Image>();
                if (iconImage != null)
                {
                    // The template icon is set first so that a reused slot does not keep its old
                    // item; it is set again when SetItemIcon leaves the sprite null.
                    iconImage.sprite = icon;
                    ResourceService.Inst.SetItemIcon(iconImage, setting.PRIZE_TYPE, setting.TARGET_ID);
                    if (iconImage.sprite == null)
                        iconImage.sprite = icon;
                }

                var countText = slot.transform.Find("txt_TierRewardCount")?.GetComponent<Text>();
                if (countText != null)
                    countText.text = "x" + CurrencyConverter.Inst.FormatAbbreviation(setting.QUANTITY);

                var captured = setting;
                // GetOrAdd keeps one click component per slot, and each assignment replaces the
                // handler with the one for this setting.
                slot.GetOrAddComponent<ClickEventWithSound>().OnClickCall = () => ShowTierRewardItemInfo(captured);
            }
        }

        // PRIZE_SETTING → ItemClass（先以 ITEM_NAME 查找，找不到再以類型與目標 ID 查找）
        private static ItemClass FindPrizeItem(PrizeSetting setting)
        {
            // The lookup by ITEM_NAME comes first; if there is no name or no match, the prize type
            // and target ID are used instead.
            ItemClass item = !string.IsNullOrEmpty(setting.ITEM_NAME)
                ? ItemTable.Inst.FindDataByName(setting.ITEM_NAME)
                : null;
            item ??= ItemTable.Inst.FindDataByType(setting.PRIZE_TYPE, setting.TARGET_ID);
            return item;
        }

        private static void ShowTierRewardItemInfo(PrizeSetting setting)
        {
            ItemClass item = FindPrizeItem(setting);
            // The item info panel opens only when an item with a non-empty name was found.
            if (!string.IsNullOrEmpty(item?.ITEM_NAME))
                BaseCreate.Inst.ShowItemInfo(0, item.ITEM_NAME, null, null, null, false, ItemInfoButtonState.None, false);
        }

        private void HideTierReward()
        {
            // Only an open popup is hidden, so calling this when it is already closed changes
            // nothing.
            if (_tierRewardPopup != null && _tierRewardPopup.activeSelf)
                _tierRewardPopup.SetActive(false);
        }

        // 領取段位階獎勵：鎖定一段時間避免重複請求，並送出本賽季的領獎請求。
        private void ClaimRankPrize()
        {
            // Example: a claim at time 10 blocks further claims until 25, unless an UpdateRankData
            // event clears the lock sooner.
            if (Time.unscaledTime < _tierRewardClaimLockUntil)
                return;
            _tierRewardClaimLockUntil = Time.unscaledTime + TIER_REWARD_CLAIM_LOCK_SEC;

            WaitingEvent.Trigger(WaitingEventType.StartWaiting);
            // The request uses the season ID from CacheData, not _currentSeasonId, and the waiting
            // indicator is started first.
            ClientSend.Inst.GroupRankPrizeGet(CacheData.Inst.SeasonID);
        }
        #endregion

        #region 重新整理榜單

        private void CallRankingList()
        {
            // The waiting indicator starts before the ranking list request is sent for the season
            // in CacheData.
            WaitingEvent.Trigger(WaitingEventType.StartWaiting);
            ClientSend.Inst.GroupRankSortList(CacheData.Inst.SeasonID);
        }

        #endregion
        /// <summary>
        /// Defaults to the current state, so sprites that load before any rank data show the
        /// current-state label.
        /// </summary>
        private bool _viewIsCurrent = true;
        /// <summary>
        /// Pool of reward popup slots cloned from the template, reused by index in
        /// BuildTierRewardSlots.
        /// </summary>
        private readonly List<GameObject> _tierRewardSlots = new();
    }
}
