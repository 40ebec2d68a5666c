/*
 * Builds the milestone page for one event. Render looks up the event and its milestone parameters,
 * and shows only a notice when the parameters are missing. Otherwise it fills the header with the
 * player's contribution and today's capped points. It then adds the club progress bar, one line
 * per point source and the three mission groups. Progress values come from Reply.Milestone, and an
 * empty progress object stands in when that is absent. Dev buttons simulate one gain per source
 * and then reload the page.
 */
using DG.Tweening;
using SuperScrollView;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 總體活動 · 特殊玩法 — 活動里程
    /// 跨畫面頁 Cav_ThemeMilestone.prefab：
    /// 標題 + 我的貢獻/今日上限、社團進度條、「加點來源」明細、
    /// 非社員時導向加入社團、底下個人/社團/其他三段任務。
    /// 「加點來源」每一列取自活動里程參數表的來源明細；「今日 x／y」取自進度回覆的 SourceToday。
    /// </summary>
    public class CanvasThemeMilestone : ThemeSeasonPageBase
    {
        public const string ADDRESS = "Cav_ThemeMilestone.prefab";

        /// <summary>進度條下方刻度（固定百分比文字）</summary>
        private const string TXT_CLUB_TICKS = "25%　　　　　50%　　　　　75%　　　　　100%";

        /// <summary>【DEV】加點來源模擬按鈕原字</summary>
        private const string TXT_DEV_SOURCE = "DEV +{0}";

        private const string TXT_DEV_GAIN = "+{0} 點";

        private static string TXT_TITLE => ThemeSeasonEvents.Msg(41201, "活動里程");

        private static string TXT_NO_PARAM => ThemeSeasonEvents.Msg(41459, "活動里程資料準備中，請稍後再試");

        private static string TXT_MY => ThemeSeasonEvents.Msg(41202, "我的貢獻 {0} 點");

        private static string TXT_TODAY => ThemeSeasonEvents.Msg(41158, "今日 {0}／{1}");

        private static string TXT_TODAY_FULL => ThemeSeasonEvents.Msg(41203, "（今日已達上限，再做不加點）");

        private static string TXT_CLUB_BAR => ThemeSeasonEvents.Msg(41204, "社團里程 {0}%");

        private static string TXT_CLUB_DETAIL => ThemeSeasonEvents.Msg(41205, "社團 {0}／{1} 點（有效社員 {2} 人 × {3}）");

        private static string TXT_SOURCES => ThemeSeasonEvents.Msg(41206, "加點來源（共用每日上限）");

        private static string TXT_SOURCE => ThemeSeasonEvents.Msg(41207, "・{0}{1}　+{2} 點／次　今日 {3}／{4}");

        private static string TXT_SOURCE_NO_TODAY => ThemeSeasonEvents.Msg(41212, "・{0}{1}　+{2} 點／次");

        private static string TXT_PERSONAL => ThemeSeasonEvents.Msg(41208, "個人段");

        private static string TXT_CLUB => ThemeSeasonEvents.Msg(41209, "社團段");

        private static string TXT_OTHER => ThemeSeasonEvents.Msg(41210, "其他");

        private static string TXT_NOT_MEMBER => ThemeSeasonEvents.Msg(41211, "活動里程是社團活動\n加入社團後才會開始累積貢獻、領取段獎");

        public static void Open(int eventId, Action onClose = null)
        {
            OpenPage<CanvasThemeMilestone>(ADDRESS, eventId, onClose);
        }

        protected override void Render()
        {
            var evt = Singleton<SeasonEventTable>.Inst.FindByID(EventId);
            var milestone = Singleton<EventMilestoneTable>.Inst.FindByEvent(EventId);
            // The event row only supplies the title. A missing event falls back to the default
            // title, and an empty name is caught again when the header is set.
            string title = evt != null ? ThemeSeasonEvents.EventName(evt) : TXT_TITLE;
            // Without a milestone row nothing below can be computed, so the page shows only the
            // title and the not-ready message and stops. Missions and the club redirect are
            // skipped as well.
            if (milestone == null)
            {
                Debug.LogWarning(string.Format("[ThemeSeason] 活動里程參數表查無 EVENT_ID {0}", EventId));
                SetHeader(title, TXT_NO_PARAM, "");
                return;
            }
            // A null progress reply is replaced by a fresh progress object, so the header still
            // renders with that object's default values.
            var p = Reply.Milestone ?? new ThemeMilestoneProgress();
            var info = new StringBuilder(string.Format(TXT_MY, p.MyPoint));
            info.Append("\n").Append(string.Format(TXT_TODAY, p.TodayPoint, milestone.DAILY_POINT_CAP));
            // The notice appears once today's points reach the shared cap. For example, TodayPoint
            // 40 with DAILY_POINT_CAP 40 appends it, while 39 does not.
            if (p.TodayPoint >= milestone.DAILY_POINT_CAP)
            {
                info.Append(TXT_TODAY_FULL);
            }
            SetHeader(
                string.IsNullOrEmpty(title) ? TXT_TITLE : title,
                info.ToString(),
                string.Format("{0}%", p.ClubPercent));
            // 社團進度條
            AddBar(string.Format(TXT_CLUB_BAR, p.ClubPercent), p.ClubPercent / 100f, TXT_CLUB_TICKS);
            // The bar added just above takes the percent as a fraction, so a ClubPercent of 75
            // fills to 0.75. This line then shows the raw club points against the target, with the
            // effective member count and the per-member target from the parameter row.
            AddHeader(string.Format(
                TXT_CLUB_DETAIL,
                p.ClubPoint, p.ClubTarget, p.EffectiveMembers, milestone.TARGET_PER_MEMBER), 28);
            AddHeader(TXT_SOURCES);
            foreach (var row in milestone.Sources)
            {
                string cond = ThemeSeasonEvents.SourceConditionName(row.Condition);
                string param = ThemeSeasonEvents.SourceParamText(row.Param);
                // 今日已得：SourceToday=null 時退「+X 點／次」
                if (p.SourceToday == null)
                {
                    AddHeader(string.Format(TXT_SOURCE_NO_TODAY, cond, param, row.Point));
                    continue;
                }
                // A source index missing from SourceToday leaves todayGot at 0, so that line reads
                // today 0 against the source's DailyCount.
                p.SourceToday.TryGetValue(row.Index, out int todayGot);
                AddHeader(string.Format(
                    TXT_SOURCE,
                    cond, param, row.Point, todayGot, row.DailyCount), 30);
            }
            RenderMissions();
            // The redirect is added only after the header, sources and missions have all been
            // rendered, so non-members still get that content.
            if (!Reply.IsClubMember)
            {
                ShowClubRedirect(TXT_NOT_MEMBER);
            }
        }

        /// <summary>任務三段：個人段 → 社團段 → 其他</summary>
        private void RenderMissions()
        {
            var personal = new List<SeasonMissionClass>();
            var club = new List<SeasonMissionClass>();
            var other = new List<SeasonMissionClass>();
            // Missions are grouped by exact match on CONDITION, and any other condition text falls
            // into the other group. Table order is kept within each group.
            foreach (var m in Singleton<SeasonMissionTable>.Inst.GetByEvent(EventId, false))
            {
                if (m.CONDITION == "活動里程個人點數")
                {
                    personal.Add(m);
                }
                else if (m.CONDITION == "活動里程進度")
                {
                    club.Add(m);
                }
                else
                {
                    other.Add(m);
                }
            }
            AddGroup(TXT_PERSONAL, personal);
            AddGroup(TXT_CLUB, club);
            AddGroup(TXT_OTHER, other);
        }

        private void AddGroup(string title, List<SeasonMissionClass> rows)
        {
            // An empty group adds neither its heading nor any rows.
            if (rows.Count == 0)
            {
                return;
            }
            AddHeader(title);
            foreach (var m in rows)
            {
                AddMission(m);
            }
        }

        protected override void AddDevButtons(Action<string, Action> add)
        {
            var milestone = Singleton<EventMilestoneTable>.Inst.FindByEvent(EventId);
            // Without a milestone row no dev buttons are offered.
            if (milestone == null)
            {
                return;
            }
            foreach (var row in milestone.Sources)
            {
                // The index is copied to a local so each button's closure simulates its own
                // source.
                int index = row.Index;
                add.Invoke(
                    string.Format(TXT_DEV_SOURCE, ThemeSeasonEvents.SourceConditionName(row.Condition)),
                    () =>
                {
                    int gain = FakeService.SimulateMilestoneSource(EventId, index, out string result);
                    // A positive gain shows the gained points; otherwise the service's result text
                    // is shown. The page reloads either way.
                    ShowToast(gain > 0 ? string.Format(TXT_DEV_GAIN, gain) : result);
                    Reload();
                });
            }
        }
    }
}
