/*
 * Broadcasts friend-canvas UI commands through EventMGR as a CanvasFriendEvent carrying one
 * CanvasFriendEventType.
 */
using Utility.Event;

namespace Lobby
{
	public enum CanvasFriendEventType
	{
		CanvasMainOpen,
		CanvasFriendOpen,
		ShowCanvas,
		HideCanvas,
	}

	public struct CanvasFriendEvent
	{
		public CanvasFriendEventType Type;
		private static CanvasFriendEvent s_event;

		public static void Trigger(
			CanvasFriendEventType type)
		{
			s_event.Type = type;
			EventMGR.SendNotify<CanvasFriendEvent>(s_event);
		}
	}
}
