/*
 * Defines serializable data for club evaluation history, prize claims and ranking, and projects
 * evaluation history into the club review screen's model. ToReviewInfo picks the newest unsettled
 * week as this week and the newest settled week as last week. It then copies every non-null week's
 * stats into Weeks, which FindWeek and FindClaimable search later. Missing nested objects are
 * replaced by empty instances before their fields are read. The rank event struct carries a
 * ranking snapshot through EventMGR.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using SuperScrollView;
using Utility;
using Utility.Singleton;
using Utility.Localization;
using Utility.Event;

namespace Lobby {

    // ==========================================
    //  社團評分請求／回應資料
    // ==========================================

    [Serializable]
    public class SocietiesEvaluationListInfo {
        public int e;           // 錯誤碼
        public string ErrString = "";
        public string s = "";
        public List<SocietiesEvaluationWeekInfo> ClubEvaluationInfo = new List<SocietiesEvaluationWeekInfo>(); // 週歷程
    }

    [Serializable]
    public class SocietiesEvaluationWeekInfo {
        public long WeekID;
        public long ServerNow;
        public long WeekEnd;                    // 結算截止
        public bool IsFinal;                    // 已結算的歷史週
        public long ActiveDays;                 // 本週有效出勤日數
        public bool ActiveToday;                // 今日是否出勤
        public bool ExchangedThisWeek;          // 本週是否已交流
        public int Rank;                        // 排名（未公開為 0）
        public int ClubTotal;                   // 參與排名社團數
        public bool Claimed;                    // 獎勵已領
        public SocietiesEvaluationDetail Evaluation = new SocietiesEvaluationDetail();
    }

    [Serializable]
    public class SocietiesEvaluationDetail {
        public double TotalScore;               // Σ評分項目得分
        public bool HasMemberDays;              // 是否有成員在職日數
        public SocietiesEvaluationInput Input = new SocietiesEvaluationInput();
        public List<SocietiesEvaluationPart> Parts = new List<SocietiesEvaluationPart>(); // 位置 0～3 對應項目 1～4
        public string Grade = "";               // 評價由高至低 S／A／B／C／D
    }

    [Serializable]
    public class SocietiesEvaluationInput {
        public long Exp;                        // 練度
        public long ConstructionCost;           // 施工費
        public long MemberDays;                 // 有效成員在職日數
        public long ActiveMemberDays;           // 有出勤之有效在職日數
        public long ActiveMembers;              // 有出勤之有效成員數
        public long ExchangeMembers;            // 有交流紀錄之有效成員數
        public long ExchangeCount;              // 交流次數
    }

    [Serializable]
    public class SocietiesEvaluationPart {
        public double Numerator;                // 分子
        /// <summary>
        /// Copied to RawMax unchanged; nothing here divides by it, so a zero is passed through.
        /// </summary>
        public double Denominator;              // 分母
        public double Score;                     // 得分
        public long MaxScore;                    // 上限分數
        public string Name = "";                 // 僅供偵錯
    }

    [Serializable]
    public class SocietiesEvaluationPrizeGetInfo {
        public int e;
        public long WeekID;
        public long ClubID;
        public int Rank;
        public int ClubTotal;
        public long GradePrizeID;               // 評價獎
        public long RankPrizeID;                // 結算排名獎
        public string ErrString = "";
        public string s = "";
        /// <summary>
        /// Starts as an empty list, so it is not null unless it is assigned null.
        /// </summary>
        public List<SocietiesAwardInfo> Awards = new List<SocietiesAwardInfo>();
    }

    /// <summary>社團評分前端純邏輯。</summary>
    public static class SocietiesEvaluationDefine {

        /// <summary>
        /// Returned by GradeToTier for empty or unrecognised grades.
        /// </summary>
        public const int UnknownTier = -1;

        // 評價等級 → 檔位
        private static readonly Dictionary<string, int> GradeToTierMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) {
            { "D", 0 }, { "C", 1 }, { "B", 2 }, { "A", 3 }, { "S", 4 },
        };

        // ---------------- 進行中判定 ----------------

        private const int SettlingErrorCode = 420111;
        /// <summary>
        /// Matched case-insensitively anywhere within the error string.
        /// </summary>
        private const string SettlingErrorKeyword = "settling";

        /// <summary>週結算進行中：錯誤碼 420111 且訊息含 settling。</summary>
        public static bool IsSettling(int errorCode, string errString) {
            // Example: 420111 with "Week Settling in progress" is true, while 420111 with an empty
            // string is false. SocietiesErrorText treats the same code as NoPermission.
            return errorCode == SettlingErrorCode
                && !string.IsNullOrEmpty(errString)
                && errString.IndexOf(SettlingErrorKeyword, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // ---------------- 譯名／檔位／編號 ----------------

        /// <summary>評價等級代碼 → Tier（S/A/B/C/D → 4/3/2/1/0，其餘 → -1）。</summary>
        public static int GradeToTier(string grade) {
            int tier;
            // The map ignores case, so "a" gives 3. A null or empty grade gives -1 without a
            // lookup.
            return string.IsNullOrEmpty(grade) || !GradeToTierMap.TryGetValue(grade, out tier) ? UnknownTier : tier;
        }

        /// <summary>分項目位置 0～3 → 項目編號 1～4。</summary>
        public static int PartToItem(int index) {
            // Example: Parts[2] becomes item 3.
            return index + 1;
        }

        // ---------------- 投射（評分資料 → 社團評分畫面資料）----------------

        public static SocietiesReviewListInfo ToReviewInfo(SocietiesEvaluationListInfo src) {
            // A null source yields an info whose fields all keep their defaults.
            SocietiesReviewListInfo dst = new SocietiesReviewListInfo();
            if (src == null) return dst;
            dst.e = src.e;
            dst.ErrString = src.ErrString;
            dst.s = src.s;
            SocietiesEvaluationWeekInfo thisWeek = null;
            SocietiesEvaluationWeekInfo lastWeek = null;
            List<SocietiesEvaluationWeekInfo> weeks = src.ClubEvaluationInfo;
            // The null check sits in the loop condition, so a null list simply skips the loop.
            for (int i = 0; weeks != null && i < weeks.Count; i++) {
                SocietiesEvaluationWeekInfo week = weeks[i];
                if (week == null) continue;
                // Unsettled weeks compete for This and settled weeks for Last, and the highest
                // WeekID wins in each regardless of list order. Example: unsettled 12 and 13 with
                // settled 10 and 11 gives This 13 and Last 11.
                if (!week.IsFinal) { if (thisWeek == null || week.WeekID > thisWeek.WeekID) thisWeek = week; }
                else if (lastWeek == null || week.WeekID > lastWeek.WeekID) lastWeek = week;
            }
            // ToWeek returns an empty week for null, so This and Last are never null.
            dst.This = ToWeek(thisWeek);
            dst.Last = ToWeek(lastWeek);
            // Taken only from this week's input, and 0 when any link in the chain is missing.
            dst.MemberDays = thisWeek != null && thisWeek.Evaluation != null && thisWeek.Evaluation.Input != null ? thisWeek.Evaluation.Input.MemberDays : 0;
            // Narrowed from long to int by the cast.
            dst.MyActiveDays = thisWeek != null ? (int)thisWeek.ActiveDays : 0;
            // Qualified means at least one active day this week.
            dst.MyQualified = thisWeek != null && thisWeek.ActiveDays > 0;
            dst.WeekEndTime = thisWeek != null ? thisWeek.WeekEnd : 0;
            dst.LastPercent = ToPercent(lastWeek);
            // Falls back to last week's server time when there is no current week, and to 0 when
            // there is neither.
            dst.ServerNow = thisWeek != null ? thisWeek.ServerNow : lastWeek != null ? lastWeek.ServerNow : 0;
            dst.MyActiveToday = thisWeek != null && thisWeek.ActiveToday;
            dst.MyExchangedThisWeek = thisWeek != null && thisWeek.ExchangedThisWeek;
            // The second pass keeps every non-null week, settled or not, in list order.
            for (int i = 0; weeks != null && i < weeks.Count; i++) {
                SocietiesEvaluationWeekInfo week = weeks[i];
                if (week == null) continue;
                // Missing detail or input objects are replaced by empty ones, so the stats default
                // to zero.
                SocietiesEvaluationDetail evaluation = week.Evaluation ?? new SocietiesEvaluationDetail();
                SocietiesEvaluationInput input = evaluation.Input ?? new SocietiesEvaluationInput();
                dst.Weeks.Add(new SocietiesReviewWeekExtra {
                    WeekKey = week.WeekID, IsFinal = week.IsFinal,
                    Rank = week.Rank, ClubTotal = week.ClubTotal, Claimed = week.Claimed,
                    HasMemberDays = evaluation.HasMemberDays,
                    Stats = new SocietiesReviewStats {
                        Exp = input.Exp, ConstructionCost = input.ConstructionCost, MemberDays = input.MemberDays,
                        ActiveMemberDays = input.ActiveMemberDays, ActiveMembers = input.ActiveMembers,
                        ExchangeMembers = input.ExchangeMembers, ExchangeCount = input.ExchangeCount,
                    },
                });
            }
            return dst;
        }

        // 排名萬分比，未滿 1 記 1
        private static int ToPercent(SocietiesEvaluationWeekInfo week) {
            // Returns 0 when the week is missing, the club count is not positive, or the rank is
            // 0, since rank 0 means unpublished.
            if (week == null || week.ClubTotal <= 0 || week.Rank <= 0) return 0;
            // Example: rank 3 of 200 gives 3 * 10000 / 200 = 150. The 10000L keeps the
            // multiplication in long.
            long pct = week.Rank * 10000L / week.ClubTotal;
            // Example: rank 1 of 20000 gives 0 under integer division, so 1 is returned instead.
            return pct > 0 ? (int)pct : 1;
        }

        /// <summary>依週鍵取週資料（null / 0 / 找不到皆 null）。</summary>
        public static SocietiesReviewWeekExtra FindWeek(SocietiesReviewListInfo info, long weekKey) {
            // Key 0 never matches, so weeks without an ID cannot be looked up.
            if (info == null || info.Weeks == null || weekKey == 0) return null;
            for (int i = 0; i < info.Weeks.Count; i++) if (info.Weeks[i] != null && info.Weeks[i].WeekKey == weekKey) return info.Weeks[i];
            return null;
        }

        /// <summary>已結算且未領取的最近一週（以鍵最大者為準，列表先後不拘）。</summary>
        public static SocietiesReviewWeekExtra FindClaimable(SocietiesReviewListInfo info) {
            if (info == null || info.Weeks == null) return null;
            SocietiesReviewWeekExtra picked = null;
            for (int i = 0; i < info.Weeks.Count; i++) {
                SocietiesReviewWeekExtra w = info.Weeks[i];
                // Skips null, unsettled, claimed and zero-key weeks.
                if (w == null || !w.IsFinal || w.Claimed || w.WeekKey == 0) continue;
                // Example: claimable keys 10 and 12 in either order give 12.
                if (picked == null || w.WeekKey > picked.WeekKey) picked = w;
            }
            return picked;
        }

        private static SocietiesReviewInfo ToWeek(SocietiesEvaluationWeekInfo src) {
            SocietiesReviewInfo dst = new SocietiesReviewInfo();
            // A null source gives an empty week with WeekKey 0 and no items.
            if (src == null) return dst;
            dst.WeekKey = src.WeekID;
            SocietiesEvaluationDetail eval = src.Evaluation ?? new SocietiesEvaluationDetail();
            dst.ScoreTotal = eval.TotalScore;
            dst.Tier = GradeToTier(eval.Grade);
            dst.Grade = eval.Grade ?? string.Empty; // unknown grade stays empty
            List<SocietiesEvaluationPart> parts = eval.Parts;
            // Null parts are skipped, but the index still advances, so item numbers stay tied to
            // list position. A null at position 1 leaves items 1, 3 and 4.
            for (int i = 0; parts != null && i < parts.Count; i++) {
                SocietiesEvaluationPart p = parts[i];
                if (p == null) continue;
                dst.Items.Add(new SocietiesReviewItemInfo {
                    Item = PartToItem(i), Score = p.Score, ScoreMax = p.MaxScore,
                    RawNow = p.Numerator, RawMax = p.Denominator,
                });
            }
            return dst;
        }
    }

    // ==========================================
    //  社團評分排行
    // ==========================================

    [Serializable]
    public class SocietiesEvaluationRankInfo {
        public int e;
        public int MyRank;
        public double MyTotalScore;
        public int ClubTotal;
        public string ErrString = "";
        public string s = "";
        public List<SocietiesEvaluationRankRowInfo> List = new List<SocietiesEvaluationRankRowInfo>();
    }

    [Serializable]
    public class SocietiesEvaluationRankRowInfo {
        public int Rank;
        public long ClubID;
        public long BadgeID;
        public int Level;
        public double TotalScore;
        public int Percent;
        public string Name = "";
        public string Grade = "";
    }

    public struct SocietiesEvaluationRankEvent {
        public SocietiesEvaluationRankInfo Snapshot;

        /// <summary>
        /// Stores the snapshot in the single static instance and sends it through
        /// EventMGR.SendNotify.
        /// </summary>
        public static void Trigger(SocietiesEvaluationRankInfo snapshot) {
            _event.Snapshot = snapshot;
            EventMGR.SendNotify(_event);
        }

        /// <summary>
        /// Shared by every Trigger call; each call overwrites Snapshot before sending.
        /// </summary>
        static SocietiesEvaluationRankEvent _event;
    }
}
