/*
 * Broadcasts a launch step to EventMGR listeners by filling one shared static LaunchEvent with the
 * type and sending it.
 */
namespace Utility
{
    /// <summary>
    /// Launch Event
    /// </summary>
    public struct LaunchEvent
    {
        public LaunchEventType Type;

        private static LaunchEvent s_event;

        public static void Trigger(LaunchEventType type)
        {
            s_event.Type = type;
            Utility.Event.EventMGR.SendNotify(s_event);
        }

    }

}
