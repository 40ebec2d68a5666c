/*
 * Runs a fourteen-day newbie mission panel. It builds the day mission lists and up to five stage
 * rewards from MissionsTable, merges server progress into those same item objects, and redraws
 * everything from them: day buttons, red points, the progress bar, stage node animations and a
 * loop-scroll list. Stage progress is the number of claimed day missions across all days, so every
 * stage check recounts it through CountAllDays. Claims go through
 * ClientSend.MissionNewbieRewardGet. Claim-all records whether it sent any day missions, collects
 * newly reachable stage rewards on the next progress update, and sends them once an
 * AwardEvent.Closed arrives. Stages 2 and 4 open a character popup whose Spine figure loads
 * asynchronously, and a request counter drops stale loads.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using DG.Tweening;
using Utility.UI;
using Utility.Event;
using Spine.Unity;
using Utility.Localization;
using Utility.Singleton;
using Utility.Other;
using System;
using BaseService;

namespace Utility
{
    /// <summary>
    /// Listens to four event types. RegisterEvent subscribes to them and UnregisterEvent removes
    /// them, and each OnEventTrigger overload below handles one type.
    /// </summary>
    public class CanvasTiroFrame : BaseUIController,
        IEventListener<TiroEvent>,
        IEventListener<LobbyEvent>,
        IEventListener<AwardEvent>,
        IEventListener<BaseServiceEvent>
    {
        #region 私有變數

        /// <summary>
        /// Localization keys for the popup texts. Each is paired with a Chinese and an English
        /// fallback in the configs below, used when LocalizedOrFallback gets an empty string back.
        /// </summary>
        private const string KEY_POPUP_TITLE_STUDENT = "8494";     // zhtw: 學員獎勵   en: STUDENT REWARD
        private const string KEY_POPUP_TITLE_SKIN = "8495";        // zhtw: 造型獎勵   en: SKIN REWARD
        private const string KEY_POPUP_GRANT_STUDENT = "8496";     // zhtw: 獲得角色   en: Receive Student
        private const string KEY_POPUP_GRANT_SKIN = "8497";        // zhtw: 獲得造型   en: Get Skin
        private const string KEY_POPUP_CLAIM_STUDENT = "8498";     // zhtw: 領取角色   en: Claim Student
        private const string KEY_POPUP_CLAIM_SKIN = "8499";        // zhtw: 領取造型   en: Claim Skin

        /// <summary>
        /// Settings for every popup stage except index 4, which in practice means stage index 2. A
        /// null OutfitKey hides the outfit line and leaves the name at its base Y. SpineKey picks
        /// the skeleton requested from SpineCacheData.
        /// </summary>
        private static readonly CharacterPopupConfig PopupStudent = new CharacterPopupConfig
        {
            TitleKey  = KEY_POPUP_TITLE_STUDENT, TitleZh = "學員獎勵", TitleEn = "STUDENT REWARD",
            NameKey   = "1109", OutfitKey = null,
            GrantKey  = KEY_POPUP_GRANT_STUDENT, GrantZh = "獲得角色", GrantEn = "Receive Student",
            ClaimKey  = KEY_POPUP_CLAIM_STUDENT, ClaimZh = "領取角色", ClaimEn = "Claim Student",
            SpineKey  = "100901_character", IsSkin = false
        };

        /// <summary>
        /// Used only for stage index 4. A non-empty OutfitKey shows the outfit line and raises the
        /// name by POPUP_NAME_SHIFT_WITH_OUTFIT. IsSkin picks the skin figure, the skin claim
        /// sprite and the skin texts.
        /// </summary>
        private static readonly CharacterPopupConfig PopupSkin = new CharacterPopupConfig
        {
            TitleKey  = KEY_POPUP_TITLE_SKIN, TitleZh = "造型獎勵", TitleEn = "SKIN REWARD",
            NameKey   = "1104", OutfitKey = "1210",
            GrantKey  = KEY_POPUP_GRANT_SKIN, GrantZh = "獲得造型", GrantEn = "Get Skin",
            ClaimKey  = KEY_POPUP_CLAIM_SKIN, ClaimZh = "領取造型", ClaimEn = "Claim Skin",
            SpineKey  = "100402_character", IsSkin = true
        };

        /// <summary>
        /// Claim button texts for a locked stage and a claimed stage, plus the dismiss hint. These
        /// have no fallback strings and go straight to GetLocalizedString.
        /// </summary>
        private const string KEY_POPUP_LOCKED  = "31642";
        private const string KEY_POPUP_CLAIMED = "763";
        private const string KEY_POPUP_DISMISS = "825";
        /// <summary>
        /// Fixed count label: RefreshCharacterPopup writes this text and never uses the item's
        /// rewardQuantity.
        /// </summary>
        private const string TXT_POPUP_COUNT   = "×1";

        // 弹窗角色 Spine 播放的動畫
        private const string ANIM_POPUP_FIGURE = "game_idle";

        // 有造型行時角色名向上偏移
        private const float POPUP_NAME_SHIFT_WITH_OUTFIT = 29f;

        /// <summary>
        /// Optional claim-button sprites. When the one chosen for the current config is null,
        /// RefreshCharacterPopup keeps the button's current sprite.
        /// </summary>
        [SerializeField] private Sprite _spriteGiftClaimStudent;
        [SerializeField] private Sprite _spriteGiftClaimSkin;
        private GameObject _popupRoot;
        private Text _txtGiftTitle, _txtGiftName, _txtGiftOutfit, _txtGiftGrant, _txtGiftCount, _txtGiftClaim;
        private Text _txtGiftDismiss;
        private Image _imgGiftClaim;
        private GameObject _giftFigureStudent, _giftFigureSkin;
        private GameObject _giftClaimShade;
        private SkeletonGraphic _giftFigureSpine;
        /// <summary>
        /// Incremented for each figure load and on popup close. A load callback applies its
        /// skeleton only while the id it captured still matches, so a slow earlier load cannot
        /// overwrite the figure or show it again.
        /// </summary>
        private int _giftSpineRequestId;
        /// <summary>
        /// False from the start of a figure load until its skeleton is set. While false, the static
        /// figure image for the current config is shown instead.
        /// </summary>
        private bool _isGiftSpineReady;
        /// <summary>
        /// Captured once during initialisation, so each refresh sets an absolute Y instead of
        /// adding the shift on top of an earlier one.
        /// </summary>
        private float _giftNameBaseY;              // 角色名原始 Y
        /// <summary>
        /// Set by TryClaimAll when its batch holds a day mission. Consumed by
        /// CollectPendingStageClaim on the next progress update. Cleared on claim failure, logout
        /// and return to the lobby.
        /// </summary>
        private bool _isClaimAllPending;           // 日獎勵批次領取後，是否還要補領階段獎勵

        // TryClaimAll / HasClaimable 共用緩衝
        private static readonly List<int> _claimableCheckBuffer = new List<int>(32);

        // 日按鈕文字顏色
        private static readonly Color DayLabelNormal = new Color32(0x35, 0x35, 0x35, 0xFF); // #353535
        /// <summary>
        /// Used only for the selected day while it is not shaded. Shaded or unselected labels use
        /// DayLabelNormal.
        /// </summary>
        private static readonly Color DayLabelNow    = new Color32(0x45, 0x6B, 0x74, 0xFF); // #456B74

        #endregion

        // 日按鈕文字 x 位置
        private const float DAY_LABEL_X = 59f;
        /// <summary>
        /// Label X for the selected day. Days 10 to 14 (index 9 and up) subtract
        /// DAY_LABEL_TWO_DIGIT_SHIFT from whichever X applies, so a selected day 12 sits at 64 - 12
        /// = 52 and an unselected one at 59 - 12 = 47.
        /// </summary>
        private const float DAY_LABEL_X_NOW = 64f;
        // 兩位數日按鈕文字向左偏移
        private const float DAY_LABEL_TWO_DIGIT_SHIFT = 12f;

        // 進度條在各階段節點的 fill 值
        private static readonly float[] StageFillKnots = { 0.10869565f, 0.3094629f, 0.5089514f, 0.7084399f, 0.90920717f };
        /// <summary>
        /// Fill value before the first stage. CalcStageBarFill interpolates from here to
        /// StageFillKnots[0], then from knot to knot, with one knot per stage index.
        /// </summary>
        private const float STAGE_FILL_START = 0.024296675f;
        /// <summary>
        /// With the value 2, only stage indices 2, 3 and 4 switch to _spriteStageGlow when
        /// claimable. Indices 0 and 1 keep their original frame.
        /// </summary>
        private const int STAGE_GOLD_FRAME_FROM = 2;   // 從此索引起的階段節點可領時發光

        /// <summary>
        /// If this is left unassigned, AutoBindReferences fills it from the children, inactive ones
        /// included.
        /// </summary>
        [Header("UI Reference")]
        [SerializeField] private TiroFrameLoopScrollInitialize loopScrollInitialize;

        private const int DAY_COUNT = 14;                     // 日數（1~14）
        private const int STAGE_COUNT = 5;                    // 階段獎勵數
        /// <summary>
        /// Days 8 to 14 are cloned from btn_Day7 in CloneExtraDayButtons. FindDayButton uses this
        /// count to decide where to look for a day.
        /// </summary>
        private const int PREFAB_DAY_BUTTON_COUNT = 7;        // Prefab 上已有的日按鈕（1~7）
        /// <summary>
        /// Stages 4 and 5 are cloned from img_Reward3. FindStageReward looks for them under
        /// _rewardArea.
        /// </summary>
        private const int PREFAB_STAGE_REWARD_COUNT = 3;      // Prefab 上已有的獎勵節點

        /// <summary>
        /// Every push to loopScrollInitialize checks this flag. Until it is true, list changes only
        /// update itemInfoList.
        /// </summary>
        private bool isLoopScrollInitialized;
        private RectTransform DataContent;
        private Button btn_ClaimAll;
        private GameObject btn_GetOff;
        private Image _imgBar;
        private RectTransform _rewardArea;
        private ScrollRect _dayScroll;
        private Text txt_Title;
        private Text txt_Desc;
        /// <summary>
        /// Zero-based selected day. It drives the heading, the selected button sprite and the label
        /// colour.
        /// </summary>
        private int _currentDayIndex;
        /// <summary>
        /// Set at the end of the first ApplyNewbieListInfo. Before that, FindCurrentDayIndex
        /// returns 0 because no lock states have been received yet.
        /// </summary>
        private bool _hasServerProgress;
        /// <summary>
        /// Set when the canvas opens, so the first progress response jumps to the current day. A
        /// manual day click clears it, so the response does not override the user's choice.
        /// </summary>
        private bool _pendingFocusCurrentDay;

        // === Hierarchy 節點名稱 ===
        private const string NODE_IMG_RED_POINT = "img_RedPoint";
        /// <summary>
        /// Child that holds the stage node's SkeletonGraphic. RegisterRewardButton hides it on
        /// avatar stages.
        /// </summary>
        private const string NODE_IMG_FINISH    = "spine";
        private const string NODE_AVATAR_MASK   = "AvatarMask";
        private const string NODE_IMG_AVATAR    = "img_Avatar";
        private const string NODE_IMG_CHECK     = "img_Check";
        private const string NODE_IMG_CHECK_SMALL = "img_CheckSmall";
        private const string NODE_IMG_SHADE     = "img_Shade";
        private const string NODE_IMG_DAY_SHADE = "img_DayShade";
        private const string KEY_MEDAL_LABEL    = "8427";           // zhtw: 集訓獎章   en: Training Medals
        private const string KEY_DAY_TITLE      = "8428";           // zhtw: 第 {0} 日集訓  en: DAY {0} QUESTS
        private const string KEY_DAY_PROGRESS   = "8429";           // zhtw: {0} / {1} 完成  en: {0} / {1} claimed
        private const string TXT_MEDAL_LABEL_ZH = "集訓獎章";
        private const string TXT_MEDAL_LABEL_EN = "Training Medals";
        private const string TXT_DAY_TITLE_ZH   = "第 {0} 日集訓";
        private const string TXT_DAY_TITLE_EN   = "DAY {0} QUESTS";
        private const string TXT_DAY_PROGRESS_ZH = "{0} / {1} 完成";
        private const string TXT_DAY_PROGRESS_EN = "{0} / {1} claimed";
        private const float SLOGAN_BAR_PADDING = 148f; // 標題底條左右留白

        #region 階段節點 Spine 動畫
        /// <summary>
        /// SetStageFinishSpine picks one of these four. The one-shot open, followed by open_loop,
        /// plays only when a claim is seen between two refreshes.
        /// </summary>
        private const string ANIM_STAGE_STANDBY = "standby";               // standby : 未達成
        private const string ANIM_STAGE_STANDBY_LOOP = "standby_loop";     // standby_loop : 可領取
        private const string ANIM_STAGE_OPEN = "open";                     // open : 剛領取
        private const string ANIM_STAGE_OPEN_LOOP = "open_loop";           // open_loop : 已領取
        #endregion

        #region 日按鈕與階段節點 Sprite
        /// <summary>
        /// Day button backgrounds: _spriteNow marks the selected day, _spriteOn the others.
        /// SetNativeSize runs after each swap, so the two sprites may differ in size.
        /// </summary>
        [SerializeField] private Sprite _spriteOn;
        [SerializeField] private Sprite _spriteNow;
        [SerializeField] private Sprite _spriteDayShade;
        [SerializeField] private Sprite _spriteDayShadeNow;
        /// <summary>
        /// Frame for claimable stages from STAGE_GOLD_FRAME_FROM on. If it is null, SetStageFrame
        /// keeps the original frame.
        /// </summary>
        [SerializeField] private Sprite _spriteStageGlow;
        #endregion
        #region 文字元件
        private Text txt_ClaimAll;
        private Text txt_ClaimAllOff;
        private Text _txtMedalLabel;   // 集訓獎章
        private Text _txtDayTitle;     // 第 {0} 日集訓
        private Text _txtDayProgress;  // {0} / {1} 完成
        private RectTransform _sloganBar; // img_bk：標題底條
        #endregion

        // 排序：未領取在前、已領取在後
        private static readonly List<TiroFrameItemInfo> _sortIncompleteBuffer = new List<TiroFrameItemInfo>(16);
        /// <summary>
        /// Static scratch lists reused by SortByCompletion so it does not allocate on each sort.
        /// Both are cleared at the start of every call.
        /// </summary>
        private static readonly List<TiroFrameItemInfo> _sortCompletedBuffer = new List<TiroFrameItemInfo>(16);

        #region 角色弹窗
        /// <summary>
        /// Caches the popup nodes by name. If CharacterPopup is not found it returns early and
        /// leaves _popupRoot null. ShowCharacterPopup, RefreshCharacterPopup, HideCharacterPopup
        /// and RegisterCharacterPopupClick then skip their popup work.
        /// </summary>
        private void InitCharacterPopupUI()
        {
            _popupRoot = Utilities.Select(RootTransformCache, transform, "CharacterPopup");

            if (_popupRoot == null) return;

            _txtGiftTitle   = SelectText("txt_GiftTitle");
            _txtGiftName    = SelectText("txt_GiftName");
            _txtGiftOutfit  = SelectText("txt_GiftOutfit");
            _txtGiftGrant   = SelectText("txt_GiftGrant");
            _txtGiftCount   = SelectText("txt_GiftCount");
            _txtGiftClaim   = SelectText("txt_GiftClaim");
            _txtGiftDismiss = SelectText("txt_GiftDismiss");
            CloseHintFlash.Attach(_txtGiftDismiss);

            _imgGiftClaim       = Utilities.Select(RootTransformCache, transform, "btn_GiftClaim").GetComponent<Image>();
            _giftFigureStudent  = Utilities.Select(RootTransformCache, transform, "img_GiftFigureStudent");
            _giftFigureSkin     = Utilities.Select(RootTransformCache, transform, "img_GiftFigureSkin");
            _giftClaimShade     = Utilities.Select(RootTransformCache, transform, "img_GiftClaimShade");
            _giftFigureSpine    = Utilities.Select(RootTransformCache, transform, "spine_GiftFigure").GetComponent<SkeletonGraphic>();
            // Read before any refresh applies POPUP_NAME_SHIFT_WITH_OUTFIT, so it holds the
            // unshifted position.
            if (_txtGiftName != null) _giftNameBaseY = _txtGiftName.rectTransform.anchoredPosition.y;

            // Starts hidden; ShowCharacterPopup is the only method that activates it.
            _popupRoot.SetActive(false);
        }

        /// <summary>
        /// Yields null when Select finds no node, so one absent text node does not stop the other
        /// texts from being cached.
        /// </summary>
        private Text SelectText(string nodeName)
        {
            GameObject node = Utilities.Select(RootTransformCache, transform, nodeName);
            return node != null ? node.GetComponent<Text>() : null;
        }

        /// <summary>
        /// Adds the close and claim handlers. It depends on _imgGiftClaim having been cached by
        /// InitCharacterPopupUI.
        /// </summary>
        private void RegisterCharacterPopupClick()
        {
            if (_popupRoot == null) return;

            GameObject popupClose = Utilities.Select(RootTransformCache, transform, "btn_GiftClose");
            popupClose.AddComponent<ClickEventWithSound>().OnClickCall = HideCharacterPopup;

            GameObject popupClaim = _imgGiftClaim.gameObject;
            popupClaim.AddComponent<ClickEventWithSound>().OnClickCall = OnGiftClaimClick;
        }

        /// <summary>點擊角色/造型階段節點時開啟角色弹窗</summary>
        private void ShowCharacterPopup(int stageIndex)
        {
            // Out-of-range indices are ignored. Clicks reach here only for the AvatarStages
            // indices found in _stageItems.
            if (_popupRoot == null || stageIndex < 0 || stageIndex >= STAGE_COUNT) return;
            _popupStageIndex = stageIndex;
            _popupRoot.SetActive(true);
            // The figure load starts before the text refresh. RefreshCharacterPopup then shows the
            // static figure while _isGiftSpineReady is still false.
            LoadGiftFigureSpine(CurrentPopupConfig);
            RefreshCharacterPopup();
        }

        private CharacterPopupConfig CurrentPopupConfig
        {
            // Index 4 picks the skin config. Every other index, stage 2 included, uses the student
            // config.
            get { return _popupStageIndex == 4 ? PopupSkin : PopupStudent; }
        }

        /// <summary>從快取載入角色骨架，設定到弹窗的 SkeletonGraphic 後顯示。</summary>
        private void LoadGiftFigureSpine(CharacterPopupConfig config)
        {
            // The pre-increment gives this load a new id. The closure compares that id with the
            // field when the asset arrives.
            int requestId = ++_giftSpineRequestId;
            _isGiftSpineReady = false;
            // Hidden until the new skeleton is set, so a previous stage's figure is not shown
            // while this one loads.
            _giftFigureSpine.gameObject.SetActive(false);

            Singleton<SpineCacheData>.Inst.LoadData(config.SpineKey, asset =>
            {
                // `this == null` is Unity's destroyed-object check, so nothing happens after the
                // component is destroyed. A different id means the popup was closed or reopened
                // after this load began. A null asset leaves the static figure showing.
                if (this == null || requestId != _giftSpineRequestId || asset == null) return;
                _giftFigureSpine.skeletonDataAsset = asset;
                _giftFigureSpine.Initialize(true);
                _giftFigureSpine.AnimationState.SetAnimation(0, ANIM_POPUP_FIGURE, true);
                _giftFigureSpine.gameObject.SetActive(true);
                _isGiftSpineReady = true;
                // Hides the static figure now that the Spine figure is visible.
                RefreshGiftFigureStatic(config);
            }, true);
        }

        /// <summary>靜態立繪只在 Spine 尚未載入完成時顯示</summary>
        private void RefreshGiftFigureStatic(CharacterPopupConfig config)
        {
            // Shows at most one static figure: the one matching IsSkin, and only while no Spine
            // figure is ready.
            _giftFigureStudent.SetActive(!_isGiftSpineReady && !config.IsSkin);
            _giftFigureSkin.SetActive(!_isGiftSpineReady && config.IsSkin);
        }

        private void HideCharacterPopup()
        {
            // -1 means no popup stage. OnGiftClaimClick and RefreshCharacterPopup check for it.
            _popupStageIndex = -1;
            _giftSpineRequestId++; // 使進行中的 Spine 載入回呼失效，避免關閉後再顯示
            if (_popupRoot != null) _popupRoot.SetActive(false);
        }

        /// <summary>更新弹窗文字與按鈕狀態</summary>
        private void RefreshCharacterPopup()
        {
            // ApplyNewbieListInfo calls this on every progress update, so it must do nothing while
            // the popup is closed.
            if (_popupRoot == null || !_popupRoot.activeSelf || _popupStageIndex < 0) return;
            TiroFrameItemInfo item = _stageItems[_popupStageIndex];
            CharacterPopupConfig config = CurrentPopupConfig;
            bool claimed = item != null && item.isGeted;   // 已領取
            // claimed and claimable cannot both be true, because IsStageClaimable returns false
            // for claimed items. A locked stage, or one below its threshold, is neither.
            bool claimable = IsStageClaimable(item);     // 條件達成但尚未領取

            _txtGiftTitle.text = LocalizedOrFallback(config.TitleKey, config.TitleZh, config.TitleEn);
            _txtGiftName.text  = LocalizationMGR.Inst.GetLocalizedString(config.NameKey);
            bool hasOutfit = !string.IsNullOrEmpty(config.OutfitKey);
            _txtGiftOutfit.gameObject.SetActive(hasOutfit);
            if (hasOutfit) _txtGiftOutfit.text = LocalizationMGR.Inst.GetLocalizedString(config.OutfitKey);
            RectTransform nameRt = _txtGiftName.rectTransform;
            // With a base Y of 100, the skin config puts the name at 129 and the student config at
            // 100.
            nameRt.anchoredPosition = new Vector2(nameRt.anchoredPosition.x,
                _giftNameBaseY + (hasOutfit ? POPUP_NAME_SHIFT_WITH_OUTFIT : 0f));
            _txtGiftGrant.text = LocalizedOrFallback(config.GrantKey, config.GrantZh, config.GrantEn);
            _txtGiftCount.text = TXT_POPUP_COUNT;
            _txtGiftDismiss.text = LocalizationMGR.Inst.GetLocalizedString(KEY_POPUP_DISMISS);

            RefreshGiftFigureStatic(config);

            Sprite claimSprite = config.IsSkin ? _spriteGiftClaimSkin : _spriteGiftClaimStudent;
            if (claimSprite != null) _imgGiftClaim.sprite = claimSprite;
            _giftClaimShade.SetActive(!claimable);  // 只有可領取時不加遮罩
            // Claimed comes first, then claimable, else locked. A stage whose threshold is not met
            // shows the locked text under the shade.
            _txtGiftClaim.text = claimed
                ? LocalizationMGR.Inst.GetLocalizedString(KEY_POPUP_CLAIMED)
                : (claimable ? LocalizedOrFallback(config.ClaimKey, config.ClaimZh, config.ClaimEn)
                             : LocalizationMGR.Inst.GetLocalizedString(KEY_POPUP_LOCKED));
        }

        /// <summary>
        /// Claimability is checked again on click because progress may have changed since the popup
        /// was drawn. Hiding first also cancels any figure load still in progress.
        /// </summary>
        private void OnGiftClaimClick()
        {
            if (_popupStageIndex < 0) return;
            TiroFrameItemInfo item = _stageItems[_popupStageIndex];
            if (!IsStageClaimable(item)) return;
            HideCharacterPopup();
            SendStageClaim(item);
        }

        #endregion

        #region 功能函数（事件/點擊邏輯）

        /// <summary>領取全部按鈕的點擊事件</summary>
        private void GetAllReward()
        {
            TryClaimAll();
        }

        /// <summary>取得領取全部按鈕的 RectTransform（顯示中的優先）</summary>
        public RectTransform GetClaimAllRect()
        {
            // Prefers whichever button is active in the hierarchy. If neither is, it falls back to
            // btn_ClaimAll's rect, or null when that was never cached.
            if (btn_ClaimAll != null && btn_ClaimAll.gameObject.activeInHierarchy) return btn_ClaimAll.transform as RectTransform;
            if (btn_GetOff != null && btn_GetOff.activeInHierarchy) return btn_GetOff.transform as RectTransform;
            return btn_ClaimAll != null ? btn_ClaimAll.transform as RectTransform : null;
        }

        /// <summary>
        /// 領取全部獎勵：一次送出所有可領的日任務與階段任務；
        /// 若包含日任務，回包後再補領當時新達成的階段獎勵（於 AwardEvent.Closed 時送出）。
        /// </summary>
        public bool TryClaimAll()
        {
            // With nothing claimable it returns false and changes no pending state.
            List<int> missionIDs = new List<int>();
            CollectAllClaimable(missionIDs);
            if (missionIDs.Count == 0) return false;

            // A follow-up is needed only when day missions are sent, because claiming them raises
            // the claimed-day count that stage thresholds use. A batch of stage IDs alone cannot
            // unlock another stage.
            _isClaimAllPending = HasDayMission(missionIDs);
            // Drops stage IDs left from an earlier batch, so they are not sent when this batch's
            // award window closes.
            _pendingStageClaimIDs.Clear();
            WaitingEvent.Trigger(WaitingEventType.StartWaiting);
            Singleton<ClientSend>.Inst.MissionNewbieRewardGet(missionIDs);
            return true;
        }

        /// <summary>收集 14 天任務 + 階段獎勵中所有可領的任務 ID</summary>
        private void CollectAllClaimable(List<int> missionIDs)
        {
            // Day IDs are added first, in day order, then the stage IDs.
            for (int i = 0; i < DAY_COUNT; i++) CollectClaimable(_dayLists[i], missionIDs);
            CollectStageClaimable(missionIDs);
        }

        /// <summary>收集已達成但尚未領取的階段獎勵 ID</summary>
        private void CollectStageClaimable(List<int> missionIDs)
        {
            // Thresholds are compared with the count of claimed day missions, not with the stage
            // item's currentQuantity.
            CountAllDays(out int completedDayCount, out _);
            for (int i = 0; i < STAGE_COUNT; i++)
            {
                TiroFrameItemInfo stage = _stageItems[i];
                if (stage == null || stage.isLock || stage.isGeted) continue;
                // With 12 claimed day missions, a stage needing 10 is added and one needing 15 is
                // skipped.
                if (completedDayCount < stage.achievedQuantity) continue;
                missionIDs.Add(stage.missionId);
            }
        }

        /// <summary>ID 清單中是否包含日任務</summary>
        private bool HasDayMission(List<int> missionIDs)
        {
            for (int i = 0; i < missionIDs.Count; i++)
            {
                // Any ID that matches no stage's missionId counts as a day mission, so one day ID
                // is enough to return true.
                if (!IsStageMission(missionIDs[i])) return true;
            }
            return false;
        }

        /// <summary>此 ID 是否為階段任務</summary>
        private bool IsStageMission(int missionID)
        {
            for (int i = 0; i < STAGE_COUNT; i++)
            {
                if (_stageItems[i] != null && _stageItems[i].missionId == missionID) return true;
            }
            return false;
        }

        /// <summary>日獎勵批次回包後：記下當時可領的階段獎勵</summary>
        private void CollectPendingStageClaim()
        {
            // Called on every progress update, but it acts only once per claim-all because it
            // clears the flag here.
            if (!_isClaimAllPending) return;
            _isClaimAllPending = false;
            _pendingStageClaimIDs.Clear();
            // The count now includes the day missions that ApplyNewbieListInfo just marked
            // claimed, which is why it runs after the day data is merged.
            CollectStageClaimable(_pendingStageClaimIDs);
        }

        /// <summary>送出待領的階段獎勵</summary>
        private void SendPendingStageClaim()
        {
            if (_pendingStageClaimIDs.Count == 0) return;
            // Copied before Clear, so the list passed to MissionNewbieRewardGet is not emptied by
            // it.
            List<int> ids = new List<int>(_pendingStageClaimIDs);
            _pendingStageClaimIDs.Clear();
            // Only stage IDs go out here and _isClaimAllPending is already false, so this send
            // does not queue another follow-up.
            WaitingEvent.Trigger(WaitingEventType.StartWaiting);
            Singleton<ClientSend>.Inst.MissionNewbieRewardGet(ids);
        }

        /// <summary>清除領取全部的待處理狀態（領取失敗 / 登出）</summary>
        private void ResetClaimAllPending()
        {
            _isClaimAllPending = false;
            _pendingStageClaimIDs.Clear();
        }

        /// <summary>目前是否有可領獎勵</summary>
        public bool HasClaimable()
        {
            // Cleared first because the buffer is static and reused on every call.
            _claimableCheckBuffer.Clear();
            CollectAllClaimable(_claimableCheckBuffer);
            return _claimableCheckBuffer.Count > 0;
        }

        /// <summary>依可領狀態切換 btn_ClaimAll / btn_GetOff</summary>
        private void RefreshClaimAllButtonState()
        {
            // When both buttons are cached, exactly one of them is active afterwards.
            bool hasClaimable = HasClaimable();
            if (btn_ClaimAll != null) btn_ClaimAll.gameObject.SetActive(hasClaimable);
            if (btn_GetOff != null) btn_GetOff.SetActive(!hasClaimable);
        }

        /// <summary>把一份清單中可領的任務加入 out list</summary>
        private void CollectClaimable(List<TiroFrameItemInfo> list, List<int> missionIDs)
        {
            // A null list adds nothing. Each item that fails any check is skipped.
            if (list == null) return;
            for (int i = 0; i < list.Count; i++)
            {
                TryAddClaimable(list[i], missionIDs);
            }
        }

        /// <summary>若 item 可領則加入 out list</summary>
        private void TryAddClaimable(TiroFrameItemInfo item, List<int> missionIDs)
        {
            if (item == null) return;
            if (item.isLock) return;
            if (item.isGeted) return;
            // Reaching the target is enough: currentQuantity equal to achievedQuantity counts as
            // claimable.
            if (item.currentQuantity < item.achievedQuantity) return;
            missionIDs.Add(item.missionId);
        }

        /// <summary>點擊單個任務</summary>
        private void OnRewardButtonClick(TiroFrameItemInfo item)
        {
            if (item == null) return;

            // A claimed mission opens its item info without a picture. Stage rewards use isPicture
            // true.
            if (item.isGeted)
            {
                ShowPrizeInfo(item.prizeId, isPicture: false);
                return;
            }

            // Claimable missions are sent to the server at once. Anything else, locked missions
            // included, goes to GoToNavigationInterface.
            if (!item.isLock && item.currentQuantity >= item.achievedQuantity)
            {
                WaitingEvent.Trigger(WaitingEventType.StartWaiting);
                Singleton<ClientSend>.Inst.MissionNewbieRewardGet(new List<int> { item.missionId });
            }
            else
            {
                GoToNavigationInterface(item.navigationInterface);
            }
        }

        /// <summary>點擊階段獎勵</summary>
        private void OnStageRewardButtonClick(TiroFrameItemInfo stageItem)
        {
            if (stageItem == null) return;
            // 角色 / 造型階段：開啟角色弹窗
            int stageIndex = System.Array.IndexOf(_stageItems, stageItem);
            // Avatar stages open the popup in every state, so claimed or locked avatar stages
            // never show item info from this path.
            if (AvatarStages.Contains(stageIndex))
            {
                ShowCharacterPopup(stageIndex);
                return;
            }

            if (stageItem.isGeted)
            {
                ShowPrizeInfo(stageItem.prizeId, isPicture: true);
                return;
            }

            // Unlike day missions, an unfinished stage never navigates. It previews the prize.
            if (IsStageClaimable(stageItem))
            {
                SendStageClaim(stageItem);
            }
            else
            {
                ShowPrizeInfo(stageItem.prizeId, isPicture: true); // 未達成：預覽獎勵
            }
        }

        /// <summary>階段獎勵是否可領取</summary>
        private bool IsStageClaimable(TiroFrameItemInfo stageItem)
        {
            // A null, claimed or locked stage is never claimable. Otherwise all days are recounted
            // on each call and compared with the threshold.
            if (stageItem == null || stageItem.isGeted || stageItem.isLock) return false;
            CountAllDays(out int completedDayCount, out _);
            return completedDayCount >= stageItem.achievedQuantity;
        }

        private static void SendStageClaim(TiroFrameItemInfo stageItem)
        {
            WaitingEvent.Trigger(WaitingEventType.StartWaiting);
            Singleton<ClientSend>.Inst.MissionNewbieRewardGet(new List<int> { stageItem.missionId });
        }

        private static void ShowPrizeInfo(int prizeId, bool isPicture)
        {
            Singleton<BaseCreate>.Inst.ShowItemInfo(prizeId, null, null, null, null, isPicture, ItemInfoButtonState.None);
        }

        /// <summary>導向指定的目標面板</summary>
        private void GoToNavigationInterface(string key)
        {
            // Empty keys, and entries that ThemeSeasonNavigation reports as locked, leave the
            // panel open. Otherwise the panel closes before navigating.
            if (string.IsNullOrEmpty(key)) return;
            if (!ThemeSeasonNavigation.IsEntryUnlocked(key)) return;
            CloseView();
            ThemeSeasonNavigation.GoLegacy(key);
        }

        #endregion

        #region 資料
        /// <summary>
        /// One list per day index 0 to 13, created up front so no slot is ever null. The items are
        /// shared by reference with itemInfoList and with the lookup used when server data arrives.
        /// </summary>
        private readonly List<TiroFrameItemInfo>[] _dayLists = CreateDayLists();
        // 階段獎勵（Hierarchy 僅 3 個節點；其餘於 CloneExtraStageRewards 複製）
        private readonly TiroFrameItemInfo[] _stageItems = new TiroFrameItemInfo[STAGE_COUNT];

        /// <summary>
        /// The list shown in the loop scroll. It holds the same item objects as the selected day's
        /// list, reordered by SortByCompletion.
        /// </summary>
        private readonly List<TiroFrameItemInfo> itemInfoList = new List<TiroFrameItemInfo>();
        /// <summary>
        /// Per-stage caches filled by RegisterRewardButton. An entry stays null when its node is
        /// not found, and every reader checks for that.
        /// </summary>
        private readonly Text[] _txtPeriods = new Text[STAGE_COUNT];
        private readonly RectTransform[] _stageRewardRects = new RectTransform[STAGE_COUNT];
        /// <summary>
        /// Filled by RegisterDayButton. SetDayRedPoint skips null entries.
        /// </summary>
        private readonly GameObject[] dayRedPoints = new GameObject[DAY_COUNT];
        #endregion

        #region 紅點
        /// <summary>依各日是否有可領任務更新紅點</summary>
        private void RefreshDayRedPoints()
        {
            // A day's red point shows while any of its missions is claimable.
            for (int i = 0; i < DAY_COUNT; i++)
            {
                SetDayRedPoint(i, HasClaimableMission(_dayLists[i]));
            }
        }
        #endregion

        #region 日按鈕
        private readonly Image[] _dayButtonImages = new Image[DAY_COUNT];
        private readonly Text[] _dayLabels = new Text[DAY_COUNT];
        private readonly RectTransform[] _dayButtonRects = new RectTransform[DAY_COUNT];

        /// <summary>
        /// Membership decides the popup instead of item info on click. It also hides the stage
        /// spine, uses the small check mark and shows the avatar mask.
        /// </summary>
        private static readonly HashSet<int> AvatarStages = new HashSet<int> { 2, 4 }; // 角色 / 造型階段
        private readonly Spine.Unity.SkeletonGraphic[] _stageFinishSpines = new Spine.Unity.SkeletonGraphic[STAGE_COUNT]; // img_X/spine
        private readonly Image[] _stageFrameImages = new Image[STAGE_COUNT];
        private readonly Sprite[] _stageFrameSprites = new Sprite[STAGE_COUNT]; // 節點原始 Sprite
        private readonly GameObject[] _stageChecks = new GameObject[STAGE_COUNT]; // img_Check/img_CheckSmall
        private readonly GameObject[] _stageShades = new GameObject[STAGE_COUNT]; // img_Shade
        private readonly GameObject[] _dayShades = new GameObject[DAY_COUNT];     // img_DayShade
        /// <summary>
        /// Compared with the new state to detect a claim that happened between refreshes. It is not
        /// reset on reopening; _isFirstSpineRefresh covers that case.
        /// </summary>
        private readonly bool[] _stagePrevGeted = new bool[STAGE_COUNT];          // 上次刷新時的已領取狀態
        private bool _isFirstSpineRefresh = true; // 開啟畫面後的第一次 spine 刷新
        /// <summary>
        /// Indexed by stage. Only entries for AvatarStages indices are read, and a null entry keeps
        /// the prefab image.
        /// </summary>
        [SerializeField] private Sprite[] _stageAvatarSprites = new Sprite[STAGE_COUNT];
        #endregion

        #region 日按鈕建立與切換
        /// <summary>以 btn_Day7 為樣本複製其餘日按鈕</summary>
        private void CloneExtraDayButtons()
        {
            // If btn_Day7 is not found nothing is cloned, and FindDayButton then returns null for
            // days 8 to 14.
            GameObject sampleButton = Utilities.Select(RootTransformCache, transform, $"btn_Day{PREFAB_DAY_BUTTON_COUNT}");
            if (sampleButton == null) return;

            for (int dayNum = PREFAB_DAY_BUTTON_COUNT + 1; dayNum <= DAY_COUNT; dayNum++)
            {
                // Each clone is added under the sample's parent, so it joins the same scroll
                // layout.
                GameObject cloned = Instantiate(sampleButton, sampleButton.transform.parent);
                cloned.name = $"btn_Day{dayNum}";

                // The label must be renamed to txt_Day{n} because RegisterDayButton looks it up
                // with dayIndex + 1.
                Transform cloneLabel = cloned.transform.Find($"txt_Day{PREFAB_DAY_BUTTON_COUNT}");
                if (cloneLabel != null)
                {
                    cloneLabel.name = $"txt_Day{dayNum}";
                    Text labelText = cloneLabel.GetComponent<Text>();
                    if (labelText != null) labelText.text = $"Day {dayNum}";
                }
            }
        }

        /// <summary>註冊日按鈕點擊並快取其子節點</summary>
        private void RegisterDayButton(int dayIndex)
        {
            GameObject dayButton = FindDayButton(dayIndex);
            if (dayButton == null) return;

            // A manual click cancels the pending focus and does not scroll, so the next progress
            // update keeps the day the user picked.
            dayButton.AddComponent<ClickEventWithSound>().OnClickCall = () =>
            {
                _pendingFocusCurrentDay = false;
                SelectDay(dayIndex, false);
            };

            _dayButtonImages[dayIndex] = dayButton.GetComponent<Image>();
            _dayButtonRects[dayIndex]  = dayButton.GetComponent<RectTransform>();

            Transform dayShadeTr = dayButton.transform.Find(NODE_IMG_DAY_SHADE);
            if (dayShadeTr != null) _dayShades[dayIndex] = dayShadeTr.gameObject;

            Transform redPointTr = dayButton.transform.Find(NODE_IMG_RED_POINT);
            if (redPointTr != null)
            {
                dayRedPoints[dayIndex] = redPointTr.gameObject;
                // Red points start hidden until RefreshDayRedPoints sets them.
                redPointTr.gameObject.SetActive(false);
            }

            Transform labelTr = dayButton.transform.Find($"txt_Day{dayIndex + 1}");
            if (labelTr != null) _dayLabels[dayIndex] = labelTr.GetComponent<Text>();
        }

        /// <summary>
        /// Days 1 to 7 are searched for under the root. Cloned days are searched for only among the
        /// siblings of btn_Day7.
        /// </summary>
        private GameObject FindDayButton(int dayIndex)
        {
            if (dayIndex < PREFAB_DAY_BUTTON_COUNT)
            {
                return Utilities.Select(RootTransformCache, transform, $"btn_Day{dayIndex + 1}");
            }

            GameObject sampleButton = Utilities.Select(RootTransformCache, transform, $"btn_Day{PREFAB_DAY_BUTTON_COUNT}");
            if (sampleButton == null) return null;
            Transform cloneTr = sampleButton.transform.parent.Find($"btn_Day{dayIndex + 1}");
            return cloneTr != null ? cloneTr.gameObject : null;
        }

        /// <summary>切換到指定日：更新列表、按鈕外觀與標題，並視需要捲動到該按鈕</summary>
        private void SelectDay(int dayIndex, bool scrollIntoView = true)
        {
            // Out-of-range indices fall back to day 1.
            if (dayIndex < 0 || dayIndex >= DAY_COUNT) dayIndex = 0;
            _currentDayIndex = dayIndex;
            // Replaces the list contents with the selected day's missions, unclaimed first.
            SetListBank(_dayLists[dayIndex]);

            RefreshDayButtonSprites();
            RefreshDayHeading();
            if (scrollIntoView) ScrollDayIntoView(dayIndex);
        }

        /// <summary>更新標題（第 N 日集訓）與進度（X/Y 完成）</summary>
        private void RefreshDayHeading()
        {
            int day = _currentDayIndex + 1;
            if (_txtDayTitle != null)
            {
                _txtDayTitle.text = string.Format(
                    LocalizedOrFallback(KEY_DAY_TITLE, TXT_DAY_TITLE_ZH, TXT_DAY_TITLE_EN), day);
            }
            if (_txtDayProgress == null) return;
            // Counts claimed missions of the selected day. With 3 of 5 claimed, the template is
            // formatted with 3 and 5.
            int completed = 0, total = 0;
            CountCompleted(_dayLists[_currentDayIndex], ref completed, ref total);
            _txtDayProgress.text = string.Format(
                LocalizedOrFallback(KEY_DAY_PROGRESS, TXT_DAY_PROGRESS_ZH, TXT_DAY_PROGRESS_EN), completed, total);
        }

        /// <summary>目前日索引：最後一個有已解鎖任務的日；尚無伺服器進度時為 0</summary>
        private int FindCurrentDayIndex()
        {
            // Without server data, lock states are unset, so day 1 is used. If days 1 to 4 have an
            // unlocked mission and days 5 to 14 are all locked, the scan from day 14 down returns
            // index 3.
            if (!_hasServerProgress) return 0;
            for (int day = DAY_COUNT - 1; day >= 0; day--)
            {
                if (HasUnlockedMission(_dayLists[day])) return day;
            }
            return 0;
        }

        /// <summary>list 內是否有已解鎖任務</summary>
        private static bool HasUnlockedMission(List<TiroFrameItemInfo> list)
        {
            if (list == null) return false;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] != null && !list[i].isLock) return true;
            }
            return false;
        }

        /// <summary>把指定日按鈕捲動到視窗中央</summary>
        private void ScrollDayIntoView(int dayIndex)
        {
            if (_dayScroll == null || _dayScroll.content == null) return;
            RectTransform target = _dayButtonRects[dayIndex];
            if (target == null) return;

            RectTransform content = _dayScroll.content;
            RectTransform viewport = _dayScroll.viewport != null ? _dayScroll.viewport : (RectTransform)_dayScroll.transform;

            // 先強制重建 layout，否則 rect 是舊的
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);

            // When the content fits in the viewport there is nothing to scroll, and the division
            // below would be by zero or a negative value.
            float scrollableH = content.rect.height - viewport.rect.height;
            if (scrollableH <= 0f) return;

            // Converts the target's centre into content space so its distance from the content top
            // can be measured.
            Vector3 targetLocal = content.InverseTransformPoint(target.TransformPoint(target.rect.center));
            float targetTopDist = content.rect.yMax - targetLocal.y;
            float viewportHalf = viewport.rect.height * 0.5f;
            // The offset from the top that puts the target's centre in the middle of the viewport,
            // clamped to the scroll range.
            float desiredContent = Mathf.Clamp(targetTopDist - viewportHalf, 0f, scrollableH);

            // Stops inertia so it does not carry the view away from the position set next.
            _dayScroll.StopMovement();
            // A normalized position of 1 is the top. With content 1000, viewport 400 and the
            // target centre 700 below the top: scrollable is 600, desired is 700 - 200 = 500, and
            // the position is 1 - 500/600 ≈ 0.17.
            _dayScroll.verticalNormalizedPosition = 1f - (desiredContent / scrollableH);
        }

        /// <summary>list 是否有可領任務（已解鎖、未領取、已達成）</summary>
        private static bool HasClaimableMission(List<TiroFrameItemInfo> list)
        {
            if (list == null) return false;
            for (int i = 0; i < list.Count; i++)
            {
                TiroFrameItemInfo item = list[i];
                if (item != null && !item.isLock && !item.isGeted && item.currentQuantity >= item.achievedQuantity)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>該日所有任務皆未解鎖</summary>
        private bool IsAllLocked(List<TiroFrameItemInfo> list)
        {
            // An empty list or any null item counts as not locked, so such a day never gets the
            // locked shade.
            if (list == null || list.Count == 0) return false;
            for (int i = 0; i < list.Count; i++)
            {
                TiroFrameItemInfo item = list[i];
                if (item == null) return false;
                if (!item.isLock) return false;
            }
            return true;
        }

        // 該日所有任務皆已領取
        private bool IsAllCompleted(List<TiroFrameItemInfo> list)
        {
            // As in IsAllLocked, an empty list or a null item returns false, so a day without
            // missions is never shown as done.
            if (list == null || list.Count == 0) return false;
            for (int i = 0; i < list.Count; i++)
            {
                TiroFrameItemInfo item = list[i];
                if (item == null) return false;
                if (!item.isGeted) return false;
            }
            return true;
        }

        /// <summary>刷新所有日按鈕外觀</summary>
        private void RefreshDayButtonSprites()
        {
            for (int i = 0; i < DAY_COUNT; i++)
            {
                bool isLocked = IsAllLocked(_dayLists[i]);
                bool isDone   = IsAllCompleted(_dayLists[i]);
                SetDayButtonSprite(i, isLocked, isDone);
            }
        }

        /// <summary>設定日按鈕背景、遮罩與文字</summary>
        private void SetDayButtonSprite(int dayIndex, bool isLocked, bool isDone)
        {
            if (dayIndex < 0 || dayIndex >= _dayButtonImages.Length) return;
            Image btnImage = _dayButtonImages[dayIndex];
            if (btnImage == null) return;

            bool isNow = (dayIndex == _currentDayIndex);
            btnImage.sprite = isNow ? _spriteNow : _spriteOn;
            // SetNativeSize after each swap lets the selected sprite keep its own size.
            btnImage.SetNativeSize();

            // 未解鎖或全部領取時顯示遮罩
            bool isShaded = isLocked || isDone;
            GameObject shade = _dayShades[dayIndex];
            if (shade != null)
            {
                shade.SetActive(isShaded);
                if (isShaded)
                {
                    Image shadeImg = shade.GetComponent<Image>();
                    if (shadeImg != null)
                    {
                        // Picks the shade variant that matches whether this button is the selected
                        // day.
                        shadeImg.sprite = isNow ? _spriteDayShadeNow : _spriteDayShade;
                        shadeImg.SetNativeSize();
                    }
                }
            }

            Text label = _dayLabels[dayIndex];
            if (label == null) return;
            label.color = (isNow && !isShaded) ? DayLabelNow : DayLabelNormal;
            RectTransform labelRt = label.rectTransform;
            float dayLabelX = isNow ? DAY_LABEL_X_NOW : DAY_LABEL_X;
            // Index 9 and up are days 10 to 14, whose two-digit labels shift left.
            if (dayIndex >= 9) dayLabelX -= DAY_LABEL_TWO_DIGIT_SHIFT; // 兩位數日文字向左移
            labelRt.anchoredPosition = new Vector2(dayLabelX, labelRt.anchoredPosition.y);
        }
        #endregion

        #region 任務資料
        /// <summary>從 MissionsTable 建立 14 日任務清單與階段獎勵資料</summary>
        private void PopulateFromMissionsTable()
        {
            for (int day = 1; day <= DAY_COUNT; day++)
            {
                // Clearing before AddRange lets this run again without duplicating missions.
                _dayLists[day - 1].Clear();
                _dayLists[day - 1].AddRange(BuildDayList(MissionsCategory.Day(day)));
            }

            for (int stage = 1; stage <= STAGE_COUNT; stage++)
            {
                // Each stage is fetched by its 1-based number. A stage with no table row stays
                // null, which hides its node and shows "0/0" as its period text.
                _stageItems[stage - 1] = BuildStageItem("新手任務階段", stage);
            }

            // Seeds the shown list with day 1's items before any server data arrives, unsorted
            // until SetListBank runs.
            itemInfoList.AddRange(_dayLists[0]);

            // Runs after _stageItems is filled because it hides the nodes whose item is null.
            LayoutStageRewards();
            RefreshDescText();
            RefreshPeriodTexts();
        }

        /// <summary>從 MissionsTable 建立一日的任務清單</summary>
        private List<TiroFrameItemInfo> BuildDayList(string category)
        {
            List<TiroFrameItemInfo> dayList = new List<TiroFrameItemInfo>();
            List<MissionsClass> missions = Singleton<MissionsTable>.Inst.FindDataByCategory(category, -1);
            // Missions are ordered by SORT_ORDER, and index becomes each mission's 1-based
            // position in that order. Progress fields start at zero until the server list arrives.
            missions.Sort((a, b) => a.SORT_ORDER.CompareTo(b.SORT_ORDER));
            for (int i = 0; i < missions.Count; i++)
            {
                MissionsClass src = missions[i];
                dayList.Add(new TiroFrameItemInfo
                {
                    index                = i + 1,
                    content              = LocalizationMGR.Inst.GetLocalizedString(src.NAME_ID.ToString()),
                    itemName             = src.ITEM_NAME,
                    currentQuantity      = 0,
                    achievedQuantity     = src.ACHIEVED_QUANTITY,
                    rewardQuantity       = src.QUANTITY,
                    missionId            = src.MISSION_ID,
                    prizeId              = src.PRIZE_ID,
                    navigationInterface  = src.NAVIGATION_INTERFACE
                });
            }
            return dayList;
        }

        /// <summary>從 MissionsTable 建立一個階段獎勵</summary>
        private TiroFrameItemInfo BuildStageItem(string category, int index)
        {
            List<MissionsClass> stages = Singleton<MissionsTable>.Inst.FindDataByCategory(category, index);
            // Only the first row for a stage number is used.
            if (stages.Count == 0) return null;
            MissionsClass src = stages[0];
            return new TiroFrameItemInfo
            {
                index                = 1,
                content              = LocalizationMGR.Inst.GetLocalizedString(src.NAME_ID.ToString()),
                itemName             = src.ITEM_NAME,
                currentQuantity      = 0,
                achievedQuantity     = src.ACHIEVED_QUANTITY,
                rewardQuantity       = src.QUANTITY,
                missionId            = src.MISSION_ID,
                prizeId              = src.PRIZE_ID,
                navigationInterface  = src.NAVIGATION_INTERFACE
            };
        }

        /// <summary>把 MissionNewbieListInfo 的 DayList / StateList 合併進本地資料並刷新 UI</summary>
        private void ApplyNewbieListInfo(MissionNewbieListInfo info)
        {
            if (info == null) return;

            // 日任務：依 MissionID 對應
            Dictionary<int, TiroFrameItemInfo> dayLookup = BuildDayLookup();
            if (info.DayList != null)
            {
                for (int i = 0; i < info.DayList.Count; i++)
                {
                    MissionNewbieDayInfo src = info.DayList[i];
                    if (src == null) continue;
                    if (dayLookup.TryGetValue(src.MissionID, out TiroFrameItemInfo item))
                    {
                        // Writes into the shared item objects, so the day lists, itemInfoList and
                        // the loop-scroll data all see the new values.
                        item.currentQuantity = src.Amount;
                        item.isGeted = src.Geted;
                        item.isLock = src.IsLock;
                    }
                }
            }

            // 階段進度 = 全部已領取的日任務數
            CountAllDays(out int completedDayCount, out int totalDayCount);

            for (int i = 0; i < STAGE_COUNT; i++)
            {
                ApplyStageProgress(_stageItems[i], completedDayCount);
            }

            // 階段獎勵領取狀態：依 MissionID 對應
            if (info.StateList != null)
            {
                for (int s = 0; s < info.StateList.Count; s++)
                {
                    MissionNewbieStateInfo src = info.StateList[s];
                    if (src == null) continue;

                    // Each state entry is tried against every stage, and ApplyStageGeted writes
                    // only where the missionId matches.
                    for (int i = 0; i < STAGE_COUNT; i++)
                    {
                        ApplyStageGeted(_stageItems[i], src);
                    }
                }
            }

            RefreshDescText();
            RefreshPeriodTexts();

            RefreshDayRedPoints();
            RefreshDayButtonSprites();
            RefreshDayHeading();
            RefreshStageFinishSpines();
            RefreshCharacterPopup();
            RefreshClaimAllButtonState();
            // Runs after every refresh, so it collects stage IDs from the fully merged counts.
            CollectPendingStageClaim();

            // Set before SelectDay, so FindCurrentDayIndex uses the merged lock states instead of
            // returning 0.
            _hasServerProgress = true;
            if (_pendingFocusCurrentDay)
            {
                // 首次伺服器回應：切換到目前日
                _pendingFocusCurrentDay = false;
                // SelectDay rebuilds itemInfoList and pushes it, so this path skips the re-sort
                // below.
                SelectDay(FindCurrentDayIndex());
                return;
            }

            if (isLoopScrollInitialized)
            {
                // Re-sorted in place because claim states may have changed. The list still holds
                // the selected day's items.
                SortByCompletion(itemInfoList);
                loopScrollInitialize.SetListBank(itemInfoList);
                LayoutRebuildBatcher.RequestRebuild(DataContent);
            }
        }

        /// <summary>建立 14 日任務的 MissionID 對照表</summary>
        private Dictionary<int, TiroFrameItemInfo> BuildDayLookup()
        {
            Dictionary<int, TiroFrameItemInfo> map = new Dictionary<int, TiroFrameItemInfo>(64);
            for (int day = 0; day < DAY_COUNT; day++)
            {
                AddRangeToLookup(_dayLists[day], map);
            }
            return map;
        }

        private void AddRangeToLookup(List<TiroFrameItemInfo> list, Dictionary<int, TiroFrameItemInfo> map)
        {
            if (list == null) return;
            for (int i = 0; i < list.Count; i++)
            {
                TiroFrameItemInfo item = list[i];
                // A repeated missionId overwrites the earlier entry, so only the later day's item
                // receives the server values.
                if (item != null) map[item.missionId] = item;
            }
        }

        private void ApplyStageProgress(TiroFrameItemInfo stageItem, int claimedDayCount)
        {
            if (stageItem == null) return;
            // Stage progress is the total number of claimed day missions, the same value used for
            // claimability.
            stageItem.currentQuantity = claimedDayCount;
        }

        /// <summary>統計所有日任務的已領取數與總數</summary>
        private void CountAllDays(out int completed, out int total)
        {
            completed = 0;
            total = 0;
            for (int day = 0; day < DAY_COUNT; day++) CountCompleted(_dayLists[day], ref completed, ref total);
        }

        /// <summary>累加單一清單的已領取數與總數</summary>
        private void CountCompleted(List<TiroFrameItemInfo> list, ref int completed, ref int total)
        {
            // Every item adds to total, but only claimed items add to completed. A mission that
            // has reached its target but is not yet claimed is not counted.
            foreach (TiroFrameItemInfo item in list)
            {
                total++;
                if (item.isGeted) completed++;
            }
        }

        /// <summary>套用階段獎勵的領取狀態</summary>
        private static void ApplyStageGeted(TiroFrameItemInfo stageItem, MissionNewbieStateInfo src)
        {
            if (stageItem == null) return;
            if (stageItem.missionId != src.MissionID) return;
            stageItem.isGeted = src.Geted;
        }
        #endregion

        #region 階段獎勵節點
        /// <summary>以 img_Reward3 為樣本複製其餘階段獎勵節點</summary>
        private void CloneExtraStageRewards()
        {
            // Clones go under img_Reward3's parent. Their period text is renamed to txt_Period{n}
            // so RegisterRewardButton finds it with stageIndex + 1.
            GameObject sampleReward = Utilities.Select(RootTransformCache, transform, $"img_Reward{PREFAB_STAGE_REWARD_COUNT}");
            if (sampleReward == null) return;

            for (int n = PREFAB_STAGE_REWARD_COUNT + 1; n <= STAGE_COUNT; n++)
            {
                GameObject cloned = Instantiate(sampleReward, sampleReward.transform.parent);
                cloned.name = $"img_Reward{n}";

                Transform cloneLabel = cloned.transform.Find($"txt_Period{PREFAB_STAGE_REWARD_COUNT}");
                if (cloneLabel != null)
                {
                    cloneLabel.name = $"txt_Period{n}";
                }
            }
        }

        private void RegisterRewardButton(int stageIndex)
        {
            GameObject rewardBtn = FindStageReward(stageIndex);
            if (rewardBtn == null) return;

            // The lambda reads _stageItems when clicked, not when registered, so it uses whatever
            // item the array holds at that moment.
            rewardBtn.AddComponent<ClickEventWithSound>().OnClickCall = () => OnStageRewardButtonClick(_stageItems[stageIndex]);

            _stageRewardRects[stageIndex] = rewardBtn.GetComponent<RectTransform>();

            _stageFrameImages[stageIndex] = rewardBtn.GetComponent<Image>();
            // The original sprite is kept so SetStageFrame can restore it after the glow. Without
            // an original sprite, SetStageFrame leaves the frame alone.
            if (_stageFrameImages[stageIndex] != null) _stageFrameSprites[stageIndex] = _stageFrameImages[stageIndex].sprite;
            bool isAvatar = AvatarStages.Contains(stageIndex);

            Transform finishTr = rewardBtn.transform.Find(NODE_IMG_FINISH);
            if (finishTr != null)
            {
                // 角色階段不使用 spine
                finishTr.gameObject.SetActive(!isAvatar);
                // Only non-avatar stages cache the SkeletonGraphic, so SetStageFinishSpine returns
                // early for avatar stages.
                if (!isAvatar) _stageFinishSpines[stageIndex] = finishTr.GetComponent<Spine.Unity.SkeletonGraphic>();
            }

            // Avatar stages use the small check mark and the others the normal one.
            Transform checkTr = rewardBtn.transform.Find(isAvatar ? NODE_IMG_CHECK_SMALL : NODE_IMG_CHECK);
            if (checkTr != null) _stageChecks[stageIndex] = checkTr.gameObject;

            Transform shadeTr = rewardBtn.transform.Find(NODE_IMG_SHADE);
            if (shadeTr != null) _stageShades[stageIndex] = shadeTr.gameObject;

            Transform textTr = rewardBtn.transform.Find($"txt_Period{stageIndex + 1}");
            if (textTr != null) _txtPeriods[stageIndex] = textTr.GetComponent<Text>();

            SetupStageAvatar(rewardBtn.transform, stageIndex);
        }

        /// <summary>找出第 N 個階段獎勵節點（複製出的節點位於 _rewardArea 下）</summary>
        private GameObject FindStageReward(int stageIndex)
        {
            if (stageIndex < PREFAB_STAGE_REWARD_COUNT)
            {
                return Utilities.Select(RootTransformCache, transform, $"img_Reward{stageIndex + 1}");
            }

            if (_rewardArea == null) return null;
            // Clones are searched for only among _rewardArea's direct children, so they are found
            // only when img_Reward3 sits directly under RewardArea.
            Transform cloneTr = _rewardArea.Find($"img_Reward{stageIndex + 1}");
            return cloneTr != null ? cloneTr.gameObject : null;
        }

        /// <summary>角色階段顯示 AvatarMask 並設定 img_Avatar 圖片；其他階段隱藏 AvatarMask</summary>
        private void SetupStageAvatar(Transform reward, int stageIndex)
        {
            Transform maskTr = reward.Find(NODE_AVATAR_MASK);
            if (maskTr == null) return;
            bool isAvatar = AvatarStages.Contains(stageIndex);
            maskTr.gameObject.SetActive(isAvatar);
            if (!isAvatar) return;

            Transform imgTr = maskTr.Find(NODE_IMG_AVATAR);
            var img = imgTr != null ? imgTr.GetComponent<Image>() : null;
            // Guards against a serialized array shorter than STAGE_COUNT.
            Sprite sprite = stageIndex < _stageAvatarSprites.Length ? _stageAvatarSprites[stageIndex] : null;
            if (img != null && sprite != null) img.sprite = sprite;
        }

        /// <summary>依階段數在 _rewardArea 內均分節點的 anchoredPosition.x</summary>
        private void LayoutStageRewards()
        {
            if (_rewardArea == null) return;
            float width = _rewardArea.rect.width;

            for (int i = 0; i < STAGE_COUNT; i++)
            {
                RectTransform rt = _stageRewardRects[i];
                if (rt == null) continue;

                TiroFrameItemInfo item = _stageItems[i];
                // Nodes with no table data are hidden and not positioned.
                rt.gameObject.SetActive(item != null);

                if (item == null) continue;
                // Spaces the node centres evenly across the area width. A width of 1000 with five
                // stages gives x = -400, -200, 0, 200 and 400.
                rt.anchoredPosition = new Vector2(-width * 0.5f + width * (i + 0.5f) / STAGE_COUNT, rt.anchoredPosition.y);
            }
        }
        #endregion

        #region 進度文字與進度條
        /// <summary>依標題寬度調整標題底條</summary>
        private void FitSloganBar()
        {
            if (_sloganBar == null) return;
            // Uses the title's preferred width, so it must run after txt_Title.text is set, as in
            // ShowCanvas.
            _sloganBar.sizeDelta = new Vector2(txt_Title.preferredWidth + SLOGAN_BAR_PADDING, _sloganBar.sizeDelta.y);
        }

        /// <summary>本地化字串；取不到時依語系回退到中文或英文</summary>
        private static string LocalizedOrFallback(string key, string fallbackZh, string fallbackEn)
        {
            // An empty key skips the lookup. An empty lookup result also falls back, and
            // IsCjkLocale picks the language.
            string localized = string.IsNullOrEmpty(key) ? null : LocalizationMGR.Inst.GetLocalizedString(key);
            if (!string.IsNullOrEmpty(localized)) return localized;
            return LocalizationMGR.IsCjkLocale ? fallbackZh : fallbackEn;
        }

        /// <summary>更新 txt_Desc（已領取 / 總數）與進度條</summary>
        private void RefreshDescText()
        {
            CountAllDays(out int completed, out int total);
            if (txt_Desc != null)
            {
                // Rich text: the claimed count at normal size, then the total in a smaller grey.
                txt_Desc.text = $"{completed}<size=26><color=#87979D> / {total}</color></size>";
            }
            if (_imgBar != null)
            {
                _imgBar.fillAmount = CalcStageBarFill(completed, total);
            }
        }

        /// <summary>進度條 fill：各階段節點之間線性插值</summary>
        private float CalcStageBarFill(int completed, int total)
        {
            // With nothing claimed the bar is empty, and with everything claimed it is full,
            // before any stage interpolation.
            if (total <= 0 || completed <= 0) return 0f;
            if (completed >= total) return 1f;
            float achievedBefore = 0f;
            float arcStart = STAGE_FILL_START;
            for (int i = 0; i < STAGE_COUNT; i++)
            {
                TiroFrameItemInfo item = _stageItems[i];
                if (item == null) continue;
                float achieved = item.achievedQuantity;
                // Stages are checked in index order, and the first threshold at or above completed
                // picks the segment, so thresholds are expected to rise with the index. Null
                // stages are skipped without moving the segment start.
                if (completed <= achieved)
                {
                    // With thresholds 5 and 10 and 7 claimed, stage 0 is passed, so the segment
                    // starts at its knot and t = (7 - 5) / (10 - 5) = 0.4 toward knot 1. Max(1, …)
                    // avoids a division by zero when two thresholds are equal.
                    float t = (completed - achievedBefore) / Mathf.Max(1f, achieved - achievedBefore);
                    return Mathf.Lerp(arcStart, StageFillKnots[i], t);
                }
                achievedBefore = achieved;
                arcStart = StageFillKnots[i];
            }
            // 超過最後一個階段：插值到 1
            return Mathf.Lerp(arcStart, 1f, (completed - achievedBefore) / Mathf.Max(1f, total - achievedBefore));
        }

        /// <summary>更新各階段的門檻文字</summary>
        private void RefreshPeriodTexts()
        {
            for (int i = 0; i < STAGE_COUNT; i++)
            {
                SetPeriodText(_txtPeriods[i], _stageItems[i]);
            }
        }

        private static void SetPeriodText(Text txt, TiroFrameItemInfo item)
        {
            if (txt == null) return;
            if (item == null) { txt.text = "0/0"; return; }
            // Shows only the threshold, not the progress toward it.
            txt.text = $"{item.achievedQuantity}";
        }

        /// <summary>更新各階段節點的 spine 動畫與外觀</summary>
        private void RefreshStageFinishSpines()
        {
            // Counted once and shared by all five nodes.
            CountAllDays(out int completedDayCount, out _);
            for (int i = 0; i < STAGE_COUNT; i++)
            {
                SetStageFinishSpine(i, _stageItems[i], completedDayCount);
                SetStageFrame(i, _stageItems[i], completedDayCount);
            }
            // Cleared after the first pass, so later passes can play the open animation for new
            // claims.
            _isFirstSpineRefresh = false;
        }

        /// <summary>階段節點外觀：可領時發光；已領取顯示勾勾；不可領時顯示遮罩</summary>
        private void SetStageFrame(int stageIndex, TiroFrameItemInfo stageItem, int completedDayCount)
        {
            bool isGeted = stageItem != null && stageItem.isGeted;
            // Claimable means unlocked, unclaimed and at or past the threshold. The shade shows
            // whenever this is false, including after a claim.
            bool isClaimable = stageItem != null && !isGeted && !stageItem.isLock && completedDayCount >= stageItem.achievedQuantity;

            Image frame = _stageFrameImages[stageIndex];
            if (frame != null && _stageFrameSprites[stageIndex] != null)
            {
                bool useGlow = isClaimable && stageIndex >= STAGE_GOLD_FRAME_FROM && _spriteStageGlow != null;
                frame.sprite = useGlow ? _spriteStageGlow : _stageFrameSprites[stageIndex];
                frame.SetNativeSize();
            }
            if (_stageChecks[stageIndex] != null) _stageChecks[stageIndex].SetActive(isGeted);
            if (_stageShades[stageIndex] != null) _stageShades[stageIndex].SetActive(!isClaimable);
        }

        /// <summary>依階段狀態播放 img_X/spine 動畫</summary>
        private void SetStageFinishSpine(int stageIndex, TiroFrameItemInfo stageItem, int completedDayCount)
        {
            if (stageIndex < 0 || stageIndex >= _stageFinishSpines.Length) return;
            Spine.Unity.SkeletonGraphic spine = _stageFinishSpines[stageIndex];
            if (spine == null) return;

            bool isGeted      = stageItem != null && stageItem.isGeted;
            // Does not exclude claimed stages, but the claimed branch is tested first.
            bool isClaimable  = stageItem != null && !stageItem.isLock && completedDayCount >= stageItem.achievedQuantity;
            bool prevGeted    = _stagePrevGeted[stageIndex];

            if (isGeted)
            {
                // 剛開啟畫面或先前已領取：直接 open_loop；剛領取：先播 open 再 open_loop
                if (_isFirstSpineRefresh || prevGeted)
                {
                    PlayStageSpineLoop(spine, ANIM_STAGE_OPEN_LOOP);
                }
                else
                {
                    PlayStageSpineOnceThenLoop(spine, ANIM_STAGE_OPEN, ANIM_STAGE_OPEN_LOOP);
                }
            }
            else if (isClaimable)
            {
                PlayStageSpineLoop(spine, ANIM_STAGE_STANDBY_LOOP);
            }
            else
            {
                PlayStageSpineLoop(spine, ANIM_STAGE_STANDBY);
            }

            // Stored for every stage with a spine, so the next refresh can tell a fresh claim from
            // an old one.
            _stagePrevGeted[stageIndex] = isGeted;
        }

        /// <summary>循環播放動畫；已在播放同一動畫時不重設</summary>
        private static void PlayStageSpineLoop(Spine.Unity.SkeletonGraphic spine, string animName)
        {
            Spine.TrackEntry current = spine.AnimationState.GetCurrent(0);
            // Skips SetAnimation when the track already plays this animation, so repeated
            // refreshes do not restart the loop from its first frame.
            if (current != null && current.Animation != null && current.Animation.Name == animName) return;
            spine.AnimationState.SetAnimation(0, animName, true);
        }

        /// <summary>播放一次 animOnce 後接著循環 animLoop</summary>
        private static void PlayStageSpineOnceThenLoop(Spine.Unity.SkeletonGraphic spine, string animOnce, string animLoop)
        {
            spine.AnimationState.SetAnimation(0, animOnce, false);
            // Queued on the same track with delay 0, so the loop starts as soon as the one-shot
            // ends.
            spine.AnimationState.AddAnimation(0, animLoop, true, 0f);
        }

        /// <summary>
        /// Static because a field initializer runs it; it gives every day an empty list before any
        /// table data is loaded.
        /// </summary>
        private static List<TiroFrameItemInfo>[] CreateDayLists()
        {
            List<TiroFrameItemInfo>[] result = new List<TiroFrameItemInfo>[DAY_COUNT];
            for (int i = 0; i < DAY_COUNT; i++) result[i] = new List<TiroFrameItemInfo>();
            return result;
        }
        #endregion

        #region 其他狀態

        private readonly List<int> _pendingStageClaimIDs = new List<int>(STAGE_COUNT); // 待補領的階段獎勵 ID
        private int _popupStageIndex = -1; // 角色弹窗目前對應的階段索引
        #endregion

        #region 事件回調
        public void OnEventTrigger(TiroEvent events)
        {
            switch (events.Type)
            {
                case TiroEventType.ShowCanvas:
                    ShowCanvas();
                    // Selects a day right away from whatever data is cached. The flag set next
                    // lets the requested progress data move the selection to the current day.
                    SelectDay(FindCurrentDayIndex());
                    _pendingFocusCurrentDay = true;
                    // Requests fresh progress. The UpdateNewbieProgress case below is where
                    // progress data is applied.
                    Singleton<ClientSend>.Inst.MissionNewbieList("");
                    break;

                case TiroEventType.HideCanvas:
                    CloseView();
                    break;

                case TiroEventType.UpdateNewbieProgress:
                    ApplyNewbieListInfo(events.NewbieListInfo);
                    break;

                // A failed claim drops the claim-all follow-up, so stale stage IDs are not sent
                // later.
                case TiroEventType.ClaimFailed:
                    ResetClaimAllPending();
                    break;
            }
        }

        /// <summary>獎勵視窗關閉後送出待補領的階段獎勵</summary>
        public void OnEventTrigger(AwardEvent events)
        {
            // Only Closed matters. During logout the pending stage IDs are thrown away instead of
            // sent.
            if (events.Type != AwardEventType.Closed) return;
            if (BaseServiceEvent.IsLoggingOut || Singleton<CacheData>.Inst.IsLogOut)
            {
                ResetClaimAllPending();
                return;
            }
            SendPendingStageClaim();
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.BackToLobby)
            {
                // Returning to the lobby drops any pending follow-up before hiding the panel.
                ResetClaimAllPending();
                HideCanvas();
            }
        }

        public void OnEventTrigger(BaseServiceEvent events)
        {
            // A logout drops the pending claim-all state.
            if (events.Type == BaseServiceEventType.TriggerLogOut) ResetClaimAllPending();
        }
        #endregion

        #region 列表操作
        /// <summary>設定任務列表內容（未領取在前）</summary>
        public void SetListBank(List<TiroFrameItemInfo> data = null)
        {
            // Null data leaves an empty list. The data is copied into itemInfoList before sorting,
            // so the caller's list keeps its order.
            itemInfoList.Clear();
            if (data != null)
            {
                itemInfoList.AddRange(data);
                SortByCompletion(itemInfoList);
            }

            if (isLoopScrollInitialized)
            {
                loopScrollInitialize.SetListBank(itemInfoList);
                
                LayoutRebuildBatcher.RequestRebuild(DataContent);
            }
        }

        /// <summary>穩定排序：未領取在前、已領取在後</summary>
        private static void SortByCompletion(List<TiroFrameItemInfo> list)
        {
            // Lists of zero or one item are returned untouched, so a lone null item stays. Longer
            // lists drop null items.
            if (list == null || list.Count <= 1) return;
            _sortIncompleteBuffer.Clear();
            _sortCompletedBuffer.Clear();
            for (int i = 0; i < list.Count; i++)
            {
                TiroFrameItemInfo item = list[i];
                if (item == null) continue;
                // Each group keeps its original relative order, so SORT_ORDER order survives among
                // unclaimed and among claimed missions.
                if (item.isGeted) _sortCompletedBuffer.Add(item);
                else _sortIncompleteBuffer.Add(item);
            }
            list.Clear();
            list.AddRange(_sortIncompleteBuffer);
            list.AddRange(_sortCompletedBuffer);
        }
        #endregion

        #region 繼承覆寫

        public override void ShowCanvas()
        {
            // The texts are set before base.ShowCanvas, and FitSloganBar runs right after the
            // title text so the bar width uses it.
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Tiro);
            Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Tiro);

            txt_ClaimAll.text = LocalizationMGR.Inst.GetLocalizedString("122");
            if (txt_ClaimAllOff != null) txt_ClaimAllOff.text = LocalizationMGR.Inst.GetLocalizedString("122");

            txt_Title.text = LocalizationMGR.Inst.GetLocalizedString("5041");
            FitSloganBar();

            _txtMedalLabel.text = LocalizedOrFallback(KEY_MEDAL_LABEL, TXT_MEDAL_LABEL_ZH, TXT_MEDAL_LABEL_EN);

            base.ShowCanvas();
            ApplyLocalizedSprite("img_Title", "7day_titel");
            EnsureLoopScrollInitialized();
            RefreshClaimAllButtonState();
            _isFirstSpineRefresh = true;      // 重新開啟後的第一次 spine 刷新不播領取動畫
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            // Also closes the popup and cancels any figure load still in progress.
            HideCharacterPopup();
            if (isLoopScrollInitialized)
            {
                // Clears only the loop-scroll view. itemInfoList and the day data keep their
                // contents for the next opening.
                loopScrollInitialize.SetListBank(new List<TiroFrameItemInfo>());
                LayoutRebuildBatcher.RequestRebuild(DataContent);
            }
        }

        /// <summary>切換日按鈕紅點顯示</summary>
        public void SetDayRedPoint(int dayIndex, bool isActive)
        {
            // Out-of-range indices are ignored.
            if (dayIndex < 0 || dayIndex >= dayRedPoints.Length)
            {
                return;
            }

            if (dayRedPoints[dayIndex] != null)
            {
                dayRedPoints[dayIndex].SetActive(isActive);
            }
        }
        #endregion

        #region UI 初始化
        /// <summary>
        /// Unity editor callbacks. They fill loopScrollInitialize only while it is still
        /// unassigned.
        /// </summary>
        private void Reset()
        {
            AutoBindReferences();
        }

        private void OnValidate()
        {
            AutoBindReferences();
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();

            // These lookups call GetComponent on the result directly, so each named node must
            // exist under the root.
            txt_ClaimAll = Utilities.Select(RootTransformCache, transform, "txt_ClaimAll").GetComponent<Text>();
            txt_ClaimAllOff = Utilities.Select(RootTransformCache, transform, "img_claim_all_txt").GetComponent<Text>();
            DataContent = Utilities.Select(RootTransformCache, transform, "Content").GetComponent<RectTransform>();
            btn_ClaimAll = Utilities.Select(RootTransformCache, transform, "btn_ClaimAll").GetComponent<Button>();
            btn_GetOff = Utilities.Select(RootTransformCache, transform, "btn_GetOff");
            _imgBar = Utilities.Select(RootTransformCache, transform, "img_bar").GetComponent<Image>();
            _rewardArea = Utilities.Select(RootTransformCache, transform, "RewardArea").GetComponent<RectTransform>();
            _dayScroll = Utilities.Select(RootTransformCache, transform, "DayScroll").GetComponent<ScrollRect>();
            txt_Title = Utilities.Select(RootTransformCache, transform, "txt_Title").GetComponent<Text>();
            _sloganBar = Utilities.Select(RootTransformCache, transform, "img_bk").GetComponent<RectTransform>();
            txt_Desc = Utilities.Select(RootTransformCache, transform, "txt_Desc").GetComponent<Text>();
            _txtMedalLabel = Utilities.Select(RootTransformCache, transform, "txt_MedalLabel").GetComponent<Text>();
            _txtDayTitle = Utilities.Select(RootTransformCache, transform, "txt_DayTitle").GetComponent<Text>();
            _txtDayProgress = Utilities.Select(RootTransformCache, transform, "txt_DayProgress").GetComponent<Text>();
            InitCharacterPopupUI();

            // Cloning here makes the extra nodes exist before the registration loops look them up
            // by name.
            CloneExtraDayButtons();   // btn_Day8~14
            CloneExtraStageRewards(); // img_Reward4/5

            AutoBindReferences();

            // ShowCanvas calls this too; the flag makes later calls do nothing.
            EnsureLoopScrollInitialized();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            GameObject objectButtonClose = Utilities.Select(RootTransformCache, transform, "btn_CloseView");
            objectButtonClose.AddComponent<ClickEventWithSound>().OnClickCall = CloseView;

            ((RectTransform)btn_ClaimAll.transform).gameObject.AddComponent<ClickEventWithSound>().OnClickCall = GetAllReward;

            // 階段獎勵節點
            for (int i = 0; i < STAGE_COUNT; i++) RegisterRewardButton(i);

            // 日按鈕
            for (int d = 0; d < DAY_COUNT; d++) RegisterDayButton(d);

            // Registered after the day and stage buttons. It uses the popup nodes cached by
            // InitCharacterPopupUI.
            RegisterCharacterPopupClick();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();

            EventMGR.Subscribe<TiroEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<AwardEvent>(this);
            EventMGR.Subscribe<BaseServiceEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();

            EventMGR.UnSubscribe<TiroEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<AwardEvent>(this);
            EventMGR.UnSubscribe<BaseServiceEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // Builds the table data, then hides the canvas, which also resets the popup and clears
            // the loop scroll.
            PopulateFromMissionsTable();
            HideCanvas();
        }

        /// <summary>初始化 LoopScroll（僅一次）</summary>
        private void EnsureLoopScrollInitialized()
        {
            // When the reference is absent it logs and leaves the flag false, so a later call
            // tries again.
            if (isLoopScrollInitialized) return;

            if (loopScrollInitialize == null)
            {
                UnityEngine.Debug.LogError("[CanvasTiroFrame] 找不到 TiroFrameLoopScrollInitialize");
                return;
            }

            loopScrollInitialize.Initialize();
            loopScrollInitialize.RegisterEvent(OnLoopScrollItemClick);
            isLoopScrollInitialized = true;
        }

        private void AutoBindReferences()
        {
            // Keeps an existing assignment, such as one set in the Inspector.
            if (loopScrollInitialize != null) return;

            loopScrollInitialize = GetComponentInChildren<TiroFrameLoopScrollInitialize>(true);
        }

        private void OnLoopScrollItemClick(TiroFrameItemInfo item, Transform itemTransform)
        {
            OnRewardButtonClick(item);
        }

        private void CloseView()
        {
            // Hands control back to the lobby and records the position before hiding this panel.
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby);
            Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Lobby);
            HideCanvas();
        }
        #endregion

        /// <summary>
        /// Holds a popup's text keys, fallback strings, Spine key and figure choice. Both instances
        /// are static and are read through CurrentPopupConfig.
        /// </summary>
        private struct CharacterPopupConfig
        {
            public string TitleKey;
            public string TitleZh;
            public string TitleEn;
            public string NameKey;
            public string OutfitKey;
            public string GrantKey;
            public string GrantZh;
            public string GrantEn;
            public string ClaimKey;
            public string ClaimZh;
            public string ClaimEn;
            public string SpineKey;
            public bool IsSkin;
        }
    }
}
