/*
 * Packs a ranking event's time window, score, season, prize groups and visibility flag into one
 * value and sends it through EventMGR.SendNotify. Trigger reuses a single static instance, so each
 * call overwrites every field.
 */
using System.Collections.Generic;
using Utility;
using Utility.Event;

namespace Lobby
{
    // 定義 Struct
    public struct CurrentRankEvent
    {
        public CurrentRankEventType Type;
        public long StartTime;
        public long EndTime;
        public long NowTime;
        public int Score;
        public int ScoreMax;
        public int Season;
        public bool IsShow;
        public List<GroupRankPrizeList> GroupRankPrizeList;

        // 可選：其靜態的全域存取，避免在 Notify 持續生成記憶體負擔
        private static CurrentRankEvent _event;

        /// <summary>
        /// Omitted arguments reset their fields to zero, null or false rather than keeping earlier
        /// values.
        /// </summary>
        public static void Trigger(CurrentRankEventType type, long startTime = 0, long endTime = 0, long nowTime = 0, int score = 0, int season = 0, int scoreMax = 0, List<GroupRankPrizeList> groupRankPrizeList = null, bool isShow = false)
        {
            _event.Type = type;
            _event.StartTime = startTime;
            _event.EndTime = endTime;
            _event.NowTime = nowTime;
            _event.Score = score;
            _event.ScoreMax = scoreMax;
            _event.Season = season;
            // Only the list reference is stored, so later changes by the caller show through.
            _event.GroupRankPrizeList = groupRankPrizeList;
            _event.IsShow = isShow;

            EventMGR.SendNotify(_event);
        }
    }
}
