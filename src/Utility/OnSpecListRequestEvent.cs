/*
 * Event structs for requesting the spec list and reporting the reply. The request has only a type.
 * Each Trigger sets a shared static instance and passes it to EventMGR.SendNotify.
 */
using Utility.Event;

namespace Utility
{


    public struct SpecListEvent
    {
        public SpecListRequestEventType Type;

        private static SpecListEvent s_event;

        public static void Trigger(SpecListRequestEventType type)
        {
            s_event.Type = type;
            EventMGR.SendNotify(s_event);
        }
    }

    public struct SpecListResponseEvent
    {
        public SpecListResponseEventType Type;
        public SpecListResponseData SpecListResponseData;

        private static SpecListResponseEvent s_event;

        /// <summary>
        /// The parameter shares the field's name, and the assignment through s_event sets the
        /// field, so null is stored when no data is given.
        /// </summary>
        public static void Trigger(SpecListResponseEventType type, SpecListResponseData SpecListResponseData = null)
        {
            s_event.Type = type;
            s_event.SpecListResponseData = SpecListResponseData;
            EventMGR.SendNotify(s_event);
        }
    }
}
