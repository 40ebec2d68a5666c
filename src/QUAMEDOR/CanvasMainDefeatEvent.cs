/*
 * Carries a defeat-screen notification with a type and an optional player result; Trigger fills a
 * shared static instance and sends it through EventMGR.
 */
using System.Collections.Generic;
using Utility;
using Utility.Event;

namespace QUAMEDOR
{
    #region Event

    public struct CanvasMainDefeatEvent
    {
        public CanvasMainDefeatEventType Type;

        public Player PlayerResult;

        public List<ResultAward> Awards;

        private static CanvasMainDefeatEvent _event;

        /// <summary>
        /// Sets only Type and PlayerResult on the shared static instance. Awards is not set here
        /// and keeps whatever the instance already holds.
        /// </summary>
        public static void Trigger(CanvasMainDefeatEventType type, Player playerResult = null)
        {
            _event.Type = type;
            _event.PlayerResult = playerResult;

            EventMGR.SendNotify(_event);
        }
    }

    #endregion
}
