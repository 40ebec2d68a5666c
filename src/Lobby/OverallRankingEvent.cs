/*
 * Builds and sends a leaderboard notification through EventMGR, reusing one static struct for
 * every Trigger call.
 */
using Utility;
using Utility.Event;

namespace Lobby
{
    /// <summary>
    /// 排行榜事件資訊類
    /// </summary>
    public struct OverallRankingEvent
    {
        public OverallRankingEventType Type;
        public ScoreRankSortListInfo ScoreRankSortListInfo;
        public CharacterRankSortListInfo CharacterRankSortListInfo;
        public OverallRankItemInfo OverallRankItemInfo;
        public ResultStatisticsInfo ResultStatisticsInfo;

        #region Trigger

        /// <summary>
        /// This struct is shared by every call. Trigger overwrites every field, so arguments left
        /// out reset to null rather than keeping values from the previous call.
        /// </summary>
        private static OverallRankingEvent _event;
        public static void Trigger(OverallRankingEventType type, ScoreRankSortListInfo scoreRankSortListInfo = null, CharacterRankSortListInfo characterRankSortListInfo = null, OverallRankItemInfo overallRankItemInfo = null, ResultStatisticsInfo resultStatisticsInfo = null)
        {
            _event.Type = type;
            _event.ScoreRankSortListInfo = scoreRankSortListInfo;
            _event.CharacterRankSortListInfo = characterRankSortListInfo;
            _event.OverallRankItemInfo = overallRankItemInfo;
            _event.ResultStatisticsInfo = resultStatisticsInfo;
            Utility.Event.EventMGR.SendNotify(_event);
        }

        #endregion
    }
}
