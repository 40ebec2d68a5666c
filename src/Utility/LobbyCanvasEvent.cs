/*
 * Payload for lobby canvas requests; Trigger fills one shared static instance and sends it through
 * EventMGR.
 */
using Utility.Event;

namespace Utility
{
    public struct LobbyCanvasEvent
    {
        public LobbyCanvasEventType Type;
        public int CharacterID;
        public StoreTarget StoreTarget;
        
        // static 避免觸發時 GC
        private static LobbyCanvasEvent _event;
        /// <summary>
        /// Every field is overwritten on each call, so the defaults of 0 and StoreTarget.None
        /// replace any values left by the previous send.
        /// </summary>
        public static void Trigger(LobbyCanvasEventType type, int characterID = 0, StoreTarget storeTarget = StoreTarget.None)
        {
            _event.Type = type;
            _event.CharacterID = characterID;
            _event.StoreTarget = storeTarget;
            EventMGR.SendNotify(_event);
        } 
    }
}
