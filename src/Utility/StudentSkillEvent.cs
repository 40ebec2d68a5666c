/*
 * Carries a student skill notification: Trigger fills one shared static instance with its
 * arguments, using defaults for any left out, and sends it through EventMGR.
 */
using Utility.Event;
using System;

namespace Utility
{
    public struct StudentSkillEvent
    {
        public StudentSkillEventType Type;
        public int CharacterID;
        public int SkillID;
        public int Rank;
        public int Index;
        public bool IsTrial;
        public Action OnBack;
        public int SkinID;

        /// <summary>
        /// Reused by every Trigger call; all fields are overwritten each time, so nothing from an
        /// earlier trigger carries over.
        /// </summary>
        private static StudentSkillEvent _event;

        public static void Trigger(StudentSkillEventType type, int characterID = 0, int skillID = 0, int rank = 0, int index = 0, bool isTrial = false, Action onBack = null, int skinID = 0)
        {
            _event.Type = type;
            _event.CharacterID = characterID;
            _event.SkillID = skillID;
            _event.Rank = rank;
            _event.Index = index;
            _event.IsTrial = isTrial;
            _event.OnBack = onBack;
            _event.SkinID = skinID;
            EventMGR.SendNotify(_event);
        }
    }
}
