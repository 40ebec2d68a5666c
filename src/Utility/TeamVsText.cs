/*
 * Supplies the user-facing strings for the Red vs. White team event page and its battle-result
 * tip. Each member passes a localization key to FallbackText.Get together with Traditional
 * Chinese, Simplified Chinese and English fallback strings. Parameterized members then format team
 * names, counts or scores into the returned template. Team names all come from TeamName, which
 * MyTeam, Joined, TeamAverage, WeekWin, SeasonResult and TipTeam reuse. BuildTip turns a server
 * result into a title and lines for the battle settlement screen.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Utility
{
    /// <summary>
    /// 紅白對抗（TeamVs）頁文案表：每個字串都有語系 key，並附繁中／簡中／英文備援字串。
    /// </summary>
    public static class TeamVsText
    {
        /// <summary>
        /// Keys are strings because FallbackText.Get takes a string key; KEY_LOADING, KEY_CANCEL
        /// and KEY_CONFIRM use keys outside the 421xx range that the other keys here use.
        /// </summary>
        private const string KEY_TITLE = "42101";
        private const string KEY_BANNER = "42102";
        private const string KEY_RED = "42103";
        private const string KEY_WHITE = "42104";
        private const string KEY_MY_TEAM = "42105";
        private const string KEY_NOT_JOINED = "42106";
        private const string KEY_JOIN = "42107";
        private const string KEY_JOIN_TAG = "42108";
        private const string KEY_JOIN_LOCKED = "42109";
        private const string KEY_JOIN_FAILED = "42110";
        private const string KEY_JOINED = "42111";
        private const string KEY_LOADING = "32192";
        private const string KEY_MY_SCORE = "42113";
        private const string KEY_TODAY = "42114";
        private const string KEY_TODAY_FULL = "42115";
        private const string KEY_EXTRA = "42117";
        private const string KEY_EXTRA_TAG = "42118";
        private const string KEY_EXTRA_CONFIRM = "42119";
        private const string KEY_EXTRA_DONE = "42120";
        private const string KEY_EXTRA_UNAVAILABLE = "42121";
        private const string KEY_WEEK_AVERAGE = "42122";
        private const string KEY_TEAM_AVERAGE = "42123";
        private const string KEY_WEEKS = "42124";
        private const string KEY_WEEK = "42125";
        private const string KEY_WEEK_WIN = "42126";
        private const string KEY_WEEK_TIE = "42127";
        private const string KEY_WEEK_ONGOING = "42128";
        private const string KEY_WEEK_JOINED = "42129";
        private const string KEY_SEASON_WIN = "42130";
        private const string KEY_SEASON_BOTH = "42131";
        private const string KEY_REWARDS = "42132";
        private const string KEY_RULE = "42133";
        private const string KEY_TIP_GAIN = "42134";
        private const string KEY_TIP_TEAM = "42135";
        private const string KEY_TIP_DAILY_LIMIT = "42137";
        private const string KEY_CANCEL = "14";
        private const string KEY_CONFIRM = "71";

        /// <summary>全形空白分隔兩欄資訊。</summary>
        private const string LINE_GAP = "　";

        /// <summary>
        /// These are properties, not constants, so the text is looked up again on every read.
        /// </summary>
        public static string Title
        {
            get { return FallbackText.Get(KEY_TITLE, "紅白對抗", "红白对抗", "Red vs. White"); }
        }

        public static string Banner
        {
            get { return FallbackText.Get(KEY_BANNER, "分成紅白兩隊，每週比兩隊平均積分，贏得較多週的隊伍獲勝", "分成红白两队，每周比两队平均积分，赢得较多周的队伍获胜", "Join the Red or White Team. Each week, the team with the higher average score wins the week."); }
        }

        public static string TeamName(TeamVsTeam team)
        {
            // Red and White have their own strings. Any other value, including Both, gives an
            // empty string, and callers that format it show their template with an empty slot.
            switch (team)
            {
                case TeamVsTeam.Red: return FallbackText.Get(KEY_RED, "紅隊", "红队", "Red Team");
                case TeamVsTeam.White: return FallbackText.Get(KEY_WHITE, "白隊", "白队", "White Team");
                default: return string.Empty;
            }
        }

        public static string MyTeam(TeamVsTeam team)
        {
            // Fills the team name into the template; for example, Red gives "我的隊伍：紅隊" with the
            // Traditional Chinese fallback.
            return string.Format(FallbackText.Get(KEY_MY_TEAM, "我的隊伍：{0}", "我的队伍：{0}", "My Team: {0}"), TeamName(team));
        }

        public static string NotJoined
        {
            get { return FallbackText.Get(KEY_NOT_JOINED, "我的隊伍：尚未分隊", "我的队伍：尚未分队", "My Team: Not assigned"); }
        }

        public static string Join
        {
            get { return FallbackText.Get(KEY_JOIN, "分隊！", "分队！", "Join a Team!"); }
        }

        public static string JoinTag
        {
            get { return FallbackText.Get(KEY_JOIN_TAG, "整季不能換隊", "整季不能换队", "Teams are fixed for the season"); }
        }

        public static string JoinLocked
        {
            get { return FallbackText.Get(KEY_JOIN_LOCKED, "通關主線 1-10 後開放", "通关主线 1-10 后开放", "Unlocks after clearing Main Story 1-10"); }
        }

        public static string JoinFailed
        {
            get { return FallbackText.Get(KEY_JOIN_FAILED, "分隊失敗，請稍後再試", "分队失败，请稍后再试", "Failed to join a team. Please try again later."); }
        }

        public static string Joined(TeamVsTeam team)
        {
            return string.Format(FallbackText.Get(KEY_JOINED, "你加入了{0}！", "你加入了{0}！", "You joined the {0}!"), TeamName(team));
        }

        public static string Loading
        {
            get { return FallbackText.Get(KEY_LOADING, "讀取中…", "加载中…", "Loading…"); }
        }

        public static string MyScore(long score)
        {
            // "N0" with the invariant culture always uses comma thousands separators and no
            // decimals, so 12345 becomes "12,345" whatever the device language.
            return string.Format(
                FallbackText.Get(KEY_MY_SCORE, "個人積分 {0}", "个人积分 {0}", "My Score {0}"),
                score.ToString("N0", CultureInfo.InvariantCulture));
        }

        public static string Today(int games, int limit)
        {
            // The values are inserted as given, without clamping; for example, (3, 5) gives "Today
            // 3/5".
            return string.Format(FallbackText.Get(KEY_TODAY, "今日 {0}／{1}", "今日 {0}／{1}", "Today {0}/{1}"), games, limit);
        }

        public static string TodayFull
        {
            get { return FallbackText.Get(KEY_TODAY_FULL, "今日場數已滿", "今日场数已满", "Today's matches are full"); }
        }

        public static string Extra(int price)
        {
            // The price uses the same invariant "N0" format, so 1500 becomes "1,500". The 5 in the
            // template is fixed text and is not computed.
            return string.Format(
                FallbackText.Get(KEY_EXTRA, "加 5 場（{0} 鑽）", "加 5 场（{0} 钻）", "+5 Matches ({0} Diamonds)"),
                price.ToString("N0", CultureInfo.InvariantCulture));
        }

        public static string ExtraTag
        {
            get { return FallbackText.Get(KEY_EXTRA_TAG, "僅限今日", "仅限今日", "Today only"); }
        }

        public static string ExtraConfirm(int price)
        {
            // The fallback strings contain a real line break (\n) between the cost sentence and
            // the reset note.
            return string.Format(
                FallbackText.Get(KEY_EXTRA_CONFIRM, "花費 {0} 鑽石，今天可再計 5 場。\n僅限今天，明天恢復每天 5 場。", "花费 {0} 钻石，今天可再计 5 场。\n仅限今天，明天恢复每天 5 场。", "Spend {0} Diamonds to count 5 more matches today.\nToday only. Resets to 5 matches per day tomorrow."),
                price.ToString("N0", CultureInfo.InvariantCulture));
        }

        public static string ExtraDone
        {
            get { return FallbackText.Get(KEY_EXTRA_DONE, "加場成功，今天可再計 5 場", "加场成功，今天可再计 5 场", "Done! 5 more matches count today."); }
        }

        public static string ExtraUnavailable
        {
            get { return FallbackText.Get(KEY_EXTRA_UNAVAILABLE, "加場券目前無法購買", "加场券目前无法购买", "Extra matches are unavailable right now."); }
        }

        public static string WeekAverage
        {
            get { return FallbackText.Get(KEY_WEEK_AVERAGE, "本週兩隊平均", "本周两队平均", "This Week's Team Averages"); }
        }

        /// <summary>
        /// The average is always shown with two decimals and a dot, for example 2.5f gives "2.50".
        /// The template is "{0} {1}" in all three languages.
        /// </summary>
        public static string TeamAverage(TeamVsTeam team, float average)
        {
            return string.Format(
                FallbackText.Get(KEY_TEAM_AVERAGE, "{0} {1}", "{0} {1}", "{0} {1}"),
                TeamName(team),
                average.ToString("0.00", CultureInfo.InvariantCulture));
        }

        public static string Weeks
        {
            get { return FallbackText.Get(KEY_WEEKS, "各週戰績", "各周战绩", "Weekly Results"); }
        }

        public static string Week(int week)
        {
            // The week number is inserted as is, with no offset added.
            return string.Format(FallbackText.Get(KEY_WEEK, "第 {0} 週", "第 {0} 周", "Week {0}"), week);
        }

        public static string WeekWin(TeamVsTeam team)
        {
            return string.Format(FallbackText.Get(KEY_WEEK_WIN, "{0}勝", "{0}胜", "{0} wins"), TeamName(team));
        }

        public static string WeekTie
        {
            get { return FallbackText.Get(KEY_WEEK_TIE, "平手", "平手", "Tie"); }
        }

        public static string WeekOngoing
        {
            get { return FallbackText.Get(KEY_WEEK_ONGOING, "進行中", "进行中", "In progress"); }
        }

        public static string WeekJoined
        {
            get { return FallbackText.Get(KEY_WEEK_JOINED, "已參與", "已参与", "Joined"); }
        }

        /// <summary>
        /// Both has its own sentence; any other winner is named through TeamName.
        /// </summary>
        public static string SeasonResult(TeamVsTeam winner)
        {
            if (winner == TeamVsTeam.Both)
                return FallbackText.Get(KEY_SEASON_BOTH, "季末結果：兩隊都勝", "季末结果：两队都胜", "Season Result: Both teams win");
            return string.Format(FallbackText.Get(KEY_SEASON_WIN, "季末結果：{0}勝", "季末结果：{0}胜", "Season Result: {0} wins"), TeamName(winner));
        }

        public static string Rewards
        {
            get { return FallbackText.Get(KEY_REWARDS, "獎勵", "奖励", "Rewards"); }
        }

        public static string Rule
        {
            // The \n escapes split the rule text into paragraphs; the three fallback strings carry
            // the same rules in each language.
            get { return FallbackText.Get(KEY_RULE,
                    "通關主線 1-10 後，在活動頁按「分隊！」加入紅隊或白隊，整季不能換隊。\n分隊後打 PvP 對戰（含機器人；好友對戰、中途離開不算）可得紅白積分：勝 +3，敗與平手 +1。每天前 5 場計分，買加場券當天改為 10 場。分隊前打的場次不計分。\n每週比兩隊平均積分（隊伍總分 ÷ 該週有計分的人數），平均較高的隊伍贏得該週。\n活動結束時贏得較多週的隊伍獲勝；整季個人積分達 30 分，才能領季末結果獎勵。",
                    "通关主线 1-10 后，在活动页按「分队！」加入红队或白队，整季不能换队。\n分队后打 PvP 对战（含机器人；好友对战、中途离开不算）可得红白积分：胜 +3，败与平手 +1。每天前 5 场计分，买加场券当天改为 10 场。分队前打的场次不计分。\n每周比两队平均积分（队伍总分 ÷ 该周有计分的人数），平均较高的队伍赢得该周。\n活动结束时赢得较多周的队伍获胜；整季个人积分达 30 分，才能领季末结果奖励。",
                    "Clear Main Story 1-10, then tap \"Join a Team!\" on the event page to join the Red or White Team. Teams are fixed for the season.\nAfter joining, PvP matches (bots included; friend matches and leaving early don't count) earn Red vs. White points: +3 for a win, +1 for a loss or draw. Your first 5 matches each day count, or 10 on days you buy Extra Matches. Matches played before joining don't count.\nEach week, the team with the higher average score (team total ÷ players who scored that week) wins the week.\nWhen the event ends, the team that won more weeks wins. Reach 30 personal points over the season to claim the season result reward."); }
        }

        public static string Cancel
        {
            get { return FallbackText.Get(KEY_CANCEL, "取消", "取消", "Cancel"); }
        }

        public static string Confirm
        {
            get { return FallbackText.Get(KEY_CONFIRM, "確定", "确定", "Confirm"); }
        }

        /// <summary>
        /// 把伺服器判定結果轉成戰鬥結算的提示。回傳 false 表示不用顯示任何提示。
        /// </summary>
        public static bool BuildTip(TeamVsResult result, out string title, out List<string> lines)
        {
            // Both outputs are set before any check, so callers always receive a non-null title
            // and list even when the method returns false.
            title = string.Empty;
            lines = new List<string>();
            if (result == null)
                return false;

            // Only Counted and DailyLimit produce a tip. Any other reason returns false, leaving
            // the title empty and the list empty.
            switch (result.ReasonState)
            {
                case TeamVsReason.Counted:
                    title = Gain(result.Added);
                    // result.Team goes through TeamVsDefine.TeamOf before it is turned into a
                    // name.
                    lines.Add(TipTeam(TeamVsDefine.TeamOf(result.Team)));
                    lines.Add(MyScore(result.Score) + LINE_GAP + Today(result.TodayGames, result.TodayLimit));
                    return true;

                case TeamVsReason.DailyLimit:
                    // The title still shows +0, and the single line reports the day's limit from
                    // TodayLimit; for example, a limit of 10 gives "今日 10 場已滿，本場不計分".
                    title = Gain(0);
                    lines.Add(string.Format(FallbackText.Get(KEY_TIP_DAILY_LIMIT, "今日 {0} 場已滿，本場不計分", "今日 {0} 场已满，本场不计分", "Today's {0} matches are full. This match doesn't count."), result.TodayLimit));
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Builds the tip title from the number of points added.
        /// </summary>
        private static string Gain(int added)
        {
            return string.Format(FallbackText.Get(KEY_TIP_GAIN, "紅白積分 +{0}", "红白积分 +{0}", "Red vs. White +{0}"), added);
        }

        /// <summary>
        /// Builds the "added to team" line from the team name.
        /// </summary>
        private static string TipTeam(TeamVsTeam team)
        {
            return string.Format(FallbackText.Get(KEY_TIP_TEAM, "已計入{0}", "已计入{0}", "Added to the {0}"), TeamName(team));
        }
    }
}
