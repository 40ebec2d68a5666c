/*
 * Event structs for the Discord login request and its response. A static Trigger on each fills a
 * shared static instance with the given type and data, then hands it to EventMGR.SendNotify.
 * DiscordLoginAPI listens for the request and raises the response.
 */
using Utility.Event;

namespace Utility
{


    public struct DiscordLoginRequestEvent
    {
        public DiscordLoginRequestEventType Type;
        public DiscordLoginRequestData DiscordLoginRequestData;

        private static DiscordLoginRequestEvent s_event;

        public static void Trigger(DiscordLoginRequestEventType type, DiscordLoginRequestData discordLoginRequestData = null)
        {
            s_event.Type = type;
            s_event.DiscordLoginRequestData = discordLoginRequestData;
            EventMGR.SendNotify(s_event);
        }
    }

    public struct DiscordLoginResponseEvent
    {
        public DiscordLoginResponseEventType Type;
        public DiscordLoginResponseData DiscordLoginResponseData;

        private static DiscordLoginResponseEvent s_event;

        /// <summary>
        /// Null data accompanies OnDiscordLoginFailed when DiscordLoginAPI's request fails, so
        /// listeners should check for null before reading it.
        /// </summary>
        public static void Trigger(DiscordLoginResponseEventType type, DiscordLoginResponseData discordLoginResponseData = null)
        {
            s_event.Type = type;
            s_event.DiscordLoginResponseData = discordLoginResponseData;
            EventMGR.SendNotify(s_event);
        }
    }
}
