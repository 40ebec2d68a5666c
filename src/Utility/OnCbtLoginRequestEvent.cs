/*
 * Event structs for the CBT login request and its response. Each static Trigger overwrites both
 * fields of one shared static instance and passes it to EventMGR.SendNotify. CbtLoginAPI acts on
 * the request event and raises the response event after its server call.
 */
using Utility.Event;

namespace Utility
{


    public struct CbtLoginRequestEvent
    {
        public CbtLoginRequestEventType Type;
        public CbtLoginRequestData CbtLoginRequestData;

        private static CbtLoginRequestEvent s_event;

        public static void Trigger(CbtLoginRequestEventType type, CbtLoginRequestData cbtLoginRequestData = null)
        {
            s_event.Type = type;
            s_event.CbtLoginRequestData = cbtLoginRequestData;
            EventMGR.SendNotify(s_event);
        }
    }

    public struct CbtLoginResponseEvent
    {
        public CbtLoginResponseEventType Type;
        public CbtLoginResponseData CbtLoginResponseData;

        private static CbtLoginResponseEvent s_event;

        /// <summary>
        /// CbtLoginAPI passes null data here when its request fails.
        /// </summary>
        public static void Trigger(CbtLoginResponseEventType type, CbtLoginResponseData cbtLoginResponseData = null)
        {
            s_event.Type = type;
            s_event.CbtLoginResponseData = cbtLoginResponseData;
            EventMGR.SendNotify(s_event);
        }
    }
}
