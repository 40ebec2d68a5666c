/*
 * Holds the client-side rules and text for season events. It reads event and mission rows from
 * SeasonEventTable and SeasonMissionTable, combines them with player progress from a
 * ThemeSeasonEventReply, and decides how each mission is shown. Evaluate is the core: it uses
 * DayOf and IsEnded for timing and IsClubOnly for club locks to pick a SeasonMissionState, which
 * ProgressText and DailyText then turn into text. Msg and the TXT_ properties fetch localized
 * strings with Chinese fallbacks, and the name helpers prefer a NAME_ID lookup over the table's
 * raw column. Service exposes a replaceable IThemeSeasonEventService.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 活動系統的本地端定義與進度計算。
    /// <para>
    /// 資料來自 config 表（<see cref="SeasonEventTable"/> /
    /// <see cref="SeasonMissionTable"/>）。
    /// </para>
    /// </summary>
    public static class ThemeSeasonEvents
    {
        /// <summary>換行字面：xlsx 裡以兩個反斜線加 n 表示手動斷行。</summary>
        private const string LITERAL_NEWLINE = "\\n";

        /// <summary>條件：有效戰鬥次數。</summary>
        public const string CONDITION_BATTLE = "有效戰鬥";

        /// <summary>條件：小王挑戰次數。</summary>
        public const string CONDITION_BOSS = "小王挑戰";

        /// <summary>條件：週王挑戰次數。</summary>
        public const string CONDITION_WEEK_BOSS = "週王挑戰";

        /// <summary>條件：派遣完成次數。</summary>
        public const string CONDITION_DISPATCH = "派遣完成";

        /// <summary>條件：累積看過的劇情場次。</summary>
        public const string CONDITION_STORY = "閱讀劇情";

        /// <summary>條件：登入遊戲。</summary>
        public const string CONDITION_LOGIN = "登入";

        /// <summary>條件：遊玩小遊戲。</summary>
        public const string CONDITION_MINIGAME_PLAY = "小遊戲遊玩";

        /// <summary>條件：累積完成的活動任務數。</summary>
        public const string CONDITION_MISSION_DONE = "活動任務完成數";

        /// <summary>條件：活動里程個人點數。</summary>
        public const string CONDITION_MILESTONE_POINT = "活動里程個人點數";

        /// <summary>條件：活動里程進度。</summary>
        public const string CONDITION_MILESTONE_PROGRESS = "活動里程進度";

        /// <summary>COUNT_MODE：依日曆日累積，一天算 1。</summary>
        public const string COUNT_MODE_DISTINCT_DAY = "DISTINCT_DAY";

        /// <summary>
        /// Message keys for the source column. Of these, SourceConditionName and SourceParamText
        /// use MSG_SOURCE_BOSS, MSG_SOURCE_WEEK_BOSS and the two parameter keys.
        /// </summary>
        private const string MSG_SOURCE_DISPATCH = "31325";
        private const string MSG_SOURCE_BOSS = "41213";
        private const string MSG_SOURCE_WEEK_BOSS = "41214";
        private const string MSG_SOURCE_PARAM_RANK_C = "41215";
        private const string MSG_SOURCE_PARAM_DAMAGE = "41216";

        /// <summary>
        /// Raw parameter values from the table that SourceParamText matches exactly; any other
        /// value gets the generic wrapping.
        /// </summary>
        private const string SOURCE_PARAM_RANK_C = "C";
        private const string SOURCE_PARAM_DAMAGE = "傷害>0";

        /// <summary>
        /// The LocalConfig Language value that SourceParamText treats as English.
        /// </summary>
        private const int LANGUAGE_EN = 2;

        /// <summary>
        /// 取訊息文字。key 優先取 message table（可翻譯），找不到才用 fallback。
        /// </summary>
        public static string Msg(int msgID, string fallback)
        {
            // The numeric ID is turned into a string key. A null or empty lookup returns the
            // fallback unchanged; otherwise each literal backslash-n in the localized text becomes
            // a real newline, so a table value "A\\nB" becomes two lines.
            string s = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(msgID.ToString());
            return string.IsNullOrEmpty(s) ? fallback : s.Replace(LITERAL_NEWLINE, "\n");
        }

        // ------------------------------------------------------------
        // system message 訊息文字
        // ------------------------------------------------------------
        private static string TXT_DAY_N => Msg(41153, "第 {0} 天");
        /// <summary>
        /// Each TXT_ property calls Msg on every read, so it follows the current localization
        /// table.
        /// </summary>
        private static string TXT_MISSED => Msg(41154, "已錯過");
        private static string TXT_CLUB_ONLY => Msg(41155, "社員限定");
        private static string TXT_CLAIMED => Msg(763, "已領取");
        private static string TXT_DONE => Msg(41156, "已完成 {0}／{1}");
        private static string TXT_ENDED => Msg(41157, "活動已結束 {0}／{1}");
        private static string TXT_DAILY => Msg(41158, "今日 {0}／{1}");
        private static string TXT_DAILY_FULL => Msg(41159, "今日已達上限");
        private static string TXT_PASS_EXP => Msg(41160, "通行證經驗 +{0}");
        private static string TXT_PRIZE => Msg(41458, "禮包 {0}×{1}");
        /// <summary>
        /// Uses FallbackText rather than Msg, so it has a separate joiner per language: "、" for
        /// Chinese and ", " for English.
        /// </summary>
        private static string TXT_REWARD_JOIN => FallbackText.Get("41165", "{0}、{1}", "{0}、{1}", "{0}, {1}");


        // ------------------------------------------------------------
        // 活動期間與難度天數（D）
        // ------------------------------------------------------------

        /// <summary>活動是否已超過結束時間。</summary>
        public static bool IsEnded(int eventId, long now)
        {
            // A missing event, or END_TIME of 0 or less, never counts as ended. The boundary is
            // inclusive, so now == END_TIME already counts as ended.
            SeasonEventClass seasonEvent = SeasonEventTable.Inst.FindByID(eventId);
            return seasonEvent != null && seasonEvent.END_TIME > 0 && now >= seasonEvent.END_TIME;
        }

        /// <summary>
        /// 目前是第幾天（難度天數 D，1 起算）；活動找不到或未設開始時間時回 0。
        /// </summary>
        public static int DayOf(int eventId, long now)
        {
            // Returns 0 for a missing event or an unset OPEN_TIME; Evaluate then treats any
            // day-gated mission as NotYet.
            SeasonEventClass seasonEvent = SeasonEventTable.Inst.FindByID(eventId);
            return seasonEvent != null && seasonEvent.OPEN_TIME > 0
                ? SeasonTime.DayIndex(seasonEvent.OPEN_TIME, now)
                : 0;
        }

        // ------------------------------------------------------------
        // 任務狀態
        // ------------------------------------------------------------

        /// <summary>任務本身或所屬活動為社員限定時為 true（任務欄 CLUB_ONLY_FLAG 或活動欄 CLUB_ONLY 皆算）。</summary>
        public static bool IsClubOnly(SeasonMissionClass row)
        {
            // Null rows are never club-only.
            if (row == null)
            {
                return false;
            }

            // If the parent event is not found, the ?. and ?? operators turn the event check into
            // false, so only the row's own flag counts.
            return row.IsClubOnly || (SeasonEventTable.Inst.FindByID(row.EVENT_ID)?.IsClubOnly ?? false);
        }

        /// <summary>讀取該任務的玩家累積進度；沒有紀錄時一律視為 0。</summary>
        public static SeasonMissionProgress GetProgress(
            ThemeSeasonEventReply reply,
            int missionId)
        {
            // Returns the stored progress object for this mission when the reply has a record.
            if (reply != null && reply.Missions.TryGetValue(missionId, out SeasonMissionProgress progress))
            {
                return progress;
            }

            // Missing reply or missing record gives a fresh zeroed progress: Progress 0,
            // TodayCount 0, Claimed false.
            return new SeasonMissionProgress();
        }

        /// <summary>
        /// 判定任務目前在 UI 上對應哪種狀態。
        /// 規則順序：
        /// <list type="number">
        /// <item>已領取（子任務除外）。</item>
        /// <item>社員限定而玩家非社員 → 鎖定。</item>
        /// <item>D 未到 → 未開始；D 已過且未達標 → 已錯過。</item>
        /// <item>已達標 → 可領取（子任務顯示已完成）。</item>
        /// <item>活動結束、每日上限，其餘為進行中。</item>
        /// </list>
        /// </summary>
        public static SeasonMissionState Evaluate(
            SeasonMissionClass row,
            SeasonMissionProgress progress,
            bool isClubMember,
            long now)
        {
            // Normalizing null here means none of the checks below need their own null checks.
            progress = progress ?? new SeasonMissionProgress();
            // An ACHIEVED_QUANTITY of 0 or less never counts as achieved, even with progress. With
            // a target of 3, progress 3 is achieved and progress 2 is not.
            bool achieved = row.ACHIEVED_QUANTITY > 0 && progress.Progress >= row.ACHIEVED_QUANTITY;
            // A positive PARENT_MISSION_ID marks the row as a child (sub-task).
            bool hasParent = row.PARENT_MISSION_ID > 0;

            // 子任務不以自身的領取旗標判定為已領取。
            if (!hasParent && progress.Claimed)
            {
                return SeasonMissionState.Claimed;
            }

            // 社員限定鎖定
            if (IsClubOnly(row) && !isClubMember)
            {
                return SeasonMissionState.ClubLocked;
            }

            // D 天數開啟與錯過
            if (row.DAY_INDEX > 0)
            {
                int currentDay = DayOf(row.EVENT_ID, now);
                if (currentDay < row.DAY_INDEX)
                {
                    return SeasonMissionState.NotYet;
                }
                if (currentDay > row.DAY_INDEX && !achieved)
                {
                    return SeasonMissionState.Missed;
                }
            }

            // 達標：一般任務可領取，子任務顯示已完成。
            if (achieved)
            {
                if (!hasParent)
                {
                    return SeasonMissionState.Claimable;
                }
                return SeasonMissionState.Done;
            }

            // 活動結束
            if (IsEnded(row.EVENT_ID, now))
            {
                return SeasonMissionState.Ended;
            }

            // 每日上限
            if (row.DAILY_LIMIT > 0 && progress.TodayCount >= row.DAILY_LIMIT)
            {
                return SeasonMissionState.DailyFull;
            }

            return SeasonMissionState.InProgress;
        }

        // ------------------------------------------------------------
        // 文案
        // ------------------------------------------------------------

        /// <summary>任務顯示名稱（NAME_ID 優先；接力圈數、環島圈數由程式產生文案；否則用表內原名）。</summary>
        public static string MissionName(SeasonMissionClass row)
        {
            // A null row gives an empty name.
            if (row == null)
            {
                return string.Empty;
            }
            // A localized NAME_ID wins; an empty lookup falls through to the condition-based names
            // and then to the raw name.
            if (row.NAME_ID > 0)
            {
                string localized = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(row.NAME_ID.ToString());
                if (!string.IsNullOrEmpty(localized))
                {
                    return localized;
                }
            }
            // The condition text is matched exactly, and ACHIEVED_QUANTITY is passed as the
            // milestone value.
            if (row.CONDITION == "接力圈數")
            {
                return RelayText.Milestone(row.ACHIEVED_QUANTITY);
            }
            if (row.CONDITION == "環島圈數")
            {
                return DiceMapText.Milestone(row.ACHIEVED_QUANTITY);
            }
            // A null MISSION_NAME gives an empty string instead of null.
            return row.MISSION_NAME ?? string.Empty;
        }

        /// <summary>活動顯示名稱（NAME_ID 優先，fallback 沿用表內中文欄）。</summary>
        public static string EventName(SeasonEventClass seasonEvent)
        {
            if (seasonEvent == null)
            {
                return string.Empty;
            }
            if (seasonEvent.NAME_ID > 0)
            {
                string localized = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(seasonEvent.NAME_ID.ToString());
                if (!string.IsNullOrEmpty(localized))
                {
                    return localized;
                }
            }
            // Falls back to the table's EVENT_NAME, and to an empty string if that is null.
            return seasonEvent.EVENT_NAME ?? string.Empty;
        }

        /// <summary>道具顯示名稱（ITEM 表名稱為 key，查表帶出本機化結果）；表裡找不到則直接用原名。</summary>
        public static string ItemDisplayName(string itemName)
        {
            if (string.IsNullOrEmpty(itemName))
            {
                return string.Empty;
            }
            // Looks the item up by its name. MESSAGE_ID is the localization key, and if it is
            // missing or the lookup comes back empty, the raw item name is returned.
            ItemClass item = ItemTable.Inst.FindDataByName(itemName);
            if (item == null || string.IsNullOrEmpty(item.MESSAGE_ID))
            {
                return itemName;
            }
            string localized = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(item.MESSAGE_ID);
            return string.IsNullOrEmpty(localized) ? itemName : localized;
        }

        /// <summary>獎勵文字（道具、禮包、通行證經驗依序串接）。</summary>
        public static string RewardText(SeasonMissionClass row)
        {
            if (row == null)
            {
                return string.Empty;
            }

            List<string> parts = new List<string>();
            // The item part needs both a name and a positive QUANTITY.
            if (!string.IsNullOrEmpty(row.ITEM_NAME) && row.QUANTITY > 0)
            {
                parts.Add(RelayText.Reward(ItemDisplayName(row.ITEM_NAME), row.QUANTITY));
            }
            if (row.PRIZE_ID > 0)
            {
                // Math.Max(1, PRIZE_AMOUNT) makes a zero or negative amount show as ×1.
                parts.Add(string.Format(TXT_PRIZE, row.PRIZE_ID, Math.Max(1, row.PRIZE_AMOUNT)));
            }
            if (row.PASS_EXP > 0)
            {
                parts.Add(string.Format(TXT_PASS_EXP, row.PASS_EXP));
            }

            if (parts.Count == 0)
            {
                return string.Empty;
            }

            // Folds the parts pairwise, so A, B and C become Join(Join(A, B), C), which is "A、B、C"
            // in Chinese.
            string result = parts[0];
            for (int i = 1; i < parts.Count; i++)
            {
                result = string.Format(TXT_REWARD_JOIN, result, parts[i]);
            }
            return result;
        }

        /// <summary>來源欄條件顯示名；未知條件原文退回。</summary>
        public static string SourceConditionName(string condition)
        {
            // The three known conditions get localized names. Any other condition is returned as
            // is, and null becomes an empty string.
            switch (condition)
            {
                case CONDITION_DISPATCH: return FallbackText.Get("31325", "派遣完成", "派遣完成", "Dispatch Completed");
                case CONDITION_BOSS: return FallbackText.Get(MSG_SOURCE_BOSS, CONDITION_BOSS, "小王挑战", "Mini-Boss Challenge");
                case CONDITION_WEEK_BOSS: return FallbackText.Get(MSG_SOURCE_WEEK_BOSS, CONDITION_WEEK_BOSS, "周王挑战", "Weekly Boss Challenge");
                default: return condition ?? string.Empty;
            }
        }

        /// <summary>來源欄條件後綴文字；英語時若開頭不是空白則加前置空格。</summary>
        public static string SourceParamText(string param)
        {
            if (string.IsNullOrEmpty(param))
            {
                return string.Empty;
            }
            string localized;
            // Known parameters get localized suffixes; any other value is wrapped in full-width
            // parentheses, in every language.
            switch (param)
            {
                case SOURCE_PARAM_RANK_C: localized = FallbackText.Get(MSG_SOURCE_PARAM_RANK_C, "（C 以上）", "（C 以上）", "(C or above)"); break;
                case SOURCE_PARAM_DAMAGE: localized = FallbackText.Get(MSG_SOURCE_PARAM_DAMAGE, "（傷害>0）", "（伤害>0）", "(Damage > 0)"); break;
                default: localized = "（" + param + "）"; break;
            }
            // If LocalConfig has no data the language counts as 0, which is not English. In
            // English a leading space is added so the suffix can be appended straight to the name,
            // for example "Mini-Boss Challenge (C or above)".
            bool english = (Singleton<LocalConfig>.Inst.GetData()?.Language ?? 0) == LANGUAGE_EN;
            return english && !string.IsNullOrEmpty(localized)
                   && !char.IsWhiteSpace(localized[0]) ? " " + localized : localized;
        }

        /// <summary>進度文字（依任務狀態切換句式）。</summary>
        public static string ProgressText(SeasonMissionClass row, SeasonMissionProgress progress, SeasonMissionState state)
        {
            // Progress is capped at the target, so progress 5 with a target of 3 shows "3／3"; null
            // progress shows 0.
            int shown = Math.Min(progress?.Progress ?? 0, row.ACHIEVED_QUANTITY);
            // Only the relay-lap condition gets the milestone wording.
            bool milestone = row.CONDITION == "接力圈數";
            switch (state)
            {
                case SeasonMissionState.NotYet:
                    return string.Format(TXT_DAY_N, row.DAY_INDEX);
                case SeasonMissionState.Missed:
                    return TXT_MISSED;
                case SeasonMissionState.ClubLocked:
                    return TXT_CLUB_ONLY;
                case SeasonMissionState.Claimed:
                    return milestone ? RelayText.Claimed : TXT_CLAIMED;
                case SeasonMissionState.Done:
                    return string.Format(TXT_DONE, shown, row.ACHIEVED_QUANTITY);
                case SeasonMissionState.Ended:
                    return string.Format(TXT_ENDED, shown, row.ACHIEVED_QUANTITY);
                case SeasonMissionState.InProgress:
                    // In-progress milestones get the RelayText.Locked prefix. Other in-progress
                    // missions, and the Claimable and DailyFull states, fall through to the plain
                    // "x／y" text.
                    if (milestone)
                    {
                        return string.Format("{0} {1}／{2}", RelayText.Locked, shown, row.ACHIEVED_QUANTITY);
                    }
                    break;
            }
            return string.Format("{0}／{1}", shown, row.ACHIEVED_QUANTITY);
        }

        /// <summary>今日進度（daily 上限任務）。</summary>
        public static string DailyText(SeasonMissionClass row, SeasonMissionProgress progress, SeasonMissionState state)
        {
            // Missions without a daily limit never show daily text, whatever their state.
            if (row.DAILY_LIMIT <= 0)
            {
                return string.Empty;
            }
            if (state == SeasonMissionState.DailyFull)
            {
                return TXT_DAILY_FULL;
            }
            // Only InProgress shows the count; for example, TodayCount 2 with a limit of 3 gives
            // "今日 2／3".
            if (state != SeasonMissionState.InProgress)
            {
                return string.Empty;
            }
            return string.Format(TXT_DAILY, progress?.TodayCount ?? 0, row.DAILY_LIMIT);
        }

        /// <summary>
        /// 解析以 ; 分隔的任務 ID 清單；無效或非正數的項目略過，空字串回空集合。
        /// </summary>
        public static List<int> ParseMissionIds(string param)
        {
            List<int> ids = new List<int>();
            // Null, empty or whitespace-only input returns an empty list, never null.
            if (string.IsNullOrWhiteSpace(param))
            {
                return ids;
            }

            // Each token is trimmed before parsing, order and duplicates are kept, and zero,
            // negative or non-numeric tokens are dropped, so "12; 0;abc;7;" gives [12, 7].
            foreach (string token in param.Split(';'))
            {
                if (int.TryParse(token.Trim(), out int id) && id > 0)
                {
                    ids.Add(id);
                }
            }

            return ids;
        }

        /// <summary>期間（「M/D～M/D」，結束日取 END_TIME 的前一天）＋當天難度天數 D。</summary>
        public static string PeriodText(int eventId, long now)
        {
            SeasonEventClass seasonEvent = SeasonEventTable.Inst.FindByID(eventId);
            if (seasonEvent == null || seasonEvent.OPEN_TIME <= 0)
            {
                return string.Empty;
            }

            // The start date is shown as "M/d". The end shows the day before END_TIME's date, so
            // an END_TIME on 3/15 shows "～3/14"; with no END_TIME, only the start date appears.
            System.Text.StringBuilder period = new System.Text.StringBuilder(
                string.Format("{0:M/d}", SeasonTime.DateOf(seasonEvent.OPEN_TIME)));
            if (seasonEvent.END_TIME > 0)
            {
                period.Append(string.Format(
                    "～{0:M/d}",
                    SeasonTime.DateOf(seasonEvent.END_TIME).AddDays(-1)));
            }

            // A day of 0 or less shows the period alone; otherwise day 3 gives "D3｜3/1～3/14".
            int day = DayOf(eventId, now);
            if (day <= 0)
            {
                return period.ToString();
            }
            return string.Format("D{0}｜{1}", day, period);
        }

        /// <summary>
        /// 活動服務入口；預設為本地實作，可替換。
        /// </summary>
        public static IThemeSeasonEventService Service { get; set; } = new ThemeSeasonFakeService();
    }
}
