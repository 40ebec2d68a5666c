/*
 * Static wrappers that send club-related requests through ClientSend.Inst. Most pass their
 * optional key string through unchanged. A few add logic before sending: SkillPieces builds its ID
 * list from cached characters, InviteSearch needs at least one search term, InviteList is skipped
 * once the player has a club, and WeekBossRankList remembers its arguments so WeekBossRankRefetch
 * can repeat them. None returns a value.
 */
using System.Collections.Generic;
using Utility;
using Utility.Singleton;

namespace Lobby
{
    public static class SocietiesRefresh
    {
        /// <summary>
        /// Both stay zero until the first WeekBossRankList call, so a refetch before that requests
        /// the personal ranking.
        /// </summary>
        private static int _lastRankType;
        private static int _lastRankWeek;

        public static void Info(string key = "") { ClientSend.Inst.ClubInfo(key); }
        /// <summary>
        /// Any missing link in the cache chain, or an empty list, sends nothing. Null entries are
        /// skipped, and if only null entries exist no request is sent.
        /// </summary>
        public static void SkillPieces(string key = "Societies")
        {
            List<CharacterDataInfo> chars = Singleton<CacheData>.Inst?.CharacterListInfo?.Characters;
            if (chars == null || chars.Count == 0) return;
            List<int> ids = new List<int>(chars.Count);
            for (int i = 0; i < chars.Count; ++i)
                if (chars[i] != null) ids.Add(chars[i].CharacterID);
            if (ids.Count == 0) return;
            ClientSend.Inst.GetCharacterSkill(ids, key);
        }
        /// <summary>
        /// Unlike most wrappers, this always sends an empty key.
        /// </summary>
        public static void MemberList() { ClientSend.Inst.ClubMemberList(""); }
        public static void ApplyList(string key = "") { ClientSend.Inst.ClubApplyList(key); }
        /// <summary>
        /// Sends when either term is non-empty; a null term becomes an empty string. For example,
        /// account "abc" with a null nickname sends ("abc", "").
        /// </summary>
        public static void InviteSearch(string account, string nickname = "")
        {
            if (string.IsNullOrEmpty(account) && string.IsNullOrEmpty(nickname))
                return;
            ClientSend.Inst.ClubInviteSearch(account ?? string.Empty, nickname ?? string.Empty);
        }
        public static void InviteList(string key = "")
        {
            // A positive MyClubID means the player already belongs to a club, so pending invites
            // are not requested.
            if (SocietiesDefine.MyClubID > 0) return;
            ClientSend.Inst.ClubGroupInviteList(key);
        }
        public static void LogList(string key = "") { ClientSend.Inst.ClubLogList(key); }
        public static void DailyBossInfo(string key = "") { ClientSend.Inst.ClubDailyBossInfo(key); }
        public static void WeekBossInfo(string key = "") { ClientSend.Inst.ClubWeekBossInfo(key); }
        /// <summary>
        /// clubPrizeID defaults to 0 when the caller has no specific prize.
        /// </summary>
        public static void WeekBossPrizeGet(long weekID, long clubPrizeID = 0L, string key = "")
        {
            ClientSend.Inst.ClubWeekBossPrizeGet(weekID, clubPrizeID, key);
        }
        public static void PlanList(string key = "") { ClientSend.Inst.ClubPlanList(key); }
        public static void ReviewInfo(string key = "") { ClientSend.Inst.ClubEvaluationInfo(key); }
        public static void EvaluationRank() { ClientSend.Inst.ClubEvaluationRank(0L); }
        /// <summary>
        /// A rankType of 1 requests the club ranking and any other value requests the personal
        /// ranking. Both arguments are stored first, so a later refetch repeats this choice.
        /// </summary>
        public static void WeekBossRankList(int rankType, int weekOffset = 0)
        {
            _lastRankType = rankType;
            _lastRankWeek = weekOffset;
            if (rankType == 1)
                ClientSend.Inst.ClubWeekBossClubRank();
            else
                ClientSend.Inst.ClubWeekBossPersonalRank();
        }
        /// <summary>
        /// Repeats the most recent WeekBossRankList call with its stored type and week offset.
        /// </summary>
        public static void WeekBossRankRefetch()
        {
            WeekBossRankList(_lastRankType, _lastRankWeek);
        }
        public static void WeekBossRankPrizeGet(long weekID, string key = "")
        {
            ClientSend.Inst.ClubWeekBossClubRankPrizeGet(weekID, key);
        }
        public static void WeekBossClubRankPrizeGetRecord(string key = "")
        {
            ClientSend.Inst.ClubWeekBossClubRankPrizeGetRecord(key);
        }
        public static void WeekBossPrizeGetRecord(string key = "")
        {
            ClientSend.Inst.ClubWeekBossPrizeGetRecord(key);
        }
        public static void PlanPrizeGetRecord(string key = "")
        {
            ClientSend.Inst.ClubPlanPrizeGetRecord(key);
        }
        public static void EvaluationPrizeGetRecord(string key = "") { ClientSend.Inst.ClubEvaluationPrizeGetRecord(key); }
        public static void EvaluationPrizeGet(long weekID, string key = "")
        {
            ClientSend.Inst.ClubEvaluationPrizeGet(weekID, key);
        }

        public static void PlanRecord() { ClientSend.Inst.ClubPlanActivation(); }
        public static void PlanPrizeGet(long weekID, string key = "") { ClientSend.Inst.ClubPlanPrizeGet(weekID, key); }
        public static void DispatchInfo(string key = "") { ClientSend.Inst.ClubDispatchInfo(key); }
        public static void LevelInfo(string key = "") { ClientSend.Inst.ClubLevelInfo(key); }
        /// <summary>
        /// Sends an optional club-name filter along with the key; both default to empty.
        /// </summary>
        public static void RankList(string name = "", string key = "") { ClientSend.Inst.ClubRankList(name, key); }
        public static void ShopList(string key = "") { ClientSend.Inst.ClubShopList(key); }


        /// <summary>
        /// Buys one item unless the caller gives a count.
        /// </summary>
        public static void ShopBuy(long shelfID, int count = 1) { ClientSend.Inst.ClubShopBuy(shelfID, count); }
    }
}
