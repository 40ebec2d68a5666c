/*
 * Broadcasts a boss-rule notification through EventMGR, reusing one static struct whose Type is
 * overwritten on every Trigger call.
 */
using Utility.Event;

namespace Lobby
{
    public struct SocietiesBossRuleEvent
    {
        public SocietiesBossRuleEventType Type;

        private static SocietiesBossRuleEvent _event;

        public static void Trigger(SocietiesBossRuleEventType type)
        {
            _event.Type = type;
            EventMGR.SendNotify<SocietiesBossRuleEvent>(_event);
        }
    }
}
