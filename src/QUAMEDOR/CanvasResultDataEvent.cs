/*
 * Broadcasts a result-data update through EventMGR by filling one shared static event value with a
 * type and an optional player list; each Trigger overwrites the previous Type and Players.
 */
using Utility;
using Utility.Event;
using System.Collections.Generic;

namespace QUAMEDOR
{
    // 結算資料更新事件結構
    public struct CanvasResultDataEvent
    {
        public CanvasResultDataEventType Type;
        public List<Player> Players;

        private static CanvasResultDataEvent _event;

        // 觸發結算資料事件的靜態方法
        public static void Trigger(CanvasResultDataEventType type, List<Player> players = null)
        {
            _event.Type = type;
            _event.Players = players;
            EventMGR.SendNotify(_event);
        }
    }
}
