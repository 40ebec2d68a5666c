/*
 * Handles the join reply the same way as the info reply, except that failures go to
 * NotifyJoinFailed. A successful join stores the returned state through the same TeamVsCache.Set.
 */
using Newtonsoft.Json.Linq;
using Utility;
using Utility.Singleton;

namespace Utility
{
    // S2C teamvsjoin：報名回包，Info 為更新後的持有賽狀態。
    public class SeasonactivityTeamvsjoinComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            if (TeamVsPacket.TryGetError(data, out var error))
            {
                Singleton<TeamVsCache>.Inst.NotifyJoinFailed(error);
                return;
            }
            var info = TeamVsInfo.Parse(data[TeamVsPacket.FIELD_INFO]);
            if (info == null || info.EventID <= 0)
            {
                // Empty text here means Info was missing or had no positive EventID.
                Singleton<TeamVsCache>.Inst.NotifyJoinFailed(string.Empty);
                return;
            }
            Singleton<TeamVsCache>.Inst.Set(info);
        }
    }
}
