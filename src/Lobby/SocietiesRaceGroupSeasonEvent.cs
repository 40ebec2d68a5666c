/*
 * Broadcasts race-group season and prize replies through EventMGR. Trigger writes the type and all
 * five payload fields into one static instance, resetting any payload not passed to null so data
 * from an earlier call never carries over, then sends it with SendNotify; Type names which kind of
 * notice it is.
 */
using Utility;
using Utility.Event;

namespace Lobby
{
    // 社團競速群組賽季/獎勵的事件通知

    public struct SocietiesRaceGroupSeasonEvent
    {
        public SocietiesRaceGroupSeasonEventType Type;
        public SocietiesRaceGroupRoundResultInfo RoundResult;
        public SocietiesRaceGroupSeasonRankInfo SeasonRank;
        public SocietiesRaceGroupPrizeInfo PrizeInfo;
        public SocietiesRaceGroupPrizeGetInfo PrizeGet;
        public SocietiesRaceGroupPrizeRecordInfo PrizeRecord;

        public static void Trigger(SocietiesRaceGroupSeasonEventType type,
            SocietiesRaceGroupRoundResultInfo roundResult = null,
            SocietiesRaceGroupSeasonRankInfo seasonRank = null,
            SocietiesRaceGroupPrizeInfo prizeInfo = null,
            SocietiesRaceGroupPrizeGetInfo prizeGet = null,
            SocietiesRaceGroupPrizeRecordInfo prizeRecord = null)
        {
            _event.Type = type;
            _event.RoundResult = roundResult;
            _event.SeasonRank = seasonRank;
            _event.PrizeInfo = prizeInfo;
            _event.PrizeGet = prizeGet;
            _event.PrizeRecord = prizeRecord;
            EventMGR.SendNotify(_event);
        }

        /// <summary>
        /// Shared by every Trigger call, so each call overwrites all of its fields.
        /// </summary>
        private static SocietiesRaceGroupSeasonEvent _event;
    }
}
