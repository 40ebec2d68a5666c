/*
 * Event structs for the Discord state request and its response. Each Trigger stores the type and
 * data in one static instance of its struct and sends it through EventMGR.SendNotify.
 * DiscordStateAPI handles the request and reports the outcome with the response struct.
 */
using Utility.Event;

namespace Utility
{


    public struct DiscordStateRequestEvent
    {
        public DiscordStateRequestEventType Type;
        public DiscordStateRequestData DiscordStateRequestData;

        private static DiscordStateRequestEvent s_event;

        public static void Trigger(DiscordStateRequestEventType type, DiscordStateRequestData discordStateRequestData = null)
        {
            s_event.Type = type;
            s_event.DiscordStateRequestData = discordStateRequestData;
            EventMGR.SendNotify(s_event);
        }
    }

    public struct DiscordStateResponseEvent
    {
        public DiscordStateResponseEventType Type;
        public DiscordStateResponseData DiscordStateResponseData;

        private static DiscordStateResponseEvent s_event;

        /// <summary>
        /// On OnDiscordStateFailed, DiscordStateAPI leaves the data argument at its null default.
        /// </summary>
        public static void Trigger(DiscordStateResponseEventType type, DiscordStateResponseData discordStateResponseData = null)
        {
            s_event.Type = type;
            s_event.DiscordStateResponseData = discordStateResponseData;
            EventMGR.SendNotify(s_event);
        }
    }
}
