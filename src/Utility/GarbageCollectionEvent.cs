/*
 * Sends a GarbageCollectionEvent through EventMGR. Trigger reuses one static value and sets its
 * Type before each synchronous delivery.
 */
using Utility.Event;

namespace Utility
{
    /// <summary>Asks GarbageCollectionRunner to free memory.</summary>
    public struct GarbageCollectionEvent
    {
        private static GarbageCollectionEvent _event;

        public GarbageCollectionEventType Type;

        public static void Trigger(GarbageCollectionEventType type)
        {
            _event.Type = type;
            EventMGR.SendNotify(_event);
        }
    }
}
