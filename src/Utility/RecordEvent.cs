/*
 * Sends record playback notifications through EventMGR from one reused static struct; ResetVersion
 * counts only Init triggers.
 */
using System.Collections.Generic;
using Utility.Event;

namespace Utility {
    public struct RecordEvent
    {
        public RecordEventType Type;
        public int TimePointIndex;
        public string TM;
        public List<ResetJsonData> ResetJsonDatas;
        public static int ResetVersion { get; private set; }
        private static RecordEvent _event;

        public static void Trigger(RecordEventType type, int timePointIndex = 0, string tm = null)
        {
            // 如果是初始化，遞增版本號
            if (type == RecordEventType.Init) {
                ResetVersion++;
            }

            _event.Type = type;
            _event.TimePointIndex = timePointIndex;
            _event.TM = tm;
            EventMGR.SendNotify(_event);
        }
    }
}
