/*
 * Carries ranking-related payloads through EventMGR. Trigger fills a single static struct instance
 * with the event type and whichever payloads the caller passes, leaves the rest null, and sends
 * it.
 */
using System.Collections.Generic;
using Utility;
using Utility.Event;

namespace Lobby
{
    public struct RankingListEvent
    {
        private static RankingListEvent _event;

        public RankingListEventType Type;
        public List<RankingInfo> RankingList;
        public RankingItemInfo RankingItemInfo;
        public ResultStatisticsInfo ResultStatisticsInfo;
        public GroupRankSortListInfo GroupRankSortListInfo;

        public static void Trigger(
            RankingListEventType type,
            List<RankingInfo> rankingList = null,
            RankingItemInfo rankingItemInfo = null,
            ResultStatisticsInfo resultStatisticsInfo = null,
            GroupRankSortListInfo groupRankSortListInfo = null)
        {
            // Every field is reassigned on each call, so no payload from an earlier trigger
            // carries over into a later one.
            _event.Type = type;
            _event.RankingList = rankingList;
            _event.RankingItemInfo = rankingItemInfo;
            _event.ResultStatisticsInfo = resultStatisticsInfo;
            _event.GroupRankSortListInfo = groupRankSortListInfo;

            EventMGR.SendNotify(_event);
        }
    }
}
