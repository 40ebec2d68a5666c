/*
 * Raises guild milestone notifications through EventMGR by filling one static struct and sending
 * it. The struct is reused on every call, so each Trigger overwrites all three fields, and omitted
 * arguments are sent as null.
 */
using Utility.Event;

namespace Lobby
{
    /// <summary>
    /// 公会里程碑事件结构体
    /// 用于 Section 之间解耦通信
    /// </summary>
    public struct SocietiesMilestoneEvent
    {
        public SocietiesMilestoneEventType Type;
        public SocietiesMyInfo MyInfo;
        public SocietiesWeekBossInfo Week;

        private static SocietiesMilestoneEvent _event;

        public static void Trigger(SocietiesMilestoneEventType type, SocietiesMyInfo myInfo = null, SocietiesWeekBossInfo week = null)
        {
            _event.Type = type;
            _event.MyInfo = myInfo;
            _event.Week = week;
            EventMGR.SendNotify(_event);
        }
    }
}
