/*
 * Red point notification payload; Trigger reuses one static instance, sets its type and flag
 * (false unless given), and sends it through EventMGR.
 */
using Utility.Event;

namespace Utility
{
    public struct RedPointEvent
    { 
        public RedPointEventType Type;
        public bool IsRedPoint;
        
        // static 避免觸發時 GC
        private static RedPointEvent _event;
        
        public static void Trigger(RedPointEventType type, bool isRedPoint = false)
        {
            _event.Type = type;
            _event.IsRedPoint = isRedPoint;
            EventMGR.SendNotify(_event);
        }
    }
}
