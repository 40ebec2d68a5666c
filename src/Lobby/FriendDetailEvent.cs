/*
 * Defines the friend-detail event kinds and their payload struct. Trigger fills one shared static
 * instance and sends it through EventMGR. Each call sets all five fields, so parameters left out
 * arrive as null, and CanBlacklist arrives as true.
 */
using Utility;
using Utility.Event;

namespace Lobby
{
	public enum FriendDetailEventType
	{
		Create,
		SetFriendDetailInfo,
		SetModeStatistics,
		Hide,
		FriendResultStatistics,
		FriendScoreRankStatistics,
	    // Members its callers also use.
	    ShowUserInfo
	}

	public struct FriendDetailEvent
	{
		public FriendDetailEventType Type;
		public DetailInfo DetailInfo;
		public ResultStatisticsInfo ResultStatisticsInfo;
		public ScoreRankStatisticsInfo ScoreRankInfo;
		public bool CanBlacklist;

		/// <summary>
		/// One static payload is reused by every Trigger call.
		/// </summary>
		private static FriendDetailEvent _event;

		public static void Trigger(FriendDetailEventType type, DetailInfo detailInfo = null,
			ResultStatisticsInfo resultStatisticsInfo = null, ScoreRankStatisticsInfo scoreRankInfo = null,
			bool canBlacklist = true)
		{
			// Every field is assigned here, so values from an earlier trigger are never carried
			// into the next event.
			_event.Type = type;
			_event.DetailInfo = detailInfo;
			_event.ResultStatisticsInfo = resultStatisticsInfo;
			_event.ScoreRankInfo = scoreRankInfo;
			_event.CanBlacklist = canBlacklist;
			EventMGR.SendNotify(_event);
		}
	}
}
