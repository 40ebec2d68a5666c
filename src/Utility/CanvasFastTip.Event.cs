/*
 * Carries a fast-tip request through EventMGR; Trigger overwrites every field of one shared static
 * instance, so omitted arguments fall back to null or zero rather than earlier values.
 */
using Utility.Event;

namespace Utility
{

    public struct FastTipEvent
    {
        public FastTipEventType Type;
        public string Message;
        public int Level;
        public float Bonus;

        private static FastTipEvent _event;

        public static void Trigger(FastTipEventType type, string message = null, int level = 0, float bonus = 0)
        {
            _event.Type = type;
            _event.Message = message;
            _event.Level = level;
            _event.Bonus = bonus;
            EventMGR.SendNotify(_event);
        }
    }
}
