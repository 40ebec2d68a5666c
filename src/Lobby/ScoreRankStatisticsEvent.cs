/*
 * Raises score-rank statistics notifications by reusing one static event value, overwriting Type
 * and Info on each Trigger before sending it through EventMGR.
 */
using Utility;
using Utility.Event;

namespace Lobby
{
	public struct ScoreRankStatisticsEvent
	{
		static ScoreRankStatisticsEvent _event;

		public ScoreRankStatisticsEventType Type;

        public ScoreRankStatisticsInfo Info;

        public static void Trigger(ScoreRankStatisticsEventType type, ScoreRankStatisticsInfo info = null)
		{
			_event.Type = type;
			_event.Info = info;

			EventMGR.SendNotify(_event);
		}
	}
}
