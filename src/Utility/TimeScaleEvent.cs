/*
 * Event for time-scale changes that can also carry recorded packets; Trigger updates the static
 * CurrentTimeScale and then sends the shared static instance through EventMGR.
 */
using System.Collections.Generic;

namespace Utility
{
    public struct TimeScaleEvent
    {
        public static float CurrentTimeScale { get; private set; } = 1f;
        public TimeScaleEventType Type;
        public float TimeScale;
        public string DownloadSize;
        public List<ResetJsonData> ResetJsonDatas;

        public static void Trigger(TimeScaleEventType type, float timeScale = 0f, List<ResetJsonData> resetJsonDatas = null)
        {
            // Only Start and Stop change CurrentTimeScale; e.g. StopTimeScale with the default 0
            // sets it to 0, while other types leave it unchanged.
            if (type == TimeScaleEventType.StartTimeScale || type == TimeScaleEventType.StopTimeScale)
            {
                CurrentTimeScale = timeScale;
            }
            
            s_event.Type = type;
            s_event.TimeScale = timeScale;
            s_event.ResetJsonDatas = resetJsonDatas;
            Utility.Event.EventMGR.SendNotify<TimeScaleEvent>(s_event);
        }

        private static TimeScaleEvent s_event;
    }
}
