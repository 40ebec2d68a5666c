/*
 * Sends a GameCanvasEvent through EventMGR, reusing one static instance; GameCanvasController
 * listens for its show and hide types.
 */
using Utility.Event;

namespace Utility
{
    public struct GameCanvasEvent
    {
        public GameCanvasEventType Type;

        private static GameCanvasEvent _event;
        public static void Trigger(GameCanvasEventType type)
        {
            _event.Type = type;
            EventMGR.SendNotify(_event);
        }
    }
}
