/*
 * Carries the boss panel's open, close and data-loaded notifications. Trigger overwrites all
 * fields of one static instance and sends it, so any argument left out arrives as null or 0.
 */
using Utility.Event;

namespace Lobby
{
    /// <summary>
    /// 迷宮城 BOSS 域事件：外部系統開關 BOSS 面板、通知資料載入都走這條
    /// </summary>
    public struct SocietiesBossEvent
    {
        public SocietiesBossEventType Type;
        public SocietiesMyInfo MyInfo;
        public SocietiesDailyBossInfo Daily;
        public SocietiesWeekBossInfo Week;
        /// <summary>
        /// Zero unless the sender passes an error code.
        /// </summary>
        public int ErrorCode;

        private static SocietiesBossEvent _event;

        public static void Trigger(SocietiesBossEventType type, SocietiesMyInfo myInfo = null,
            SocietiesDailyBossInfo daily = null, SocietiesWeekBossInfo week = null, int errorCode = 0)
        {
            _event.Type = type;
            _event.MyInfo = myInfo;
            _event.Daily = daily;
            _event.Week = week;
            _event.ErrorCode = errorCode;
            EventMGR.SendNotify(_event);
        }
    }
}
