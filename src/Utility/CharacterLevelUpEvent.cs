/*
 * Level-up notification: Trigger writes the type and optional level data into one static event
 * instance and sends it through EventMGR.
 */
using System;
using Utility.Event;
using Utility.Singleton;

namespace Utility
{
    public struct CharacterLevelUpEvent
    {
        public CharacterLevelUpEventType Type;
        public CharacterLevelUpDataInfo DataInfo;

        private static CharacterLevelUpEvent _event;

        public static void Trigger(CharacterLevelUpEventType type, CharacterLevelUpDataInfo dataInfo = null)
        {
            _event.Type = type;
            // DataInfo defaults to null, so senders of SetCharacterLevelUpData must pass it
            // because the listener reads its levels.
            _event.DataInfo = dataInfo;
            EventMGR.SendNotify(_event);
        }
    }

    [Serializable]
    public class CharacterLevelUpDataInfo
    {
        public int BeforeLv;
        public int BeforeExp;
        public int AfterLv;
        public int AfterExp;
    }
}
