/*
 * Sends a skill Spine notification through EventMGR by reusing one static instance, overwriting
 * Type and Name each time, with Name null when omitted.
 */
using UnityEngine;
using Utility.Event;

namespace Utility
{
    public struct SkillSpineEvent
    {
        public SkillSpineEventType Type;
        public string Name;
        
        private static SkillSpineEvent _event;
        public static void Trigger(SkillSpineEventType type, string name = null)
        {
            _event.Type = type;
            _event.Name = name;
            EventMGR.SendNotify(_event);
        }
    }
}
