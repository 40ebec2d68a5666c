/*
 * Carries a victory-screen notification with a type, an optional player result and an optional
 * award list. Trigger writes all three into one shared static instance and sends it through
 * EventMGR.
 */
using System.Collections.Generic;
using Utility;
using Utility.Event;

namespace QUAMEDOR
{
    #region Event

    public struct CanvasMainVictoryEvent
    {
        public CanvasMainVictoryEventType Type;

        public Player PlayerResult;

        public List<ResultAward> Awards;
        
        private static CanvasMainVictoryEvent _event;

        /// <summary>
        /// Sets all three fields on every call, so arguments left out become null rather than
        /// keeping values from an earlier trigger.
        /// </summary>
        public static void Trigger(CanvasMainVictoryEventType type, Player playerResult = null, List<ResultAward> awards = null)
        {
            _event.Type = type;
            _event.PlayerResult = playerResult;
            _event.Awards = awards;
            
            EventMGR.SendNotify(_event);
        }
    }

    #endregion
}
