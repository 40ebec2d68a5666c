/*
 * Handles the team-vs info reply. Shared error parsing from TeamVsPacket reports failures to
 * TeamVsCache, then the Info field is parsed and a valid event is stored.
 */
using Newtonsoft.Json.Linq;
using Utility;
using Utility.Singleton;

namespace Utility
{
    // S2C teamvsinfo：持有賽狀態回包。
    public class SeasonactivityTeamvsinfoComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            if (TeamVsPacket.TryGetError(data, out var error))
            {
                UnityEngine.Debug.LogWarning($"[TeamVs] teamvsinfo 回錯：{error}");
                // error can also be empty here, when e is nonzero and there is no ErrString, which
                // matches the not-open notification below.
                Singleton<TeamVsCache>.Inst.NotifyInfoFailed(error);
                return;
            }
            var info = TeamVsInfo.Parse(data[TeamVsPacket.FIELD_INFO]);
            if (info == null || info.EventID <= 0)
            {
                // 活動未開放 → 以空錯誤通知失敗
                Singleton<TeamVsCache>.Inst.NotifyInfoFailed(string.Empty);
                return;
            }
            Singleton<TeamVsCache>.Inst.Set(info);
        }
    }
}
