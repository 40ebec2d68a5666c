/*
 * Runs a step-by-step tutorial over the ether workshop. Each step is an integer key that picks the
 * localized prompt text, which tip highlight appears and what a click does. OnClickAdvance usually
 * moves to key+1, and ApplyKeyDisplay redraws the guide and saves the key through
 * UserEditorHandler so a reconnect can resume from it. Starting or restoring first opens the gacha
 * screen and waits, with a 30 second timeout, for the workshop's ShowCanvas event. The
 * decomposition and gold exchange sub-steps fire workshop events, then wait for an award-closed or
 * failure event, retrying once before skipping ahead. Version-stamped async loops move each
 * visible tip highlight onto its live UI target every frame.
 */
namespace Utility
{

using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Lobby;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;

public class CanvasEsterGuide : BaseUIController, IEventListener<CavLoadingEvent>, IEventListener<EtherWorkshopEvent>,
    IEventListener<AwardEvent>, IEventListener<LobbyEvent>, IEventListener<BaseService.BaseServiceEvent>
{
    /// <summary>
    /// Keys 8307 to 8318 form the main run of steps. Each key is also the localization id of its
    /// prompt, because ApplyKeyDisplay looks the text up by key.ToString().
    /// </summary>
    private const int StartKey = 8307;
    private const int EndKey = 8318;
    /// <summary>
    /// A saved 0 marks the guide finished, and the ShowCanvas handler treats -1 as never started.
    /// Neither value is in the in-progress set, so TryRestore ignores both.
    /// </summary>
    private const int EsterGuideDone = 0;

    // 獎勵提示 key；斷線重連時改由 8309 還原（RestoreToKey）
    private const int RewardKey = 8308;

    // 分解與兌換步驟
    private const int DecompositionSkillID = 100102;
    /// <summary>
    /// Skill 100102 of character 100001 is the fixed decomposition target. The same pair forms the
    /// "100102-100001" string used as the reward TargetID and for the SkillCurrency item lookup.
    /// </summary>
    private const int DecompositionCharacterID = 100001;
    /// <summary>
    /// RestoreDecompositionState rebuilds workshop state after a reconnect for these three keys
    /// only.
    /// </summary>
    private const int DecompositionRestoreKey = 8310;
    private const int DecompositionCountRestoreKey = 8311;
    private const int DecompositionSelectedRestoreKey = 8312;
    private const int DecompositionCount = 10;
    private const int AfterDecomposeKey = 8313;
    /// <summary>
    /// The step reached after 8313 instead of 8314. It is numerically above EndKey, so it is left
    /// through OnClickTip10 and never through OnClickAdvance, which treats any key at or above 8318
    /// as the end.
    /// </summary>
    private const int Guide8356Key = 8356;
    /// <summary>
    /// This key is only ever saved, never displayed. TipIndexForKey has no tip for it, and
    /// RestoreWarningStep rebuilds its screen.
    /// </summary>
    private const int DecompositionWarningStepKey = 83125;
    private const int ShowSkillExchangeKey = 8314;
    private const int ShowGoldExchangeKey = 8316;
    /// <summary>
    /// Like the warning key, this is only saved. RestoreGoldExchangeStep rebuilds the
    /// confirm-button step from it.
    /// </summary>
    private const int GoldExchangeConfirmStepKey = 83175;

    // 提示框 y 座標
    private const float TipFramePosYLower = -820f;

    // 畫布排序
    private const int CanvasOrderDefault = 1001;
    /// <summary>
    /// Used only while key 8308 is shown, so the reward tip draws above the item popup it points
    /// at.
    /// </summary>
    private const int CanvasOrderReward = 5002;

    /// <summary>
    /// Index i holds the objects named Tip{i+1} and TipFrame{i+1}. Handler names and TipIndexForKey
    /// use the 1-based number, while the arrays use the 0-based index.
    /// </summary>
    private readonly GameObject[] _tips = new GameObject[TipCount];
    private readonly GameObject[] _tipFrames = new GameObject[TipCount];
    private GameObject _tipBtnList;
    private GameObject _btnTouch;
    private GameObject _btnSkip;

    /// <summary>
    /// There are ten tip slots. Every per-tip array has this length, and TipIndexForKey returns 1
    /// to 10 or 0.
    /// </summary>
    private const int TipCount = 10;
    /// <summary>
    /// Tip4 (index 3) supplies the Spine rotation, position, animation and size baselines that
    /// ApplyRectFrameStyle copies onto the tab tips.
    /// </summary>
    private const int RectFrameTemplateIndex = 3;
    /// <summary>
    /// Seconds of unscaled time that ShowRewardTipWhenPopupReady waits for the item popup's confirm
    /// button before it shows the tip anyway.
    /// </summary>
    private const float RewardTipWaitTimeout = 5f;
    /// <summary>
    /// Filled by FindTipTarget for index 7. A value of 0 makes FindGoldCell return null and makes
    /// IsTipTargetValid reject any cached cell.
    /// </summary>
    private int _guideGoldExchangeID; // 目標兌換項 ID，尋找提示目標時取得
    /// <summary>
    /// Starts true, so a TryRestore before the first HideLoop loading event defers the restore
    /// instead of running it under the loading screen.
    /// </summary>
    private bool _loadingShowing = true;

    private Text _txtContent;
    private Text _txtTitle;
    private GameObject _tipObj;
    private RectTransform _tipFrame;
    private Canvas _canvas;
    /// <summary>
    /// The current step key. ApplyKeyDisplay sets it, and the two sub-step restores also set it
    /// directly without saving it.
    /// </summary>
    private int _contentKey;
    /// <summary>
    /// True between ShowCanvas and HideCanvas. The async loops and delayed rollbacks check it so
    /// they stop once the guide closes.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Set when TryRestore runs while loading is shown. The HideLoop event consumes it.
    /// </summary>
    private bool _pendingRestore;

    // 工坊尚未開啟：記下要呈現的 key，等工坊就緒後再呈現
    private int _pendingEtherKey;

    // 等工坊開啟的逾時保護：事件遺失時自動放棄等待
    private const float PendingEtherTimeout = 30f;
    /// <summary>
    /// Bumped whenever a wait starts, completes or is cancelled, so an older timeout task sees a
    /// mismatch and does nothing.
    /// </summary>
    private int _pendingEtherVersion;

    // 引導送出獎勵後、待確認的旗標
    private bool _rewardConfirmPending;

    // 分解子步驟：等警告確認 / 等獎勵結果
    private bool _decomposeWarningStep;
    /// <summary>
    /// Each await flag is set just before its transaction event fires. The award-closed, skip and
    /// failure paths clear it, and the failure handlers ignore events while it is unset.
    /// </summary>
    private bool _awaitDecomposeAward;

    // 金幣兌換子步驟
    private bool _goldExchangeConfirmStep;
    /// <summary>
    /// These follow the same set-then-await pattern as the decomposition flags.
    /// </summary>
    private bool _awaitGoldExchangeAward;

    /// <summary>
    /// With a limit of 1, the first failure retries because a count of 1 is not above 1. The second
    /// failure skips the sub-step because a count of 2 is.
    /// </summary>
    private const int GuideTxMaxRetry = 1; // 引導交易失敗重試上限
    private int _decomposeFailCount;
    private int _goldExchangeFailCount;
    /// <summary>
    /// HideCanvas bumps this, so a RollbackDelayed already waiting a frame sees a different version
    /// and does not restore.
    /// </summary>
    private int _rollbackVersion;
    /// <summary>
    /// Every new tracking loop or reward wait takes a fresh value. Older loops see the mismatch at
    /// their next check and exit, so only the latest one keeps aligning.
    /// </summary>
    private int _tipTrackVersion;

    // 提示框定位：btn_Tip 與 FrameAni 每幀對齊目標，尺寸依目標加上留白
    private readonly RectTransform[] _tipBtns = new RectTransform[TipCount];
    /// <summary>
    /// Per-tip alignment cache filled once in CacheTipAlignNodes. It holds the btn_Tip rect, the
    /// FrameAni rect, its Spine graphic transform, their base size and scale, and the FrameAni
    /// offset from btn_Tip.
    /// </summary>
    private readonly RectTransform[] _tipFrameAnis = new RectTransform[TipCount];
    private readonly Transform[] _tipFrameSpines = new Transform[TipCount];
    private readonly Vector2[] _tipBtnBaseSizes = new Vector2[TipCount];
    private readonly Vector3[] _tipFrameSpineBaseScales = new Vector3[TipCount];
    private readonly Vector2[] _tipFrameOffsets = new Vector2[TipCount];
    /// <summary>
    /// The last target found for each tip, reused while IsTipTargetValid accepts it.
    /// </summary>
    private readonly RectTransform[] _tipTargets = new RectTransform[TipCount];
    /// <summary>
    /// Added to the target size when fitting a frame, so the highlight extends beyond the target on
    /// both axes.
    /// </summary>
    private static readonly Vector2 TipFitPadding = new Vector2(24f, 24f);

    // 工坊內頁籤提示（GoldTag 6 / SkillTag 9）：框只在垂直方向留白。金幣頁籤的框往左偏一點。
    private static readonly int[] TabTipIndexes = { 6, 9 };
    /// <summary>
    /// Zero horizontal padding keeps the tab frames at the tab's width while still growing them
    /// vertically.
    /// </summary>
    private static readonly Vector2 TabTipFitPadding = new Vector2(0f, 24f);
    private const float GoldTabTipShiftX = -12f;

    // Tip2（技能）的框使用的固定尺寸
    private static readonly Vector2 GoldCellSize = new Vector2(280f, 410f);
    // 目標兌換項 GoldCell 的提示索引
    private const int GoldCellTipIndex = 7;

    // 工坊 / 彈窗內的固定節點名稱
    private const string GetItemConfirmNode = "btn_Confirm";
    /// <summary>
    /// Child node names that FindRect and FindWorkshopRect look up under each canvas.
    /// </summary>
    private const string PopupOkNode = "btn_OK";
    private const string DecompositionAmountNode = "img_shop_amount_frame";
    private const string SkillDecompositionNode = "btn_SkillDecomposition";
    private const string SkillTagNode = "btn_SkillTag";
    private const string GoldTagNode = "btn_GoldTag";

    /// <summary>
    /// Starts a fresh run. The guide canvas only appears after the workshop reports ShowCanvas and
    /// the pending key 8307 is consumed.
    /// </summary>
    public void ShowFromStart()
    {
        BeginOpenGachaEther(StartKey);
    }

    public void TryRestore()
    {
        // Does nothing while the guide runs or a workshop open is pending, so duplicate calls
        // cannot start a second wait.
        if (_running || _pendingEtherKey > 0) return;
        var key = Singleton<UserEditorHandler>.Inst.EsterGuideStatePoint;
        // The never-started (-1) and done (0) states stop here.
        if (!IsInProgressKey(key)) return;
        if (!_loadingShowing)
        {
            RestoreToKey(key);
        }
        else
        {
            // Deferred until the loading loop hides. The saved key is read again at that point,
            // not captured now.
            _pendingRestore = true;
        }
    }

    public static bool IsInProgress => IsInProgressKey(Singleton<UserEditorHandler>.Inst.EsterGuideStatePoint);

    private static bool IsInProgressKey(int key)
    {
        // For example, 8312, 83125 and 8356 count as in progress, while 8319 and 8355 do not.
        return (key >= StartKey && key <= EndKey)
               || key == DecompositionWarningStepKey
               || key == GoldExchangeConfirmStepKey
               || key == Guide8356Key;
    }

    /// <summary>
    /// Tracks the loading overlay so that a restore never starts while it is up.
    /// </summary>
    public void OnEventTrigger(CavLoadingEvent events)
    {
        switch (events.Type)
        {
            case CavLoadingEventType.ShowLoop:
                _loadingShowing = true;
                break;
            case CavLoadingEventType.HideLoop:
                _loadingShowing = false;
                if (_pendingRestore)
                {
                    _pendingRestore = false;
                    // Reads the saved key again at this moment, so any change made during loading
                    // is honoured.
                    RestoreToKey(Singleton<UserEditorHandler>.Inst.EsterGuideStatePoint);
                }

                break;
        }
    }

    public override void ShowCanvas()
    {
        base.ShowCanvas();
        _running = true;
        // The skip button is hidden every time the guide opens.
        if (_btnSkip != null) _btnSkip.SetActive(false);
        SetTipObjVisible(true);
        GuideNodeUtility.ApplyTipTitle(_txtTitle);
        // Draws the start step without saving it. Callers that need a key saved apply it again
        // afterwards, as the workshop ShowCanvas handler does.
        ApplyKeyDisplay(StartKey, false);
    }

    /// <summary>
    /// Clears every sub-step flag and failure count so the next run starts clean. Bumping
    /// _rollbackVersion cancels a delayed rollback already waiting, and CancelPendingEther releases
    /// any outstanding workshop wait.
    /// </summary>
    public override void HideCanvas()
    {
        base.HideCanvas();
        _running = false;
        _decomposeWarningStep = false;
        _awaitDecomposeAward = false;
        _goldExchangeConfirmStep = false;
        _awaitGoldExchangeAward = false;
        _decomposeFailCount = 0; 
        _goldExchangeFailCount = 0; 
        _rollbackVersion++;
        CancelPendingEther("引導關閉(完成/登出/踢出)");
    }

    protected override void InitializeUI()
    {
        base.InitializeUI();
        // Nodes are looked up by name. Any of them can be null, and later code checks each one
        // before use.
        _tipBtnList = Utilities.Select(RootTransformCache, transform, "TipBtnList");

        for (int i = 0; i < TipCount; i++)
        {
            _tips[i] = Utilities.Select(RootTransformCache, transform, $"Tip{i + 1}");
            _tipFrames[i] = Utilities.Select(RootTransformCache, transform, $"TipFrame{i + 1}");
        }

        _btnTouch = Utilities.Select(RootTransformCache, transform, "btn_touch");
        _btnSkip = Utilities.Select(RootTransformCache, transform, "btn_skip");
        var txtContentObj = Utilities.Select(RootTransformCache, transform, "txt_Content");
        _txtContent = txtContentObj != null ? txtContentObj.GetComponent<Text>() : null;
        _tipObj = Utilities.Select(RootTransformCache, transform, "TipObj");
        var tipFrameObj = Utilities.Select(RootTransformCache, transform, "TipFrame");
        _tipFrame = tipFrameObj != null ? tipFrameObj.GetComponent<RectTransform>() : null;
        _txtTitle = GuideNodeUtility.FindTipTitle(tipFrameObj, gameObject);
        _canvas = GetComponent<Canvas>();
        // Must run after _tips and _tipFrames are filled, since it searches inside them.
        CacheTipAlignNodes();
    }

    /// <summary>
    /// Snapshots each tip's scene layout, then rewrites the baselines for the tab tips and for
    /// Tip2. The first loop must finish first, so that template index 3 and Tip8 (index 7) are
    /// captured before their values are copied. The FrameAni offset stored here is re-added in
    /// AlignTip, so the frame keeps its scene distance from btn_Tip after both move onto the
    /// target.
    /// </summary>
    private void CacheTipAlignNodes()
    {
        for (int i = 0; i < TipCount; i++)
        {
            var btnTip = GuideNodeUtility.FindChildByName(_tips[i], "btn_Tip");
            _tipBtns[i] = btnTip != null ? btnTip.GetComponent<RectTransform>() : null;
            _tipFrameAnis[i] = FindFrameAni(_tipFrames[i]);
            var graphic = _tipFrameAnis[i] != null ? _tipFrameAnis[i].GetComponentInChildren<SkeletonGraphic>(true) : null;
            _tipFrameSpines[i] = graphic != null ? graphic.transform : null;
            if (_tipBtns[i] != null) _tipBtnBaseSizes[i] = _tipBtns[i].sizeDelta;
            if (_tipFrameSpines[i] != null) _tipFrameSpineBaseScales[i] = _tipFrameSpines[i].localScale;
            // FrameAni 相對 btn_Tip 的間距：快照場景預設值
            if (_tipBtns[i] != null && _tipFrameAnis[i] != null)
                _tipFrameOffsets[i] = _tipFrameAnis[i].anchoredPosition - _tipBtns[i].anchoredPosition;
        }

        // 頁籤提示套用與模板框一致的 Spine 旋轉、位置與動畫
        for (int i = 0; i < TabTipIndexes.Length; i++)
            ApplyRectFrameStyle(TabTipIndexes[i]);

        // Tip2 的框改用 Tip8 的尺寸、縮放與間距基準
        _tipBtnBaseSizes[1] = _tipBtnBaseSizes[7];
        // Copied after the loop, so Tip8's scale and offset baselines are already captured.
        _tipFrameSpineBaseScales[1] = _tipFrameSpineBaseScales[7];
        _tipFrameOffsets[1] = _tipFrameOffsets[7];
    }

    /// <summary>
    /// 把指定提示框的 Spine 旋轉、位置、起始動畫與尺寸基準換成模板框（索引 3）的設定。
    /// </summary>
    private void ApplyRectFrameStyle(int index)
    {
        const int templateIndex = RectFrameTemplateIndex;
        var frame = _tipFrameSpines[index];
        var template = _tipFrameSpines[templateIndex];
        // Leaves the frame as it is when either Spine graphic is missing.
        if (frame == null || template == null)
            return;

        frame.localRotation = template.localRotation;
        frame.localPosition = template.localPosition;
        _tipBtnBaseSizes[index] = _tipBtnBaseSizes[templateIndex];
        _tipFrameSpineBaseScales[index] = _tipFrameSpineBaseScales[templateIndex];
        _tipFrameOffsets[index] = _tipFrameOffsets[templateIndex];

        var frameGraphic = frame.GetComponent<SkeletonGraphic>();
        var templateGraphic = template.GetComponent<SkeletonGraphic>();
        // The animation is only replaced when it differs, so a frame that already matches keeps
        // playing uninterrupted.
        if (frameGraphic == null || templateGraphic == null || frameGraphic.startingAnimation == templateGraphic.startingAnimation)
            return;

        frameGraphic.startingAnimation = templateGraphic.startingAnimation;
        // AnimationState can be null before the graphic initializes. In that case only
        // startingAnimation is changed.
        if (frameGraphic.AnimationState != null)
            frameGraphic.AnimationState.SetAnimation(0, frameGraphic.startingAnimation, frameGraphic.startingLoop);
    }

    /// <summary>框組內名稱以 FrameAni 開頭的子節點。</summary>
    private static RectTransform FindFrameAni(GameObject tipFrame)
    {
        if (tipFrame == null) return null;
        var t = tipFrame.transform;
        for (int i = 0; i < t.childCount; i++)
        {
            var child = t.GetChild(i);
            // Returns the first direct child whose name begins with FrameAni. Deeper descendants
            // are not searched, and a child without a RectTransform yields null.
            if (child.name.StartsWith("FrameAni")) return child as RectTransform;
        }

        return null;
    }

    /// <summary>
    /// TipObj（提示板）的顯示與否；不影響流程狀態 _contentKey。
    /// </summary>
    private void SetTipObjVisible(bool visible)
    {
        if (_tipObj != null) _tipObj.SetActive(visible);
    }

    // 提示板的垂直位置
    private void ApplyTipFramePosY()
    {
        if (_tipFrame == null) return;
        var p = _tipFrame.anchoredPosition;
        // Every step uses the same lower y of -820. Only y changes, and x is kept as it is.
        p.y = TipFramePosYLower;
        _tipFrame.anchoredPosition = p;
    }

    protected override void InitializeUIClickEvent()
    {
        base.InitializeUIClickEvent();
        // 空白點擊推進
        CanvasGuide.BindGuideClick(_btnTouch, OnClickAdvance);
        CanvasGuide.BindGuideClick(_btnSkip, OnClickSkip);
        WireTipButton(_tips[0], OnClickTip1);   // 獎勵確認
        WireTipButton(_tips[1], OnClickTip2);   // 點擊技能 → 開分解面板
        WireTipButton(_tips[2], OnClickTip3);   // 選取數量
        WireTipButton(_tips[3], OnClickTip4);   // 分解面板確認
        WireTipButton(_tips[4], OnClickTip5);   // 技能分解確認
        WireTipButton(_tips[5], OnClickTip6);   // 技能分解警告 · 確認
        // Tip7 only advances. Moving from 8315 to 8316 is what switches the workshop to the gold
        // tab.
        WireTipButton(_tips[6], OnClickAdvance);    // 金幣頁籤 · 下一步
        WireTipButton(_tips[7], OnClickTip8);   // 兌換項
        WireTipButton(_tips[8], OnClickTip9);   // 兌換確認
        WireTipButton(_tips[9], OnClickTip10);  // 技能頁籤
    }

    protected override void RegisterEvent()
    {
        base.RegisterEvent();
        // Each subscription here has a matching UnSubscribe in UnregisterEvent.
        EventMGR.Subscribe<CavLoadingEvent>(this);
        EventMGR.Subscribe<EtherWorkshopEvent>(this);
        EventMGR.Subscribe<AwardEvent>(this);
        // 換場景 → 關閉引導
        EventMGR.Subscribe<LobbyEvent>(this);
        // 登出 / 踢回登入頁 → 關閉引導
        EventMGR.Subscribe<BaseService.BaseServiceEvent>(this);
    }

    protected override void UnregisterEvent()
    {
        base.UnregisterEvent();
        EventMGR.UnSubscribe<CavLoadingEvent>(this);
        EventMGR.UnSubscribe<EtherWorkshopEvent>(this);
        EventMGR.UnSubscribe<AwardEvent>(this);
        EventMGR.UnSubscribe<LobbyEvent>(this);
        EventMGR.UnSubscribe<BaseService.BaseServiceEvent>(this);
    }

    // 開始換場景前關閉引導
    public void OnEventTrigger(LobbyEvent events)
    {
        // Tips are closed first, which bumps the tracking version so alignment loops stop before
        // the canvas hides.
        if (events.Type == LobbyEventType.BeginChangeScene)
        {
            CloseAllTips();
            HideCanvas();
        }
    }

    // 登出 / 踢回登入頁時關閉引導
    public void OnEventTrigger(BaseService.BaseServiceEvent events)
    {
        // Logging out takes the same close path as a scene change. The saved key is left
        // untouched, so a later TryRestore can resume.
        if (events.Type == BaseService.BaseServiceEventType.TriggerLogOut)
        {
            CloseAllTips();
            HideCanvas();
        }
    }

    private void CloseAllTips()
    {
        // Bumped before hiding, so running alignment loops and reward waits exit at their next
        // check.
        _tipTrackVersion++;
        for (int i = 0; i < TipCount; i++)
        {
            GuideNodeUtility.SetTip(_tips[i], _tipFrames[i], false);
        }

        if (_tipBtnList != null) _tipBtnList.SetActive(false);
    }


    public void OnEventTrigger(AwardEvent events)
    {
        switch (events.Type)
        {
            case AwardEventType.Closed:
                OnAwardShowEnded();
                break;
        }
    }

    /// <summary>
    /// Shared by the AwardEvent Closed and RewardShowSkipped events. With neither await flag set,
    /// the call does nothing, so awards unrelated to the guide pass through.
    /// </summary>
    private void OnAwardShowEnded()
    {
        if (_awaitDecomposeAward)
        {
            _awaitDecomposeAward = false;
            _decomposeFailCount = 0;
            SetTipObjVisible(true);
            ApplyKeyDisplay(AfterDecomposeKey);
        }
        else if (_awaitGoldExchangeAward)
        {
            _awaitGoldExchangeAward = false;
            _goldExchangeFailCount = 0;
            GuideNodeUtility.SetTip(_tips[8], _tipFrames[8], false);
            SetTipObjVisible(true);
            // Key 8318 has no tip, so btn_touch shows and the next blank click reaches Finish.
            ApplyKeyDisplay(EndKey);
        }
    }

    protected override void InitializeData()
    {
        base.InitializeData();
        // Starts hidden with all state reset. The canvas appears only through ShowCanvas.
        HideCanvas();
    }

    // 推進到下一個 key；最後一步則完成引導
    private void OnClickAdvance()
    {
        // For example, a click at 8318 finishes the guide. Key 8356 would also finish here, but
        // that step hides btn_touch and routes through Tip10 instead.
        if (_contentKey >= EndKey)
        {
            Finish();
            return;
        }

        // For example, 8313 goes to 8356 and 8315 goes to 8316.
        var next = _contentKey == AfterDecomposeKey ? Guide8356Key : _contentKey + 1;
        // The key is saved before SendGuideReward runs. A reconnect that finds 8308 saved
        // therefore resumes at 8309 through RestoreToKey.
        ApplyKeyDisplay(next);

        if (next == RewardKey)
        {
            SendGuideReward();
        }

        // 進兌換教學：切到技能頁籤
        if (next == ShowSkillExchangeKey)
        {
            ShowSkillExchange();
        }

        // 切到金幣頁籤
        if (next == ShowGoldExchangeKey)
        {
            ShowGoldExchange();
        }
    }

    private static void ShowSkillExchange()
    {
        EtherWorkshopEvent.Trigger(EtherWorkshopEventType.ShowSkillExchangeView);
    }

    private static void ShowGoldExchange()
    {
        EtherWorkshopEvent.Trigger(EtherWorkshopEventType.ShowGoldExchangeView);
    }

    // Tip10（8356 技能頁籤）
    private void OnClickTip10()
    {
        // Jumps from 8356 back to 8314, then switches the workshop to the skill tab.
        ApplyKeyDisplay(ShowSkillExchangeKey);
        ShowSkillExchange();
    }

    // Tip1（獎勵提示 8308）：關閉道具獲得面板的引導後推進
    private void OnClickTip1()
    {
        // The call is null-conditional, so the step still advances when no CanvasItem service is
        // registered.
        MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasItem>()?.GuideClose();
        OnClickAdvance();
    }

    // Tip2 · 點擊技能 → 開技能分解面板
    private void OnClickTip2()
    {
        OpenDecompositionPanel();
        OnClickAdvance();
    }

    // Tip3 · 選取數量
    private void OnClickTip3()
    {
        // Requests the fixed count of 10 from the decomposition panel.
        EtherWorkshopEvent.Trigger(EtherWorkshopEventType.DecompositionSetCount, 0L, 0, 0, null, DecompositionCount);
        OnClickAdvance();
    }

    // Tip4 · 點擊確認
    private void OnClickTip4()
    {
        EtherWorkshopEvent.Trigger(EtherWorkshopEventType.DecompositionConfirm);
        OnClickAdvance();
    }

    // Tip5 · 技能分解確認：送出後把引導切到警告面板的確認鈕（Tip6）
    private void OnClickTip5()
    {
        EtherWorkshopEvent.Trigger(EtherWorkshopEventType.SkillDecompositionConfirm);
        // Marks the next Tip6 click as the warning confirmation rather than a plain advance.
        _decomposeWarningStep = true;

        GuideNodeUtility.SetTip(_tips[4], _tipFrames[4], false);
        if (_tipBtnList != null) _tipBtnList.SetActive(true);
        GuideNodeUtility.SetTip(_tips[5], _tipFrames[5], true);
        // Tracks Tip6 while _contentKey stays 8312. Only the saved key moves on, to 83125.
        StartTipTracking(5);
        SetTipObjVisible(false);
        // 斷線重連時從警告步驟還原

        Utility.Singleton.Singleton<UserEditorHandler>.Inst.SetEsterGuideStatePoint(DecompositionWarningStepKey);
    }

    // Tip6 · 警告確認：送出分解並等獎勵結果；非警告步驟時一般推進
    private void OnClickTip6()
    {
        // Outside the warning sub-step, with the flag cleared, Tip6 simply advances.
        if (_decomposeWarningStep)
        {
            _decomposeWarningStep = false;
            // Set before the event fires, so a handler reacting to the confirmation already sees
            // the guide waiting for the award.
            _awaitDecomposeAward = true;
            EtherWorkshopEvent.Trigger(EtherWorkshopEventType.DecompositionWarningConfirm);

            // 進度先落在 8313，獎勵面板關閉後 ApplyKeyDisplay 再寫一次
            Utility.Singleton.Singleton<UserEditorHandler>.Inst.SetEsterGuideStatePoint(AfterDecomposeKey);
            // No tip is shown until the award closes or the decomposition fails.
            GuideNodeUtility.SetTip(_tips[5], _tipFrames[5], false);
            if (_tipBtnList != null) _tipBtnList.SetActive(false);
            return;
        }

        OnClickAdvance();
    }

    // Tip8 · 兌換項 → 開兌換頁，引導切到兌換確認鈕（Tip9）
    private void OnClickTip8()
    {
        // If the workshop service is missing or cannot open its exchange page, the gold sub-step
        // is skipped straight to 8318.
        if (!TryOpenGuideGoldExchange())
        {
            SkipGoldExchange("Tip8 開兌換頁失敗");
            return;
        }

        _goldExchangeConfirmStep = true;
        GuideNodeUtility.SetTip(_tips[7], _tipFrames[7], false);
        if (_tipBtnList != null) _tipBtnList.SetActive(true);
        GuideNodeUtility.SetTip(_tips[8], _tipFrames[8], true); // 提示指向確認鈕
        StartTipTracking(8);
        SetTipObjVisible(false);
        // Saved as 83175, while _contentKey stays 8317.
        Utility.Singleton.Singleton<UserEditorHandler>.Inst.SetEsterGuideStatePoint(GoldExchangeConfirmStepKey);
    }

    // Tip9 · 按下確認兌換（進度先落在 8318）
    private void OnClickTip9()
    {
        // Only the confirm sub-step sends the exchange. It still requires the CanvasEtherExchange
        // service with HasGoldExchangeData; otherwise the step skips to 8318 without sending
        // anything.
        if (_goldExchangeConfirmStep)
        {
            _goldExchangeConfirmStep = false;
            // 兌換頁無資料則跳過此子步驟
            if (!(Utility.Singleton.MonoSingleton<Lobby.LobbyServiceLocator>.Inst.TryGetService<CanvasEtherExchange>(out var exchange)
                  && exchange.HasGoldExchangeData))
            {
                SkipGoldExchange("Tip9 兌換頁無資料");
                return;
            }

            _awaitGoldExchangeAward = true;
            EtherWorkshopEvent.Trigger(EtherWorkshopEventType.GoldExchangeConfirm);
            // Saved as 8318 before the result arrives. OnAwardShowEnded later displays 8318, or a
            // failure rolls the saved key back to 83175.
            Utility.Singleton.Singleton<UserEditorHandler>.Inst.SetEsterGuideStatePoint(EndKey);
            GuideNodeUtility.SetTip(_tips[8], _tipFrames[8], false);
            if (_tipBtnList != null) _tipBtnList.SetActive(false);
            return;
        }

        OnClickAdvance();
    }

    // 由工坊開啟引導用的兌換頁
    private static bool TryOpenGuideGoldExchange()
    {
        // Returns false without calling the workshop when the service is not registered.
        return Utility.Singleton.MonoSingleton<Lobby.LobbyServiceLocator>.Inst.TryGetService<CanvasEtherWorkshop>(out var workshop)
               && workshop.TryOpenGuideGoldExchange();
    }

    // 金幣兌換跳過：引導直接接最後一步，不讓流程卡住
    private void SkipGoldExchange(string reason)
    {
        // The log includes _guideGoldExchangeID, which stays 0 if the target cell was never looked
        // up.
        Debug.LogWarning($"[CanvasEsterGuide] 金幣兌換子步驟略過：{reason}，guideGoldExchangeID={_guideGoldExchangeID}，直接接 {EndKey}");
        _goldExchangeConfirmStep = false;
        _awaitGoldExchangeAward = false;
        _goldExchangeFailCount = 0;
        SetTipObjVisible(true);
        // Clears both gold flags and the failure count, then jumps to the final step, which saves
        // 8318.
        ApplyKeyDisplay(EndKey);
    }

    // 分解子步驟跳過：直接接 8313
    private void SkipDecomposition(string reason)
    {
        Debug.LogWarning($"[CanvasEsterGuide] 分解子步驟略過：{reason}，直接接 {AfterDecomposeKey}");
        _decomposeWarningStep = false;
        _awaitDecomposeAward = false;
        _decomposeFailCount = 0;
        SetTipObjVisible(true);
        // Clears the decomposition flags and count, then continues at 8313 as if the award had
        // closed.
        ApplyKeyDisplay(AfterDecomposeKey);
    }

    /// <summary>以固定的教學技能（100102-100001）開啟技能分解面板</summary>
    private static void OpenDecompositionPanel()
    {
        // The skill object is rebuilt on each open, so it reflects the currency and level held at
        // that moment.
        var skill = BuildDecompositionSkill(DecompositionSkillID, DecompositionCharacterID);
        EtherWorkshopEvent.Trigger(EtherWorkshopEventType.DecompositionSkillSelect, 0L, 0, 0, null, 0, skill);
    }

    /// <summary>還原「已選角色與數量」的分解狀態</summary>
    private void ApplyDecompositionSelected()
    {
        // Selects the character now and sets the count three frames later, once the panel has
        // reacted.
        EtherWorkshopEvent.Trigger(EtherWorkshopEventType.DecompositionCharacterSelect, 0L, DecompositionCharacterID);
        // 等面板就緒後再設數量
        ApplyDecompositionSelectCountAsync().Forget();
    }

    private async UniTaskVoid ApplyDecompositionSelectCountAsync()
    {
        // Waits three Update frames so the workshop can apply the character selection first. The
        // wait is cancelled if this component is destroyed.
        await UniTask.DelayFrame(3, PlayerLoopTiming.Update, this.GetCancellationTokenOnDestroy());
        var skill = BuildDecompositionSkill(DecompositionSkillID, DecompositionCharacterID);
        EtherWorkshopEvent.Trigger(EtherWorkshopEventType.DecompositionSkillCount, 0L, DecompositionCharacterID, DecompositionSkillID, null, DecompositionCount, skill);
    }

    // 依技能表與道具持有量組出教學用的技能資料
    private static EtherSkillClass BuildDecompositionSkill(int skillID, int characterID)
    {
        // Currency is the held SkillCurrency amount for "skillID-characterID", cast to int.
        var skill = new EtherSkillClass
        {
            CharacterID = characterID,
            SkillID = skillID,
            SkillClass = Singleton<SkillTable>.Inst.FindDataByID(skillID),
            Currency = (int)Singleton<ItemTool>.Inst.GetItem("SkillCurrency", $"{skillID}-{characterID}")
        };

        // 依技能清單套用技能等級；讀不到就留預設
        var skillListInfo = Utility.Singleton.Singleton<CacheData>.Inst.SkillListInfo;
        // Level keeps its default when SkillListInfo is null or has no match. The inner loop stops
        // at the first matching skill ID, but the outer loop still visits later entries for the
        // same character.
        if (skillListInfo != null)
        {
            foreach (var skillsObj in skillListInfo.Skills)
            {
                if (skillsObj.CharacterID != characterID) continue;
                foreach (var info in skillsObj.Datas)
                {
                    if (info.ID == skillID)
                    {
                        skill.Level = info.Level;
                        break;
                    }
                }
            }
        }

        return skill;
    }

    /// <summary>送出引導獎勵。</summary>
    private void SendGuideReward()
    {
        // Set before the request is sent. ConsumeRewardConfirm returns true once for each request.
        _rewardConfirmPending = true;
        var prizes = new List<GuideAwardInfo>
        {
            new GuideAwardInfo
            {
                PrizeType = "SkillCurrency",
                Amount = 10,
                TargetID = $"{DecompositionSkillID}-{DecompositionCharacterID}"
            }
        };
        // Requests 10 SkillCurrency for the tutorial skill, the same item that
        // BuildDecompositionSkill reads as Currency.
        Singleton<ClientSend>.Inst.GuideRewardget(prizes, "ester");
    }

    /// <summary>是引導送出的獎勵才消費旗標。</summary>
    public bool ConsumeRewardConfirm()
    {
        // Reads and clears the flag in one step, so a second call returns false until the next
        // SendGuideReward.
        var wasPending = _rewardConfirmPending;
        _rewardConfirmPending = false;
        return wasPending;
    }

    // 斷線重連還原：依 key 重開工坊並呈現對應步驟
    private void RestoreToKey(int key)
    {
        // 獎勵 key 退回 8309
        if (key == RewardKey) key = 8309;

        // A saved 8308 becomes 8309, the skill tip that follows. Because only OnClickAdvance sends
        // the reward, a restore never requests it again.
        BeginOpenGachaEther(key);
    }

    /// <summary>開啟抽卡頁 → 等工坊開啟再呈現目標 key</summary>
    private void BeginOpenGachaEther(int showKey)
    {
        // A second call while waiting is dropped even if its key differs, so the first key wins.
        if (_pendingEtherKey > 0) return; // 還在等工坊開啟中

        _pendingEtherKey = showKey;
        var version = ++_pendingEtherVersion;
        // Each StartWaiting is matched by one EndWaiting. Both CancelPendingEther and the
        // ShowCanvas handler send it only after finding and clearing a pending key.
        WaitingEvent.Trigger(WaitingEventType.StartWaiting);
        // The callback fires OpenEtherWorkshop, and the workshop's later ShowCanvas event
        // completes the wait.
        Singleton<UICreationService>.Inst.OpenGacha(
            () => { GachaEvent.Trigger(GachaEventType.OpenEtherWorkshop); }
        );
        PendingEtherTimeoutAsync(version).Forget();
    }

    private async UniTaskVoid PendingEtherTimeoutAsync(int version)
    {
        // The 30 seconds are unscaled, so a zero time scale does not stretch the timeout.
        await UniTask.Delay(System.TimeSpan.FromSeconds(PendingEtherTimeout), ignoreTimeScale: true, cancellationToken: this.GetCancellationTokenOnDestroy());
        // A completed, cancelled or restarted wait has bumped the version, so this stale timer
        // exits.
        if (version != _pendingEtherVersion) return;
        CancelPendingEther("等待工坊開啟逾時");
    }

    private void CancelPendingEther(string reason)
    {
        // Does nothing when no wait is pending, so HideCanvas after a normal close sends no extra
        // EndWaiting.
        if (_pendingEtherKey <= 0) return;
        Debug.LogWarning($"[CanvasEsterGuide] 放棄等待乙太工坊開啟：{reason}，pendingKey={_pendingEtherKey}");
        _pendingEtherKey = 0;
        _pendingEtherVersion++;
        WaitingEvent.Trigger(WaitingEventType.EndWaiting);
    }

    public void OnEventTrigger(EtherWorkshopEvent events)
    {
        switch (events.Type)
        {
            case EtherWorkshopEventType.DecompositionFail:
                OnDecompositionFail();
                break;
            case EtherWorkshopEventType.ExchangeFail:
                OnGoldExchangeFail();
                break;
            case EtherWorkshopEventType.RewardShowSkipped:
                OnAwardShowEnded();
                break;
            case EtherWorkshopEventType.ExchangeListFail:
                CancelPendingEther("兌換清單讀取失敗");
                break;
            case EtherWorkshopEventType.ShowCanvas:
                if (_pendingEtherKey <= 0)
                {
                    // 尚未開始過引導時，首次開啟工坊即啟動引導
                    if (!_running && Singleton<UserEditorHandler>.Inst.EsterGuideStatePoint == -1)
                    {
                        // Key -1 means never started, so the first ordinary workshop open starts
                        // the guide and saves 8307 at once.
                        ShowCanvas();
                        Utility.Singleton.Singleton<UserEditorHandler>.Inst.SetEsterGuideStatePoint(StartKey);
                    }

                    return;
                }

                // Consumes the pending key and invalidates the timeout before any display work
                // runs.
                var key = _pendingEtherKey;
                _pendingEtherKey = 0;
                _pendingEtherVersion++;
                WaitingEvent.Trigger(WaitingEventType.EndWaiting);

                // 斷線重連還原子步驟
                if (key == DecompositionWarningStepKey)
                {
                    // The sub-step keys have no tip in TipIndexForKey, so each takes its own
                    // restore path.
                    RestoreWarningStep();
                    break;
                }

                if (key == GoldExchangeConfirmStepKey)
                {
                    RestoreGoldExchangeStep();
                    break;
                }

                ShowCanvas();
                ApplyKeyDisplay(key);
                // Rebuilds panel state only for 8310 to 8312. Other keys are left as they are.
                RestoreDecompositionState(key);
                // For example, 8314 and 8315 pick the skill tab, and 8316 to 8318 the gold tab.
                // Keys 8307 to 8313 and 8356 pick neither.
                if (key >= ShowSkillExchangeKey && key < ShowGoldExchangeKey)
                {
                    ShowExchangeTabDelayed(false).Forget();
                }
                else if (key >= ShowGoldExchangeKey && key <= EndKey)
                {
                    ShowExchangeTabDelayed(true).Forget();
                }

                break;
        }
    }

    // 分解失敗 → 退回警告步驟重試；超過重試上限則跳過子步驟
    private void OnDecompositionFail()
    {
        // Ignores failures unless the guide is running and awaiting its own decomposition.
        if (!_running || !_awaitDecomposeAward) return;
        _awaitDecomposeAward = false;
        _decomposeFailCount++;
        // On the first failure the count is 1 and the step retries. On the second the count is 2,
        // which is above 1, so the step is skipped.
        if (_decomposeFailCount > GuideTxMaxRetry)
        {
            // The skip is delayed by one frame, like the retry, and is dropped if the guide closes
            // meanwhile.
            RollbackDelayed(() => SkipDecomposition($"分解失敗 {_decomposeFailCount} 次")).Forget();
            return;
        }

        Debug.LogWarning($"[CanvasEsterGuide] 分解失敗({_decomposeFailCount}/{GuideTxMaxRetry})，退回 {DecompositionWarningStepKey} 重試");
        // The warning key is saved before the retry, so a disconnect during it resumes at the
        // warning step.
        Utility.Singleton.Singleton<UserEditorHandler>.Inst.SetEsterGuideStatePoint(DecompositionWarningStepKey);
        RollbackDelayed(RestoreWarningStep).Forget();
    }

    // 金幣兌換失敗 → 刷新兌換清單並退回兌換確認步驟重試；超過重試上限則跳過子步驟
    private void OnGoldExchangeFail()
    {
        if (!_running || !_awaitGoldExchangeAward) return;
        _awaitGoldExchangeAward = false;
        _goldExchangeFailCount++;

        if (_goldExchangeFailCount > GuideTxMaxRetry)
        {
            RollbackDelayed(() => SkipGoldExchange($"兌換失敗 {_goldExchangeFailCount} 次")).Forget();
            return;
        }

        Debug.LogWarning($"[CanvasEsterGuide] 金幣兌換失敗({_goldExchangeFailCount}/{GuideTxMaxRetry})，退回 {GoldExchangeConfirmStepKey} 重試");
        // Asks for a fresh exchange list before the confirm step is shown again.
        Utility.Singleton.Singleton<ClientSend>.Inst.SkilletherExchangelist("Refresh");
        Utility.Singleton.Singleton<UserEditorHandler>.Inst.SetEsterGuideStatePoint(GoldExchangeConfirmStepKey);
        RollbackDelayed(RestoreGoldExchangeStep).Forget();
    }

    // 失敗後的還原延到下一幀；過程中引導被關閉就不還原
    private async UniTaskVoid RollbackDelayed(Action restore)
    {
        // Captures the version before waiting. A HideCanvas during the frame changes it and
        // cancels the restore.
        var version = _rollbackVersion;
        await UniTask.DelayFrame(1, PlayerLoopTiming.Update, this.GetCancellationTokenOnDestroy());
        if (!_running || version != _rollbackVersion) return;
        restore();
    }

    // 進兌換頁後等幾幀再切頁籤
    private async UniTaskVoid ShowExchangeTabDelayed(bool gold)
    {
        // Waits three frames after the workshop opens before switching tabs.
        await UniTask.DelayFrame(3, PlayerLoopTiming.Update, this.GetCancellationTokenOnDestroy());
        if (gold) ShowGoldExchange();
        else ShowSkillExchange();
    }

    /// <summary>斷線重連還原技能分解警告步驟（83125）。</summary>
    private void RestoreWarningStep()
    {
        // ShowCanvas draws the start step first. The lines after it then replace that view:
        // _contentKey becomes 8312, btn_touch is hidden, the warning flag is set and Tip6 is
        // tracked, all without saving a key.
        ShowCanvas();
        _contentKey = DecompositionSelectedRestoreKey;
        _decomposeWarningStep = true;
        if (_btnTouch != null) _btnTouch.SetActive(false);
        if (_tipBtnList != null) _tipBtnList.SetActive(true);
        GuideNodeUtility.SetTip(_tips[5], _tipFrames[5], true);
        StartTipTracking(5);
        SetTipObjVisible(false);
        RestoreWarningWorkshopAsync().Forget();
    }

    // 選角色後等工坊就緒，再設數量並重送技能分解確認
    private async UniTaskVoid RestoreWarningWorkshopAsync()
    {
        EtherWorkshopEvent.Trigger(EtherWorkshopEventType.DecompositionCharacterSelect, 0L, DecompositionCharacterID);
        await UniTask.DelayFrame(3, PlayerLoopTiming.Update, this.GetCancellationTokenOnDestroy());
        var skill = BuildDecompositionSkill(DecompositionSkillID, DecompositionCharacterID);
        EtherWorkshopEvent.Trigger(EtherWorkshopEventType.DecompositionSkillCount, 0L, DecompositionCharacterID, DecompositionSkillID, null, DecompositionCount, skill);
        // Sends the same event Tip5 sends just before Tip6 is shown.
        EtherWorkshopEvent.Trigger(EtherWorkshopEventType.SkillDecompositionConfirm);
    }

    /// <summary>斷線重連還原金幣兌換確認步驟（83175）。</summary>
    private void RestoreGoldExchangeStep()
    {
        ShowCanvas();
        // Key 8317 is the gold cell step that 83175 extends.
        _contentKey = 8317;
        _goldExchangeConfirmStep = true;
        if (_btnTouch != null) _btnTouch.SetActive(false);
        if (_tipBtnList != null) _tipBtnList.SetActive(true);
        GuideNodeUtility.SetTip(_tips[8], _tipFrames[8], true); // 提示指向確認鈕
        StartTipTracking(8);
        SetTipObjVisible(false);
        RestoreGoldExchangeAsync().Forget();
    }

    private async UniTaskVoid RestoreGoldExchangeAsync()
    {
        ShowGoldExchange();
        await UniTask.DelayFrame(3, PlayerLoopTiming.Update, this.GetCancellationTokenOnDestroy());
        // Also stops if the step was confirmed or skipped during the three-frame wait.
        if (!_running || !_goldExchangeConfirmStep) return; // 過程中引導被關閉
        if (!TryOpenGuideGoldExchange()) SkipGoldExchange("還原 83175 開兌換頁失敗");
    }

    /// <summary>
    /// Key 8310 reopens the panel, 8311 also sets the count of 10, and 8312 selects the character
    /// and then the count. Any other key changes nothing.
    /// </summary>
    private void RestoreDecompositionState(int key)
    {
        switch (key)
        {
            case DecompositionRestoreKey:
                OpenDecompositionPanel();
                break;
            case DecompositionCountRestoreKey:
                OpenDecompositionPanel();
                EtherWorkshopEvent.Trigger(EtherWorkshopEventType.DecompositionSetCount, 0L, 0, 0, null, DecompositionCount);
                break;
            case DecompositionSelectedRestoreKey:
                ApplyDecompositionSelected();
                break;
        }
    }

    /// <summary>
    /// Only redraws the guide. It hides every tip, shows the tip for the key or else btn_touch,
    /// sets the canvas order and text, and saves the key unless persist is false. Workshop events
    /// and rewards are fired by the callers.
    /// </summary>
    private void ApplyKeyDisplay(int key, bool persist = true)
    {
        // 所有提示框都先隱藏，然後依 key 亮起指示框
        for (int i = 0; i < TipCount; i++)
            GuideNodeUtility.SetTip(_tips[i], _tipFrames[i], false);

        if (_tipBtnList != null) _tipBtnList.SetActive(false);
        if (_btnTouch != null) _btnTouch.SetActive(false);
        // For example, 8311 maps to 4, so _tips[3] is shown and tracked. Key 8313 maps to 0, so
        // btn_touch shows.
        int index = TipIndexForKey(key);
        if (index > 0)
        {
            if (_tipBtnList != null) _tipBtnList.SetActive(true);
            // The reward tip waits for the item popup instead of appearing at once.
            if (key == RewardKey)
                ShowRewardTipWhenPopupReady().Forget();
            else
            {
                GuideNodeUtility.SetTip(_tips[index - 1], _tipFrames[index - 1], true);
                StartTipTracking(index - 1);
            }
        }
        else if (_btnTouch != null)
        {
            // 無指示框的步驟：空白點擊推進
            _btnTouch.SetActive(true);
        }

        // The reward wait reads _contentKey only after its first yield, by which time this
        // assignment has run.
        _contentKey = key;

        // 獎勵提示時把畫布層級抬高
        if (_canvas != null) _canvas.sortingOrder = key == RewardKey ? CanvasOrderReward : CanvasOrderDefault;

        ApplyTipFramePosY();

        if (_txtContent != null)
            _txtContent.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(key.ToString());

        if (persist)
        {
            Singleton<UserEditorHandler>.Inst.SetEsterGuideStatePoint(key);
        }
    }

    private void OnClickSkip()
    {
        Finish();
    }

    private void Finish()
    {
        // Saving 0 takes the guide out of the in-progress set, so later restores do nothing.
        Singleton<UserEditorHandler>.Inst.SetEsterGuideStatePoint(EsterGuideDone);
        HideCanvas();
    }

    // key → Tip 編號（1..TipCount）；無對應則 0
    private static int TipIndexForKey(int key)
    {
        // Keys not listed, such as 8307, 8313, 8314, 8316 and 8318, show btn_touch instead. Tips 6
        // and 9 are shown only by the sub-steps.
        switch (key)
        {
            case RewardKey:
                return 1; // 8308
            case 8309:
                return 2;
            case 8310:
                return 3;
            case 8311:
                return 4;
            case 8312:
                return 5;
            case 8315:
                return 7;
            case 8317:
                return 8;
            case Guide8356Key:
                return 10; // 8356 技能頁籤
            default:
                return 0;
        }
    }

    // 開始每幀把指示框對齊到目標上
    private void StartTipTracking(int index)
    {
        var tipIndex = index;
        // Taking a new version stops any previous tracking or reward wait at its next check.
        var version = ++_tipTrackVersion;
        TrackTipAsync(tipIndex, version).Forget();
    }

    /// <summary>獎勵確認指示框（Tip1）：等道具獲得面板的確認鈕出現（最多等 RewardTipWaitTimeout 秒）才顯示框。</summary>
    private async UniTaskVoid ShowRewardTipWhenPopupReady()
    {
        // Claims the tracking version, so an older alignment loop stops while this wait runs.
        var version = ++_tipTrackVersion;
        var token = this.GetCancellationTokenOnDestroy();
        var deadline = Time.unscaledTime + RewardTipWaitTimeout;
        while (Time.unscaledTime < deadline)
        {
            var target = GetTipTarget(0);
            // Stops waiting once the item popup's btn_Confirm is active.
            if (target != null && target.gameObject.activeInHierarchy) break;
            await UniTask.Yield(PlayerLoopTiming.PostLateUpdate, token);
            // Gives up if a newer display started, the guide closed or the step moved on.
            if (version != _tipTrackVersion || !_running || _contentKey != RewardKey) return;
        }

        // After the timeout the tip is shown anyway, and AlignTip skips frames until the target
        // appears.
        GuideNodeUtility.SetTip(_tips[0], _tipFrames[0], true);
        StartTipTracking(0);
    }

    // 快取的目標仍有效才沿用，否則重新尋找
    private RectTransform GetTipTarget(int index)
    {
        // Unity's null check treats destroyed objects as null, so a destroyed target is looked up
        // again.
        var cached = _tipTargets[index];
        if (cached != null && IsTipTargetValid(index, cached)) return cached;
        _tipTargets[index] = FindTipTarget(index);
        return _tipTargets[index];
    }

    private bool IsTipTargetValid(int index, RectTransform target)
    {
        // Targets for indexes 1 and 7 are list items that may be reused, so their identity is
        // checked. For other indexes any cached rect stays valid.
        switch (index)
        {
            case 1:
                // 技能節點可能被重用成其他技能，SkillID 不符即視為過期
                var skillActor = target.GetComponent<DecompositionSkillActor>();
                return skillActor != null && skillActor.gameObject.activeInHierarchy && skillActor.SkillID == DecompositionSkillID;
            case GoldCellTipIndex:
                var goldCell = target.GetComponent<EtherExchangeGoldCell>();
                return goldCell != null && goldCell.gameObject.activeInHierarchy
                                        && _guideGoldExchangeID != 0
                                        && goldCell.ExchangeID == _guideGoldExchangeID;
            default:
                return true;
        }
    }

    private async UniTaskVoid TrackTipAsync(int index, int version)
    {
        var token = this.GetCancellationTokenOnDestroy();
        // The loop ends when the guide closes, a newer tracking starts or the tip is hidden. It
        // realigns once per PostLateUpdate.
        while (_running && version == _tipTrackVersion && _tips[index] != null && _tips[index].activeInHierarchy)
        {
            AlignTip(index);
            await UniTask.Yield(PlayerLoopTiming.PostLateUpdate, token);
        }
    }

    private void AlignTip(int index)
    {
        var target = GetTipTarget(index);
        if (target == null || !target.gameObject.activeInHierarchy) return; // 目標暫未出現 → 框延後對齊

        var btn = _tipBtns[index];
        var ani = _tipFrameAnis[index];

        // 頁籤提示只在垂直方向留白，金幣頁籤的框往左偏
        var tabTip = System.Array.IndexOf(TabTipIndexes, index) >= 0;
        // Only the gold tab (index 6) is shifted, 12 units to the left. Index 9 keeps zero offset
        // but still uses tab padding.
        var tabOffset = index == 6 ? new Vector2(GoldTabTipShiftX, 0f) : Vector2.zero;
        var fitPadding = tabTip ? TabTipFitPadding : TipFitPadding;

        // btn_Tip 覆蓋目標、ani 再疊上它相對 btn_Tip 的間距
        GuideNodeUtility.MoveNodeOnto(btn, target, _canvas, tabOffset);
        GuideNodeUtility.MoveNodeOnto(ani, target, _canvas, tabOffset + _tipFrameOffsets[index]);
        // Tip2 ignores the target's size and uses 280 by 410 plus 24 of padding each way, giving
        // 304 by 434.
        if (index == 1)
        {
            // 技能提示使用固定尺寸
            GuideNodeUtility.SetTipSize(btn, _tipBtnBaseSizes[index], _tipFrameSpines[index], _tipFrameSpineBaseScales[index], GoldCellSize + TipFitPadding);
            return;
        }

        // Other tips size to their target plus padding. The tab tips get no horizontal padding.
        GuideNodeUtility.FitTipSizeTo(btn, _tipBtnBaseSizes[index], _tipFrameSpines[index], _tipFrameSpineBaseScales[index], target, fitPadding, _canvas);
    }

    /// <summary>重新尋找指示目標</summary>
    private RectTransform FindTipTarget(int index)
    {
        // Maps each tip index to the canvas and node it highlights. A missing service yields null,
        // and AlignTip then waits.
        switch (index)
        {
            case 0:
                if (!MonoSingleton<BaseServiceLocator>.Inst.TryGetService<CanvasItem>(out var itemBar)) return null;
                return FindRect(itemBar, GetItemConfirmNode);
            case 1:
                return FindSkillActor(DecompositionSkillID);
            case 2:
                if (!MonoSingleton<LobbyServiceLocator>.Inst.TryGetService<CanvasEtherDecomposition>(out var disk)) return null;
                return FindRect(disk, DecompositionAmountNode);
            case 3:
                if (!MonoSingleton<LobbyServiceLocator>.Inst.TryGetService<CanvasEtherDecomposition>(out var diskPopup)) return null;
                return FindRect(diskPopup, PopupOkNode);
            case 4:
                return FindWorkshopRect(SkillDecompositionNode);
            case 5:
                if (!MonoSingleton<LobbyServiceLocator>.Inst.TryGetService<CanvasEtherWarning>(out var warning)) return null;
                return FindRect(warning, PopupOkNode);
            case 6:
                return FindWorkshopRect(GoldTagNode);
            case 7:
                // 目標兌換項的 GoldCell
                _guideGoldExchangeID = MonoSingleton<LobbyServiceLocator>.Inst.TryGetService<CanvasEtherWorkshop>(out var workshop)
                    ? workshop.GetGuideGoldExchangeID()
                    : 0;
                // Refreshes _guideGoldExchangeID on every lookup, setting 0 when the workshop is
                // missing. IsTipTargetValid and the skip log read it.
                return FindGoldCell(_guideGoldExchangeID);
            case 8:
                if (!MonoSingleton<LobbyServiceLocator>.Inst.TryGetService<CanvasEtherExchange>(out var exchange)) return null;
                return FindRect(exchange, PopupOkNode);
            case 9:
                // 技能頁籤按鈕
                return FindWorkshopRect(SkillTagNode);
            default:
                return null;
        }
    }

    /// <summary>工坊內的引導節點</summary>
    private static RectTransform FindWorkshopRect(string nodeName)
    {
        if (!MonoSingleton<LobbyServiceLocator>.Inst.TryGetService<CanvasEtherWorkshop>(out var workshop)) return null;
        return FindRect(workshop, nodeName);
    }

    private static RectTransform FindRect(Component root, string nodeName)
    {
        var node = root != null ? GuideNodeUtility.FindChildByName(root.gameObject, nodeName) : null;
        return node != null ? node.GetComponent<RectTransform>() : null;
    }

    // 工坊中指定技能的節點
    private static RectTransform FindSkillActor(int skillID)
    {
        if (!MonoSingleton<LobbyServiceLocator>.Inst.TryGetService<CanvasEtherWorkshop>(out var workshop)) return null;
        // Inactive actors are excluded, and the first actor with a matching skill ID is returned.
        var actors = workshop.GetComponentsInChildren<DecompositionSkillActor>(includeInactive: false);
        for (int i = 0; i < actors.Length; i++)
            if (actors[i].SkillID == skillID) return actors[i].transform as RectTransform;
        return null;
    }

    // 工坊中指定兌換項的 GoldCell
    private static RectTransform FindGoldCell(int exchangeID)
    {
        // An id of 0 returns null without searching.
        if (exchangeID == 0 || !MonoSingleton<LobbyServiceLocator>.Inst.TryGetService<CanvasEtherWorkshop>(out var workshop)) return null;
        var cells = workshop.GetComponentsInChildren<EtherExchangeGoldCell>(includeInactive: false);
        for (int i = 0; i < cells.Length; i++)
            if (cells[i].ExchangeID == exchangeID) return cells[i].transform as RectTransform;
        return null;
    }

    private static void WireTipButton(GameObject tip, Action onClick)
    {
        CanvasGuide.BindGuideClick(GuideNodeUtility.FindChildByName(tip, "btn_Tip"), onClick);
    }
}

}
