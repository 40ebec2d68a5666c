/*
 * Raises user profile notifications through EventMGR by reusing one static event value. Each
 * Trigger overwrites Type, Data and ResultStatisticsInfo, so omitted arguments send null rather
 * than earlier values.
 */
using Utility;
using Utility.Event;

namespace Lobby
{
    public struct UserProfileEvent
    {
        static UserProfileEvent _event;

        public UserProfileEventType Type;

        public UserProfileInfo Data;

        public ResultStatisticsInfo ResultStatisticsInfo;

        public static void Trigger(UserProfileEventType type, UserProfileInfo info = null, ResultStatisticsInfo resultStatisticsInfo = null)
        {
            _event.Type = type;
            _event.Data = info;
            _event.ResultStatisticsInfo = resultStatisticsInfo;

            EventMGR.SendNotify(_event);
        }
    }
}
