/*
 * Packs a fade request (type, start and end alpha, duration, optional sprite) into one static
 * FaderEvent and hands it to EventMGR.SendNotify for its listeners.
 */
using UnityEngine;
using Utility.Event;

namespace Utility.UI
{
    public struct FaderEvent
    {
        public FaderEventType Type;
        public float InitAlpha;
        public float EndAlpha;
        public float Duration;

        public Sprite Sprite;

        private static FaderEvent _event;

        public static void Trigger(FaderEventType type, float initAlpha = 0, float endAlpha = 0, float duration = 0, Sprite sprite = null)
        {
            // Every field is overwritten on each call, so omitted arguments become 0 or null
            // instead of carrying over from an earlier Trigger.
            _event.Type = type;
            _event.InitAlpha = initAlpha;
            _event.EndAlpha = endAlpha;
            _event.Duration = duration;
            _event.Sprite = sprite;
            EventMGR.SendNotify<FaderEvent>(_event);
        }
    }

}
