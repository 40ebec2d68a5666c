using Utility.Event;

namespace Utility
{
    /// <summary>Starts, refreshes or stops the ping display (CanvasPing, MemoryAdvancedHUD).</summary>
    public struct PingEvent
    {
        private static PingEvent _event;

        public PingEventType Type;

        public static void Trigger(PingEventType type)
        {
            _event.Type = type;
            EventMGR.SendNotify(_event);
        }
    }
}
