/*
 * Sends table presentation notifications through EventMGR from one reused static struct; Trigger
 * defaults to Time30s, a 0 timeout and no players.
 */
using System.Collections.Generic;
using Utility.Event;

namespace Utility
{
    // 表演狀態類型
    public struct TableEvent
    {
        public TableEventType Type;
        // 結算起始時間
        public double Timeout;
        // 結算名單
        public List<Player> Players;
        private static TableEvent _event;

        public static void Trigger(TableEventType type = TableEventType.Time30s, double timeout = 0f, List<Player> players = null) {
            _event.Type = type;
            _event.Timeout = timeout;
            _event.Players = players;
            EventMGR.SendNotify(_event);
        }
    }
}
