/*
 * Handles club race entry info. On success it first syncs the server clock from ServerNow, then
 * stores the medals and points through ClubRaceGroupPaceDefine.SetEntryInfo. Last, it refreshes
 * the pace popup if the service locator holds one.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 聯賽入場資訊（獎牌與積分）：存進 ClubRaceGroupPaceDefine，並重繪開著的配速彈窗。
    /// </summary>
    public class ClubRaceGroupEntryInfoComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<ClubRaceGroupEntryInfo>(data.ToString());
            if (info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
            {
                Debug.LogWarning($"[ClubRaceGroupEntryInfo] e:{info.e} ErrString:{info.ErrString}");
                return;
            }

            Singleton<ServerSchedule>.Inst.SyncServerTime(info.ServerNow);
            ClubRaceGroupPaceDefine.SetEntryInfo(info);
            // When no popup is registered, nothing is redrawn.
            if (MonoSingleton<BaseServiceLocator>.Inst.TryGetService<CanvasClubRaceGroupPace>(out var pace))
                pace.Refresh();
        }
    }
}
