/*
 * Broadcasts week-boss ranking updates through EventMGR, carrying an event type, the player's info
 * and an optional ranking response.
 */
using Utility.Event;

namespace Lobby
{
    /// <summary>
    /// 週王排行事件（由 EventMGR 廣播）
    /// </summary>
    public struct SocietiesWeekBossRankEvent
    {
        public SocietiesWeekBossRankEventType Type;
        public SocietiesMyInfo MyInfo;

        /// <summary>排行榜回應的快照。</summary>
        public SocietiesWeekBossRankListInfo Snapshot;

        /// <summary>
        /// One static instance is overwritten on each Trigger and passed by value, so each receiver
        /// gets a copy of that call's fields.
        /// </summary>
        private static SocietiesWeekBossRankEvent _event;

        public static void Trigger(SocietiesWeekBossRankEventType type,
                                   SocietiesMyInfo myInfo = null,
                                   SocietiesWeekBossRankListInfo snapshot = null)
        {
            _event.Type = type;
            _event.MyInfo = myInfo;
            _event.Snapshot = snapshot;
            EventMGR.SendNotify<SocietiesWeekBossRankEvent>(_event);
        }
    }
}
