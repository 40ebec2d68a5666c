/*
 * Runs the lobby panel for the daily club boss. It listens for boss, club and lobby events, keeps
 * the latest player info and daily boss info, and redraws the tabs, difficulty tiers, result chip,
 * hint, lock banner and boss art from them. OpenWithInfo opens the panel: it restores the saved
 * difficulty, shows the canvas, requests fresh daily info and draws at once from whatever is
 * cached. A later SetDailyInfo event replaces the cache and redraws. While the panel is open, a
 * one-second loop updates the opening countdown and asks for new info once the reset time passes;
 * hiding the panel cancels that loop. Node lookups resolve against the cached root transform, and
 * the setter helpers ignore missing nodes, so absent UI pieces are skipped instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// Most draw methods read two cached fields, _myInfo and _daily. _daily stays null until the
    /// first SetDailyInfo event, and every method that reads it treats null as "not loaded yet".
    /// </summary>
    public class CanvasSocietiesDailyBoss : BaseUIController,
        IEventListener<SocietiesBossEvent>,
        IEventListener<SocietiesEvent>,
        IEventListener<LobbyEvent>
    {
        /// <summary>
        /// Count of tab buttons, texts and dots looked up in InitializeUI. Index 0 is the daily tab
        /// and index 1 the week tab.
        /// </summary>
        private const int TabCount = 2;
        private const int MyTabIndex = 0;
        /// <summary>
        /// Gap added to the right of the widest lock text when FitLockMini computes the banner
        /// width.
        /// </summary>
        private const float LockMiniRightPad = 50f;
        /// <summary>
        /// Length of the stage rotation. Skin nodes are numbered 1 to StageCount, and StageOfToday
        /// clamps into that range.
        /// </summary>
        private const int StageCount = 5;
        /// <summary>
        /// Alpha given to the run label whenever CanRunPicked is false.
        /// </summary>
        private const float LockedAlpha = 0.55f;
        private const float NormalAlpha = 1f;
        /// <summary>
        /// Resource name for the reward icon sprite. ClubMedalTargetID is passed to the item table
        /// lookup in OnClickRewardIcon.
        /// </summary>
        private const string ClubMedalIcon = "system_item_club_medal";
        private const string ClubMedalTargetID = "0";
        private const bool TestRunButtonEnabled = false;
        private const string TestRunButtonNode = "btn_TestDailyRun";
        private const string TestRunButtonLabel = "TEST";
        private const int TestRunButtonFontSize = 40;
        /// <summary>
        /// Localization keys for the fade tips raised by the run checks. LocKeyProcessing is shared
        /// by several different failure cases.
        /// </summary>
        private const string LocKeyProcessing = "771";
        private const string LocKeyRunsEmpty = "714";
        private const string RankFormat = "{0} {1}";
        private const string RunFormat = "{0}  |  {1}";
        private const string RunsFormat = "{0} / {1}";
        /// <summary>
        /// Pads the stage to two digits, so stage 3 renders as "&lt;daily tab text&gt; / 03".
        /// </summary>
        private const string DailyCodeFormat = "{0} / {1:00}";
        /// <summary>
        /// Message ids that are passed to SocietiesBossDefine.Msg together with a literal text.
        /// </summary>
        private const int MsgClosed = 31113;
        private const int MsgHintTitle = 31115;

        private Text _txtCoin;
        private Text _txtName;
        private Text _txtStars;
        private Text _txtRuns;
        private Text _txtReward;
        private Image _imgRewardIcon;
        private Text _txtRewardValue;
        private GameObject _hintPanel;
        private Text _txtHint;
        /// <summary>
        /// Id of the hint last sent to the fold, starting at 0. ApplyHint compares against it so
        /// that redrawing the same hint does not replay its fade-in.
        /// </summary>
        private int _hintMsgID;
        private Text _txtRunLabel;
        private Text _txtRunSub;
        private GameObject _txtClosed;
        private GameObject _lockMini;
        private Text _txtLockTitle;
        private Text _txtLockTime;
        private RectTransform _lockMiniRect;
        /// <summary>
        /// Design width captured once in InitializeUI. FitLockMini never shrinks the banner below
        /// this value.
        /// </summary>
        private float _lockMiniMinWidth;
        /// <summary>
        /// Left edge of the banner in anchored coordinates, computed as anchoredPosition.x minus
        /// width times pivot.x. For example, position 300, width 200 and pivot 0.5 give 200.
        /// </summary>
        private float _lockMiniLeft;
        private Image _imgBossArt;
        private GameObject _tierRow;
        /// <summary>
        /// Token source owned by the running clock loop, or null when no loop runs. It is created
        /// by RestartClock and released only by StopClock.
        /// </summary>
        private CancellationTokenSource _clockCts;
        private GameObject _testRunButton;
        private Image _imgStageBg;
        private Image _imgStageBgMirror;
        private Text _txtDailyCode;
        /// <summary>
        /// Only non-null infos from events replace this field, so the last known info survives
        /// empty updates.
        /// </summary>
        private SocietiesMyInfo _myInfo;
        private SocietiesDailyBossInfo _daily;

        // 開啟中標記。
        public static bool IsOpened { get; private set; }

        /// <summary>
        /// Dispatches boss events. Open and close requests go to OpenWithInfo and HideCanvas, and
        /// the two info updates redraw only while the canvas is shown.
        /// </summary>
        public void OnEventTrigger(SocietiesBossEvent events)
        {
            switch (events.Type)
            {
                case SocietiesBossEventType.OpenDailyBoss:
                    OpenWithInfo(events.MyInfo);
                    break;

                case SocietiesBossEventType.CloseDailyBoss:
                    HideCanvas();
                    break;

                case SocietiesBossEventType.SetDailyInfo:
                    // 一律覆蓋；開著時重畫。
                    _daily = events.Daily;
                    // Tiers are rebuilt on every update, so FindTier always searches the list
                    // built from the current _daily.
                    _tiers = SocietiesBossDefine.BuildTiers(_daily);
                    // A hidden panel skips the redraw. OpenWithInfo calls ApplyDaily on the next
                    // open, which draws from this cached data.
                    if (IsShow)
                    {
                        ApplyDaily();
                    }

                    break;

                case SocietiesBossEventType.SetWeekInfo:
                    if (IsShow)
                    {
                        // The week ticket flag is read from SocietiesCache, so only the red dots
                        // depend on this event.
                        RefreshTabDots();
                    }

                    break;
            }
        }

        public void OnEventTrigger(SocietiesEvent events)
        {
            switch (events.Type)
            {
                case SocietiesEventType.CloseInfo:
                    HideCanvas();
                    break;

                case SocietiesEventType.SetMyInfo:
                    // A null MyInfo keeps the previous info. The coin text is still redrawn if the
                    // panel is shown.
                    if (events.MyInfo != null)
                    {
                        _myInfo = events.MyInfo;
                    }

                    if (IsShow)
                    {
                        ApplyCoin();
                    }

                    break;
            }
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            // Every lobby event except GoToLobby is ignored.
            if (events.Type != LobbyEventType.GoToLobby)
            {
                return;
            }

            HideCanvas();
        }

        public override void ShowCanvas()
        {
            base.ShowCanvas();
            IsOpened = true;
        }

        public override void HideCanvas()
        {
            // Besides clearing the flag, hiding stops the clock loop and the hint fold, so neither
            // keeps updating a hidden panel.
            base.HideCanvas();
            IsOpened = false;
            StopClock();
            _hintFold.Stop();
        }

        // ----------------- UI 生命週期 -----------------

        protected override void InitializeUI()
        {
            base.InitializeUI();

            _txtCoin = SelectText("txt_BossCoin");

            // The lists are cleared before being filled, so a second InitializeUI does not append
            // duplicates. A missing node adds a null entry, which keeps each list index aligned
            // with its tab number.
            _tabButtons.Clear();
            _tabTexts.Clear();
            _tabDots.Clear();
            for (int i = 0; i < TabCount; i++)
            {
                _tabButtons.Add(Select(string.Format("btn_BossTab_{0}", i))
                    ?.GetComponent<Image>());
                _tabTexts.Add(SelectText(string.Format("txt_BossTab_{0}", i)));
                _tabDots.Add(Select(string.Format("img_BossTabDot_{0}", i)));
            }

            _imgBossArt = Select("img_BossArt")?.GetComponent<Image>();
            // The static art image is bound both here and as the reference rect for the spine
            // below. Both calls pass null when the node is missing.
            _bossArt.Bind(_imgBossArt);

            // 動態骨架天花板：標題 + 右側按鈕；地板：提示面板
            List<RectTransform> spineCeiling = new List<RectTransform>();
            // Collects the rect of each node in SpineCeilingNodes, in array order. A missing node
            // contributes null.
            foreach (string node in SpineCeilingNodes)
            {
                spineCeiling.Add(Select(node)?.GetComponent<RectTransform>());
            }

            // Binds the skeleton together with the static art rect, the ceiling rects and the hint
            // panel, which is passed as the single floor rect.
            _bossSpine.Bind(Select("spine_DailyBoss")?.GetComponent<SkeletonGraphic>(),
                _imgBossArt != null ? _imgBossArt.rectTransform : null,
                spineCeiling, new[] { Select("HintPanel")?.GetComponent<RectTransform>() });

            _txtName = SelectText("txt_DailyName");
            _txtStars = SelectText("txt_DailyStars");
            _txtRuns = SelectText("txt_DailyRuns");
            _txtReward = SelectText("txt_DailyReward");
            _imgRewardIcon = Select("img_DailyRewardIcon")?.GetComponent<Image>();
            _txtRewardValue = SelectText("txt_DailyRewardValue");

            _hintPanel = Select("HintPanel");
            _txtHint = SelectText("txt_DailyHint");

            _hintFold.Bind(_hintPanel, _txtHint, SelectText("btn_HintToggle"),
                Select("img_HintToggleArrow")?.GetComponent<RectTransform>(),
                _imgBossArt != null ? _imgBossArt.rectTransform : null, null);
            // Whenever the hint fold reports that the art layout changed, the spine is refit.
            _hintFold.ArtLayoutChanged = _bossSpine.Refit;

            _txtRunLabel = SelectText("txt_DailyRun");
            _txtRunSub = SelectText("txt_DailyRunSub");
            _txtClosed = Select("txt_DailyClosed");

            _lockMini = Select("DailyLockMini");
            _txtLockTitle = SelectText("txt_DailyLockTitle");
            _txtLockTime = SelectText("txt_DailyLockTime");

            // LockMini 寬度自適應：左緣錨定在設計位置。
            _lockMiniRect = _lockMini != null
                ? _lockMini.transform as RectTransform
                : null;
            // Width and left edge are captured before any FitLockMini call changes sizeDelta, so
            // they record the design layout.
            if (_lockMiniRect != null)
            {
                _lockMiniMinWidth = _lockMiniRect.sizeDelta.x;
                _lockMiniLeft = _lockMiniRect.anchoredPosition.x
                                - _lockMiniMinWidth * _lockMiniRect.pivot.x;
            }

            _tierRow = Select("TierRow");

            _tierRings.Clear();
            _tierNames.Clear();
            // Three tiers: button, ring and name index i maps to difficulty i + 1.
            for (int i = 0; i < 3; i++)
            {
                _tierRings.Add(Select(string.Format("img_BossTierRing_{0}", i)));
                _tierNames.Add(SelectText(string.Format("txt_BossTierName_{0}", i)));
            }

            _imgStageBg = Select("img_StageBg")?.GetComponent<Image>();
            _imgStageBgMirror = Select("img_StageBgMirror")?.GetComponent<Image>();
            _txtDailyCode = SelectText("txt_DailyCode");

            _stageSkins.Clear();
            _tabSkins.Clear();
            // The loop counts from 1, so list index equals stage minus 1, which matches the lookup
            // in CopySprite.
            for (int i = 1; i <= StageCount; i++)
            {
                _stageSkins.Add(Select(string.Format("img_StageSkin_{0}", i))?.GetComponent<Image>());
                _tabSkins.Add(Select(string.Format("img_TabSkin_{0}", i))?.GetComponent<Image>());
            }

            CreateTestRunButton();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            // BindClick does nothing when a node is missing, so each binding here is optional.
            BindClick("btn_CloseView", CloseView, SoundType.Cancel);
            BindClick(string.Format("btn_BossTab_{0}", 0), () => { }, SoundType.ButtonClick); // 每日 = 本身，no-op
            BindClick("btn_BossTab_1", SwitchToWeek, SoundType.ButtonClick);
            for (int i = 0; i < 3; i++)
            {
                // Each iteration copies i into its own local, so each closure passes its own tier
                // index rather than the final loop value.
                int index = i;
                BindClick(string.Format("btn_BossTier_{0}", i), () => OnClickTier(index));
            }

            BindClick("btn_DailyRun", OnClickRun, SoundType.ButtonClick);
            BindClick("btn_BossRule", OpenRuleCanvas, SoundType.ButtonClick);
            BindClick("btn_HintToggle", ToggleHint);
            BindClick("img_DailyRewardIcon", OnClickRewardIcon);
            Utilities.Select(RootTransformCache, transform, "img_DailyRewardIcon").GetOrAddComponent<ButtonScaleEffect>();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();

            // Subscribes to the three event types this class listens to. UnregisterEvent removes
            // the same three.
            EventMGR.Subscribe<SocietiesBossEvent>(this);
            EventMGR.Subscribe<SocietiesEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();

            EventMGR.UnSubscribe<SocietiesBossEvent>(this);
            EventMGR.UnSubscribe<SocietiesEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();

            // Static texts and tab visuals are drawn, then the canvas is hidden, so the panel
            // stays closed until an OpenDailyBoss event.
            ApplyStaticTexts();
            RefreshTabVisual();
            HideCanvas();
        }

        // ----------------- 開關 -----------------

        private void OpenWithInfo(SocietiesMyInfo info)
        {
            // A null info keeps the previously cached one.
            if (info != null)
            {
                _myInfo = info;
            }

            // The difficulty must be loaded before ApplyDaily, because RefreshTierPick and
            // RunLabel read _pickedDifficulty.
            LoadPickedDifficulty();
            _hintFold.Reset();
            ApplyStaticTexts();
            RefreshTabVisual();
            ApplyCoin();
            _bossSpine.HideIfReleased();
            SyncArtVisible();
            // The canvas is shown before the redraw, so the IsShow check inside a clock loop
            // started by ApplyDaily sees the panel as open.
            ShowCanvas();

            SocietiesRefresh.DailyBossInfo();

            // 先用快取畫一次
            ApplyDaily();
        }

        private void LoadPickedDifficulty()
        {
            int saved = Singleton<UserEditorHandler>.Inst.ClubDayBossDifficulty;
            // Stored values outside 1 to 3 fall back to 1. For example, a stored 0 or 4 yields
            // difficulty 1.
            _pickedDifficulty = saved >= 1 && saved <= 3
                ? saved
                : 1;
        }

        // ----------------- 資料 -----------------

        private void ApplyHint()
        {
            // A message id of zero or less, or an empty localized string, hides the hint panel and
            // restores the fold, and nothing further is set.
            int msgID = SocietiesBossDefine.TodayHintMsgID();
            string localizedHint = msgID > 0
                ? MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(msgID.ToString())
                : string.Empty;
            bool hasHint = !string.IsNullOrEmpty(localizedHint);
            SetActive(_hintPanel, hasHint);
            if (!hasHint)
            {
                _hintFold.Restore();

                return;
            }

            // 同一份提示不重設淡入。
            int summaryMsgID = SocietiesBossHintFold.SummaryMsgID(msgID);
            // A summary is built only when the fold maps the hint id to a positive summary id;
            // otherwise it is null. The last argument is true only when the hint id differs from
            // the previous one.
            string summary = summaryMsgID > 0
                ? SocietiesBossDefine.Msg(summaryMsgID, localizedHint)
                : null;
            bool sameHint = _hintMsgID == msgID;
            _hintMsgID = msgID;
            _hintFold.SetTexts(summary, localizedHint, !sameHint);
        }

        private void ToggleHint()
        {
            _hintFold.Toggle();
        }

        private void RefreshTabVisual()
        {
            for (int i = 0; i < _tabTexts.Count; i++)
            {
                if (_tabTexts[i] != null)
                {
                    // Tab 0 always gets the picked color, because this canvas itself is the daily
                    // tab.
                    _tabTexts[i].color = i == 0
                        ? TabPickedText
                        : TabIdleText;
                }
            }

            // 背景外觀 = 今日實驗體（5 天輪替）。
            int stage = StageOfToday();
            // Both stage backgrounds and the daily tab button take their sprite from the hidden
            // skin image for today's stage.
            CopySprite(_stageSkins, stage, _imgStageBg);
            CopySprite(_stageSkins, stage, _imgStageBgMirror);
            CopySprite(_tabSkins, stage, _tabButtons.Count > 0 ? _tabButtons[0] : null);
            // For example, stage 2 gives "<daily tab text> / 02".
            SetText(_txtDailyCode, string.Format(DailyCodeFormat, TxtTabDaily, stage));

            RefreshTabDots();
        }

        // ----------------- 每日循環 -----------------

        private static int StageOfToday()
        {
            // Clamps the rotation day into 1 to StageCount. For example, 0 becomes 1 and 7 becomes
            // 5.
            return Mathf.Clamp(SocietiesBossDefine.RotationDayOfToday(), 1, StageCount);
        }

        // Sprite 賦值到目標 image；目標或索引無效時不動作
        private static void CopySprite(List<Image> skins, int stage, Image target)
        {
            // Stage is 1-based and list index 0-based. An out-of-range stage, a null skin or a
            // null target leaves the target sprite unchanged.
            int i = stage - 1;
            if (target == null || i < 0 || i >= skins.Count || skins[i] == null)
            {
                return;
            }

            target.sprite = skins[i].sprite;
        }

        // 紅點：每日是否還有場次 / 周常是否還有票
        private void RefreshTabDots()
        {
            // Both dots follow flags in SocietiesCache, not _daily. A missing dot is passed as
            // null and ignored.
            SetActive(_tabDots.Count > 0 ? _tabDots[0] : null,
                SocietiesCache.HasDailyBossRunLeft);
            SetActive(_tabDots.Count > 1 ? _tabDots[1] : null,
                SocietiesCache.HasWeekBossTicketLeft);
        }

        // ----------------- 視圖切換 -----------------

        private void CloseView()
        {
            HideCanvas();
        }

        // 頁籤 2「周常討伐戰」：Hide 本身 + Clone Week。
        private void SwitchToWeek()
        {
            // Info is read before HideCanvas. The week boss clone callback then fires OpenWeekBoss
            // with this info and null for the other two arguments.
            SocietiesMyInfo info = _myInfo;
            HideCanvas();
            Singleton<LobbyCreate>.Inst.CloneSocietiesWeekBoss(() =>
            {
                SocietiesBossEvent.Trigger(SocietiesBossEventType.OpenWeekBoss,
                    info, null, null);
            });
        }

        // ----------------- 資料 -----------------

        // 把 DailyBossInfo 套到 UI
        private void ApplyDaily()
        {
            // Hint, dots and tiers are drawn even when _daily is null. The runs text, lock state
            // and clock loop need data, so they are skipped until _daily arrives.
            ApplyHint();
            RefreshTabDots();
            RefreshTierPick();

            if (_daily == null)
            {
                return;
            }

            // For example, 2 runs left out of 3 renders as "2 / 3".
            SetText(_txtRuns, string.Format(RunsFormat, _daily.FreeRunsLeft, _daily.FreeRunsMax));
            SetActive(_txtClosed, false);
            ApplyLockState();
        }

        // 封鎖態：顯示 LockMini，隱藏難度列。
        private void ApplyLockState()
        {
            // A null _daily counts as closed. Closed shows the lock banner, hides the tier row and
            // tints both the static art and the spine with ArtLocked.
            bool open = _daily != null && _daily.IsOpen;

            SetActive(_lockMini, !open);
            SetActive(_tierRow, open);

            if (_imgBossArt != null)
            {
                _imgBossArt.color = open ? ArtNormal : ArtLocked;
            }

            _bossSpine.SetColor(open
                ? ArtNormal
                : ArtLocked);

            SetText(_txtRunSub,
                string.Empty);

            if (!open)
            {
                SetText(_txtLockTitle,
                    SocietiesBossDefine.DailyLockTitle());
            }

            // RestartClock sets the countdown text and its visibility. FitLockMini runs after it
            // because TextRight measures both lock texts, and a hidden text counts as width 0.
            RestartClock();

            if (!open)
            {
                FitLockMini();
            }

            // DailyLockMini is one of the spine ceiling rects, so the spine is refit after the
            // banner is shown or hidden and resized.
            _bossSpine.Refit();
        }

        // LockMini 自適應：寬度隨兩行文字塞緊（左緣錨定）。
        private void FitLockMini()
        {
            if (_lockMiniRect == null)
            {
                return;
            }

            // Width is the larger of the design width and the widest text's right edge plus
            // padding. For example, with a minimum of 300 and a text right edge of 320, the width
            // is 370.
            float textRight = Mathf.Max(TextRight(_txtLockTitle), TextRight(_txtLockTime));
            float width = Mathf.Max(_lockMiniMinWidth, textRight + LockMiniRightPad);
            RectTransform parentRect = _lockMiniRect.parent as RectTransform;
            // Available width is the parent width minus the left margin on both sides. For
            // example, a parent of 1000 with left 40 gives 920, so 370 stays 370.
            float available = parentRect != null
                ? parentRect.rect.width - _lockMiniLeft * 2f
                : 0f;
            // When the available width does not exceed the design width, no cap is applied and the
            // computed width stands.
            if (available > _lockMiniMinWidth)
            {
                width = Mathf.Min(width, available);
            }

            Vector2 size = _lockMiniRect.sizeDelta;
            // An unchanged width returns early, so the per-second calls from ClockAsync do not
            // rewrite the rect every tick.
            if (Mathf.Approximately(size.x, width))
            {
                return;
            }

            _lockMiniRect.sizeDelta = new Vector2(width, size.y);
            Vector2 anchored = _lockMiniRect.anchoredPosition;
            // The banner is re-centred so its left edge stays put. For example, left 40, width 370
            // and pivot 0.5 give anchored x 225.
            _lockMiniRect.anchoredPosition = new Vector2(
                _lockMiniLeft + width * _lockMiniRect.pivot.x, anchored.y);
        }

        // 文字右緣 = offsetMin.x + preferredWidth；隱藏時為 0。
        private static float TextRight(Text text)
        {
            // A missing or inactive text contributes 0, so a hidden countdown does not widen the
            // banner.
            if (text == null || !text.gameObject.activeSelf)
            {
                return 0f;
            }

            // The right edge is offsetMin.x plus the text's preferred width, not its current rect
            // width.
            return text.rectTransform.offsetMin.x + text.preferredWidth;
        }

        // ----------------- 自動刷新 -----------------

        private void RestartClock()
        {
            // Any running loop is stopped first, so at most one clock loop exists at a time.
            StopClock();

            bool open = _daily != null && _daily.IsOpen;
            long remain = open
                ? 0L
                : SocietiesBossDefine.DailyOpenRemainMs();
            // The countdown shows only while closed and with a positive remaining time. An open
            // panel never shows it.
            SetActive(_txtLockTime?.gameObject, !open && remain > 0L);
            if (!open)
            {
                SetText(_txtLockTime, SocietiesBossDefine.CountdownText(remain));
            }

            long resetRemain = SocietiesBossDefine.ResetRemainMs(_daily);
            // When there is no positive time left before reset, no loop is started.
            if (resetRemain <= 0L)
            {
                return;
            }

            // Linking to the destroy token means destroying the component also cancels the loop,
            // even without a StopClock call.
            _clockCts = CancellationTokenSource.CreateLinkedTokenSource(SafeGetDestroyToken());
            ClockAsync(_clockCts.Token).Forget();
        }

        private void StopClock()
        {
            // With no active source this returns at once, so repeated calls and calls from
            // HideCanvas before any loop started do nothing.
            if (_clockCts == null)
            {
                return;
            }

            // Cancel runs before Dispose so the waiting delay in ClockAsync ends before the source
            // is released.
            _clockCts.Cancel();
            _clockCts.Dispose();
            _clockCts = null;
        }

        // 每 1 秒重畫倒數；重置時間到且本頁還開著 -> 重新取資料
        private async UniTaskVoid ClockAsync(CancellationToken token)
        {
            // Each tick rewrites the countdown and refits the banner while closed or unloaded. The
            // loop ends when the reset time is reached or the token is cancelled.
            while (!token.IsCancellationRequested)
            {
                if (_daily == null || !_daily.IsOpen)
                {
                    SetText(_txtLockTime,
                        SocietiesBossDefine.CountdownText(SocietiesBossDefine.DailyOpenRemainMs()));
                    FitLockMini();
                }

                // Once reset time passes, a refresh is requested only if the panel is shown, and
                // the loop exits. A later SetDailyInfo redraw starts a new loop through
                // ApplyLockState.
                if (SocietiesBossDefine.ResetRemainMs(_daily) <= 0L)
                {
                    if (IsShow)
                    {
                        SocietiesRefresh.DailyBossInfo();
                    }

                    return;
                }

                // SuppressCancellationThrow returns true on cancellation instead of throwing, so
                // StopClock ends the loop without an exception.
                bool cancelled = await UniTask.Delay(TimeSpan.FromSeconds(1),
                    cancellationToken: token).SuppressCancellationThrow();
                if (cancelled)
                {
                    return;
                }
            }
        }

        // ----------------- 難度選擇 -----------------

        private void RefreshTierPick()
        {
            for (int i = 0; i < _tierRings.Count; i++)
            {
                _ = FindTier(i + 1);
                // Only the ring for the picked difficulty is shown. Names for all three tiers are
                // rewritten on every call.
                SetActive(_tierRings[i], i + 1 == _pickedDifficulty);
                SetText(_tierNames[i], SocietiesBossDefine.DifficultyName(i + 1));
            }

            SocietiesDailyBossTier played = FindTier(_pickedDifficulty);

            SetText(_txtStars, SocietiesBossDefine.DifficultyName(_pickedDifficulty));

            ApplyResultChip(played);

            // Without a matching tier, the name comes from DailyNextOpenBossName. An empty name
            // leaves the previous name text in place.
            string tierName = played != null
                ? played.Name
                : SocietiesBossDefine.DailyNextOpenBossName();
            if (!string.IsNullOrEmpty(tierName))
            {
                SetText(_txtName, tierName);
            }

            string artName = played != null
                ? played.ArtKey
                : null;
            // Without a tier, null art and spine keys are passed. Both apply calls re-run
            // SyncArtVisible from their callbacks, so the static image follows whichever visual
            // ends up present.
            _bossArt.Apply(artName,
                present => { SyncArtVisible(); });
            string spineKey = played != null
                ? played.IdleSpineKey
                : null;
            _bossSpine.Apply(spineKey, true,
                present => { SyncArtVisible(); });

            SetText(_txtRunLabel, RunLabel());
            // The run label dims whenever the run is not allowed: no data, closed, or no runs
            // left.
            SetAlpha(_txtRunLabel, CanRunPicked()
                ? 1f
                : LockedAlpha);
        }

        // 骨架顯示中或無圖時隱藏靜態圖
        private void SyncArtVisible()
        {
            if (_imgBossArt != null)
            {
                // The static image is visible only when the spine is not showing and a sprite is
                // assigned.
                _imgBossArt.enabled = !_bossSpine.IsShowing && _imgBossArt.sprite != null;
            }
        }

        private void ApplyResultChip(SocietiesDailyBossTier played)
        {
            // A BestRank of 0 or less counts as no rank. Icon and value visibility are set from
            // this before the text case is chosen.
            bool hasRank = played != null && played.BestRank > 0;
            SetActive(_imgRewardIcon != null ? _imgRewardIcon.gameObject : null, hasRank);
            SetActive(_txtRewardValue != null ? _txtRewardValue.gameObject : null, hasRank);
            // There are three cases: no tier or not joined shows "not challenged"; joined without
            // a rank shows the unreached name; a ranked entry shows the rank name and its prize.
            if (played == null || !played.Joined)
            {
                SetText(_txtReward, TxtNotChallenged);
                return;
            }

            if (!hasRank)
            {
                SetText(_txtReward, string.Format(RankFormat, TxtTodayRank, SocietiesBossDefine.UnreachedName()));
                return;
            }

            SetText(_txtReward, string.Format(RankFormat, TxtTodayRank, SocietiesBossDefine.RankName(played.BestRank)));
            ApplyRewardPrize(played);
        }

        private void ApplyRewardPrize(SocietiesDailyBossTier played)
        {
            // The medal amount is used first. If it is zero or less, the reward amount for the
            // best rank is used instead.
            long amount = SocietiesBossDefine.MedalAmount(played);
            if (amount <= 0L)
            {
                amount = SocietiesBossDefine.RewardAmount(played, played.BestRank);
            }

            // Amounts use invariant N0 formatting, so 12500 renders as "12,500". A non-positive
            // amount clears the text.
            SetText(_txtRewardValue, amount > 0L
                ? amount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)
                : string.Empty);
            if (_imgRewardIcon == null)
            {
                return;
            }

            Sprite icon = Singleton<ResourceService>.Inst.GetItem(ClubMedalIcon);
            // A missing icon resource hides the icon even when a rank exists.
            _imgRewardIcon.gameObject.SetActive(icon != null);
            if (icon != null)
            {
                _imgRewardIcon.sprite = icon;
            }
        }

        private bool CanRunPicked()
        {
            // Depends only on the daily state. The picked difficulty does not affect whether a run
            // is allowed.
            return _daily != null && _daily.IsOpen && _daily.HasRuns;
        }

        private SocietiesDailyBossTier FindTier(int difficulty)
        {
            // Linear scan that skips null entries and returns the first matching difficulty, or
            // null when none matches or the list is still empty.
            for (int i = 0; i < _tiers.Count; i++)
            {
                if (_tiers[i] != null && _tiers[i].Difficulty == difficulty)
                {
                    return _tiers[i];
                }
            }

            return null;
        }

        private void OpenRuleCanvas()
        {
            // The rule canvas is cloned first, and the open event fires from the clone callback.
            Singleton<LobbyCreate>.Inst.CloneSocietiesDailyBossRule(() =>
            {
                SocietiesDailyBossRuleEvent.Trigger(SocietiesDailyBossRuleEventType.OpenRule);
            });
        }

        private string RunLabel()
        {
            // Without data the label reads as runnable, while CanRunPicked still dims it. With
            // data, closed and out-of-runs labels take priority.
            if (_daily == null)
            {
                return string.Format(RunFormat, TxtChallenge, SocietiesBossDefine.DifficultyName(_pickedDifficulty));
            }

            if (!_daily.IsOpen)
            {
                return TxtClosed;
            }

            if (!_daily.HasRuns)
            {
                return TxtRunsEmpty;
            }

            return string.Format(RunFormat, TxtChallenge, SocietiesBossDefine.DifficultyName(_pickedDifficulty));
        }

        private void OnClickTier(int index)
        {
            // Maps button index 0 to 2 onto difficulty 1 to 3 and saves it, so
            // LoadPickedDifficulty restores it on the next open.
            _pickedDifficulty = index + 1;
            Singleton<UserEditorHandler>.Inst.SetClubDayBossDifficulty(_pickedDifficulty);
            RefreshTierPick();
        }

        private void OpenChallenge()
        {
            // A challenge needs at least one character that is not dispatched; otherwise a tip is
            // shown.
            if (FirstOwnedCharacterID() <= 0L)
            {
                ShowTip(LocKeyProcessing);
                return;
            }

            // Info, daily data and difficulty are copied to locals, so the clone callback uses the
            // values from the moment of the click.
            SocietiesMyInfo info = _myInfo;
            SocietiesDailyBossInfo daily = _daily;
            int difficulty = _pickedDifficulty;

            Singleton<LobbyCreate>.Inst.CloneSocietiesBossChallenge(() => SocietiesBossChallengeEvent.Trigger(
                SocietiesBossChallengeEventType.OpenChallenge, info, daily, difficulty, SocietiesBossMode.Daily,
                null, null, null, null, null, 0L));
        }

        // 第一隻未派遣的角色
        private long FirstOwnedCharacterID()
        {
            // Returns the id of the first owned character not marked Dispatched, or 0 when none
            // qualifies.
            List<SocietiesDispatchCharacter> owned = SocietiesDispatchDefine.BuildOwnedCharacters(0);
            for (int i = 0; i < owned.Count; i++)
            {
                if (!owned[i].Dispatched)
                {
                    return owned[i].CharacterID;
                }
            }

            return 0L;
        }

        // ----------------- 內部工具 -----------------

        private void ApplyStaticTexts()
        {
            SetText(SelectText("txt_Title"), TxtBossTitle);
            SetText(SelectText("txt_BossRule"), TxtInfo);
            SetText(SelectText("txt_DailyLabel"), TxtSpecimenCode);
            SetText(SelectText(string.Format("txt_BossTab_{0}", 0)), TxtTabDaily);
            SetText(SelectText("txt_BossTab_1"), TxtTabWeek);
            SetText(SelectText("txt_DailyHintTitle"), TxtHintTitle);
            // A section header component on the difficulty title takes the text if present;
            // otherwise the plain Text on that node is used.
            GameObject diffTitle = Select("txt_DiffTitle");
            SocietiesSectionHeader diffHeader = diffTitle != null
                ? diffTitle.GetComponent<SocietiesSectionHeader>()
                : null;
            string diffLabel = SocietiesBossDefine.Msg(31164, "選擇難度");
            if (diffHeader != null)
            {
                diffHeader.SetText(diffLabel);
            }
            else
            {
                SetText(diffTitle != null ? diffTitle.GetComponent<Text>() : null, diffLabel);
            }

            SetText(SelectText("txt_DailyRunsLabel"), SocietiesBossDefine.Msg(31165, "挑戰次數"));
            SetText(SelectText("txt_DailyRewardLabel"), SocietiesBossDefine.Msg(31166, "今日紀錄"));
        }

        private void ApplyCoin()
        {
            // Nothing is drawn before any player info has been received.
            if (_myInfo == null)
            {
                return;
            }

            SetText(_txtCoin, _myInfo.CosmeticCoin.ToString("N0", System.Globalization.CultureInfo.InvariantCulture));
        }

        private void OnClickRun()
        {
            // The checks run in order: no data shows a tip and requests info; a pending room
            // request, a closed boss or no runs left each show a tip; only when all pass does the
            // challenge open.
            if (_daily == null)
            {
                ShowTip(LocKeyProcessing);
                SocietiesRefresh.DailyBossInfo();
                return;
            }

            if (SocietiesBossDefine.IsRoomRequestPending())
            {
                ShowTip(LocKeyProcessing);
                return;
            }

            if (!_daily.IsOpen)
            {
                ShowTip(LocKeyProcessing);
                return;
            }

            if (!_daily.HasRuns)
            {
                ShowTip(LocKeyRunsEmpty);
                return;
            }

            OpenChallenge();
        }

        // 點獎勵 icon 彈「物品資訊」跳窗。
        private void OnClickRewardIcon()
        {
            // The null-conditional chain means a missing table or item row leaves the name null,
            // and the click does nothing.
            string itemName = Singleton<ItemTable>.Inst?.FindDataByType("ClubMedal", ClubMedalTargetID)?.ITEM_NAME;
            if (string.IsNullOrEmpty(itemName))
            {
                return;
            }

            Singleton<BaseCreate>.Inst.ShowItemInfo(0, itemName);
        }

        // ----------------- 開發者：「試打今日」浮動鈕 -----------------
        private void CreateTestRunButton()
        {
            if (!TestRunButtonEnabled || _imgBossArt == null)
            {
                return;
            }

            var rt = _imgBossArt.rectTransform;
            var parent = rt.parent as RectTransform;
            if (parent == null)
            {
                return;
            }

            var go = new GameObject(TestRunButtonNode, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            go.transform.SetAsFirstSibling();

            var btnRect = go.GetComponent<RectTransform>();
            btnRect.anchorMin = btnRect.anchorMax = new Vector2(0.5f, 0.5f);
            btnRect.pivot = new Vector2(0.5f, 0.5f);
            btnRect.sizeDelta = TestRunButtonSize;
            btnRect.anchoredPosition = TestRunButtonPos;

            var image = go.GetComponent<Image>();
            image.color = TestRunButtonColor;
            image.raycastTarget = true;

            _testRunButton = go;
            _testRunButton.SetActive(false);

            var btn = go.AddComponent<Button>();

            var tGo = new GameObject("Text", typeof(RectTransform), typeof(Text));
            tGo.transform.SetParent(go.transform, false);
            var tRt = tGo.GetComponent<RectTransform>();
            tRt.anchorMin = Vector2.zero;
            tRt.anchorMax = Vector2.one;
            tRt.sizeDelta = Vector2.zero;
            tRt.anchoredPosition = Vector2.zero;
            tRt.pivot = new Vector2(0.5f, 0.5f);
            var text = tGo.GetComponent<Text>();
            text.text = TestRunButtonLabel;
            text.color = Color.white;
            text.fontSize = TestRunButtonFontSize;
            text.alignment = TextAnchor.MiddleCenter;

            btn.targetGraphic = image;

            btn.onClick.AddListener(OnClickTestRun);
        }

        private void OnClickTestRun()
        {
            if (_daily == null)
            {
                ShowTip(LocKeyProcessing);
                return;
            }

            OpenChallenge();
        }

        private GameObject Select(string node)
        {
            // All lookups go through Utilities.Select with the cached root transform, so they may
            // return null.
            return Utilities.Select(RootTransformCache, transform, node);
        }

        private Text SelectText(string node)
        {
            return Select(node)?.GetComponent<Text>();
        }

        private void BindClick(string node, Action call, SoundType soundType = SoundType.ButtonClick)
        {
            GameObject go = Select(node);
            if (go == null)
            {
                return;
            }

            // GetOrAdd reuses an existing click component, and assigning OnClickCall replaces any
            // earlier callback rather than adding a second one.
            ClickEventWithSound click = go.GetOrAddComponent<ClickEventWithSound>();
            click.SoundType = soundType;
            click.OnClickCall = call;
        }

        /// <summary>
        /// These helpers ignore null targets, so missing nodes never throw during redraws.
        /// </summary>
        private static void SetText(Text target, string value)
        {
            if (target != null)
            {
                target.text = value;
            }
        }

        private static void SetActive(GameObject target, bool active)
        {
            if (target != null)
            {
                target.SetActive(active);
            }
        }

        private static void SetAlpha(Graphic target, float alpha)
        {
            if (target == null)
            {
                return;
            }

            // Only alpha changes; the RGB values of the graphic are kept.
            Color color = target.color;
            color.a = alpha;
            target.color = color;
        }

        private static void ShowTip(string locKey)
        {
            // The key is localized at call time and raised as a fade tip.
            TipEvent.Trigger(TipEventType.Fade,
                MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(locKey));
        }

        /// <summary>
        /// These text properties are resolved on every access rather than cached.
        /// </summary>
        private static string TxtBossTitle => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("709");

        private static string TxtSpecimenCode => SocietiesBossDefine.Msg(31011, "實驗體代號");

        private static string TxtTabDaily => SocietiesBossDefine.Msg(31012, "鎮壓實驗體");

        private static string TxtTabWeek => SocietiesBossDefine.Msg(31013, "首領討伐戰");

        private static string TxtInfo => SocietiesBossDefine.Msg(8325, "說明");

        private static string TxtTodayRank => SocietiesBossDefine.Msg(31003, "今日評級");

        private static string TxtNotChallenged => SocietiesBossDefine.Msg(31004, "尚未挑戰");

        private static string TxtChallenge => SocietiesBossDefine.Msg(31006, "挑戰");

        private static string TxtClosed => SocietiesBossDefine.Msg(MsgClosed, "週一開放");

        private static string TxtRunsEmpty => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyRunsEmpty);

        private static string TxtHintTitle => SocietiesBossDefine.Msg(MsgHintTitle, "今日提示");

        public CanvasSocietiesDailyBoss() { }

        /// <summary>
        /// Grey tint applied to both the static art and the spine while the boss is closed.
        /// </summary>
        private static readonly Color ArtLocked = new Color(0.45f, 0.45f, 0.45f, 1f);

        private static readonly Color ArtNormal = Color.white;
        private static readonly Color TabPickedText = new Color32(53, 53, 53, 255); // #353535
        private static readonly Color TabIdleText = new Color32(105, 129, 139, 255); // #69818B

        private static readonly Vector2 TestRunButtonSize = new Vector2(150f, 96f);
        private static readonly Vector2 TestRunButtonPos = new Vector2(450f, 106f);
        private static readonly Color TestRunButtonColor = new Color(0.85f, 0.15f, 0.15f, 0.75f);

        private readonly List<Image> _tabButtons = new List<Image>();
        private readonly List<GameObject> _tabDots = new List<GameObject>();
        private readonly SocietiesBossArt _bossArt = new SocietiesBossArt();
        private readonly SocietiesBossSpine _bossSpine = new SocietiesBossSpine(1f, true, false);
        private readonly SocietiesBossHintFold _hintFold = new SocietiesBossHintFold();
        private readonly List<Text> _tabTexts = new List<Text>();
        private readonly List<Image> _stageSkins = new List<Image>();
        private readonly List<Image> _tabSkins = new List<Image>();
        private readonly List<GameObject> _tierRings = new List<GameObject>();
        private readonly List<Text> _tierNames = new List<Text>();
        /// <summary>
        /// Not readonly because SetDailyInfo replaces it. It starts empty, so FindTier returns null
        /// before any data arrives.
        /// </summary>
        private List<SocietiesDailyBossTier> _tiers = new List<SocietiesDailyBossTier>();
        /// <summary>
        /// Always within 1 to 3. Both LoadPickedDifficulty and OnClickTier keep it there.
        /// </summary>
        private int _pickedDifficulty = 1;

        // 動態骨架天花板：標題 + 右側按鈕
        private static readonly string[] SpineCeilingNodes = {
            "txt_DailyName", "btn_BossRule", "DailyLockMini"
        };
    }
}
