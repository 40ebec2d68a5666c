/*
 * Sends a daily boss rule open or close notice through EventMGR, reusing one static struct whose
 * Type is overwritten on every call.
 */
using Utility.Event;

namespace Lobby
{
    /// <summary>Open or close the society daily boss rules.</summary>
    public struct SocietiesDailyBossRuleEvent
    {
        private static SocietiesDailyBossRuleEvent _event;

        public SocietiesDailyBossRuleEventType Type;

        public static void Trigger(SocietiesDailyBossRuleEventType type)
        {
            _event.Type = type;
            EventMGR.SendNotify(_event);
        }
    }
}
