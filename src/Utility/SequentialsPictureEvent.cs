/*
 * Event payload for the sequential picture feature; Trigger fills one shared static instance and
 * passes it by value to EventMGR.SendNotify. Trigger never sets MessKey.
 */
namespace Utility
{
    public struct SequentialsPictureEvent
    {
        public SequentialsPictureEventType Type;
        public SequentialsPictureResponseData SequentialsPictureResponseData;
        public string MessKey;

        public static void Trigger(SequentialsPictureEventType type = SequentialsPictureEventType.DoSequentialsPicture, SequentialsPictureResponseData sequentialsPictureResponseData = null)
        {
            _event.Type = type;
            _event.SequentialsPictureResponseData = sequentialsPictureResponseData;
            Utility.Event.EventMGR.SendNotify<SequentialsPictureEvent>(_event);
        }

        private static SequentialsPictureEvent _event;
    }
}
