using Utility.Event;

namespace Utility
{
    /// <summary>
    /// Screen shake request, answered by the canvases that hold a CanvasVibration.
    /// </summary>
    public struct VibrationEvent
    {
        private static VibrationEvent _event;

        public VibrationEventType Type;
        public float Time;
        public float Size;
        public bool IsUlt4th;
        public bool IsCritHit;

        public static void Trigger(VibrationEventType type, float time, float size)
        {
            _event.Type = type;
            _event.Time = time;
            _event.Size = size;
            _event.IsUlt4th = false;
            _event.IsCritHit = false;
            EventMGR.SendNotify(_event);
        }

        /// <summary>The hit shake: stronger for a combo (rank 4 skill) and for a critical (low HP) hit.</summary>
        public static void TriggerHit(bool isUlt4th, bool isCritHit)
        {
            _event.Type = VibrationEventType.DoHitVibration;
            _event.Time = 0f;
            _event.Size = 0f;
            _event.IsUlt4th = isUlt4th;
            _event.IsCritHit = isCritHit;
            EventMGR.SendNotify(_event);
        }
    }
}
