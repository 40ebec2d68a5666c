/*
 * Shows a club's weekly training value, the damage bonus it currently earns, and a table of tier
 * thresholds and bonuses with the next unreached tier highlighted. The static Open clones the page
 * and then raises OpenTrainInfo. That handler fills the texts, draws the cached value, shows the
 * canvas, shrinks the rules block to fit and requests fresh club info. A later SetMyInfo event
 * redraws the value only while the static IsOpened flag is set, and ShowCanvas and HideCanvas keep
 * that flag in step. Tier rows come from one template row found at initialization and are cloned
 * on demand to match the table length.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Other;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// 社團內容/訓練 — 訓練值累積頁。
    ///
    ///   標題「訓練值」+「本週訓練值」累積數與目前的「首領討伐戰傷害加成」；
    ///   以及「訓練值門檻／傷害加成」逐階表，下一階那一列會高亮，提示玩家再累積多少就能升到下一檔。
    ///   純顯示；門檻／加成逐階值來自 ClubSetting（TRAIN_THRESHOLDS／TRAIN_DMG_BONUS），
    ///   門檻列數為表款實際筆數（不寫死 3 列）。
    ///   開啟時另拉一次社團 info，SocietiesEvent.SetMyInfo 回來後刷新訓練值。
    ///
    ///   底部規則說明逐行附 • bullet（SocietiesRuleBullets）；規則區段標題有 SocietiesSectionHeader 時用其橫幅。
    /// </summary>
    public class CanvasSocietiesTrainInfo : BaseUIController,
        IEventListener<SocietiesTrainInfoEvent>,
        IEventListener<SocietiesEvent>,
        IEventListener<LobbyEvent>
    {
        /// <summary>
        /// Message IDs passed to SocietiesBossDefine.Msg; each call site pairs its ID with a
        /// literal fallback text.
        /// </summary>
        private const int MsgTitle = 31309;          // 訓練值
        private const int MsgTrainValue = 31339;     // 本週訓練值
        private const int MsgBonus = 31340;          // 首領討伐戰傷害加成
        private const int MsgThresholdHead = 31343;  // 訓練值門檻
        private const int MsgBonusHead = 31344;      // 傷害加成
        private const int MsgRules = 31345;          // 訓練值規則說明
        private const int MsgResetHint = 31380;      // 每週一 00:00 重置
        private const int MsgRuleHead = 31349;       // 訓練值說明（規則區段標題）
        private const int MsgNextTag = 31350;        // 下一階（門檻列標示）
        private const string TierRowName = "img_TierRow";
        private const string TxtRuleHead = "訓練值說明";    // ID 31349
        private const string TxtNextTag = "下一階";         // ID 31350
        private const string TxtCloseHint = "點擊空白處關閉"; // （ID 825）
        private const int MsgCloseHint = 825;
        /// <summary>
        /// Lower bound on the rules block scale in FitRuleBody. RuleBodyHeight is the height the
        /// block is measured against and reset to on each fit.
        /// </summary>
        private const float MinRuleBodyScale = 0.64285713f; // 規則區段縮小的下限
        private const float RuleBodyHeight = 290f;        // RuleBody 原始高度
        private Transform _ruleBody;                      // 規則區段容器
        private GameObject _bulletTemplate;               // 説明間的 • bullet 範本
        /// <summary>
        /// Index 0 wraps the editor template and later entries are clones. Rows are never removed,
        /// only hidden.
        /// </summary>
        private readonly List<TierRow> _tierRows = new List<TierRow>();

        // img_TierRow 的一般底（全透明）、下一階列高亮底（#6CC0E030）
        private static readonly Color RowColorNormal = new Color(1f, 1f, 1f, 0f);
        /// <summary>
        /// Highlight background for the next tier row; its 0x30 alpha keeps it mostly transparent.
        /// </summary>
        private static readonly Color RowColorNext = new Color32(0x6C, 0xC0, 0xE0, 0x30);

        /// <summary>
        /// Cached references into one tier row. Any child lookup can be null when its node is
        /// absent, and ApplyTierRows checks Background, Accent and NextTag before using them.
        /// </summary>
        private struct TierRow
        {
            public GameObject Root;
            public Image Background;
            public GameObject Accent;
            public GameObject NextTag;
            public Text Threshold;
            public Text Bonus;
        }
        /// <summary>目前訓練值資訊頁是否為開啟狀態。</summary>
        public static bool IsOpened { get; private set; }

        /// <summary>開啟訓練值頁。經 LobbyCreate 克隆，克隆完送 OpenTrainInfo 給它。</summary>
        public static void Open()
        {
            // The event is raised from the clone callback, not directly, so the page instance
            // exists before OpenTrainInfo is dispatched.
            LobbyCreate.Inst.CloneSocietiesTrainInfo(delegate ()
            {
                SocietiesTrainInfoEvent.Trigger(SocietiesTrainInfoEventType.OpenTrainInfo);
            });
        }

        public void OnEventTrigger(SocietiesTrainInfoEvent events)
        {
            switch (events.Type)
            {
                case SocietiesTrainInfoEventType.OpenTrainInfo:
                    ApplyTexts();
                    // With no cached club info the page starts at 0, so no tier is reached and the
                    // first row is marked as next.
                    ApplyTrainValue((SocietiesCache.MyInfo != null) ? SocietiesCache.MyInfo.TrainValue : 0);
                    ShowCanvas();
                    // This runs after ApplyTexts, so the rule bullets are already filled when the
                    // block is measured.
                    FitRuleBody(); // 規則區段放不下時等比縮小
                    // 另拉一次社團 info，SetMyInfo 回來後刷新。
                    SocietiesRefresh.Info("");
                    break;
                case SocietiesTrainInfoEventType.CloseTrainInfo:
                    HideCanvas();
                    break;
            }
        }

        // 資料來源：SetMyInfo（由此頁自行發送 info 介面後觸發）。
        public void OnEventTrigger(SocietiesEvent events)
        {
            switch (events.Type)
            {
                case SocietiesEventType.CloseInfo:
                    HideCanvas();
                    break;
                case SocietiesEventType.SetMyInfo:
                    // Info that arrives while the page is hidden is ignored, and so is a null
                    // payload.
                    if (IsOpened && events.MyInfo != null)
                        ApplyTrainValue(events.MyInfo.TrainValue);
                    break;
            }
        }

        // 關閉全部畫面時 → 關閉此頁。
        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.CloseAllCanvas)
            {
                HideCanvas();
            }
        }

        /// <summary>開啟時設定 IsOpened；關閉時清除。</summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            // The flag is set after the base call; SetMyInfo handling depends on it.
            IsOpened = true;
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            IsOpened = false;
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();
            _ruleBody = Select("RuleBody")?.transform;
            _bulletTemplate = Select("BulletTemplate");
            if (_bulletTemplate != null) _bulletTemplate.SetActive(false); // 範本不顯示
            // 逐階列以編輯器中已配置的 img_TierRow 為版型範本，依底表階數動態複製（不寫死 3 列）。
            GameObject template = Select(TierRowName);
            // Without the template node the list stays empty, and ApplyTierRows then draws no rows
            // at all.
            if (template != null) _tierRows.Add(BuildTierRow(template));
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            // The close button and the background mask both hide the page and play the cancel
            // sound.
            BindClick("btn_CloseView", delegate () { HideCanvas(); }, SoundType.Cancel);
            BindClick("img_Mask", delegate () { HideCanvas(); }, SoundType.Cancel);
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<SocietiesTrainInfoEvent>(this);
            EventMGR.Subscribe<SocietiesEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<SocietiesTrainInfoEvent>(this);
            EventMGR.UnSubscribe<SocietiesEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // The page starts hidden, which also leaves IsOpened false until the page is opened.
            HideCanvas();
        }

        private void ApplyTexts()
        {
            SetText(SelectText("txt_Title"), SocietiesBossDefine.Msg(MsgTitle, "訓練值"));
            SetText(SelectText("txt_TrainValueLabel"), SocietiesBossDefine.Msg(MsgTrainValue, "本週訓練值"));
            SetText(SelectText("txt_BonusLabel"), SocietiesBossDefine.Msg(MsgBonus, "首領討伐戰傷害加成"));
            SetText(SelectText("txt_ThresholdHead"), SocietiesBossDefine.Msg(MsgThresholdHead, "訓練值門檻"));
            SetText(SelectText("txt_BonusHead"), SocietiesBossDefine.Msg(MsgBonusHead, "傷害加成"));
            ApplyRuleHead(SocietiesBossDefine.Msg(MsgRuleHead, TxtRuleHead));
            SetText(SelectText("txt_CloseHint"), SocietiesBossDefine.Msg(MsgCloseHint, TxtCloseHint));
            CloseHintFlash.Attach(SelectText("txt_CloseHint"));
            ApplyRules(SocietiesBossDefine.Msg(MsgRules, "・完成並領取「體能訓練」派遣，可累積全社共用訓練值。/n・達標後，首領討伐戰傷害加成於下一場戰鬥生效。"));
        }

        /// <summary>分節標題：有 SocietiesSectionHeader 就用統一圖樣（橫幅＋文字），否則沿用舊 Text。</summary>
        private void ApplyRuleHead(string text)
        {
            GameObject node = Select("txt_RuleHead");
            if (node == null) return;
            // The section header component is used when present; otherwise a plain Text on the
            // same node is used.
            SocietiesSectionHeader header = node.GetComponent<SocietiesSectionHeader>();
            if (header != null) header.SetText(text);
            else SetText(node.GetComponent<Text>(), text);
        }

        // 規則文字拆行後逐行填入 • bullet 列，並設定重置時間提示
        private void ApplyRules(string text)
        {
            SocietiesRuleBullets.Fill(_ruleBody, _bulletTemplate, SocietiesRuleBullets.Split(text));
            SetText(SelectText("txt_RuleClock"), SocietiesBossDefine.Msg(MsgResetHint, "每週一 00:00 重置"));
        }

        // 規則區段：先回到原尺寸與原始高度量所需高度；放得下就結束，
        // 放不下就撐高到所需高度，再依「原始高／所需高」等比縮小（下限 MinRuleBodyScale）。
        private void FitRuleBody()
        {
            RectTransform rect = _ruleBody as RectTransform;
            if (rect == null) return;
            // Scale and height are reset first so that a shrink from an earlier opening does not
            // affect the new measurement.
            rect.localScale = Vector3.one; // 先回到原尺寸量所需高度
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, RuleBodyHeight);
            LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
            float height = LayoutUtility.GetPreferredHeight(rect);
            // For example, a preferred height of 250 fits inside 290, so the block stays at scale
            // 1.
            if (height <= 0f || height <= RuleBodyHeight) return; // 未量到或放得下
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
            // For example, a preferred height of 400 gives 290 / 400 = 0.725. A height of 1000
            // would give 0.29, so the lower bound is used instead.
            float scale = Mathf.Max(MinRuleBodyScale, RuleBodyHeight / height);
            rect.localScale = new Vector3(scale, scale, 1f);
        }

        /// <summary>「目前訓練值」、逐階列（以編輯器的 img_TierRow 為範本、依底表階數動態複製）
        /// 與「傷害加成」達標值。下一階 = 訓練值尚未達標的第一階：該列高亮（水藍底 #6CC0E030、開啟 "img_TierNextTag"）；
        /// 沒有下一階（已達最高檔）就全列透明底、不顯示 "img_TierNextTag"。</summary>
        private void ApplyTrainValue(long trainValue)
        {
            ClubSettingClass setting = ClubSettingTable.Inst?.Setting;
            int[] thresholds = setting?.TRAIN_THRESHOLDS ?? Array.Empty<int>();
            int[] bonus = setting?.TRAIN_DMG_BONUS ?? Array.Empty<int>();
            // Taking the shorter length keeps both arrays indexable when the table lists more
            // thresholds than bonuses, or more bonuses than thresholds.
            int tierCount = Mathf.Min(thresholds.Length, bonus.Length); // 防呆取短者
            int achieved = -1;
            // The loop does not stop early, so achieved ends as the last index whose threshold the
            // value meets. For example, with thresholds 100, 300 and 600 and a value of 350,
            // achieved becomes 1.
            for (int i = 0; i < tierCount; i++)
            {
                if (trainValue >= thresholds[i]) achieved = i;
            }
            // N0 with the invariant culture groups thousands, so 12345 shows as 12,345.
            SetText(SelectText("txt_TrainValue"), trainValue.ToString("N0", CultureInfo.InvariantCulture));
            // Below the first threshold, achieved is -1 and the bonus label receives 0.
            SetText(SelectText("txt_Bonus"), SocietiesBossDefine.BonusLabel(achieved >= 0 ? bonus[achieved] : 0));
            // In the example above, next is 2, so the 600 row is highlighted. At a value of 700,
            // next is 3, which equals tierCount, so no row matches.
            int next = achieved + 1; // 下一個門檻列的索引（0 起算）；>= tierCount 表示已達最高檔
            ApplyTierRows(thresholds, bonus, tierCount, next);
        }

        private void ApplyTierRows(int[] thresholds, int[] bonus, int tierCount, int next)
        {
            // There is nothing to draw when no template row was found at initialization.
            if (_tierRows.Count == 0) return;
            EnsureTierRows(tierCount);
            for (int i = 0; i < _tierRows.Count; i++)
            {
                TierRow row = _tierRows[i];
                // Rows beyond the current table length, left over from an earlier longer table,
                // are hidden rather than destroyed.
                bool show = i < tierCount;
                row.Root.SetActive(show);
                if (!show) continue;
                bool isNext = i == next;
                SetText(row.Threshold, thresholds[i].ToString("N0", CultureInfo.InvariantCulture));
                SetText(row.Bonus, SocietiesBossDefine.BonusLabel(bonus[i]));
                if (row.Background != null) row.Background.color = isNext ? RowColorNext : RowColorNormal;
                if (row.Accent != null) row.Accent.SetActive(isNext);
                if (row.NextTag != null)
                {
                    row.NextTag.SetActive(isNext);
                    // Passing true lets the search for the tag's Text include inactive children.
                    if (isNext) SetText(row.NextTag.GetComponentInChildren<Text>(true), SocietiesBossDefine.Msg(MsgNextTag, TxtNextTag));
                }
            }
        }

        private void EnsureTierRows(int count) // 列數不足時依模板複製補齊
        {
            // Index 0 exists here because ApplyTierRows returns before calling this method when
            // the list is empty.
            GameObject template = _tierRows[0].Root;
            while (_tierRows.Count < count)
            {
                // Clones go under the template's parent without keeping world position. Each name
                // takes the current count as a suffix, so the second row becomes img_TierRow_1.
                GameObject clone = Instantiate(template, template.transform.parent, false);
                clone.name = string.Format("{0}_{1}", TierRowName, _tierRows.Count);
                _tierRows.Add(BuildTierRow(clone));
            }
        }

        /// <summary>
        /// Child nodes are looked up by name directly under the row, and Background is the row's
        /// own Image.
        /// </summary>
        private static TierRow BuildTierRow(GameObject root)
        {
            Transform t = root.transform;
            return new TierRow
            {
                Root = root,
                Background = root.GetComponent<Image>(), // img_TierRow 自身即 Image
                Accent = t.Find("img_TierAccent")?.gameObject,
                NextTag = t.Find("img_TierNextTag")?.gameObject,
                Threshold = t.Find("txt_TierThreshold")?.GetComponent<Text>(),
                Bonus = t.Find("txt_TierBonus")?.GetComponent<Text>()
            };
        }

        // ---------------------------------
        // Helpers
        // ---------------------------------

        private GameObject Select(string node) { return Utilities.Select(RootTransformCache, transform, node); }
        /// <summary>
        /// Returns null when the node is missing or has no Text, and SetText then skips it.
        /// </summary>
        private Text SelectText(string node) { GameObject go = Select(node); return go == null ? null : go.GetComponent<Text>(); }

        /// <summary>
        /// Reuses an existing ClickEventWithSound or adds one, then overwrites its sound and
        /// callback. A missing node is skipped silently.
        /// </summary>
        private void BindClick(string node, Action call, SoundType soundType = SoundType.ButtonClick)
        {
            GameObject go = Select(node);
            if (go == null) return;
            ClickEventWithSound handler = go.GetOrAddComponent<ClickEventWithSound>();
            handler.SoundType = soundType;
            handler.OnClickCall = call;
        }

        /// <summary>
        /// Null targets are ignored, so a missing text node does not stop the rest of a refresh.
        /// </summary>
        private static void SetText(Text target, string value) { if (target != null) target.text = value; }
    }
}
