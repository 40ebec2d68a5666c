/*
 * Event structs for a Facebook login request and its response. Each Trigger updates the type and
 * data of a shared static instance of its struct and passes it to EventMGR.SendNotify.
 */
using Utility.Event;

namespace Utility
{


    public struct FBLoginRequestEvent
    {
        public FBLoginRequestEventType Type;
        public FBLoginRequestData FBLoginRequestData;

        private static FBLoginRequestEvent s_event;

        public static void Trigger(FBLoginRequestEventType type, FBLoginRequestData fbLoginRequestData = null)
        {
            s_event.Type = type;
            s_event.FBLoginRequestData = fbLoginRequestData;
            EventMGR.SendNotify(s_event);
        }
    }

    public struct FBLoginResponseEvent
    {
        public FBLoginResponseEventType Type;
        public FBLoginResponseData FBLoginResponseData;

        private static FBLoginResponseEvent s_event;

        /// <summary>
        /// The data argument defaults to null and is always written to the field, so no reply from
        /// an earlier trigger survives into this one.
        /// </summary>
        public static void Trigger(FBLoginResponseEventType type, FBLoginResponseData fbLoginResponseData = null)
        {
            s_event.Type = type;
            s_event.FBLoginResponseData = fbLoginResponseData;
            EventMGR.SendNotify(s_event);
        }
    }
}
