/*
 * A Unity popup that shows a club's weekly review: a tier badge, the score against its maximum, a
 * percentile pill, the rows for each scored item, the award and qualification lines, and last
 * week's result. It listens on three event channels. Review events open the popup, store a data
 * snapshot, switch it to a settling state or close it; club and lobby events close it or update
 * the cached own-info. Opening applies the localized static texts, shows the canvas and asks
 * SocietiesRefresh for review data, while the drawn values come only from snapshots passed to
 * SetSnapshot. UI nodes are looked up by name once in InitializeUI, and most setters skip a node
 * that is missing.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.UI;

namespace Lobby
{
    /// <summary>社團評鑑彈窗。
    /// 由 SocietiesReviewEvent 開啟並帶入評鑑資料；點空白／×、社團主畫面或大廳事件關閉。</summary>
    public class CanvasSocietiesReview : BaseUIController, IEventListener<SocietiesReviewEvent>, IEventListener<SocietiesEvent>, IEventListener<LobbyEvent>
    {
        /// <summary>
        /// Static, so every instance shares it and the last ShowCanvas or HideCanvas call decides
        /// its value; any code can check it without a reference to the popup.
        /// </summary>
        public static bool IsOpened { get; private set; }

        private Text _txtTier;
        private Text _txtTotal;
        private Text _txtPercent;
        private GameObject _objPercentPill;
        private Text _txtThreshold;
        private SocietiesReviewLoopScrollInitialize _scroll;
        private Text _txtAward;
        private Text _txtActive;
        private Text _txtWeekLabel;
        private Text _txtTotalMax;
        private Text _txtQualify;
        private Text _txtFootnote;
        private Text _txtLast;

        /// <summary>
        /// Cached own-club info; both OpenReview and SetMyInfo keep the previous value when the
        /// event carries null.
        /// </summary>
        private SocietiesMyInfo _myInfo;
        /// <summary>
        /// Last snapshot received; null until the first SetReview. RefreshHeader, RefreshAward and
        /// RefreshLast dereference it without a check, so they run only from SetSnapshot after its
        /// null guard.
        /// </summary>
        private SocietiesReviewListInfo _snapshot;

        #region ==================================== UI ====================================
        /// <summary>
        /// Badge sprites assigned in the inspector and chosen by BadgeOf; _badgeOther stands for
        /// "no grade".
        /// </summary>
        [SerializeField] private Sprite _badgeS;
        [SerializeField] private Sprite _badgeA;
        [SerializeField] private Sprite _badgeB;
        [SerializeField] private Sprite _badgeC;
        [SerializeField] private Sprite _badgeD;
        [SerializeField] private Sprite _badgeOther;
        private Image _imgTierBadge;

        /// <summary>「點擊空白處關閉」提示文字的節點名。</summary>
        private const string NodeCloseHint = "txt_CloseHint";

        private SocietiesSectionHeader _weekHeader;
        private SocietiesSectionHeader _awardHeader;
        #endregion
        #region ==================================== override ====================================
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            IsOpened = true;
            // The close-hint text is pushed on show and the same node popped on hide, so the
            // shared hint stack follows this popup's visibility.
            SocietiesCloseHintStack.Push(SelectText(NodeCloseHint));
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            IsOpened = false;
            SocietiesCloseHintStack.Pop(SelectText(NodeCloseHint));
        }

        /// <summary>
        /// OpenReview caches the info and requests data, SetReview stores and draws a snapshot, and
        /// Settling blanks the content; other types are ignored.
        /// </summary>
        public void OnEventTrigger(SocietiesReviewEvent events)
        {
            switch (events.Type)
            {
                case SocietiesReviewEventType.OpenReview:
                    OpenWithInfo(events.MyInfo);
                    break;
                case SocietiesReviewEventType.CloseReview:
                    HideCanvas();
                    break;
                case SocietiesReviewEventType.SetReview:
                    SetSnapshot(events.Snapshot);
                    break;
                case SocietiesReviewEventType.Settling:
                    ShowSettling();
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
                    if (events.MyInfo != null) _myInfo = events.MyInfo;
                    break;
            }
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.CloseUI)
            {
                HideCanvas();
            }
        }
        #endregion

        /// <summary>初始化UI</summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();

            _txtTier = SelectText("txt_ReviewTier");
            _txtTotal = SelectText("txt_ReviewTotal");
            _txtPercent = SelectText("txt_ReviewPercent");
            _objPercentPill = Select("img_ReviewPercentPill")?.gameObject;
            _txtThreshold = SelectText("txt_ReviewThreshold");
            _scroll = Select("LoopVerticalScroll")?.GetComponent<SocietiesReviewLoopScrollInitialize>();
            // The scroll is initialized once here, before RefreshGroups or ShowSettling give it a
            // row list.
            if (_scroll != null) _scroll.Initialize();
            _txtAward = SelectText("txt_ReviewAward");
            _txtActive = SelectText("txt_ReviewActive");
            _txtFootnote = SelectText("txt_ReviewFootnote");
            _txtLast = SelectText("txt_ReviewLast");
            _txtWeekLabel = SelectText("txt_ReviewWeekLabel");
            _txtTotalMax = SelectText("txt_ReviewTotalMax");
            _txtQualify = SelectText("txt_ReviewQualify");
            _imgTierBadge = Select("img_ReviewTierBox")?.GetComponent<Image>();
            // The week label node may carry a SocietiesSectionHeader; if it does, SetHeader writes
            // through it, otherwise it writes the plain Text.
            _weekHeader = Select("txt_ReviewWeekLabel")?.GetComponent<SocietiesSectionHeader>();
            _awardHeader = Select("txt_ReviewAwardTitle")?.GetComponent<SocietiesSectionHeader>();
        }

        /// <summary>初始化節點點擊事件</summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            BindClick("btn_CloseView", HideCanvas, SoundType.Cancel);
            // The mask behind the panel closes the popup like the × button, with the same cancel
            // sound.
            BindClick("img_Mask", HideCanvas, SoundType.Cancel);
            BindClick("btn_ReviewRewardPreview", OpenRewardPreview, SoundType.ButtonClick);
            BindClick("txt_ReviewInfo", OpenReviewInfo, SoundType.ButtonClick);
        }

        /// <summary>註冊事件</summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<SocietiesReviewEvent>(this);
            EventMGR.Subscribe<SocietiesEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        /// <summary>取消註冊事件</summary>
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<SocietiesReviewEvent>(this);
            EventMGR.UnSubscribe<SocietiesEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        /// <summary>初始化資料</summary>
        protected override void InitializeData()
        {
            base.InitializeData();

            // Static texts are set once at init and the canvas starts hidden, which also leaves
            // IsOpened false.
            ApplyStaticTexts();
            HideCanvas();
        }
        #region -- init ---
        private void OpenWithInfo(SocietiesMyInfo info)
        {
            if (info != null) _myInfo = info;
            // Reapplied on every open, not only at init.
            ApplyStaticTexts();
            // Shown before the request so that IsShow is already true if SetReview arrives;
            // SetSnapshot stores a snapshot but does not draw it while hidden.
            ShowCanvas();
            SocietiesRefresh.ReviewInfo("");
        }

        /// <summary>靜態文本套語言（TextID 優先，查無時退回預設值）。</summary>
        private void ApplyStaticTexts()
        {
            SetText(SelectText("txt_Title"), TxtTitle);
            SetText(_txtFootnote, TxtFootnote);
            SetHeader(_weekHeader, _txtWeekLabel, TxtThisWeek);
            SetHeader(_awardHeader, SelectText("txt_ReviewAwardTitle"), TxtAwardTitle);
            SetText(SelectText("txt_ReviewSettlePill"), TxtSettlePill);
            SetText(SelectText("txt_ReviewQualifyLabel"), TxtQualifyLabel);
            SetText(SelectText("txt_ReviewRewardPreview"), TxtRewardPreview);
            // The info link wraps its localized title in an ⓘ prefix and a › suffix to read as a
            // tappable link.
            SetText(SelectText("txt_ReviewInfo"), "ⓘ " + TxtInfoTitle + " ›");
            SetText(SelectText(NodeCloseHint), SocietiesReviewDefine.Localized("825", "點擊空白處關閉"));
        }
        #endregion
        #region -- 評鑑資料更新 ---
        private void SetSnapshot(SocietiesReviewListInfo snapshot)
        {
            // A null snapshot is ignored and the previous one stays.
            if (snapshot == null) return;
            _snapshot = snapshot;
            // A snapshot received while hidden is kept, but it is drawn only by a later
            // SetSnapshot call made while the popup is shown.
            if (!IsShow) return;

            // The footnote is reset because ShowSettling replaces it with the settling message.
            SetText(_txtFootnote, TxtFootnote);
            RefreshHeader();
            RefreshGroups();
            RefreshAward();
            RefreshLast();
        }
        #endregion

        /// <summary>結算中：標註不可用，並隱藏各內容敘述。</summary>
        private void ShowSettling()
        {
            // The settling state is ignored while hidden.
            if (!IsShow) return;

            // An empty grade counts as no grade, so the badge falls back to _badgeOther and the
            // tier text is hidden.
            ApplyTierBadge(string.Empty);
            SetText(_txtTotal, NoDataText);
            SetText(_txtTotalMax, string.Empty);
            SetText(_txtPercent, string.Empty);
            if (_objPercentPill != null) _objPercentPill.SetActive(false);
            // An empty list clears the item rows.
            _scroll?.SetListBank(new List<SocietiesReviewRow>());
            SetText(_txtAward, string.Empty);
            SetText(_txtActive, string.Empty);
            SetText(_txtQualify, string.Empty);
            SetText(_txtLast, string.Empty);
            SetText(_txtFootnote, TxtSettling);
        }

        #region -- 主體 ---
        private void RefreshHeader()
        {
            // The current-week info is assumed non-null here, because cur.Items and cur.ScoreTotal
            // are read directly.
            SocietiesReviewInfo cur = _snapshot.This;
            string grade = SocietiesReviewDefine.GradeText(cur);
            ApplyTierBadge(grade);

            double totalMax = SocietiesReviewDefine.TotalMax(cur.Items);
            SetHeader(_weekHeader, _txtWeekLabel, TxtThisWeek);
            SetText(_txtTotal, SocietiesReviewDefine.Num(cur.ScoreTotal));
            // The maximum is shown only when positive: a maximum of 0 leaves the field empty,
            // while a positive one shows "/ " followed by the grouped number in the score format.
            SetText(_txtTotalMax, totalMax > 0d ? TxtSlash + string.Format(TxtScoreFormat, SocietiesReviewDefine.NumGrouped(totalMax)) : string.Empty);
            string percentText = SocietiesReviewDefine.PercentText(_snapshot.LastPercent);
            SetText(_txtPercent, string.IsNullOrEmpty(percentText) ? string.Empty : string.Format(TxtPercentFormat, percentText));
            // The pill is visible only when PercentText produced text, so it hides together with
            // the empty percent label.
            if (_objPercentPill != null) _objPercentPill.SetActive(!string.IsNullOrEmpty(percentText));
            string threshold = SocietiesReviewDefine.TierThresholdText(_snapshot.TierScore);
            // The threshold line stays empty when TierThresholdText returns nothing.
            SetText(_txtThreshold, string.IsNullOrEmpty(threshold) ? string.Empty : string.Format(TxtThresholdFormat, threshold));
        }

        private void RefreshGroups()
        {
            // This method uses ?. where the others do not: a null This passes null Items to
            // BuildRows and a total of 0 to the check.
            List<SocietiesReviewRow> rows = SocietiesReviewDefine.BuildRows(_snapshot.This?.Items);
            // The rows are only compared with the total here; a mismatch does not stop the list
            // from being shown.
            SocietiesReviewDefine.WarnIfRowsMismatch(rows, _snapshot.This?.ScoreTotal ?? 0d);
            _scroll?.SetListBank(rows);
        }
        #endregion
        #region -- 獎勵／說明 ---
        private void RefreshAward()
        {
            SocietiesReviewInfo cur = _snapshot.This;
            // The award label falls back to the "no award for this grade" text when Label returns
            // nothing.
            string awardLabel = SocietiesAwardInfo.Label(cur.Awards);
            long bonus = BonusAmount(cur.PercentBonus);
            string percentText = SocietiesReviewDefine.PercentText(_snapshot.LastPercent);

            string award = string.Format(TxtAwardFormat, SocietiesReviewDefine.GradeText(cur), string.IsNullOrEmpty(awardLabel) ? TxtAwardNone : awardLabel);
            // The bonus is appended only when the summed amount is positive and a percent text
            // exists; for example, percent "5" and bonus 3 add " 全服 前 5% 加碼 社團獎章 ×3" with the
            // default format.
            if (bonus > 0L && !string.IsNullOrEmpty(percentText))
            {
                award += " " + string.Format(TxtBonusFormat, percentText, bonus);
            }
            SetText(_txtAward, award);

            // Qualified members see their active-day count; others see the hint on how to qualify.
            Utility.LegacyTextWrap.SetText(_txtActive, _snapshot.MyQualified ? string.Format(TxtActiveFormat, _snapshot.MyActiveDays) : TxtNotQualified);
            if (_txtQualify != null)
            {
                // The qualify label sets both its text and its colour, using the green-ish or
                // brown-ish constants below.
                _txtQualify.text = _snapshot.MyQualified ? TxtQualified : TxtNotQualifiedShort;
                _txtQualify.color = _snapshot.MyQualified ? QualifiedColor : NotQualifiedColor;
            }
        }

        private void RefreshLast()
        {
            SocietiesReviewInfo last = _snapshot.Last;
            // When last week has no data, only the "no record" text is shown.
            if (!SocietiesReviewDefine.HasData(last))
            {
                SetText(_txtLast, TxtLastNone);
                return;
            }
            // Rich text: the label is drawn at LastLabelFontSize in LastLabelColorHex, followed by
            // a full-width space, then the grade and the score joined by "・".
            SetText(_txtLast,
                $"<size={LastLabelFontSize}><color=#{LastLabelColorHex}>{TxtLastTitle}</color></size>　"
                + string.Format(TxtGradeFormat, SocietiesReviewDefine.GradeText(last))
                + "・"
                + string.Format(TxtScoreFormat, SocietiesReviewDefine.Num(last.ScoreTotal)));
        }

        private void OpenRewardPreview()
        {
            // ?. lets the button work before any snapshot arrives; with no last week, the grade is
            // empty and the rank and club total are 0.
            SocietiesReviewInfo last = _snapshot?.Last;
            bool hasLast = SocietiesReviewDefine.HasData(last);
            string grade = hasLast ? SocietiesReviewDefine.GradeText(last) : string.Empty;
            // Last week's extras are found by WeekKey; when no match is found, rank and total also
            // fall back to 0.
            SocietiesReviewWeekExtra lastWeek = hasLast ? SocietiesEvaluationDefine.FindWeek(_snapshot, last.WeekKey) : null;
            CanvasSocietiesRewardPreview.Open(SocietiesRewardPreviewDefine.BuildEvaluation(grade, lastWeek != null ? lastWeek.Rank : 0, lastWeek != null ? lastWeek.ClubTotal : 0));
        }

        private void OpenReviewInfo()
        {
            CanvasSocietiesTip.ShowInfo(TxtInfoTitle, TxtInfoContent, true);
        }
        #endregion

        #region ==================================== func ====================================
        /// <summary>
        /// Sums Amount over the list in a long; a null list gives 0 and null entries are skipped,
        /// so amounts [2, null, 3] give 5.
        /// </summary>
        private static long BonusAmount(List<SocietiesAwardInfo> bonus)
        {
            long out_ = 0L;
            if (bonus == null) return out_;
            for (int i = 0; i < bonus.Count; i++)
            {
                if (bonus[i] != null) out_ += bonus[i].Amount;
            }
            return out_;
        }

        /// <summary>取 <see cref="RootTransformCache"/> 內節點。</summary>
        private GameObject Select(string node) { return Utility.Other.Utilities.Select(RootTransformCache, transform, node); }

        /// <summary>
        /// Null when the node is missing or has no Text component.
        /// </summary>
        private Text SelectText(string node) { return Select(node)?.GetComponent<Text>(); }

        /// <summary>
        /// A missing node leaves the click unbound without an error; GetOrAddComponent reuses an
        /// existing listener, so binding the same node again overwrites its sound and callback.
        /// </summary>
        private void BindClick(string node, System.Action call, SoundType soundType = SoundType.ButtonClick)
        {
            GameObject obj = Select(node);
            if (obj == null) return;
            ClickEventWithSound listener = obj.GetOrAddComponent<ClickEventWithSound>();
            listener.SoundType = soundType;
            listener.OnClickCall = call;
        }

        private static void SetText(Text target, string value) { if (target != null) target.text = value; }

        /// <summary>
        /// The header component wins when present; the plain Text is written only when there is no
        /// header.
        /// </summary>
        private static void SetHeader(SocietiesSectionHeader header, Text fallback, string value)
        {
            if (header != null)
            {
                header.SetText(value);
                return;
            }
            SetText(fallback, value);
        }

        /// <summary>
        /// Text colours for the qualified and not-qualified states of _txtQualify.
        /// </summary>
        private static readonly Color QualifiedColor = new Color32(78, 146, 127, 255);
        private static readonly Color NotQualifiedColor = new Color32(163, 124, 77, 255);

        private void ApplyTierBadge(string grade)
        {
            // Trace: "A" with _badgeA set shows the image and hides the text; an unlisted grade
            // such as "SS" gets no sprite, so the image is disabled and "SS" is shown as text; an
            // empty grade uses _badgeOther and hides the text.
            bool isNoGrade = IsNoGrade(grade);
            Sprite sprite = BadgeOf(grade, isNoGrade);

            if (_imgTierBadge != null)
            {
                // The sprite is replaced only when one was found; when none was found, the image
                // is disabled instead.
                if (sprite != null) _imgTierBadge.sprite = sprite;
                _imgTierBadge.enabled = sprite != null;
            }

            // The text shows only for a real grade that cannot be drawn as a badge, either because
            // the image node is missing or because there is no sprite.
            bool showText = !isNoGrade && (_imgTierBadge == null || sprite == null);
            if (_txtTier == null) return;
            _txtTier.text = isNoGrade ? string.Empty : grade;
            _txtTier.gameObject.SetActive(showText);
        }

        private static bool IsNoGrade(string grade)
        {
            // Empty, null, and the name SocietiesReviewDefine.TierName gives for -1 all count as
            // no grade.
            return string.IsNullOrEmpty(grade) || grade == SocietiesReviewDefine.TierName(-1);
        }

        private Sprite BadgeOf(string grade, bool noGrade)
        {
            // If _badgeOther is not assigned, this returns null and ApplyTierBadge disables the
            // image.
            if (noGrade) return _badgeOther;
            switch (grade)
            {
                case "S": return _badgeS;
                case "A": return _badgeA;
                case "B": return _badgeB;
                case "C": return _badgeC;
                case "D": return _badgeD;
                // Grades outside S to D get no sprite, which makes ApplyTierBadge fall back to
                // showing the text.
                default: return null;
            }
        }
        #endregion

        #region -- UI 文案（TextTable 優先、預設值退回）---
        /// <summary>
        /// Font size and hex colour used in the rich-text label of RefreshLast.
        /// </summary>
        private const int LastLabelFontSize = 30;
        private const string LastLabelColorHex = "62808D";

        private static string TxtTitle => SocietiesReviewDefine.Localized("30047", "社團評鑑");
        private static string TxtThisWeek => SocietiesReviewDefine.Localized("31601", "本週評鑑度");
        private static string TxtScoreFormat => SocietiesReviewDefine.Localized("31604", "{0} 分");
        private const string TxtSlash = "/ ";
        private static string TxtPercentFormat => SocietiesReviewDefine.Localized("31607", "上週全服 前 {0}%");
        private static string TxtThresholdFormat => SocietiesReviewDefine.Localized("31608", "評級門檻　{0}");
        private static string TxtAwardTitle => SocietiesReviewDefine.Localized("31629", "週結算獎勵");
        private static string TxtAwardFormat => SocietiesReviewDefine.Localized("31629", "週結算獎勵：評級 {0} ＝ 每位社員 {1}");
        private static string TxtAwardNone => SocietiesReviewDefine.Localized("31639", "（本評級無獎勵）");
        private static string TxtBonusFormat => SocietiesReviewDefine.Localized("31631", "全服 前 {0}% 加碼 社團獎章 ×{1}");
        private static string TxtActiveFormat => SocietiesReviewDefine.Localized("31624", "{0} 個活躍日，符合領獎資格");
        private static string TxtNotQualified => SocietiesReviewDefine.Localized("31625", "完成社團活動以取得資格");
        private static string TxtLastTitle => SocietiesReviewDefine.Localized("31603", "上週評鑑");
        private static string TxtGradeFormat => SocietiesReviewDefine.Localized("31509", "評級 {0}");
        /// <summary>
        /// Shown as the total while settling.
        /// </summary>
        private const string NoDataText = "-";
        private static string TxtSettlePill => SocietiesReviewDefine.Localized("31640", "結算後自動發放");
        private static string TxtQualifyLabel => SocietiesReviewDefine.Localized("31641", "獲獎資格");
        private static string TxtNotQualifiedShort => SocietiesReviewDefine.Localized("31642", "尚未達成");
        private static string TxtRewardPreview => SocietiesReviewDefine.Localized("31643", "獎勵預覽");
        private static string TxtQualified => SocietiesReviewDefine.Localized("780", "已達成");
        /// <summary>
        /// Unlike the other texts, this one goes through FallbackText.Get with three fallback
        /// strings instead of Localized.
        /// </summary>
        private static string TxtSettling => Utility.FallbackText.Get("717", "本週結算中，請稍後再試", "本周结算中，请稍后再试", "Weekly settlement in progress; try again later");
        private static string TxtLastNone => SocietiesReviewDefine.Localized("31635", "上週尚無評鑑紀錄");
        private static string TxtFootnote => SocietiesReviewDefine.Localized("31637", "本週分數暫估，以週一結算為準");
        private static string TxtInfoTitle => SocietiesReviewDefine.Localized("31644", "評鑑說明");
        /// <summary>
        /// Three localized paragraphs joined by blank lines form the body of the info tip opened by
        /// OpenReviewInfo.
        /// </summary>
        private static string TxtInfoContent => SocietiesReviewDefine.Localized("31645", "提升社團等級、升級計畫與交換欄位（經費要花掉才算分）\n社員參與的天數與人數\n參與交換的人數與完成的交換次數")
                                              + "\n\n"
                                              + SocietiesReviewDefine.Localized("31628", "當天完成任一項社團活動（領取派遣、鎮壓實驗體、首領討伐戰、完成技能交換）就算 1 個活躍日，計入當時所在的社團。")
                                              + "\n\n"
                                              + SocietiesReviewDefine.Localized("31636", "評鑑不計首領討伐戰傷害、訓練值與經費餘額");
        #endregion
    }
}
