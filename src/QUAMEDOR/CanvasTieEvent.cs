/*
 * Carries show or hide requests to CanvasTie. Trigger overwrites one shared static event's Type
 * and PlayerResult, which defaults to null, then sends it through EventMGR.
 */
using System.Collections.Generic;
using Utility;
using Utility.Event;

namespace QUAMEDOR
{
    /// <summary>
    /// 平手畫面的事件。
    /// </summary>
    public struct CanvasTieEvent
    {
        public CanvasTieEventType Type;
        public Player PlayerResult;
        public List<ResultAward> Awards;

        private static CanvasTieEvent _event;

        public static void Trigger(CanvasTieEventType type, Player playerResult = null)
        {
            _event.Type = type;
            _event.PlayerResult = playerResult;
            EventMGR.SendNotify(_event);
        }
    }
}
