/*
 * Broadcasts lobby background changes. Trigger fills one shared static instance with the given
 * values and passes it to EventMGR.SendNotify. Any argument the caller leaves out is sent as 0,
 * null or false.
 */
using Utility.Event;

namespace Utility
{
    public struct BackgroundEvent
    {
        public BackgroundEventType Type;
        public int CharacterID;
        public string CharacterSkin;
        public int BackgroundID;
        public bool UISwitch;

        static BackgroundEvent _event;

        public static void Trigger(BackgroundEventType type,
            int characterID = 0,
            string characterSkin = null,
            int backgroundID = 0,
            bool uiSwitch = false)
        {
            _event.Type = type;
            _event.CharacterID = characterID;
            _event.CharacterSkin = characterSkin;
            _event.BackgroundID = backgroundID;
            _event.UISwitch = uiSwitch;

            EventMGR.SendNotify(_event);
        }
    }
}
