/*
 * Builds a tip event in one reused static struct and sends it through EventMGR; the type defaults
 * to Fade.
 */
using Utility.Event;

namespace Utility
{
    public struct TipEvent
    {
        public TipEventType Type;
        public string Content;

        private static TipEvent _event;

        public static void Trigger(TipEventType type = TipEventType.Fade, string content = "")
        {
            _event.Type = type;
            _event.Content = content;
            EventMGR.SendNotify(_event);
        }
    }
}
