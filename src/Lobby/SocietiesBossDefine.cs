/*
 * Turns club boss data into display text, ranks, reward figures and countdowns for the lobby UI.
 * The inputs are server info for the daily and weekly bosses plus the club setting, day boss, week
 * boss, monster, prize and item tables. Most text goes through Msg, which reads a localized string
 * by message ID and falls back to a built-in string when that comes back empty. Time comes from
 * the server timestamp service, shown at a fixed UTC+8 offset, with the device clock used when the
 * service gives nothing. Grades run from 0 for unreached through 1–4 for C, B, A and S, and daily
 * tiers are rebuilt from today's rotation day on each call.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Public.Tools;
using UnityEngine;
using Utility;
using Utility.Localization;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>社團首領戰共用定義：訊息號、等級換算。</summary>
    public static class SocietiesBossDefine
    {
        public const int TierCount = 3;
        /// <summary>
        /// Scale for HP fractions. GradeOf expresses remaining HP in ten-thousandths so it compares
        /// directly with MINOR_GRADE_DMG_PCT entries, and PercentText divides the same units by 100
        /// to get a percent.
        /// </summary>
        private const long GradeScale = 10000;
        public const int DefaultDifficulty = 1;

        /// <summary>
        /// Localization message IDs, read through Msg or Message. Where a paired Txt or text
        /// constant exists, it is the fallback shown when the ID has no localized text.
        /// </summary>
        public const int MsgRuleHowTo = 31001;
        public const int MsgRuleMechanic = 31002;
        public const int MsgTodayRank = 31003;
        public const int MsgNotChallenged = 31004;
        public const int MsgTodayFree = 31005;
        public const int MsgChallenge = 31006;
        public const int MsgDifficultyEasy = 31007;
        public const int MsgDifficultyNormal = 31008;
        public const int MsgDifficultyHard = 31009;
        public const int MsgUnreached = 31010;
        public const int MsgUnreachedHint = 31016;
        public const int MsgHpLeft = 31017;
        public const int MsgSpecimenCode = 31011;
        public const int MsgSystemDayBoss = 31012;
        public const int MsgSystemWeekBoss = 31013;
        public const int MsgTotalDamage = 31023;

        /// <summary>
        /// The fallback format strings use positional placeholders, so a localized replacement must
        /// take the same arguments in the same order.
        /// </summary>
        private const string TxtUnreached = "未達標";
        private const string TxtTotalDamage = "累積傷害";
        private const string TxtTodayFreeFormat = "挑戰次數 {0}/{1}";
        private const string TxtUnreachedHint = "實驗體剩餘血量 {0}%，降至 {1}% 以下即可獲得評級與獎勵。";
        private const string TxtHpLeft = "實驗體剩餘血量 {0}%";

        public const int MsgRemainFormat = 31029;
        public const int MsgClubShared = 31030;
        public const int MsgTrainBonusFormat = 31035;
        public const int MsgOpenCountdownFormat = 31058;
        public const int MsgWeekTitle = 31028;
        public const int MsgTrainValue = 31309;
        public const int MsgTrainShortFormat = 31379;
        public const int MsgTrainMax = 31342;
        public const int MsgChallengeFreeFormat = 31039;
        public const int MsgChallengeDiamondFormat = 31041;
        public const int MsgWeekRunsEmpty = 31122;
        public const int MsgOpenDateFormat = 31126;
        public const int MsgOpenAtFormat = 31127;
        public const int MsgWeekDayMonday = 31128;
        public const int MsgWeekMaxLevel = 31135;
        public const int MsgCountdownDayFormat = 31136;
        public const int MsgChallengeTicketFormat = 31137;
        public const int MsgTicketFree = 31138;
        public const int MsgTicketCompensate = 31139;
        public const int MsgDiamondCountFormat = 31140;
        public const int MsgInfo = 8325;
        public const int MsgClubMedal = 1121;
        public const string UnreachedRankMark = "X";
        public const int MsgRewardRequirement = 0;

        /// <summary>
        /// The reward requirement text is picked by locale only and is not looked up by message ID;
        /// both forms take the threshold percent as {0}.
        /// </summary>
        private const string TxtRewardRequirementCjk = "血量降至 {0}% 以下，即可獲得評級與獎勵。";
        private const string TxtRewardRequirementEn = "Get HP to {0}% or lower to earn a grade and rewards.";
        private const string ResultTitleSeparatorCjk = "・";
        private const string ResultTitleSeparatorLatin = " · ";
        /// <summary>
        /// Badge sprites are named as this prefix plus the lowercase rank letter, e.g. rank 3 gives
        /// "score_badge_a"; unranked uses the "_0" name.
        /// </summary>
        private const string RankBadgePrefix = "score_badge_";
        private const string RankBadgeUnranked = "score_badge_0";
        private const string TxtSystemDayBoss = "鎮壓實驗體";
        private const string TxtSystemWeekBoss = "首領討伐戰";
        public const int MsgGradeDefeated = 31186;
        private const string TxtGradeDefeated = "擊敗";
        private const string GradeAboveFormat = "> {0}%";
        private const string GradeAtMostFormat = "≤ {0}%";
        /// <summary>
        /// Reward table cells use RewardCellZero for the unreached row and RewardCellEmpty for
        /// missing data or non-positive amounts.
        /// </summary>
        public const string RewardCellZero = "0";
        public const string RewardCellEmpty = "-";
        /// <summary>等級軌道固定格數。</summary>
        public const int LevelTrackCount = 7;
        public const int PayTypeTicket = 0;
        public const int PayTypeDiamond = 1;
        private const string DifficultyEasyText = "簡單";
        private const string DifficultyNormalText = "普通";
        private const string DifficultyHardText = "困難";
        private const string HpLeftFormat = "剩餘 {0}";
        private const string HpRatioFormat = "{0} / {1}";
        /// <summary>
        /// U+3000 ideographic space placed between the remaining-HP part and the shared-HP note.
        /// </summary>
        private const string HpSharedSeparator = "\u3000";
        private const string HpSharedText = "全社共享";
        /// <summary>
        /// Rotation day, today key and daily next open all read the clock at this fixed offset, not
        /// in the device's time zone.
        /// </summary>
        public static readonly TimeSpan ServerUtcOffset = TimeSpan.FromHours(8);
        /// <summary>
        /// Milliseconds in one day, used to step through weekdays in TryGetWeekOpen.
        /// </summary>
        private const long DayMs = 86400000L;
        private const int WeekDayCount = 7;
        private const string OpenDateFormat = "{0}/{1}（{2}）{3}:{4}";
        private const string OpenAtFormat = "{0} 開放";
        private const string OpenDaysSeparatorCjk = "、";
        private const string OpenDaysSeparatorLatin = ", ";
        /// <summary>
        /// Index 0 is Monday through index 6 Sunday, matching WeekDayText's index and the
        /// consecutive message IDs starting at MsgWeekDayMonday.
        /// </summary>
        private static readonly string[] WeekDayFallback = { "週一", "週二", "週三", "週四", "週五", "週六", "週日" };
        /// <summary>
        /// A room request counts as pending for this many seconds of real time after
        /// MarkRoomRequest.
        /// </summary>
        private const float RoomRequestTimeoutSec = 8f;
        /// <summary>
        /// Real-time stamp of the last room request; a negative value means none is pending. Being
        /// static, it is shared by every caller.
        /// </summary>
        private static float _roomRequestAt = -1f;
        private const string HpSubMaxText = "已達本週最高階";
        private const string TrainShortFormat = "再 {0} 訓練值升到 +{1}%";
        private const string TrainEntryArrow = " ›";
        private const string TrainMaxText = "已達最高加成";
        private const string LockTitleFormat = "{0}\u3000{1}";
        private const string CountdownDayFormat = "{0} 天 {1}";
        private const string CountdownFormat = "距離開放 {0}";

        /// <summary>
        /// Maps the weekly boss display row's SEASON to an idle Spine key; seasons not listed give
        /// an empty key.
        /// </summary>
        private static readonly Dictionary<int, string> WeekIdleSpineKeys = new Dictionary<int, string>
        {
            { 1, "420101_character" },
            { 2, "420102_character" },
            { 3, "420103_character" }
        };

        /// <summary>
        /// A battle deck counts as full only with this many skill slots, each one non-zero (see
        /// IsUsingDeckNotFull).
        /// </summary>
        public const int BattleDeckSkillCount = 8;
        /// <summary>
        /// Weekly run buttons show a cost of one ticket regardless of how many tickets remain.
        /// </summary>
        private const long WeekRunTicketCost = 1L;
        /// <summary>
        /// Target ID used for run cost items when nothing more specific is found.
        /// </summary>
        private const string RunCostDefaultTargetID = "0";
        /// <summary>
        /// Passed to LowerButtonArea on the diamond confirm window.
        /// </summary>
        private const float DiamondConfirmButtonLower = 32f;
        private const int MsgDiamondConfirm = 31123;
        private const string LocKeyCancel = "14";
        private const string LocKeyConfirm = "71";
        private const string TxtDiamondConfirmFormat = "挑戰券已用完。\n確定花費 {0} 鑽石追加挑戰 1 次？\n（目前持有 {1} 鑽石）\n下一次追加的費用會提高。";
        private const string TxtTicketFree = "免費券";
        private const string TxtTicketCompensate = "補償券";
        private const string TxtDiamondCountFormat = "鑽石 ×{0}";
        private const string TxtChallengeTicketFormat = "挑戰（{0} ×{1}）";
        private const string TxtChallengeDiamondFormat = "鑽石追加（{0} 鑽）";
        private const string TxtWeekRunsEmpty = "本週挑戰次數已用完";

        public static string Msg(int msgID, string fallback)
        {
            // The message ID is looked up as a string key. A null or empty result, such as for an
            // ID without text, returns the fallback instead.
            string localized = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(msgID.ToString());
            return string.IsNullOrEmpty(localized) ? fallback : localized;
        }

        public static string RunsText(int left, int max)
        {
            string format = Msg(MsgTodayFree, TxtTodayFreeFormat);
            // If the localized format has no {0} and is just a plain label, the counts are
            // appended after a space instead of formatted in, so 2 of 3 left gives "label 2/3".
            return format.Contains("{0}") ? string.Format(format, left, max) : $"{format} {left}/{max}";
        }

        public static int DailyFreeMax()
        {
            // The server's run cap wins when positive. Otherwise the club setting's
            // MINOR_DAILY_FREE is used, and the result is 0 when neither is available.
            int fromServer = SocietiesCache.DailyBoss?.FreeRunsMax ?? 0;
            return fromServer > 0 ? fromServer : ClubSettingTable.Inst?.Setting?.MINOR_DAILY_FREE ?? 0;
        }

        public static string UnreachedName() => Msg(MsgUnreached, TxtUnreached);

        public static string TotalDamageName() => Msg(MsgTotalDamage, TxtTotalDamage);

        public static string UnreachedHint(long hpLeft, long hpMax)
        {
            int percent = HpLeftPercent(hpLeft, hpMax);
            int threshold = UnreachedThresholdPercent();
            // Both numbers are required. A -1 from either helper (no max HP, negative HP, or no
            // grade setting) yields an empty hint rather than a text with bad numbers.
            if (percent < 0 || threshold < 0)
            {
                return string.Empty;
            }
            return string.Format(Msg(MsgUnreachedHint, TxtUnreachedHint), percent, threshold);
        }

        public static string HpLeftText(long hpLeft, long hpMax)
        {
            int percent = HpLeftPercent(hpLeft, hpMax);
            return percent < 0 ? string.Empty : string.Format(Msg(MsgHpLeft, TxtHpLeft), percent);
        }

        /// <summary>
        /// Difficulty is the boss's 1-based position among the table rows sharing its rotation day,
        /// so the second row of that day gives 2. Non-positive or unknown IDs return 0, which
        /// DifficultyName turns into empty text.
        /// </summary>
        public static int DifficultyOfDayBossID(long dayBossID)
        {
            if (dayBossID <= 0)
            {
                return 0;
            }
            var table = ClubDayBossTable.Inst;
            var def = table?.FindByID((int)dayBossID);
            if (def == null)
            {
                return 0;
            }
            // IndexOf relies on the row object found by ID being the same object returned in the
            // rotation-day list; a miss gives 0.
            int idx = table.FindByRotationDay(def.ROTATION_DAY).IndexOf(def);
            return idx >= 0 ? idx + 1 : 0;
        }

        public static string DayBossResultTitle(long dayBossID)
        {
            string title = Msg(MsgSystemDayBoss, TxtSystemDayBoss);
            string difficulty = DifficultyName(DifficultyOfDayBossID(dayBossID));
            if (string.IsNullOrEmpty(difficulty))
            {
                return title;
            }
            // The system name and difficulty are joined with a middle dot in CJK locales and a
            // spaced dot elsewhere; without a known difficulty only the system name is returned.
            string separator = LocalizationMGR.IsCjkLocale ? ResultTitleSeparatorCjk : ResultTitleSeparatorLatin;
            return $"{title}{separator}{difficulty}";
        }

        public static string WeekBossResultTitle() => Msg(MsgSystemWeekBoss, TxtSystemWeekBoss);

        public static string RewardRequirementText()
        {
            int threshold = UnreachedThresholdPercent();
            return threshold < 0 ? string.Empty : string.Format(RewardRequirementFormat(), threshold);
        }

        private static string RewardRequirementFormat()
        {
            return !LocalizationMGR.IsCjkLocale ? TxtRewardRequirementEn : TxtRewardRequirementCjk;
        }

        public static string RankBadgeSpriteName(int rank)
        {
            string letter = RankName(rank);
            return string.IsNullOrEmpty(letter) ? RankBadgeUnranked : RankBadgePrefix + letter.ToLowerInvariant();
        }

        public static string GradeHpThresholdText(int rank)
        {
            // MINOR_GRADE_DMG_PCT holds, for each rank starting at C, the highest remaining HP in
            // ten-thousandths that still earns that rank.
            int[] setting = ClubSettingTable.Inst?.Setting?.MINOR_GRADE_DMG_PCT;
            if (setting == null || setting.Length == 0)
            {
                return RewardCellEmpty;
            }
            // Rank 0 is the unreached row, so it shows "more than" the C limit; for example, a
            // limit of 5000 gives "> 50%".
            if (rank <= 0)
            {
                return string.Format(GradeAboveFormat, PercentText(setting[0]));
            }
            if (rank > setting.Length)
            {
                return RewardCellEmpty;
            }
            // A limit of 0 means no HP may remain, so the defeated label is shown instead of "≤
            // 0%".
            int maxPct = setting[rank - 1];
            return maxPct > 0 ? string.Format(GradeAtMostFormat, PercentText(maxPct)) : Msg(MsgGradeDefeated, TxtGradeDefeated);
        }

        /// <summary>
        /// Matrix rows are tiers (see RewardMatrixOfRotationDay) and columns are ranks 1–4 for C,
        /// B, A, S. Rank ≤0 shows "0", and any out-of-range index or non-positive amount shows "-".
        /// Amounts use invariant grouping, so 12345 shows as "12,345".
        /// </summary>
        public static string RewardCellText(List<long[]>? matrix, int tierIndex, int rank)
        {
            if (rank <= 0)
            {
                return RewardCellZero;
            }
            if (matrix == null || tierIndex < 0 || tierIndex >= matrix.Count)
            {
                return RewardCellEmpty;
            }
            long[] award = matrix[tierIndex];
            if (award == null || rank > award.Length)
            {
                return RewardCellEmpty;
            }
            long amount = award[rank - 1];
            return amount > 0 ? amount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) : RewardCellEmpty;
        }

        private static string PercentText(int tenThousandth)
        {
            // Converts ten-thousandths to a percent with at most two decimals, e.g. 2550 → "25.5"
            // and 5000 → "50".
            return (tenThousandth / 100.0).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Difficulties 1, 2 and 3 map to easy, normal and hard. Anything else gives empty text,
        /// which callers treat as having no difficulty.
        /// </summary>
        public static string DifficultyName(int difficulty)
        {
            switch (difficulty)
            {
                case 1:
                    return Msg(MsgDifficultyEasy, DifficultyEasyText);
                case 2:
                    return Msg(MsgDifficultyNormal, DifficultyNormalText);
                case 3:
                    return Msg(MsgDifficultyHard, DifficultyHardText);
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Inverse of RankOf: 1–4 give C, B, A, S, and any other value gives empty text.
        /// </summary>
        public static string RankName(int bestRank)
        {
            switch (bestRank)
            {
                case 1:
                    return "C";
                case 2:
                    return "B";
                case 3:
                    return "A";
                case 4:
                    return "S";
                default:
                    return string.Empty;
            }
        }

        public static string DamageText(long damage)
        {
            return damage.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// With a positive max, the label reads remaining / max plus a club-shared note, e.g. "剩餘
        /// 1,200 / 5,000" followed by an ideographic space and the note. Without a max, only the
        /// remaining HP is shown and the shared note is left off.
        /// </summary>
        public static string HpLabel(SocietiesWeekBossInfo? week)
        {
            if (week == null)
            {
                return string.Empty;
            }
            long max = week.HpMax;
            string leftFormat = Msg(MsgRemainFormat, HpLeftFormat);
            if (max <= 0)
            {
                return string.Format(leftFormat, DamageText(week.BossHp));
            }
            string body = string.Format(HpRatioFormat, DamageText(week.BossHp), DamageText(max));
            return string.Format(leftFormat, body) + HpSharedSeparator + Msg(MsgClubShared, HpSharedText);
        }

        /// <summary>
        /// Returns the bonus of the last threshold reached in table order. For example, thresholds
        /// {100, 500, 1000} with bonuses {500, 1000, 2000} and 600 training gives 1000. Arrays of
        /// different lengths are read only up to the shorter one, and missing settings give 0. The
        /// bonus is an int in hundredths of a percent, read by BonusLabel.
        /// </summary>
        public static int TrainBonusWire(long trainValue)
        {
            ClubSettingClass? setting = ClubSettingTable.Inst?.Setting;
            int[]? thresholds = setting?.TRAIN_THRESHOLDS;
            int[]? values = setting?.TRAIN_DMG_BONUS;
            if (thresholds == null || values == null)
            {
                return 0;
            }
            int wire = 0;
            for (int i = 0; i < thresholds.Length && i < values.Length; i++)
            {
                if (trainValue >= thresholds[i])
                {
                    wire = values[i];
                }
            }
            return wire;
        }

        public static string BonusPercentText(int wire)
        {
            // The wire value is in hundredths of a percent, shown with one decimal: 1550 → "15.5".
            return (wire / 100f).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string MultLabel(int wire)
        {
            // Reads the same int as ten-thousandths of a multiplier: 15000 → "×1.5".
            return "×" + (wire / 10000f).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string BonusLabel(int wire)
        {
            // Percent with sign, e.g. 1500 → "+15%".
            return "+" + (wire / 100f).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Prefers the local table row for today's rotation day at position difficulty-1. Only if
        /// there is none does it fall back to the server record at that index, and it returns 0
        /// when neither exists.
        /// </summary>
        public static long DayBossIDOf(SocietiesDailyBossInfo? daily, int difficulty)
        {
            int day = RotationDayOfToday();
            ClubDayBossClass? local = ClubDayBossTable.Inst?.FindByRotationDay(day, difficulty - 1);
            if (local != null)
            {
                return local.DAY_BOSS_ID;
            }
            List<SocietiesDailyBossRecord>? records = daily?.List;
            int index = difficulty - 1;
            return records != null && index >= 0 && index < records.Count && records[index] != null
                ? records[index].DayBossID
                : 0;
        }

        /// <summary>
        /// Monday is 1 through Sunday 7 in server time, the same numbering used for ROTATION_DAY
        /// lookups.
        /// </summary>
        public static int RotationDayOfToday()
        {
            DayOfWeek day = ServerNow().DayOfWeek;
            return day == DayOfWeek.Sunday ? 7 : (int)day;
        }

        /// <summary>
        /// Uses the server timestamp when positive, else device UTC. The result is the wall-clock
        /// time at ServerUtcOffset with DateTimeKind.Unspecified, so it should be compared only
        /// with other server-time values.
        /// </summary>
        public static DateTime ServerNow()
        {
            var ts = MonoSingleton<GeneralServiceLocator>.Inst.GetService<ServerTimeStamp>();
            long ms = ts?.GetTimeStamp() ?? 0;
            if (ms <= 0)
            {
                ms = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
            System.DateTimeOffset server = System.DateTimeOffset.FromUnixTimeMilliseconds(ms).ToOffset(ServerUtcOffset);
            return server.DateTime;
        }

        /// <summary>
        /// Unlike ServerNow, this has no device fallback: 0 means no service or no timestamp, and
        /// callers substitute UtcNow themselves.
        /// </summary>
        public static long ServerNowMs()
        {
            var ts = MonoSingleton<GeneralServiceLocator>.Inst.GetService<ServerTimeStamp>();
            return ts?.GetTimeStamp() ?? 0;
        }

        /// <summary>
        /// Probes seven consecutive dates from a fixed Monday so index 0 is Monday and 6 is Sunday.
        /// Returns null when the setting is missing or no day is open, letting callers tell "no
        /// schedule" apart from a closed day.
        /// </summary>
        private static bool[]? WeekOpenDayFlags()
        {
            ClubSettingTable? setting = ClubSettingTable.Inst;
            if (setting == null)
            {
                return null;
            }
            var monday = new DateTime(2026, 1, 5);
            var flags = new bool[WeekDayCount];
            bool any = false;
            for (int i = 0; i < WeekDayCount; i++)
            {
                flags[i] = setting.IsWeekBossOpenDay(monday.AddDays(i));
                if (flags[i])
                {
                    any = true;
                }
            }
            return any ? flags : null;
        }

        /// <summary>
        /// Treats the week's StartTime as the start of the first open weekday and backs up to that
        /// week's Monday. It then scans 14 days, this week and next, for the first open day whose
        /// 24-hour window has not ended. Example: only Saturday and Sunday open, start at Saturday
        /// 00:00, now Sunday noon. Saturday's window has ended and Sunday's runs until Monday
        /// 00:00, so it returns true with isOpenNow set and nextOpenMs at Sunday 00:00. It returns
        /// false when the start or schedule is missing or no day fits.
        /// </summary>
        public static bool TryGetWeekOpen(SocietiesWeekBossInfo? week, long nowMs, out bool isOpenNow, out long nextOpenMs)
        {
            isOpenNow = false;
            nextOpenMs = 0;
            long start = week?.StartTime ?? 0;
            if (start <= 0)
            {
                return false;
            }
            bool[]? flags = WeekOpenDayFlags();
            if (flags == null)
            {
                return false;
            }
            int startIndex = System.Array.IndexOf(flags, true);
            long monday = start - startIndex * DayMs;
            int day = 0;
            while (day < WeekDayCount * 2)
            {
                // Day 7 and later wrap to the same weekday flags, giving next week's open days.
                int today = day % WeekDayCount;
                if (flags[today])
                {
                    long open = monday + day * DayMs;
                    if (nowMs < open + DayMs)
                    {
                        isOpenNow = nowMs >= open;
                        nextOpenMs = open;
                        return true;
                    }
                }
                day += 1;
            }
            return false;
        }

        /// <summary>
        /// Fallback order: the next open from the schedule if currently closed, then the week's
        /// StartTime if still in the future, then a list of open weekdays from the setting. The
        /// result is empty when none is known. A found time is shown in the device's local time
        /// zone via ToLocalTime.
        /// </summary>
        public static string WeekClosedText(SocietiesWeekBossInfo? week)
        {
            long now = ServerNowMs();
            if (now <= 0)
            {
                now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
            long openMs = 0;
            if (TryGetWeekOpen(week, now, out bool isOpenNow, out long nextOpenMs) && !isOpenNow)
            {
                openMs = nextOpenMs;
            }
            else if ((week?.StartTime ?? 0) > now)
            {
                openMs = week!.StartTime;
            }
            if (openMs > 0)
            {
                System.DateTimeOffset open = System.DateTimeOffset.FromUnixTimeMilliseconds(openMs).ToLocalTime();
                return OpenAtText(open.DateTime);
            }
            string days = OpenDaysText(ClubSettingTable.Inst?.WeekBossOpenDays());
            return string.IsNullOrEmpty(days) ? string.Empty : string.Format(Msg(MsgOpenAtFormat, OpenAtFormat), days);
        }

        /// <summary>
        /// Joins weekday names with the CJK enumeration comma or ", " depending on locale; null or
        /// empty input gives empty text.
        /// </summary>
        private static string OpenDaysText(List<DayOfWeek>? days)
        {
            if (days == null || days.Count == 0)
            {
                return string.Empty;
            }
            string sep = LocalizationMGR.IsCjkLocale ? OpenDaysSeparatorCjk : OpenDaysSeparatorLatin;
            var parts = new string[days.Count];
            for (int i = 0; i < days.Count; i++)
            {
                parts[i] = WeekDayText(days[i]);
            }
            return string.Join(sep, parts);
        }

        public static string OpenAtText(DateTime open)
        {
            // Month, day, weekday and zero-padded hour and minute fill the date format, which is
            // then wrapped in the "opens at" format.
            string stamp = string.Format(
                Msg(MsgOpenDateFormat, OpenDateFormat),
                open.Month,
                open.Day,
                WeekDayText(open.DayOfWeek),
                open.Hour.ToString("00"),
                open.Minute.ToString("00"));
            return string.Format(Msg(MsgOpenAtFormat, OpenAtFormat), stamp);
        }

        public static string WeekDayText(DayOfWeek day)
        {
            // Shifts DayOfWeek so Monday is 0 and Sunday 6, then reads consecutive message IDs
            // from MsgWeekDayMonday with the built-in weekday name as fallback.
            int dayIndex = day == DayOfWeek.Sunday ? 6 : (int)day - 1;
            return Msg(MsgWeekDayMonday + dayIndex, WeekDayFallback[dayIndex]);
        }

        /// <summary>
        /// Searches from tomorrow up to seven days ahead, so today is never returned, for the first
        /// rotation day with a boss. It returns that date at midnight server time, or
        /// DateTime.MinValue when there is no table or no boss in the coming week.
        /// </summary>
        public static DateTime DailyNextOpen()
        {
            ClubDayBossTable? table = ClubDayBossTable.Inst;
            if (table == null)
            {
                return DateTime.MinValue;
            }
            DateTime today = ServerNow().Date;
            for (int i = 1; i <= WeekDayCount; i++)
            {
                DateTime day = today.AddDays(i);
                int rotation = day.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)day.DayOfWeek;
                if (table.HasBoss(rotation))
                {
                    return day;
                }
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Names the first boss row of the next open day by localizing its monster's name key;
        /// empty when there is no next day, no row or no name.
        /// </summary>
        public static string DailyNextOpenBossName()
        {
            DateTime open = DailyNextOpen();
            if (open == DateTime.MinValue)
            {
                return string.Empty;
            }
            int rotation = open.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)open.DayOfWeek;
            ClubDayBossClass? openDayBoss = ClubDayBossTable.Inst?.FindByRotationDay(rotation, 0);
            if (openDayBoss == null)
            {
                return string.Empty;
            }
            MonsterClass? def = MonsterTable.Inst?.FindDataByID(openDayBoss.MONSTER_ID);
            return def == null || string.IsNullOrEmpty(def.MONSTER_NAME)
                ? string.Empty
                : MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(def.MONSTER_NAME);
        }

        /// <summary>
        /// Milliseconds from server now until that midnight; 0 when nothing is scheduled or the
        /// time has already passed.
        /// </summary>
        public static long DailyOpenRemainMs()
        {
            DateTime open = DailyNextOpen();
            if (open == DateTime.MinValue)
            {
                return 0;
            }
            double diff = (open - ServerNow()).TotalMilliseconds;
            return diff > 0 ? (long)diff : 0;
        }

        /// <summary>
        /// A server-sent reset time wins; without one, the countdown falls back to the next daily
        /// open. The result is never negative.
        /// </summary>
        public static long ResetRemainMs(SocietiesDailyBossInfo? daily)
        {
            long resetMs = daily?.DailyResetTime ?? 0;
            if (resetMs <= 0)
            {
                return DailyOpenRemainMs();
            }
            long now = ServerNowMs();
            if (now <= 0)
            {
                now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
            long diff = resetMs - now;
            return diff > 0 ? diff : 0;
        }

        /// <summary>
        /// A stale request expires lazily: once RoomRequestTimeoutSec has passed since
        /// MarkRoomRequest, the first check clears the stamp and reports false. It uses unscaled
        /// real time, so time scale does not stretch the window.
        /// </summary>
        public static bool IsRoomRequestPending()
        {
            if (_roomRequestAt < 0f)
            {
                return false;
            }
            if (Time.realtimeSinceStartup - _roomRequestAt < RoomRequestTimeoutSec)
            {
                return true;
            }
            _roomRequestAt = -1f;
            return false;
        }

        public static void MarkRoomRequest()
        {
            _roomRequestAt = Time.realtimeSinceStartup;
        }

        public static void ClearRoomRequest()
        {
            _roomRequestAt = -1f;
        }

        /// <summary>
        /// Appends the next open time after an ideographic space; without a next open day, only the
        /// title is shown.
        /// </summary>
        public static string DailyLockTitle()
        {
            string title = Msg(MsgSystemDayBoss, TxtSystemDayBoss);
            DateTime open = DailyNextOpen();
            if (open == DateTime.MinValue)
            {
                return title;
            }
            return string.Format(LockTitleFormat, title, OpenAtText(open));
        }

        /// <summary>
        /// Uses DisplayRow's MONSTER_ID and localizes the monster's name key; empty when the row,
        /// monster or name is missing.
        /// </summary>
        public static string WeekBossName(SocietiesWeekBossInfo? week)
        {
            long monsterID = week?.DisplayRow?.MONSTER_ID ?? 0;
            if (monsterID <= 0)
            {
                return string.Empty;
            }
            MonsterClass? def = MonsterTable.Inst?.FindDataByID((int)monsterID);
            return def == null || string.IsNullOrEmpty(def.MONSTER_NAME)
                ? string.Empty
                : MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(def.MONSTER_NAME);
        }

        /// <summary>
        /// Shows the stage the club reaches after this kill (level + 1), or the max-stage text once
        /// level reaches WeekMaxLevel. Level 0 gives empty text, and a max of 0 from an unknown
        /// season is never counted as reached.
        /// </summary>
        public static string WeekHpSubText(SocietiesWeekBossInfo? week)
        {
            int level = week?.Level ?? 0;
            if (level <= 0)
            {
                return string.Empty;
            }
            int maxLevel = WeekMaxLevel(week);
            if (maxLevel > 0 && level >= maxLevel)
            {
                return Msg(MsgWeekMaxLevel, HpSubMaxText);
            }
            return string.Format(HpSubFormat, level + 1);
        }

        /// <summary>
        /// Finds the first threshold not yet reached and shows how much training remains and the
        /// bonus it unlocks. For example, thresholds {100, 500, 1000}, bonuses {500, 1000, 2000}
        /// and value 600 give "再 400 訓練值升到 +20%". Past every threshold it shows the max text. The
        /// arrow suffix is added in every case, and missing settings give only the arrow.
        /// </summary>
        public static string TrainSubText(long trainValue, bool withArrow = true)
        {
            string arrow = withArrow ? TrainEntryArrow : string.Empty;
            ClubSettingClass? setting = ClubSettingTable.Inst?.Setting;
            int[]? thresholds = setting?.TRAIN_THRESHOLDS;
            int[]? values = setting?.TRAIN_DMG_BONUS;
            if (thresholds == null || values == null)
            {
                return arrow;
            }
            for (int i = 0; i < thresholds.Length && i < values.Length; i++)
            {
                if (trainValue < thresholds[i])
                {
                    return string.Format(
                               Msg(MsgTrainShortFormat, TrainShortFormat),
                               (thresholds[i] - trainValue).ToString("N0", System.Globalization.CultureInfo.InvariantCulture),
                               BonusPercentText(values[i])) + arrow;
                }
            }
            return Msg(MsgTrainMax, TrainMaxText) + arrow;
        }

        public static string WeekLockTitle(SocietiesWeekBossInfo? week)
        {
            string title = Msg(MsgSystemWeekBoss, TxtSystemWeekBoss);
            string when = WeekClosedText(week);
            // Same lock-title layout as the daily one; when there is no open text, just the title
            // is shown.
            return string.IsNullOrEmpty(when) ? title : string.Format(LockTitleFormat, title, when);
        }

        /// <summary>
        /// Zero while open or once the next open has passed. Otherwise it is the time until the
        /// schedule's next open, or, without a schedule, the time until StartTime.
        /// </summary>
        public static long WeekOpenRemainMs(SocietiesWeekBossInfo? week)
        {
            long now = ServerNowMs();
            if (now <= 0)
            {
                now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
            if (TryGetWeekOpen(week, now, out bool isOpenNow, out long nextOpenMs))
            {
                return isOpenNow || nextOpenMs <= now ? 0 : nextOpenMs - now;
            }
            long start = week?.StartTime ?? 0;
            return start > now ? start - now : 0;
        }

        public static string CountdownText(long remainMs)
        {
            // Non-positive remaining time gives empty text, so the countdown label can be hidden.
            if (remainMs <= 0)
            {
                return string.Empty;
            }
            return string.Format(Msg(MsgOpenCountdownFormat, CountdownFormat), DayClockText(remainMs));
        }

        /// <summary>
        /// Hours, minutes and seconds are zero-padded, and the day part appears only from one full
        /// day on. For example, 90061000 ms gives "1 天 01:01:01" and 3661000 ms gives "01:01:01".
        /// Negative input is treated as zero.
        /// </summary>
        public static string DayClockText(long remainMs)
        {
            if (remainMs < 0)
            {
                remainMs = 0;
            }
            System.TimeSpan span = System.TimeSpan.FromMilliseconds(remainMs);
            string clock = $"{span.Hours:00}:{span.Minutes:00}:{span.Seconds:00}";
            return span.Days <= 0 ? clock : string.Format(Msg(MsgCountdownDayFormat, CountdownDayFormat), span.Days, clock);
        }

        /// <summary>
        /// A property, so the text is localized again on each read; {0} is the next stage number.
        /// </summary>
        private static string HpSubFormat => Msg(31031, "擊破後全社進入第 {0} 階");

        public static string WeekArtKey(SocietiesWeekBossInfo? week)
        {
            return week?.DisplayRow?.ART_KEY ?? string.Empty;
        }

        public static string WeekIdleSpineKey(SocietiesWeekBossInfo? week)
        {
            int season = week?.DisplayRow?.SEASON ?? 0;
            // The season from DisplayRow picks the idle Spine key from WeekIdleSpineKeys.
            return WeekIdleSpineKeys.TryGetValue(season, out string? key) ? key : string.Empty;
        }

        public static string WeekThemeLabel(SocietiesWeekBossInfo? week)
        {
            return string.Empty;
        }

        /// <summary>
        /// Reads SEASON from Row rather than DisplayRow and asks the week boss table for that
        /// season's max level; 0 when unknown.
        /// </summary>
        public static int WeekMaxLevel(SocietiesWeekBossInfo? week)
        {
            int season = week?.Row?.SEASON ?? 0;
            if (season <= 0)
            {
                return 0;
            }
            return ClubWeekBossTable.Inst?.GetMaxLevel(season) ?? 0;
        }

        /// <summary>
        /// Picks the first level of a LevelTrackCount-wide window that puts current in the fourth
        /// cell, clamped to the ends of the track. With max 20, current 10 gives 7 (showing 7–13),
        /// current 2 gives 1, and current 19 gives 14 (showing 14–20). When max is 7 or less, the
        /// window starts at 1.
        /// </summary>
        public static int LevelTrackStart(int current, int maxLevel)
        {
            if (maxLevel <= LevelTrackCount)
            {
                return 1;
            }
            int start = current - 3;
            int max = maxLevel - LevelTrackCount + 1;
            if (start < 1)
            {
                start = 1;
            }
            if (start > max)
            {
                start = max;
            }
            return start;
        }

        public static int TodayKey()
        {
            DateTime now = ServerNow();
            // Packs the server date into an int whose digits read year, month, day (yyyymmdd),
            // usable as a once-per-day key.
            return now.Year * 10000 + now.Month * 100 + now.Day;
        }

        /// <summary>
        /// Hint message ID of the first row of today's rotation day; 0 when there is none, which
        /// Message turns into empty text.
        /// </summary>
        public static int TodayHintMsgID()
        {
            List<ClubDayBossClass>? rows = ClubDayBossTable.Inst?.FindByRotationDay(RotationDayOfToday());
            if (rows == null || rows.Count == 0 || rows[0] == null)
            {
                return 0;
            }
            return rows[0].HINT_MSG_ID;
        }

        /// <summary>
        /// Returns the skill list of the first remark entry flagged isUsing, or null when the
        /// character has no remark data or no entry is in use.
        /// </summary>
        public static List<int>? UsingSkillList(int characterID)
        {
            RemarkCharacterGetClass? remark = CharacterRemarkTool.Inst?.GetCharacterRemarkData(characterID);
            if (remark?.SkillDatas == null)
            {
                return null;
            }
            for (int i = 0; i < remark.SkillDatas.Count; i++)
            {
                if (remark.SkillDatas[i] != null && remark.SkillDatas[i].isUsing)
                {
                    return remark.SkillDatas[i].SkillList;
                }
            }
            return null;
        }

        /// <summary>
        /// A missing deck, one shorter than BattleDeckSkillCount, or any slot holding 0 counts as
        /// not full.
        /// </summary>
        public static bool IsUsingDeckNotFull(int characterID)
        {
            List<int>? list = UsingSkillList(characterID);
            if (list == null || list.Count < BattleDeckSkillCount)
            {
                return true;
            }
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Prefers today's table rows: each row's 1-based position becomes its difficulty and its
        /// server records are merged in, so rows without records still appear. With no rows, it
        /// falls back to the server records, keeping the first occurrence of each DayBossID and
        /// numbering difficulties in that order. A null daily gives an empty list.
        /// </summary>
        public static List<SocietiesDailyBossTier> BuildTiers(SocietiesDailyBossInfo? daily)
        {
            var tiers = new List<SocietiesDailyBossTier>();
            if (daily == null)
            {
                return tiers;
            }
            List<ClubDayBossClass>? rows = ClubDayBossTable.Inst?.FindByRotationDay(RotationDayOfToday());
            if (rows != null && rows.Count > 0)
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    // Null rows are skipped, but i + 1 still counts them, so later rows keep their
                    // table position as difficulty.
                    if (rows[i] == null)
                    {
                        continue;
                    }
                    List<SocietiesDailyBossRecord> group = daily.FindRecords(rows[i].DAY_BOSS_ID);
                    tiers.Add(BuildTier(i + 1, rows[i].DAY_BOSS_ID, rows[i], group));
                }
                return tiers;
            }
            List<SocietiesDailyBossRecord>? records = daily.List;
            if (records == null)
            {
                return tiers;
            }
            var seen = new HashSet<long>();
            for (int i = 0; i < records.Count; i++)
            {
                // HashSet.Add returns false for a DayBossID already seen, so each boss becomes one
                // tier holding all its records.
                if (records[i] == null || !seen.Add(records[i].DayBossID))
                {
                    continue;
                }
                tiers.Add(BuildTier(tiers.Count + 1, records[i].DayBossID,
                    ClubDayBossTable.Inst?.FindByID((int)records[i].DayBossID), daily.FindRecords(records[i].DayBossID)));
            }
            return tiers;
        }

        /// <summary>
        /// Static fields come from the table row and its monster: IDs, art key, an idle key built
        /// from SKIN_ID, max HP, localized name and the reward amount for each rank. Without a row,
        /// these stay at their defaults and only record data is filled.
        /// </summary>
        private static SocietiesDailyBossTier BuildTier(int difficulty, long bossID, ClubDayBossClass? row,
            List<SocietiesDailyBossRecord>? records)
        {
            var tier = new SocietiesDailyBossTier { Difficulty = difficulty, BossID = bossID };
            if (row != null)
            {
                tier.MonsterID = row.MONSTER_ID;
                tier.ArtKey = row.ART_KEY ?? string.Empty;
                MonsterClass? def = MonsterTable.Inst?.FindDataByID(row.MONSTER_ID);
                tier.IdleSpineKey = def != null && def.SKIN_ID > 0 ? $"{def.SKIN_ID}_character" : string.Empty;
                if (def != null)
                {
                    tier.HpMax = def.MONSTER_HP;
                    if (!string.IsNullOrEmpty(def.MONSTER_NAME))
                    {
                        tier.Name = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(def.MONSTER_NAME);
                    }
                }
                tier.RewardC = PrizeAmount(row.PRIZE_C);
                tier.RewardB = PrizeAmount(row.PRIZE_B);
                tier.RewardA = PrizeAmount(row.PRIZE_A);
                tier.RewardS = PrizeAmount(row.PRIZE_S);
            }
            // 同一隻有多筆 record 時取最佳等級、獎勵加總。
            for (int i = 0; records != null && i < records.Count; i++)
            {
                SocietiesDailyBossRecord? record = records[i];
                if (record == null)
                {
                    continue;
                }
                // Joined ends up true if any record joined.
                tier.Joined |= record.Joined;
                // Grades are compared through RankOf, so an empty or unknown grade never replaces
                // a known one.
                if (RankOf(record.Grade) > RankOf(tier.Grade))
                {
                    tier.Grade = record.Grade;
                }
                MergeAwards(tier.Awards, record.Awards);
            }
            // BestRank is derived from the merged grade, so it is 0 when no record has a
            // recognized grade.
            tier.BestRank = RankOf(tier.Grade);
            return tier;
        }

        /// <summary>
        /// Sums amounts per (PrizeType, TargetID). The first award seen for a pair is copied,
        /// including its After value, so later additions change only that copy and not the record's
        /// own award objects.
        /// </summary>
        private static void MergeAwards(List<SocietiesAwardInfo> into, List<SocietiesAwardInfo>? from)
        {
            if (from == null)
            {
                return;
            }
            for (int i = 0; i < from.Count; i++)
            {
                SocietiesAwardInfo? award = from[i];
                if (award == null)
                {
                    continue;
                }
                SocietiesAwardInfo? sum = into.Find(a => a.PrizeType == award.PrizeType && a.TargetID == award.TargetID);
                if (sum != null)
                {
                    sum.Amount += award.Amount;
                }
                else
                {
                    into.Add(new SocietiesAwardInfo
                    {
                        PrizeType = award.PrizeType,
                        TargetID = award.TargetID,
                        Amount = award.Amount,
                        After = award.After,
                    });
                }
            }
        }

        /// <summary>
        /// Sums only awards whose PrizeType is "ClubMedal"; 0 when there is no tier or no awards.
        /// </summary>
        public static long MedalAmount(SocietiesDailyBossTier? tier)
        {
            if (tier?.Awards == null)
            {
                return 0;
            }
            long sum = 0;
            for (int i = 0; i < tier.Awards.Count; i++)
            {
                if (tier.Awards[i] != null && tier.Awards[i].PrizeType == "ClubMedal")
                {
                    sum += tier.Awards[i].Amount;
                }
            }
            return sum;
        }

        /// <summary>
        /// Rebuilds every tier on each call, then returns the first tier with the given difficulty,
        /// or null.
        /// </summary>
        public static SocietiesDailyBossTier? FindTier(SocietiesDailyBossInfo? daily, int difficulty)
        {
            List<SocietiesDailyBossTier> tiers = BuildTiers(daily);
            for (int i = 0; i < tiers.Count; i++)
            {
                if (tiers[i].Difficulty == difficulty)
                {
                    return tiers[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Case and surrounding spaces are ignored, so " s " gives 4; unknown letters give 0, the
        /// same as an empty grade.
        /// </summary>
        public static int RankOf(string? grade)
        {
            if (string.IsNullOrEmpty(grade))
            {
                return 0;
            }
            switch (grade.Trim().ToUpperInvariant())
            {
                case "C":
                    return 1;
                case "B":
                    return 2;
                case "A":
                    return 3;
                case "S":
                    return 4;
                default:
                    return 0;
            }
        }

        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        private static void WarnIfGradeMissing(SocietiesDailyBossTier? tier)
        {
            if (tier == null || !tier.Joined)
            {
                return;
            }
            _ = tier.BestRank;
        }

        /// <summary>
        /// Grade from remaining HP: hpLeft scaled to ten-thousandths of hpMax is checked against
        /// every limit, and the last limit it meets wins. With limits {5000, 3000, 1000, 0}, 2500
        /// of 10000 HP meets the first two and gives 2 (B), while 0 HP meets all and gives 4. Not
        /// joined, no max HP, negative HP or a missing setting gives 0.
        /// </summary>
        public static int GradeOf(long hpLeft, long hpMax, bool joined)
        {
            if (!joined || hpMax <= 0 || hpLeft < 0)
            {
                return 0;
            }
            int[]? ranks = ClubSettingTable.Inst?.Setting?.MINOR_GRADE_DMG_PCT;
            if (ranks == null || ranks.Length == 0)
            {
                return 0;
            }
            long hpLeftPct = hpLeft * GradeScale / hpMax;
            int best = 0;
            for (int i = 0; i < ranks.Length; i++)
            {
                if (hpLeftPct <= ranks[i])
                {
                    best = i + 1;
                }
            }
            return best;
        }

        /// <summary>
        /// Rounds up, so any HP left shows as at least 1%: 1 of 1000 gives 1, and 999 of 1000 gives
        /// 100. A return of -1 signals unusable input.
        /// </summary>
        public static int HpLeftPercent(long hpLeft, long hpMax)
        {
            if (hpMax <= 0 || hpLeft < 0)
            {
                return -1;
            }
            return (int)((hpLeft * 100 + hpMax - 1) / hpMax);
        }

        /// <summary>
        /// The first limit (the C rank) in whole percent, with integer division dropping any
        /// fraction, e.g. 5050 → 50; -1 when the setting is missing.
        /// </summary>
        public static int UnreachedThresholdPercent()
        {
            int[]? ranks = ClubSettingTable.Inst?.Setting?.MINOR_GRADE_DMG_PCT;
            if (ranks == null || ranks.Length == 0)
            {
                return -1;
            }
            return ranks[0] / 100;
        }

        /// <summary>
        /// Adds the QUANTITY of every entry in the prize, whatever item each entry is; 0 for
        /// non-positive IDs or unknown prizes.
        /// </summary>
        public static long PrizeAmount(int prizeID)
        {
            if (prizeID <= 0)
            {
                return 0;
            }
            PrizeInfo? prize = PrizeTable.Inst?.FindDataByID(prizeID);
            if (prize?.PRIZE_SETTING == null)
            {
                return 0;
            }
            long sum = 0;
            for (int i = 0; i < prize.PRIZE_SETTING.Count; i++)
            {
                if (prize.PRIZE_SETTING[i] != null)
                {
                    sum += prize.PRIZE_SETTING[i].QUANTITY;
                }
            }
            return sum;
        }

        public static List<long[]> TodayRewardMatrix()
        {
            return RewardMatrixOfRotationDay(RotationDayOfToday());
        }

        /// <summary>
        /// Uses the day boss's rotation day, so the matrix covers every difficulty of that day;
        /// empty for non-positive or unknown IDs.
        /// </summary>
        public static List<long[]> RewardMatrixOfDayBoss(long dayBossID)
        {
            if (dayBossID <= 0)
            {
                return new List<long[]>();
            }
            ClubDayBossClass? row = ClubDayBossTable.Inst?.FindByID((int)dayBossID);
            return row != null ? RewardMatrixOfRotationDay(row.ROTATION_DAY) : new List<long[]>();
        }

        /// <summary>
        /// One row per non-null table row, in order, with columns C, B, A, S to match ranks 1–4 in
        /// RewardCellText; null rows add nothing.
        /// </summary>
        public static List<long[]> RewardMatrixOfRotationDay(int rotationDay)
        {
            var matrix = new List<long[]>();
            List<ClubDayBossClass>? rows = ClubDayBossTable.Inst?.FindByRotationDay(rotationDay);
            if (rows == null)
            {
                return matrix;
            }
            for (int i = 0; i < rows.Count; i++)
            {
                if (rows[i] != null)
                {
                    matrix.Add(new[]
                    {
                        PrizeAmount(rows[i].PRIZE_C),
                        PrizeAmount(rows[i].PRIZE_B),
                        PrizeAmount(rows[i].PRIZE_A),
                        PrizeAmount(rows[i].PRIZE_S),
                    });
                }
            }
            return matrix;
        }

        /// <summary>
        /// Same rank-to-field mapping as RankOf: 1 is C, 2 B, 3 A and 4 S; any other rank gives 0.
        /// </summary>
        public static long RewardAmount(SocietiesDailyBossTier? tier, int rank)
        {
            if (tier == null)
            {
                return 0;
            }
            switch (rank)
            {
                case 1:
                    return tier.RewardC;
                case 2:
                    return tier.RewardB;
                case 3:
                    return tier.RewardA;
                case 4:
                    return tier.RewardS;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Unlike Msg, there is no fallback text; non-positive IDs give empty text without a
        /// lookup.
        /// </summary>
        public static string Message(long msgID)
        {
            if (msgID <= 0)
            {
                return string.Empty;
            }
            return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(msgID.ToString());
        }

        /// <summary>
        /// Uses the first source with runs left, in order free, compensation, then diamonds if
        /// allowed, and shows that source's remaining count. With nothing left, it shows the
        /// runs-used-up text.
        /// </summary>
        public static string RunButtonLabel(SocietiesBossTicket? ticket)
        {
            if (ticket == null)
            {
                return string.Empty;
            }
            if (ticket.PeriodLeft > 0)
            {
                return TicketButtonLabel(TicketFreeName(), ticket.PeriodLeft);
            }
            if (ticket.CompensateLeft > 0)
            {
                return TicketButtonLabel(TicketCompensateName(), ticket.CompensateLeft);
            }
            if (ticket.CanUseDiamond)
            {
                return DiamondButtonLabel(ticket.DiamondCost);
            }
            return Msg(MsgWeekRunsEmpty, TxtWeekRunsEmpty);
        }

        /// <summary>
        /// Same priority as the daily label, but shows the fixed cost of one ticket instead of the
        /// remaining count.
        /// </summary>
        public static string RunButtonLabel(SocietiesWeekTicket? ticket)
        {
            if (ticket == null)
            {
                return string.Empty;
            }
            if (ticket.PeriodLeft > 0)
            {
                return TicketButtonLabel(TicketFreeName(), WeekRunTicketCost);
            }
            if (ticket.CompensateLeft > 0)
            {
                return TicketButtonLabel(TicketCompensateName(), WeekRunTicketCost);
            }
            if (ticket.CanUseDiamond)
            {
                return DiamondButtonLabel(ticket.DiamondCost);
            }
            return Msg(MsgWeekRunsEmpty, TxtWeekRunsEmpty);
        }

        /// <summary>
        /// Same priority again, naming what the next run will cost; empty when no source remains.
        /// </summary>
        public static string NextTicketName(SocietiesWeekTicket? ticket)
        {
            if (ticket == null)
            {
                return string.Empty;
            }
            if (ticket.PeriodLeft > 0)
            {
                return TicketCostText(TicketFreeName());
            }
            if (ticket.CompensateLeft > 0)
            {
                return TicketCostText(TicketCompensateName());
            }
            if (ticket.CanUseDiamond)
            {
                return DiamondCountText(ticket.DiamondCost);
            }
            return string.Empty;
        }

        public static string TicketFreeName() => Msg(MsgTicketFree, TxtTicketFree);

        public static string TicketCompensateName() => Msg(MsgTicketCompensate, TxtTicketCompensate);

        public static string DiamondCountText(long amount)
        {
            return string.Format(Msg(MsgDiamondCountFormat, TxtDiamondCountFormat), amount);
        }

        public static void ShowRunCostItemInfo(string? prizeType)
        {
            // Resolves a target ID for the cost item so the item info popup can show it.
            SocietiesAwardInfo.ShowItemInfo(prizeType, RunCostTargetID(prizeType), false);
        }

        /// <summary>
        /// Resolution order: paid diamonds use their configured target ID; a type with an item at
        /// target "0" uses "0"; otherwise the first item of that type is used. The result is "0"
        /// when the item table or items are missing.
        /// </summary>
        private static string RunCostTargetID(string? prizeType)
        {
            ItemTable? items = ItemTable.Inst;
            if (items == null)
            {
                return RunCostDefaultTargetID;
            }
            if (prizeType == items.DiamondPaid.PrizeType)
            {
                return items.DiamondPaid.TargetID;
            }
            if (items.FindDataByType(prizeType, RunCostDefaultTargetID) != null)
            {
                return RunCostDefaultTargetID;
            }
            List<ItemClass>? owned = items.FindItemsByPrizeType(prizeType);
            return owned != null && owned.Count > 0 ? owned[0].TARGET_ID : RunCostDefaultTargetID;
        }

        private static string TicketCostText(string ticketName)
        {
            return $"{ticketName} ×{WeekRunTicketCost.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        }

        private static string TicketButtonLabel(string ticketName, long count)
        {
            return string.Format(Msg(MsgChallengeTicketFormat, TxtChallengeTicketFormat), ticketName, count);
        }

        private static string DiamondButtonLabel(long cost)
        {
            return string.Format(Msg(MsgChallengeDiamondFormat, TxtChallengeDiamondFormat), cost);
        }

        /// <summary>
        /// Shows a confirm dialog with the cost and the diamonds currently owned, waits for the
        /// reply, closes the box and returns true only for Confirm. False covers cancelling as well
        /// as a missing message box service or window.
        /// </summary>
        public static async UniTask<bool> ConfirmDiamondRunAsync(long cost)
        {
            var messageBox = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>();
            if (messageBox == null)
            {
                return false;
            }
            // FormatNamed fills the format; the built-in fallback uses positional {0} for the cost
            // and {1} for the diamonds owned.
            MessageBox box = messageBox.ShowSubmitWindow(
                string.Empty,
                LocalizationMGR.FormatNamed(
                    Msg(MsgDiamondConfirm, TxtDiamondConfirmFormat),
                    new object[] { cost, SocietiesDefine.GetOwnedDiamond() }),
                MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyCancel),
                MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyConfirm),
                true, false, false, false, "", false, false);
            if (box == null)
            {
                return false;
            }
            // The button area is lowered before waiting, so it is in place while the window is
            // shown.
            box.LowerButtonArea(DiamondConfirmButtonLower);
            MessageBox.BoxResult result = await box.GetReplyAsync();
            messageBox.Close(box);
            return result == MessageBox.BoxResult.Confirm;
        }
    }
}
