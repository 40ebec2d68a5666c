/*
 * Event structs for the game version check. The request carries only its type, while the response
 * also carries GameVersionResponseData. Each Trigger sets a shared static instance and passes it
 * to EventMGR.SendNotify.
 */
using Utility.Event;

namespace Utility
{


    public struct GameVersionRequestEvent
    {
        public GameVersionRequestEventType Type;

        private static GameVersionRequestEvent s_event;

        /// <summary>
        /// Only the type is set, because this struct has no data field.
        /// </summary>
        public static void Trigger(GameVersionRequestEventType type)
        {
            s_event.Type = type;
            EventMGR.SendNotify(s_event);
        }
    }

    public struct GameVersionResponseEvent
    {
        public GameVersionResponseEventType Type;
        public GameVersionResponseData GameVersionResponseData;

        private static GameVersionResponseEvent s_event;

        public static void Trigger(GameVersionResponseEventType type, GameVersionResponseData gameVersionResponseData = null)
        {
            s_event.Type = type;
            s_event.GameVersionResponseData = gameVersionResponseData;
            EventMGR.SendNotify(s_event);
        }
    }
}
