/*
 * Holds the payload of a notification that shows or hides the qualifying defeat result screen;
 * Trigger fills a single shared static instance and sends it through EventMGR.
 */
using System.Collections.Generic;
using Utility;

namespace QUAMEDOR
{
    public struct CanvasFriendPKQualifyingDefeatEvent
    {
        public CanvasFriendPKQualifyingDefeatEventType Type;
        public Player PlayerResult;
        public List<ResultAward> Awards;

        /// <summary>
        /// This one instance is reused by every Trigger call, and Trigger never writes Awards, so
        /// Awards keeps whatever value it last held.
        /// </summary>
        static CanvasFriendPKQualifyingDefeatEvent _event;

        public static void Trigger(CanvasFriendPKQualifyingDefeatEventType type, Player playerResult = null)
        {
            _event.Type = type;
            _event.PlayerResult = playerResult;
            Utility.Event.EventMGR.SendNotify(_event);
        }
    }
}
