/*
 * Sends skill demo notifications through EventMGR, reusing one static struct that Trigger
 * overwrites on each call.
 */
using Utility.Event;

namespace Utility
{
	public struct SkillDemoEvent
	{
		public SkillDemoEventType Type;
		public int CharacterID;
		public int SkillID;
		private static SkillDemoEvent _event;

		public static void Trigger(SkillDemoEventType type, int characterID = 0, int skillID = 0)
		{
			_event.Type = type;
			_event.CharacterID = characterID;
			_event.SkillID = skillID;
			EventMGR.SendNotify(_event);
		}
	}
}
