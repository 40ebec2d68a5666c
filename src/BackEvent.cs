/*
 * Sends a BackEventType through EventMGR, reusing one static struct for every notification.
 */
using Utility.Event;
using Utility;

public struct BackEvent
{
    private static BackEvent _event;

    public BackEventType Type;

    public static void Trigger(BackEventType type)
    {
        _event.Type = type;
        EventMGR.SendNotify(_event);
    }
}
