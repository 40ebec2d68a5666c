/*
 * Carries friend list and friend fight notices through EventMGR. Trigger fills one shared static
 * instance from its parameters, using defaults for any left out, then sends it.
 */
using Utility;
using Utility.Event;

namespace Lobby
{
    /// <summary>
    /// Friend list and friend fight notices: the list itself, add/delete/confirm results, invites and the match set-up.
    /// </summary>
    public struct FriendListEvent
    {
        /// <summary>
        /// Reused by every Trigger call, so no new value is built per notice.
        /// </summary>
        private static FriendListEvent _event;

        public FriendListEventType Type;
        public FriendListInfo FriendListInfo;
        public ResultStatisticsInfo ResultStatisticsInfo;
        public bool IsOk;
        public long Timeup;
        public int TimeDuration;
        public FriendFightInviteNotifyInfo FriendFightInviteNotifyInfo;
        public int CharacterID;
        /// <summary>Source text of a notice ("...:account").</summary>
        public string S;

        public static void Trigger(FriendListEventType type, FriendListInfo friendListInfo = null,
            ResultStatisticsInfo resultStatisticsInfo = null, bool IsOk = false, long timeup = 0, int timeDuration = 0,
            FriendFightInviteNotifyInfo invite = null, int selectCharacterID = 0, string s = null)
        {
            // Every field is assigned, even those this notice doesn't use, so nothing from the
            // previous notice stays behind.
            _event.Type = type;
            _event.FriendListInfo = friendListInfo;
            _event.ResultStatisticsInfo = resultStatisticsInfo;
            _event.IsOk = IsOk;
            _event.Timeup = timeup;
            _event.TimeDuration = timeDuration;
            _event.FriendFightInviteNotifyInfo = invite;
            _event.CharacterID = selectCharacterID;
            _event.S = s;
            EventMGR.SendNotify(_event);
        }
    }
}
