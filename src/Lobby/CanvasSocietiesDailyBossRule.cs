/*
 * Builds and toggles the rules panel for the daily club boss. Event handlers and the close clicks
 * call ShowCanvas and HideCanvas, and those two methods keep the static IsOpened flag in step with
 * the panel. Each ShowCanvas call rebuilds all texts, the bullet lists and the reward table before
 * the base show. Most texts come from SocietiesBossDefine.Msg with a message id and a built-in
 * default. HideCanvas also scrolls the content back to the top.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Cysharp.Threading.Tasks;
using Utility;
using Utility.Event;
using Utility.Other;
using Utility.Extensions;
using Utility.UI;
using Utility.Localization;
using Utility.Singleton;
using Lobby;

namespace Lobby
{
    /// <summary>
    /// 社團每日頭目玩法說明面板。
    /// </summary>
    public class CanvasSocietiesDailyBossRule : BaseUIController,
        IEventListener<SocietiesDailyBossRuleEvent>,
        IEventListener<SocietiesEvent>,
        IEventListener<LobbyEvent>
    {
        /// <summary>說明面板目前是否已開啟。</summary>
        public static bool IsOpened { get; private set; }

        /// <summary>
        /// ApplyTexts checks the split how-to bullets against this count, and only an exact match
        /// moves bullets 3 and 4 into the reward note.
        /// </summary>
        private const int HowToLineCount = 5;
        /// <summary>
        /// Joins the two how-to bullets that are merged into the reward note.
        /// </summary>
        private const string RewardNoteLineBreak = "\n";

        /// <summary>
        /// Name of the ScrollRect node that ResetScroll returns to the top.
        /// </summary>
        private const string NodeRuleScroll = "RuleScroll";
        /// <summary>
        /// Rank value for each reward table row, in row order: array index i fills row i + 1. Rank
        /// 0 shows the unreached label through RankLabel.
        /// </summary>
        private static readonly int[] RewardRanks = { 0, 1, 2, 3, 4 };
        /// <summary>
        /// Index-aligned with RemainHpText and RewardRanks, because ApplyRewardTable reads all
        /// three with the same index, so the three arrays must keep the same length.
        /// </summary>
        private static readonly int[] MsgRemainHp =
        {
            31182, 31183, 31184, 31185, 31186,
        };

        private static readonly string[] RemainHpText =
        {
            "超過 75%", "75% 以下", "50% 以下", "25% 以下", "擊敗",
        };
        private const int MsgHeadHowTo = 31116;
        private const int MsgHeadMechanic = 31117;
        private const int MsgRankHeader = 31119;
        private const int MsgTitle = 31188;
        private const string TxtTitle = "說明";
        private const string TxtSystemDayBoss = "鎮壓實驗體";
        private const string TxtHeadHowTo = "玩法";
        private const string TxtHeadMechanic = "今日機制";
        private const int MsgCloseHint = 825;
        private const string TxtCloseHint = "點擊空白處關閉";
        private const int MsgHeadReward = 31118;
        private const string TxtHeadRewardFormat = "評級與{0}";
        private const string TxtClubMedal = "社團獎章";
        private const string TxtRankHeader = "評級";
        private const string TxtUnreached = "未達標";

        /// <summary>
        /// The {0} placeholder is filled with the daily free count in HowToText. The text has five
        /// lines, the same number as HowToLineCount.
        /// </summary>
        private const string TxtBodyHowTo =
            "週一至週五每天開放 1 隻實驗體，每日 00:00 更換。\n" +
            "每天可免費挑戰 {0} 次，挑戰結果僅計算個人成績，不影響其他社員。\n" +
            "挑戰前可選擇簡單／普通／困難三種難度，各難度使用相同戰鬥機制，實驗體強度與可獲得獎勵不同。\n" +
            "挑戰中造成的傷害越高，評級越高；評級分為 C／B／A／S，並依評級與難度獲得對應數量的社團獎章。\n" +
            "未能擊敗實驗體時，仍會依本次造成的傷害比例計算評級。";

        private const string TxtBodyMechanic =
            "每隻實驗體都有不同的戰鬥特性，善用對應的技能或效果，可以更有效率地造成傷害。\n" +
            "挑戰前可於「今日提示」查看實驗體特性與推薦攻略方式。\n" +
            "推薦效果僅提供戰鬥優勢，不限制角色或技能配置，任何角色皆可進行挑戰。";

        /// <summary>
        /// OpenRule shows the panel and CloseRule hides it, while any other event type is ignored.
        /// </summary>
        public void OnEventTrigger(SocietiesDailyBossRuleEvent events)
        {
            switch (events.Type)
            {
                case SocietiesDailyBossRuleEventType.OpenRule:
                    ShowCanvas();
                    break;
                case SocietiesDailyBossRuleEventType.CloseRule:
                    HideCanvas();
                    break;
            }
        }

        /// <summary>
        /// Only CloseInfo reacts here, so the rules panel closes along with the club info view.
        /// </summary>
        public void OnEventTrigger(SocietiesEvent events)
        {
            if (events.Type == SocietiesEventType.CloseInfo)
            {
                HideCanvas();
            }
        }

        /// <summary>
        /// Only CloseDetailStatus hides the panel, and other lobby events are ignored.
        /// </summary>
        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.CloseDetailStatus)
            {
                HideCanvas();
            }
        }

        /// <summary>
        /// Content is rebuilt on every open, so today's reward matrix and free count are read again
        /// before the panel is shown. IsOpened is set only after the base show.
        /// </summary>
        public override void ShowCanvas()
        {
            ApplyTexts();
            ApplyRewardTable();
            base.ShowCanvas();
            IsOpened = true;
        }

        /// <summary>
        /// Clears IsOpened and resets the scroll, so the next open starts at the top.
        /// </summary>
        public override void HideCanvas()
        {
            base.HideCanvas();
            IsOpened = false;
            ResetScroll();
        }

        private void ResetScroll()
        {
            ScrollRect scrollRect = Select(NodeRuleScroll)?.GetComponent<ScrollRect>();
            if (scrollRect == null)
            {
                return;
            }

            // StopMovement clears leftover inertia so the content does not drift after the reset.
            // In a Unity ScrollRect, a vertical position of 1 is the top.
            scrollRect.StopMovement();
            scrollRect.verticalNormalizedPosition = 1f;
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            // The close button and the background mask both close the panel with the cancel sound.
            BindClick("btn_CloseView", HideCanvas, SoundType.Cancel);
            BindClick("img_Mask", HideCanvas, SoundType.Cancel);
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<SocietiesDailyBossRuleEvent>(this);
            EventMGR.Subscribe<SocietiesEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<SocietiesDailyBossRuleEvent>(this);
            EventMGR.UnSubscribe<SocietiesEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        /// <summary>
        /// Hiding during initialisation makes the panel start closed with IsOpened false.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            HideCanvas();
        }

        private void ApplyTexts()
        {
            SetText(SelectText("txt_Title"), TitleText());
            SetHead("txt_RuleHead_0", SocietiesBossDefine.Msg(MsgHeadHowTo, TxtHeadHowTo));
            SetHead("txt_RuleHead_1", SocietiesBossDefine.Msg(MsgHeadMechanic, TxtHeadMechanic));
            SetHead("txt_RuleHead_2", TxtHeadReward);

            // Row template that SocietiesRuleBullets.Fill receives for both rule bodies.
            GameObject template = Select("BulletTemplate");
            Select("txt_RewardItem")?.SetActive(false);
            SetText(SelectText("txt_InfoTimeMain"), TxtOpenDays);
            SetText(SelectText("txt_InfoTimeSub"), TxtDailySwap);
            SetText(SelectText("txt_InfoFreeMain"), string.Format(TxtFreeFormat, SocietiesBossDefine.DailyFreeMax()));
            SetText(SelectText("txt_InfoFreeSub"), TxtPersonalOnly);
            SetText(SelectText("txt_CloseHint"), SocietiesBossDefine.Msg(MsgCloseHint, TxtCloseHint));
            CloseHintFlash.Attach(SelectText("txt_CloseHint"));

            List<string> howToBullets = SocietiesRuleBullets.Split(HowToText());
            List<string> mechanicBullets = SocietiesRuleBullets.Split(SocietiesBossDefine.Msg(31002, TxtBodyMechanic));
            // With exactly five bullets, the note reads bullet 3 + "\n" + bullet 4, and the how-to
            // body gets bullets 1 and 2, so bullet 0 is placed in neither. With any other count
            // the note is hidden and the body gets every bullet.
            bool mergeNote = howToBullets.Count == HowToLineCount;
            Text noteText = SelectText("txt_RewardNote");
            if (noteText != null)
            {
                noteText.gameObject.SetActive(mergeNote);
                if (mergeNote)
                {
                    LegacyTextWrap.SetText(noteText, howToBullets[3] + RewardNoteLineBreak + howToBullets[4], noteText.fontSize);
                }
            }

            SocietiesRuleBullets.Fill(Select("RuleBody_0")?.transform, template, mergeNote ? howToBullets.GetRange(1, 2) : howToBullets);
            SocietiesRuleBullets.Fill(Select("RuleBody_1")?.transform, template, mechanicBullets);
        }

        /// <summary>
        /// Formats only when the text holds {0}, so a localized body without the placeholder is
        /// returned unchanged.
        /// </summary>
        private static string HowToText()
        {
            string body = SocietiesBossDefine.Msg(31001, TxtBodyHowTo);
            return body.Contains("{0}") ? string.Format(body, SocietiesBossDefine.DailyFreeMax()) : body;
        }

        /// <summary>
        /// Row 0 holds the headers: rank, remaining HP, then difficulties 1 to 3 in columns 2 to 4.
        /// Rows 1 to 5 follow RewardRanks. For example, index 2 gives rank 2 in txt_Cell_3_0, HP
        /// text 2 in txt_Cell_3_1, and reward cells txt_Cell_3_2 to txt_Cell_3_4 for tier indexes 0
        /// to 2.
        /// </summary>
        private void ApplyRewardTable()
        {
            List<long[]> matrix = SocietiesBossDefine.TodayRewardMatrix();

            SetText(SelectText(CellName(0, 0)), SocietiesBossDefine.Msg(MsgRankHeader, TxtRankHeader));
            SetText(SelectText(CellName(0, 1)), TxtHpHeader);
            for (int difficulty = 1; difficulty <= 3; difficulty++)
            {
                SetText(SelectText(CellName(0, difficulty + 1)), SocietiesBossDefine.DifficultyName(difficulty));
            }

            for (int index = 0; index < RewardRanks.Length; index++)
            {
                int rank = RewardRanks[index];
                SetText(SelectText(CellName(index + 1, 0)), RankLabel(rank));
                SetText(SelectText(CellName(index + 1, 1)), SocietiesBossDefine.Msg(MsgRemainHp[index], RemainHpText[index]));
                for (int tierIndex = 0; tierIndex < 3; tierIndex++)
                {
                    SetText(SelectText(CellName(index + 1, tierIndex + 2)),
                        RewardText(matrix, tierIndex, rank));
                }
            }
        }

        /// <summary>
        /// For example, (3, 4) gives "txt_Cell_3_4", and the scene node names must follow this
        /// pattern.
        /// </summary>
        private static string CellName(int row, int col)
        {
            return string.Format("txt_Cell_{0}_{1}", row, col);
        }

        /// <summary>
        /// Rank 0 uses the unreached text, and any positive rank uses SocietiesBossDefine.RankName.
        /// </summary>
        private static string RankLabel(int rank)
        {
            return rank > 0
                ? SocietiesBossDefine.RankName(rank)
                : SocietiesBossDefine.Msg(31010, TxtUnreached);
        }

        private static string RewardText(List<long[]> matrix, int tierIndex, int rank)
        {
            return SocietiesBossDefine.RewardCellText(matrix, tierIndex, rank);
        }

        /// <summary>
        /// Every node lookup in this class goes through here, using the cached root transform.
        /// </summary>
        private GameObject Select(string node)
        {
            return Utilities.Select(RootTransformCache, transform, node);
        }

        private Text SelectText(string node)
        {
            return Select(node)?.GetComponent<Text>();
        }

        /// <summary>
        /// Prefers a SocietiesSectionHeader component and falls back to a plain Text. A missing
        /// node is skipped.
        /// </summary>
        private void SetHead(string node, string text)
        {
            GameObject head = Select(node);
            if (head == null)
            {
                return;
            }

            SocietiesSectionHeader header = head.GetComponent<SocietiesSectionHeader>();
            if (header != null)
            {
                header.SetText(text);
            }
            else
            {
                SetText(head.GetComponent<Text>(), text);
            }
        }

        /// <summary>
        /// GetOrAddComponent reuses an existing ClickEventWithSound, so binding again replaces its
        /// callback and sound. A missing node is skipped without error.
        /// </summary>
        private void BindClick(string node, Action call, SoundType soundType = SoundType.ButtonClick)
        {
            GameObject target = Select(node);
            if (target == null)
            {
                return;
            }

            ClickEventWithSound click = target.GetOrAddComponent<ClickEventWithSound>();
            click.SoundType = soundType;
            click.OnClickCall = call;
        }

        /// <summary>
        /// Node lookups may return null, so a missing Text is skipped instead of throwing.
        /// </summary>
        private static void SetText(Text target, string value)
        {
            if (target != null)
            {
                target.text = value;
            }
        }

        /// <summary>
        /// A non-empty localized title wins. Otherwise the boss name and title word are joined with
        /// no space in CJK locales and with one space in other locales.
        /// </summary>
        private static string TitleText()
        {
            string localized = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(MsgTitle.ToString());
            if (!string.IsNullOrEmpty(localized))
            {
                return localized;
            }

            string bossName = SocietiesBossDefine.Msg(31012, TxtSystemDayBoss);
            string head = SocietiesBossDefine.Msg(8325, TxtTitle);
            if (LocalizationMGR.IsCjkLocale)
            {
                return bossName + head;
            }

            return bossName + " " + head;
        }

        /// <summary>
        /// If the message text has a bad format string, the FormatException falls back to the
        /// built-in pattern, so the header still shows the medal name.
        /// </summary>
        private static string TxtHeadReward
        {
            get
            {
                string medal = SocietiesBossDefine.Msg(1121, TxtClubMedal);
                try
                {
                    return string.Format(SocietiesBossDefine.Msg(MsgHeadReward, TxtHeadRewardFormat), medal);
                }
                catch (FormatException)
                {
                    return string.Format(TxtHeadRewardFormat, medal);
                }
            }
        }

        private static string TxtOpenDays
        {
            get { return SocietiesBossDefine.Msg(31177, "週一～週五"); }
        }

        private static string TxtDailySwap
        {
            get { return SocietiesBossDefine.Msg(31178, "每日 00:00 更換 1 隻"); }
        }

        /// <summary>
        /// The {0} is filled with SocietiesBossDefine.DailyFreeMax() in ApplyTexts.
        /// </summary>
        private static string TxtFreeFormat
        {
            get { return SocietiesBossDefine.Msg(31179, "每日免費 {0} 次"); }
        }

        private static string TxtPersonalOnly
        {
            get { return SocietiesBossDefine.Msg(31180, "僅計算個人成績"); }
        }

        private static string TxtHpHeader
        {
            get { return SocietiesBossDefine.Msg(31181, "剩餘血量"); }
        }
    }
}
