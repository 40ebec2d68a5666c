/*
 * Holds the protocol constants for the weekly boss rankings and turns ranks, percentiles, damage
 * and reward tiers into display text. Every text property calls SocietiesBossDefine.Msg again on
 * each read, and the format strings are filled in with LocalizationMGR.FormatNamed. TierText picks
 * one of four formats for a reward tier. MineUnrankedText picks the placeholder for an unranked
 * self row from the board type, the week and the player's join time. The class keeps no state.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;
using Utility.Other;

namespace Lobby
{
    /// <summary>排行服務器協議常數。</summary>
    public static class SocietiesWeekBossRankDefine
    {
        /// <summary>排行榜類型：個人排行榜。</summary>
        public const int TypeMember = 0;

        /// <summary>排行榜類型：社團排行榜。</summary>
        public const int TypeClub = 1;

        /// <summary>獎勵方式：依名次。</summary>
        public const int RewardByRank = 1;

        /// <summary>獎勵方式：依百分位。</summary>
        public const int RewardByPercent = 2;

        /// <summary>百分位基數，100.00% 為 10000。</summary>
        public const int PercentBase = 10_000;

        /// <summary>未進入排行榜時的名次；server 會省略 Rank 欄位。</summary>
        public const int NoRank = 0;

        /// <summary>本週排行榜。</summary>
        public const int WeekCurrent = 0;

        /// <summary>上週排行榜。</summary>
        public const int WeekPrevious = 1;

        /// <summary>累積傷害文字。</summary>
        public static string DamageText(long damage) => SocietiesBossDefine.DamageText(damage);

        /// <summary>名次文字；未上榜顯示未上榜文字。</summary>
        public static string RankText(int rank) => rank > 0 ? $"{rank}" : NoRankText;

        /// <summary>百分位文字。</summary>
        public static string PercentText(int percent)
        {
            // A zero or negative percentile gives empty text, not "0%".
            if (percent <= 0)
            {
                return string.Empty;
            }

            // Converts from the 10000 base to a percentage. For example, 1250 gives 12.5 and 500
            // gives 5. The "0.#" format with the invariant culture keeps at most one decimal and
            // always uses '.', so 1234 (12.34) shows as "12.3".
            float value = percent * 100f / PercentBase;
            return LocalizationMGR.FormatNamed(TxtPercentFormat, new object[] { value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) });
        }

        /// <summary>獎勵等級是否為開放式等級，例如第 51 名以後。</summary>
        public static bool IsOpenEndTier(SocietiesWeekBossRankRewardInfo reward)
        {
            // Percentile tiers never count as open-ended, whatever their rank fields hold.
            if (reward == null || reward.RankType == RewardByPercent)
            {
                return false;
            }
            // An open end is marked by RankTo being below a positive RankFrom. For example, From
            // 51 and To 0 gives true, and From 0 always gives false.
            return reward.RankFrom > 0 && reward.RankTo < reward.RankFrom;
        }

        /// <summary>獎勵等級文字。</summary>
        public static string TierText(SocietiesWeekBossRankRewardInfo reward)
        {
            if (reward == null)
            {
                return string.Empty;
            }
            // The percentile check comes first, so a percentile tier never reaches the rank
            // formats.
            if (reward.RankType == RewardByPercent)
            {
                return PercentText(reward.Percent);
            }
            // The open-end test must come before the range format; otherwise From 51 and To 0
            // would be shown as the range "51～0".
            if (IsOpenEndTier(reward))
            {
                return LocalizationMGR.FormatNamed(TxtRankAfterFormat, new object[] { reward.RankFrom });
            }
            // From 3 and To 3 gives the single-rank format; From 4 and To 10 falls through to the
            // range format.
            if (reward.RankFrom == reward.RankTo)
            {
                return LocalizationMGR.FormatNamed(TxtRankFormat, new object[] { reward.RankFrom });
            }
            return LocalizationMGR.FormatNamed(TxtRankRangeFormat, new object[] { reward.RankFrom, reward.RankTo });
        }

        /// <summary>未上榜文字。</summary>
        public static string NoRankText => SocietiesBossDefine.Msg(31103, "未上榜");

        /// <summary>本週無挑戰紀錄文字。</summary>
        public static string NoRunText => SocietiesBossDefine.Msg(31104, "本週未挑戰");

        /// <summary>上週無挑戰紀錄文字。</summary>
        public static string NoRunPrevText => SocietiesBossDefine.Msg(31199, "上週未挑戰");

        /// <summary>上週個人排行中本人的未上榜文字，於該週結算後才加入本社時顯示。</summary>
        public static string NotInClubLastWeekText => SocietiesBossDefine.Msg(31105, "上週未在本社");

        /// <summary>加入本社的時間是否不早於該週結算時間。</summary>
        public static bool JoinedAfterWeek(long weekEndTime)
        {
            // A non-positive week end time is treated as unknown, so the player is not considered
            // to have joined after it.
            if (weekEndTime <= 0)
            {
                return false;
            }
            // A non-positive join time also gives false. Joining at exactly the week end time
            // counts as after, because the test is >=.
            long joinTime = SocietiesPlanDefine.MyJoinTime();
            return joinTime > 0 && joinTime >= weekEndTime;
        }

        /// <summary>個人排行榜 Self：無名次時顯示的文字。</summary>
        /// <remarks>
        /// 上週個人榜且加入本社時間不早於該週結算時，顯示「上週未在本社」；
        /// 其餘依週別顯示「本週未挑戰」或「上週未挑戰」。
        /// </remarks>
        public static string MineUnrankedText(bool isClubRank, bool isPreviousWeek, long weekEndTime)
        {
            // Only the personal board for the previous week, for a player who joined at or after
            // that week's end, gets the not-in-club text; club boards always fall through to the
            // run-based texts.
            if (!isClubRank && isPreviousWeek && JoinedAfterWeek(weekEndTime))
            {
                return NotInClubLastWeekText;
            }
            if (!isPreviousWeek)
            {
                return NoRunText;
            }
            return NoRunPrevText;
        }

        /// <summary>排行榜規則說明。</summary>
        public static string RankRulesText => $"{SocietiesBossDefine.Msg(31094, "・結算時仍是社員，且本週在本社對首領造成過傷害，即可領取。")}\n{AsBulletLine(SocietiesBossDefine.Msg(31503, "所有傷害都會計入；第 51 名之後獎勵相同"))}";

        /// <summary>
        /// Adds a "・" bullet unless the line already starts with "・", "•" or "- ", so localized
        /// text that carries its own bullet is not doubled. Null or empty lines come back
        /// unchanged.
        /// </summary>
        private static string AsBulletLine(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return line;
            }
            if (line.StartsWith("・", StringComparison.Ordinal) ||
                line.StartsWith("•", StringComparison.Ordinal) ||
                line.StartsWith("- ", StringComparison.Ordinal))
            {
                return line;
            }
            return $"・{line}";
        }

        /// <summary>本週</summary>
        public static string WeekCurrentText => SocietiesBossDefine.Msg(31077, "本週");

        /// <summary>上週</summary>
        public static string WeekPreviousText => SocietiesBossDefine.Msg(31076, "上週");

        /// <summary>上週尚無排行服務資料。</summary>
        public static string PrevWeekNotReadyText => SocietiesBossDefine.Msg(31156, "上週排行尚未開放");

        /// <summary>上週個人空狀態：名次以目前所屬社團計算，舊社紀錄不顯示。</summary>
        public static string PrevWeekMemberEmptyText => SocietiesBossDefine.Msg(31157, "上週的個人紀錄不隨轉團保留；名次以你目前所屬的社團計算");

        /// <summary>領取獎勵。</summary>
        public static string PrizeGetText => SocietiesBossDefine.Msg(782, "領取獎勵");

        /// <summary>已領取。</summary>
        public static string PrizeGetedText => SocietiesBossDefine.Msg(763, "已領取");

        /// <summary>名次獎勵已逾期。</summary>
        public static string PrizeExpiredText => SocietiesBossDefine.Msg(31158, "這一週的名次獎勵已逾期，無法領取");

        /// <summary>
        /// The formats are fetched again on each read. The placeholders {0} and {1} must match the
        /// number of arguments that PercentText and TierText pass in.
        /// </summary>
        private static string TxtPercentFormat => SocietiesBossDefine.Msg(31109, "前 {0}%");
        private static string TxtRankFormat => SocietiesBossDefine.Msg(31107, "第 {0} 名");
        private static string TxtRankRangeFormat => SocietiesBossDefine.Msg(31108, "第 {0}～{1} 名");
        private static string TxtRankAfterFormat => SocietiesBossDefine.Msg(31159, "第 {0} 名以後");
    }
}
