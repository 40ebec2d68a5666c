/*
 * Static display helpers for the race-group season, settlement and prize screens, together with
 * the table of localized texts they use. Formatting methods take the data rows from
 * SocietiesRaceGroupResultInfo.cs and return empty text or null on missing input rather than
 * throwing; RoundRow builds on RankText, and UnitRow on the name and meter helpers of
 * SocietiesRaceGroupDefine. Two methods decide whether a round counts as unregistered, one from
 * the last fetched race-group info and one from the states of the other rounds in a season list.
 * HasSeenRound and MarkSeenRound share one PlayerPrefs key per player ID, which holds only the
 * latest season and round marked as seen.
 */
using System.Collections.Generic;
using UnityEngine;
using Utility;
using Utility.Localization;
using Utility.Singleton;

namespace Lobby
{
    // 社團競速賽季、結算與獎勵畫面用的文字與格式
    public static class SocietiesRaceGroupSeasonDefine
    {
        public const int WhichCurrent = 0;
        public const int WhichPrevious = 1;
        public const long CurrentSeasonID = 0;

        // 代表「最近一輪結算結果」的 round
        public const int LatestSettledRound = 0;

        public const string SourceAutoCheck = "RaceGroupAutoRound";
        public const string SourceSeasonExpand = "RaceGroupSeasonExpand";
        public const string SourcePrizeQual = "RaceGroupPrizeQual";

        // 已看某輪結算的本機記錄
        private const string PrefsSeenRound = "RaceGroupSeenRound_{0}";

        public static int QualRunsPerRound
        {
            // Read through on every access, so it follows SocietiesRaceGroupDefine.QualRunRound
            // instead of holding its own value.
            get { return SocietiesRaceGroupDefine.QualRunRound; }
        }

        public static string OverviewRunLoseSeparator
        {
            // Chosen on each read from the current locale: CJK locales get a full-width slash with
            // no padding, others a plain slash with a space on each side, so a locale switch
            // applies from the next call.
            get { return LocalizationMGR.IsCjkLocale ? OverviewRunLoseSeparatorCjk : OverviewRunLoseSeparatorLatin; }
        }
        private const string OverviewRunLoseSeparatorCjk = "／";
        private const string OverviewRunLoseSeparatorLatin = " / ";

        public const string RunPrizeGroup = "RACE_RUN";
        public const string RunVariantWin = "WIN";
        public const string RunVariantLose = "LOSE";

        /// <summary>
        /// Builds one group row as rank, a dot, the unit name, an NPC tag in full-width brackets
        /// when IsNPC is set, then meters and points separated by ideographic spaces. A Rank of 0
        /// or below prints an em dash, so Rank 3 starts the row with "3. " while Rank 0 starts it
        /// with "—. ". A null unit yields an empty string.
        /// </summary>
        public static string UnitRow(SocietiesRaceGroupResultUnit unit)
        {
            if (unit == null) return string.Empty;
            string rank = unit.Rank > 0 ? unit.Rank.ToString() : "—";
            string npc = unit.IsNPC ? "［" + SocietiesRaceGroupDefine.NpcTag.Get() + "］" : string.Empty;
            return rank + ". " + SocietiesRaceGroupDefine.UnitName(unit) + npc
                 + "\u3000" + SocietiesRaceGroupDefine.Meters(unit.RoundM, false) + "\u3000" + PointFormat.Format(unit.Point);
        }

        // 缺席且輪數早於本季報名起始輪，視為未報名
        public static bool IsUnregistered(SocietiesRaceGroupRoundBrief brief, long seasonID)
        {
            // Only absent rounds can count as unregistered; a null brief or a round the club
            // played in always returns false.
            if (brief == null || !brief.IsAbsent) return false;
            // Read once into a local so the season check and the join-round check use the same
            // info object.
            SocietiesRaceGroupInfo last = SocietiesRaceGroupDefine.LastInfo;
            // Holds only while LastInfo describes the same season as seasonID; with no info or
            // another season the result is false. With JoinFromRound 3, an absent round 2 counts
            // as unregistered, while an absent round 3 stays a plain absence.
            return last != null && last.SeasonID == seasonID && brief.Round < last.JoinFromRound;
        }

        // 該輪狀態為 0：上一季一律視為未報名；本季則要有更後面的輪次已有狀態
        public static bool IsPastUnregistered(List<SocietiesRaceGroupSeasonRound> rounds, int index, bool isPrevious)
        {
            // A null list or an index outside it gives false rather than an exception.
            if (rounds == null || index < 0 || index >= rounds.Count) return false;
            // Only a round with State 0 qualifies; a null entry or any other State returns false.
            if (rounds[index] == null || rounds[index].State != 0) return false;
            // For the previous season every State 0 round is reported as unregistered without
            // further checks.
            if (isPrevious) return true;

            // In the current season a State 0 round counts only if some round with a higher Round
            // number, anywhere in the list, already has a nonzero State. With R1 at 0 and R2
            // nonzero, R1 returns true; the last round at 0 with nothing after it returns false.
            for (int i = 0; i < rounds.Count; i++)
            {
                SocietiesRaceGroupSeasonRound item = rounds[i];
                if (item != null && item.Round > rounds[index].Round && item.State != 0) return true;
            }

            return false;
        }

        // 賽季積分與排名都為 0 時的說明文字
        public static SocietiesRaceGroupDefine.Txt? SummaryEmptyNote(SocietiesRaceGroupSeasonRankInfo info, bool isPrevious)
        {
            // Null means no note: that is the result for a null info and for any season with a
            // positive TotalPoint or SeasonRank.
            if (info == null) return null;
            if (info.TotalPoint > 0 || info.SeasonRank > 0) return null;

            // A previous season with no points and no rank is always reported as not joined.
            if (isPrevious) return SeasonSumNotJoined;
            // For the current season one settled round is enough to report not joined; if no round
            // is settled yet, or Rounds is null, the note says not settled instead. Rounds where
            // only R1 is Settled give SeasonSumNotJoined, while rounds none of which is Settled
            // give SeasonSumNotSettled.
            if (info.Rounds != null)
            {
                for (int i = 0; i < info.Rounds.Count; i++)
                    if (info.Rounds[i] != null && info.Rounds[i].State == SocietiesRaceGroupRoundState.Settled)
                        return SeasonSumNotJoined;
            }

            return SeasonSumNotSettled;
        }

        public static string RankText(int rank, bool isAbsent)
        {
            // Absence takes priority over any stored rank; after that a rank of 0 or below shows
            // the no-rank text, and rank 2 becomes RankFormat filled with 2.
            if (isAbsent) return AbsentTag.Get();
            if (rank <= 0) return RankNone.Get();
            return RankFormat.Format(rank);
        }

        public static string RoundRow(SocietiesRaceGroupRoundBrief brief)
        {
            if (brief == null) return string.Empty;
            // Fills RoundRowFormat in the order round, rank text, points, meters; an absent round
            // prints 0 points and 0 meters even if Point or RoundM hold values.
            return RoundRowFormat.Format(
                brief.Round,
                RankText(brief.Rank, brief.IsAbsent),
                brief.IsAbsent ? 0 : brief.Point,
                SocietiesRaceGroupDefine.Meters(brief.IsAbsent ? 0 : brief.RoundM, false));
        }

        // 已看本次結算紀錄（依玩家 ID 分開儲存 SeasonID + Round）
        public static bool HasSeenRound(long seasonID, int round)
        {
            // Compares against the single stored value, so only the most recently marked round
            // reads as seen: after marking round 3, HasSeenRound for round 2 of the same season
            // returns false. A missing key yields the empty default and so returns false.
            return PlayerPrefs.GetString(SeenKey(), string.Empty) == SeenValue(seasonID, round);
        }

        public static void MarkSeenRound(long seasonID, int round)
        {
            // Overwrites whatever round was stored before; the key comes from SeenKey, so marking
            // before the player's info is loaded writes under player ID 0.
            PlayerPrefs.SetString(SeenKey(), SeenValue(seasonID, round));
            // Flushes PlayerPrefs to disk at once so the marker survives a crash or forced quit
            // before a normal exit.
            PlayerPrefs.Save();
        }

        private static string SeenValue(long seasonID, int round)
        {
            // Season 12 and round 3 give "12_3"; the underscore keeps season 1 round 23 and season
            // 12 round 3 apart.
            return seasonID + "_" + round;
        }

        private static string SeenKey()
        {
            // Falls back to ID 0 when CacheData or its SelfInfo is missing, so all such calls
            // share one key.
            int id = Singleton<CacheData>.Inst != null && Singleton<CacheData>.Inst.SelfInfo != null ? Singleton<CacheData>.Inst.SelfInfo.ID : 0;
            return string.Format(PrefsSeenRound, id);
        }

        /// <summary>
        /// Each text below is built from a number and a default string; entries with {0}-style
        /// placeholders are filled through Format, as RankText, RoundRow and UnitRow do. Some
        /// entries reuse the same number, for example SeasonSumNotSettled and ClaimNotSettled.
        /// </summary>
        public static readonly SocietiesRaceGroupDefine.Txt RulePopupTitle = new SocietiesRaceGroupDefine.Txt(32172, "社團競速規則");
        public static readonly SocietiesRaceGroupDefine.Txt PopupClose = new SocietiesRaceGroupDefine.Txt(7061, "關閉");
        public static readonly SocietiesRaceGroupDefine.Txt PopupTapClose = new SocietiesRaceGroupDefine.Txt(825, "點擊空白處關閉");
        public static readonly SocietiesRaceGroupDefine.Txt RoundTitle = new SocietiesRaceGroupDefine.Txt(32173, "第 {0} 輪結算");
        public static readonly SocietiesRaceGroupDefine.Txt RoundProvisional = new SocietiesRaceGroupDefine.Txt(32174, "成績結算中，名次暫定");
        public static readonly SocietiesRaceGroupDefine.Txt RoundAbsent = new SocietiesRaceGroupDefine.Txt(32175, "本輪缺席（全團零有效完賽）：0 分、無名次與排名獎");
        public static readonly SocietiesRaceGroupDefine.Txt RoundMyRank = new SocietiesRaceGroupDefine.Txt(32176, "我方第 {0} 名・+{1} 賽季分・{2}");
        public static readonly SocietiesRaceGroupDefine.Txt RoundQualified = new SocietiesRaceGroupDefine.Txt(32177, "本輪領獎資格：已達成（有效完賽 {0} 場）");
        public static readonly SocietiesRaceGroupDefine.Txt RoundNotQualified = new SocietiesRaceGroupDefine.Txt(32178, "本輪領獎資格：未達成（有效完賽 {0}/{1} 場）");
        public static readonly SocietiesRaceGroupDefine.Txt RoundGroupHead = new SocietiesRaceGroupDefine.Txt(32179, "本組名次");
        public static readonly SocietiesRaceGroupDefine.Txt RoundPrevHead = new SocietiesRaceGroupDefine.Txt(32180, "本季前幾輪");
        public static readonly SocietiesRaceGroupDefine.Txt RoundPrevNone = new SocietiesRaceGroupDefine.Txt(32181, "本輪是本季第一輪");
        public static readonly SocietiesRaceGroupDefine.Txt RoundRewardHint = new SocietiesRaceGroupDefine.Txt(32182, "本輪里程碑與排名獎請到「獎勵」領取");
        public static readonly SocietiesRaceGroupDefine.Txt RoundSummaryHead = new SocietiesRaceGroupDefine.Txt(32183, "我方成績");
        /// <summary>
        /// RoundRow passes round number, rank text, points and meter text in that order, so the
        /// placeholders here must keep those positions.
        /// </summary>
        public static readonly SocietiesRaceGroupDefine.Txt RoundRowFormat = new SocietiesRaceGroupDefine.Txt(32184, "R{0}\u3000{1}\u3000{2} 分\u3000{3}");
        /// <summary>
        /// Used by RankText for any rank above zero; PrizeSeasonSingle is built from the same
        /// number.
        /// </summary>
        public static readonly SocietiesRaceGroupDefine.Txt RankFormat = new SocietiesRaceGroupDefine.Txt(31107, "第 {0} 名");
        /// <summary>
        /// RankText shows this for ranks of 0 or below on rounds that are not absent.
        /// </summary>
        public static readonly SocietiesRaceGroupDefine.Txt RankNone = new SocietiesRaceGroupDefine.Txt(32185, "無名次");
        /// <summary>
        /// RankText returns this for every absent round, before any rank check.
        /// </summary>
        public static readonly SocietiesRaceGroupDefine.Txt AbsentTag = new SocietiesRaceGroupDefine.Txt(32186, "缺席");
        /// <summary>
        /// UnitRow appends this with the unit's Point as its only argument.
        /// </summary>
        public static readonly SocietiesRaceGroupDefine.Txt PointFormat = new SocietiesRaceGroupDefine.Txt(31604, "{0} 分");
        public static readonly SocietiesRaceGroupDefine.Txt SeasonTitle = new SocietiesRaceGroupDefine.Txt(32114, "賽季");
        public static readonly SocietiesRaceGroupDefine.Txt SeasonTabCurrent = new SocietiesRaceGroupDefine.Txt(32137, "本季");
        public static readonly SocietiesRaceGroupDefine.Txt SeasonTabPrevious = new SocietiesRaceGroupDefine.Txt(32138, "上一季");
        public static readonly SocietiesRaceGroupDefine.Txt SeasonPageTitle = new SocietiesRaceGroupDefine.Txt(32264, "社團競速｜賽季");
        public static readonly SocietiesRaceGroupDefine.Txt SeasonEmpty = new SocietiesRaceGroupDefine.Txt(32187, "沒有上一季的資料");
        public static readonly SocietiesRaceGroupDefine.Txt SeasonMine = new SocietiesRaceGroupDefine.Txt(32188, "我方累積 {0} 分・賽季第 {1} 名");
        public static readonly SocietiesRaceGroupDefine.Txt SeasonRoundSettled = new SocietiesRaceGroupDefine.Txt(32189, "R{0}\u3000{1}\u3000{2}\u3000{3} 分");
        public static readonly SocietiesRaceGroupDefine.Txt SeasonRoundState = new SocietiesRaceGroupDefine.Txt(0, "R{0}\u3000{1}");
        public static readonly SocietiesRaceGroupDefine.Txt RoundStateSettled = new SocietiesRaceGroupDefine.Txt(32142, "已結算");
        public static readonly SocietiesRaceGroupDefine.Txt RoundStateInProgress = new SocietiesRaceGroupDefine.Txt(781, "進行中");
        public static readonly SocietiesRaceGroupDefine.Txt RoundStateNotStarted = new SocietiesRaceGroupDefine.Txt(32141, "未開始");
        public static readonly SocietiesRaceGroupDefine.Txt SeasonExpand = new SocietiesRaceGroupDefine.Txt(32190, "展開");
        public static readonly SocietiesRaceGroupDefine.Txt SeasonCollapse = new SocietiesRaceGroupDefine.Txt(32191, "收合");
        public static readonly SocietiesRaceGroupDefine.Txt SeasonLoading = new SocietiesRaceGroupDefine.Txt(32192, "讀取中…");
        public static readonly SocietiesRaceGroupDefine.Txt SeasonLoadFailed = new SocietiesRaceGroupDefine.Txt(978, "讀取失敗");
        public static readonly SocietiesRaceGroupDefine.Txt SeasonBoardHead = new SocietiesRaceGroupDefine.Txt(32144, "賽季總榜");
        public static readonly SocietiesRaceGroupDefine.Txt SeasonBoardEmpty = new SocietiesRaceGroupDefine.Txt(32296, "本季尚無賽季總榜資料");
        public static readonly SocietiesRaceGroupDefine.Txt SeasonBoardRow = new SocietiesRaceGroupDefine.Txt(32193, "{0}. {1}\u3000{2}\u3000共 {3} 分");
        public static readonly SocietiesRaceGroupDefine.Txt SeasonSumPoint = new SocietiesRaceGroupDefine.Txt(32196, "本季累積積分");
        public static readonly SocietiesRaceGroupDefine.Txt SeasonSumRank = new SocietiesRaceGroupDefine.Txt(32197, "賽季排名");
        public static readonly SocietiesRaceGroupDefine.Txt SeasonSumPrevPoint = new SocietiesRaceGroupDefine.Txt(32198, "上一季總積分");
        public static readonly SocietiesRaceGroupDefine.Txt SeasonSumPrevRank = new SocietiesRaceGroupDefine.Txt(32199, "上一季排名");
        public static readonly SocietiesRaceGroupDefine.Txt SeasonRoundsHead = new SocietiesRaceGroupDefine.Txt(32200, "各輪成績");
        public static readonly SocietiesRaceGroupDefine.Txt EmptyValue = new SocietiesRaceGroupDefine.Txt(0, "—");
        /// <summary>
        /// SummaryEmptyNote returns this or SeasonSumNotJoined when a season has neither points nor
        /// rank.
        /// </summary>
        public static readonly SocietiesRaceGroupDefine.Txt SeasonSumNotSettled = new SocietiesRaceGroupDefine.Txt(32221, "未結算");
        public static readonly SocietiesRaceGroupDefine.Txt SeasonSumNotJoined = new SocietiesRaceGroupDefine.Txt(32274, "未參賽");
        public static readonly SocietiesRaceGroupDefine.Txt SeasonRoundNotSettledNote = new SocietiesRaceGroupDefine.Txt(32232, "本輪尚未結算");
        public static readonly SocietiesRaceGroupDefine.Txt SeasonRoundUnregisteredNote = new SocietiesRaceGroupDefine.Txt(32134, "本輪未報名");
        public static readonly SocietiesRaceGroupDefine.Txt PrizeTitle = new SocietiesRaceGroupDefine.Txt(32204, "社團競速獎勵");
        public static readonly SocietiesRaceGroupDefine.Txt PrizeValidRuns = new SocietiesRaceGroupDefine.Txt(32206, "有效完賽 {0}/{1}");
        public static readonly SocietiesRaceGroupDefine.Txt PrizeRunPrize = new SocietiesRaceGroupDefine.Txt(32207, "每場參與獎已入帳 {0} 次");
        public static readonly SocietiesRaceGroupDefine.Txt PrizeMilestoneHead = new SocietiesRaceGroupDefine.Txt(32208, "本輪里程碑（本輪結束後依最終里程發放）");
        public static readonly SocietiesRaceGroupDefine.Txt PrizeMilestoneRow = new SocietiesRaceGroupDefine.Txt(0, "{0}\u3000{1}\n{2}");
        public static readonly SocietiesRaceGroupDefine.Txt MilestoneNotReached = new SocietiesRaceGroupDefine.Txt(31085, "未達成");
        public static readonly SocietiesRaceGroupDefine.Txt MilestoneReached = new SocietiesRaceGroupDefine.Txt(32209, "已達成・待本輪結束");
        public static readonly SocietiesRaceGroupDefine.Txt MilestoneGranted = new SocietiesRaceGroupDefine.Txt(32210, "已發入待領");
        public static readonly SocietiesRaceGroupDefine.Txt MilestoneNoQual = new SocietiesRaceGroupDefine.Txt(32211, "無資格（有效完賽未滿 {0}）");
        public static readonly SocietiesRaceGroupDefine.Txt PrizeSeasonQualified = new SocietiesRaceGroupDefine.Txt(32213, "已取得賽季資格");
        public static readonly SocietiesRaceGroupDefine.Txt PrizeSeasonNotQualified = new SocietiesRaceGroupDefine.Txt(32214, "尚未取得賽季資格");
        public static readonly SocietiesRaceGroupDefine.Txt PrizeSeasonClub = new SocietiesRaceGroupDefine.Txt(32215, "賽季獎歸屬社團：{0}");
        public static readonly SocietiesRaceGroupDefine.Txt PrizeSeasonClubTentative = new SocietiesRaceGroupDefine.Txt(32216, "賽季獎歸屬社團：{0}（暫定）");
        public static readonly SocietiesRaceGroupDefine.Txt PrizeSeasonPrizeHead = new SocietiesRaceGroupDefine.Txt(32217, "賽季獎內容");
        public static readonly SocietiesRaceGroupDefine.Txt PrizeSeasonRange = new SocietiesRaceGroupDefine.Txt(31108, "第 {0}～{1} 名");
        public static readonly SocietiesRaceGroupDefine.Txt PrizeSeasonSingle = new SocietiesRaceGroupDefine.Txt(31107, "第 {0} 名");
        public static readonly SocietiesRaceGroupDefine.Txt PrizeSeasonRest = new SocietiesRaceGroupDefine.Txt(32218, "第 {0} 名以下");
        public static readonly SocietiesRaceGroupDefine.Txt PrizeClaimHead = new SocietiesRaceGroupDefine.Txt(32145, "第 1～3 輪獎勵（手動領取）");
        public static readonly SocietiesRaceGroupDefine.Txt PrizeClaimRow = new SocietiesRaceGroupDefine.Txt(32219, "第 {0} 輪里程碑＋排名獎");
        public static readonly SocietiesRaceGroupDefine.Txt PrizeClaimOther = new SocietiesRaceGroupDefine.Txt(32220, "其他待領獎勵（{0} 筆）");
        public static readonly SocietiesRaceGroupDefine.Txt PrizeClaimNone = new SocietiesRaceGroupDefine.Txt(32146, "目前沒有可以領的獎勵");
        public static readonly SocietiesRaceGroupDefine.Txt ClaimBtn = new SocietiesRaceGroupDefine.Txt(81, "領取");
        public static readonly SocietiesRaceGroupDefine.Txt ClaimDone = new SocietiesRaceGroupDefine.Txt(763, "已領取");
        public static readonly SocietiesRaceGroupDefine.Txt ClaimNotSettled = new SocietiesRaceGroupDefine.Txt(32221, "未結算");
        public static readonly SocietiesRaceGroupDefine.Txt ClaimNoQual = new SocietiesRaceGroupDefine.Txt(32222, "無資格");
        public static readonly SocietiesRaceGroupDefine.Txt ClaimExpired = new SocietiesRaceGroupDefine.Txt(31210, "逾期");
        public static readonly SocietiesRaceGroupDefine.Txt PrizeClaimListHead = new SocietiesRaceGroupDefine.Txt(32223, "可領取獎勵");
        public static readonly SocietiesRaceGroupDefine.Txt PrizeSrcMilestone = new SocietiesRaceGroupDefine.Txt(32224, "第 {0} 輪・里程碑獎勵");
        public static readonly SocietiesRaceGroupDefine.Txt PrizeSrcRoundRank = new SocietiesRaceGroupDefine.Txt(32225, "第 {0} 輪・排名獎");
        public static readonly SocietiesRaceGroupDefine.Txt PrizeSrcSeasonRank = new SocietiesRaceGroupDefine.Txt(32226, "賽季排名獎");
        public static readonly SocietiesRaceGroupDefine.Txt PrizeSrcSeasonQualify = new SocietiesRaceGroupDefine.Txt(32227, "賽季達標獎勵");
        public static readonly SocietiesRaceGroupDefine.Txt PrizeSrcOther = new SocietiesRaceGroupDefine.Txt(32228, "競速獎勵");
        public static readonly SocietiesRaceGroupDefine.Txt PrizePrevSeasonTag = new SocietiesRaceGroupDefine.Txt(32229, "上一季・{0}");
        public static readonly SocietiesRaceGroupDefine.Txt PrizeSubClaimable = new SocietiesRaceGroupDefine.Txt(32230, "已結算・可領取");
        public static readonly SocietiesRaceGroupDefine.Txt PrizeSubClaimed = new SocietiesRaceGroupDefine.Txt(32231, "已結算・已領取");
        public static readonly SocietiesRaceGroupDefine.Txt PrizeSubNotSettled = new SocietiesRaceGroupDefine.Txt(32232, "本輪尚未結算");
        public static readonly SocietiesRaceGroupDefine.Txt PrizeSubNoQual = new SocietiesRaceGroupDefine.Txt(32233, "未達領獎資格");
        public static readonly SocietiesRaceGroupDefine.Txt PrizeSubExpired = new SocietiesRaceGroupDefine.Txt(32234, "已逾期");
        public static readonly SocietiesRaceGroupDefine.Txt PrizeAutoNote = new SocietiesRaceGroupDefine.Txt(32235, "第 4 輪與賽季獎結算後自動入帳，不需手動領取。");
        public static readonly SocietiesRaceGroupDefine.Txt PrizeTabClaim = new SocietiesRaceGroupDefine.Txt(32271, "發放紀錄");
        public static readonly SocietiesRaceGroupDefine.Txt RecordListHead = new SocietiesRaceGroupDefine.Txt(32279, "本季發放紀錄");
        public static readonly SocietiesRaceGroupDefine.Txt RecordNone = new SocietiesRaceGroupDefine.Txt(32280, "本季尚無發放紀錄");
        public static readonly SocietiesRaceGroupDefine.Txt RecordRound = new SocietiesRaceGroupDefine.Txt(32281, "第 {0} 輪");
        public static readonly SocietiesRaceGroupDefine.Txt RecordGranted = new SocietiesRaceGroupDefine.Txt(32273, "已發放");
        public static readonly SocietiesRaceGroupDefine.Txt RecordSubGranted = new SocietiesRaceGroupDefine.Txt(32283, "已結算・已發放");
        public static readonly SocietiesRaceGroupDefine.Txt RecordPending = new SocietiesRaceGroupDefine.Txt(32282, "待發放");
        public static readonly SocietiesRaceGroupDefine.Txt RecordSubPending = new SocietiesRaceGroupDefine.Txt(32284, "已結算・下次進入社團時發放");
        public static readonly SocietiesRaceGroupDefine.Txt RecordNotJoined = new SocietiesRaceGroupDefine.Txt(32274, "未參賽");
        public static readonly SocietiesRaceGroupDefine.Txt RecordSubNotJoined = new SocietiesRaceGroupDefine.Txt(32285, "本輪不在參賽名單");
        public static readonly SocietiesRaceGroupDefine.Txt RecordSubAbsent = new SocietiesRaceGroupDefine.Txt(32286, "缺席（本社整輪 0 場）");
        public static readonly SocietiesRaceGroupDefine.Txt RecordNoPrize = new SocietiesRaceGroupDefine.Txt(32275, "無獎勵");
        public static readonly SocietiesRaceGroupDefine.Txt RecordSubNoPrize = new SocietiesRaceGroupDefine.Txt(32287, "已結算・本輪沒有獲得獎勵");
        public static readonly SocietiesRaceGroupDefine.Txt PrizeTabOverview = new SocietiesRaceGroupDefine.Txt(32278, "獎勵一覽");
        public static readonly SocietiesRaceGroupDefine.Txt OverviewRunHead = new SocietiesRaceGroupDefine.Txt(32288, "每場參與獎");
        public static readonly SocietiesRaceGroupDefine.Txt OverviewRunTie = new SocietiesRaceGroupDefine.Txt(32291, "平手");
        public static readonly SocietiesRaceGroupDefine.Txt OverviewMilestoneNoQual = new SocietiesRaceGroupDefine.Txt(32292, "未達領獎資格（有效完賽 {0}/{1}）");
        public static readonly SocietiesRaceGroupDefine.Txt OverviewRoundRankHead = new SocietiesRaceGroupDefine.Txt(32289, "本輪名次獎");
        public static readonly SocietiesRaceGroupDefine.Txt OverviewSeasonRankHead = new SocietiesRaceGroupDefine.Txt(32290, "賽季名次獎");
        public static readonly SocietiesRaceGroupDefine.Txt OverviewSeasonAfter = new SocietiesRaceGroupDefine.Txt(32293, "第 {0} 名以後");
        public static readonly SocietiesRaceGroupDefine.Txt OverviewSeasonNeedQual = new SocietiesRaceGroupDefine.Txt(32294, "需取得賽季資格");
        public static readonly SocietiesRaceGroupDefine.Txt OverviewSeasonQualSub = new SocietiesRaceGroupDefine.Txt(32270, "需同一社團 {0} 輪達標");
        public static readonly SocietiesRaceGroupDefine.Txt OverviewRulesTitle = new SocietiesRaceGroupDefine.Txt(31542, "領獎規則");
        public static readonly SocietiesRaceGroupDefine.Txt OverviewRulesBody = new SocietiesRaceGroupDefine.Txt(32295, "・每場有效完賽都有參與獎，平手比照敗北，賽後立即入帳。/n・本輪有效完賽達 {0} 次，才能獲得本輪的里程碑與名次獎。/n・里程碑看社團本輪三天的總里程，每達成一階就各得一份，不是只拿最高的一階。/n・名次獎依本輪結算時，社團在同組的最終名次發放。/n・在同一社團有 {1} 輪達標，季末可依社團的賽季名次獲得賽季獎；名次較後也有參加獎。/n・賽季獎歸屬你在最後一輪參賽名單所在的社團，名單確定前會標示「暫定」。/n・里程碑、名次與賽季獎於週結算後，在你下次進入社團時自動發放，不需手動領取。/n・尚未發放的獎勵保留到下一季結束，逾期不再補發。");
        public static readonly SocietiesRaceGroupDefine.Txt PrizeRunProgressHead = new SocietiesRaceGroupDefine.Txt(32268, "第 {0} 輪有效完賽");
        public static readonly SocietiesRaceGroupDefine.Txt PrizeRunProgressNote = new SocietiesRaceGroupDefine.Txt(32269, "達 {0} 次可得本輪里程碑與排名獎");
    }
}
