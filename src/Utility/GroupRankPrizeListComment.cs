/*
 * Handles the guild rank prize list reply. On success it caches the list and sets the rank-prize
 * red point from HasClaimablePrize. What happens next depends on the request source echoed in s.
 * "GetPrize" and "Open" build the current-rank view and pass it the season window, server time,
 * battle-rank score and prize list. "Cache" may resolve the season from the rank table and request
 * the list again. Any error only ends waiting. HasClaimablePrize checks the season's rank table
 * against the reply's best score and claimed flags.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 公會排位領獎列表（group.rank.prizelist）
    /// </summary>
    public class GroupRankPrizeListComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            GroupRankPrizeListInfo info = JsonUtility.FromJson<GroupRankPrizeListInfo>(data.ToString());

            if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
            {
                Singleton<CacheData>.Inst.GroupRankPrizeListInfo = info;
                RedPointEvent.Trigger(RedPointEventType.RankPrize_RedPoint, HasClaimablePrize(info));

                // Server time is read once and shared by both branches. It is captured in the UI
                // callback.
                long nowTime = MonoSingleton<GeneralServiceLocator>.Inst.GetService<Public.Tools.ServerTimeStamp>().GetTimeStamp();
                switch (info.s)
                {
                    case "GetPrize":
                    case "Open":
                        Singleton<LobbyCreate>.Inst.CloneCurrentRank(() =>
                        {
                            WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                            // The game score shown is taken from the cached card-game list entry
                            // whose MatchType is BattleRank.
                            int gameScore = Singleton<CacheData>.Inst.CardGameListInfo.List.Find(x => x.MatchType == (int)GameRecordMatchType.BattleRank).GameScore;
                            // The final flag is true only for "Open". A refresh after claiming
                            // passes false.
                            Lobby.CurrentRankEvent.Trigger(Lobby.CurrentRankEventType.UpdateRankData, info.StartTime, info.EndTime, nowTime, gameScore, info.SeasonID, info.RankScoreMax, info.List, info.s == "Open");
                        });
                        break;
                    case "Cache":

                        // 進到大廳直接檢查排位獎勵
                        if (Singleton<CacheData>.Inst.GroupRankPrizeListInfo.SeasonID == 0)
                        {
                            // The cached info was just replaced by this reply, so this runs when
                            // the reply's SeasonID is 0. The season is then found from the server
                            // time, and another "Cache" request is sent. -1 means no season
                            // matched, so nothing is sent. A later reply with a non-zero SeasonID
                            // stops the cycle.
                            Singleton<CacheData>.Inst.SeasonID = Singleton<RankTable>.Inst.GetSeasonIDByTime(nowTime);

                            if (Singleton<CacheData>.Inst.SeasonID != -1)
                            {
                                Singleton<ClientSend>.Inst.GroupRankPrizeList(Singleton<CacheData>.Inst.SeasonID, "Cache");
                            }
                        }

                        break;
                }
            }
            else
            {
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                return;
            }
        }

        /// <summary>
        /// 快取的當季領獎列表中，是否有已跨過任一非首個分段門檻且尚未領取的獎勵。
        /// 直接讀 CacheData。
        /// </summary>
        public static bool HasClaimablePrizeFromCache()
        {
            return HasClaimablePrize(Singleton<CacheData>.Inst.GroupRankPrizeListInfo);
        }

        /// <summary>
        /// 判斷領獎列表是否有已跨過任一非首個分段門檻
        /// （RankScoreMax ≥ 分段 RANK_START）且尚未領取的獎勵。
        /// 首個分段為保底，排除不計。
        /// </summary>
        public static bool HasClaimablePrize(GroupRankPrizeListInfo info)
        {
            if (info == null || info.List == null)
            {
                return false;
            }

            List<RankGroup> groups = Singleton<RankTable>.Inst.GetAllRankGroups(info.SeasonID);
            if (groups.Count == 0)
            {
                return false;
            }

            // The first rank of the first group is treated as the baseline and excluded. If that
            // group has no ranks, firstRankID falls back to 0.
            int firstRankID = groups[0].Ranks != null && groups[0].Ranks.Count > 0
                ? groups[0].Ranks[0].RANK_ID
                : 0;

            foreach (var group in groups)
            {
                if (group.Ranks == null)
                {
                    continue;
                }

                foreach (var rank in group.Ranks)
                {
                    if (rank.RANK_ID == firstRankID)
                    {
                        continue;
                    }

                    // Only ranks whose RANK_START is at or below the reply's RankScoreMax are
                    // checked. For example, with RankScoreMax 1200, a rank starting at 1000 is
                    // checked and one starting at 1500 is skipped.
                    if (info.RankScoreMax < rank.RANK_START)
                    {
                        continue;
                    }

                    // A rank counts as claimable only if the server listed it and IsRewardGet is
                    // false. A rank with no list entry is ignored.
                    GroupRankPrizeList data = info.List.Find(x => x.RankID == rank.RANK_ID);
                    if (data != null && !data.IsRewardGet)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public const string RedPointSource = "RedPoint";
    }

    [Serializable]
    public class GroupRankPrizeListInfo
    {
        public int e;
        public string s;

        public int SeasonID;
        public long StartTime;
        public long EndTime;
        public int RankScoreMax;
        public List<GroupRankPrizeList> List;
        public string ErrString = "";
    }

    [Serializable]
    public class GroupRankPrizeList
    {
        public int RankID;
        public bool IsRewardGet;
    }
}
