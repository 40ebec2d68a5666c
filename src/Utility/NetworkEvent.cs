/*
 * Notifies listeners through EventMGR of a socket state change, reusing one static event value for
 * every call.
 */
using Utility.Event;

namespace Utility
{
    /// <summary>Socket state change, answered by CanvasNetworkReachabilityMGR.</summary>
    public struct NetworkEvent
    {
        private static NetworkEvent _event;

        public NetworkEventType Type;

        public static void Trigger(NetworkEventType type)
        {
            _event.Type = type;
            EventMGR.SendNotify(_event);
        }
    }
}
