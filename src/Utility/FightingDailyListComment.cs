/*
 * Handles the in-battle daily mission reply. The parsed reply is forwarded through
 * DailyMissionProgressEvent as ReloadDaily only when e is 0, ErrString is empty and s is exactly
 * "Reload". Any other reply is dropped without caching, including a successful one with a
 * different s.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 戰鬥中-每日任務 資訊
    /// </summary>
    public class FightingDailyListComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var daiIyInfo = JsonUtility.FromJson<FightingDailyListInfo>(data.ToString());
            // The check on s is case-sensitive string equality.
            if (daiIyInfo.e == 0 && string.IsNullOrEmpty(daiIyInfo.ErrString) && daiIyInfo.s == "Reload")
            {
                DailyMissionProgressEvent.Trigger(DailyMissionProgressType.ReloadDaily, daiIyInfo);
            }
        }
    }

    /// <summary>
    /// 戰鬥中-每日任務 資訊
    /// </summary>
    [System.Serializable]
    public class FightingDailyListInfo
    {
        public int e;
        public string s;
        public long Timeup;
        public int FightingWin;
        public System.Collections.Generic.List<FightingDailyMissionsInfo> Missions;
        public string ErrString = "";
    }

    [System.Serializable]
    public class FightingDailyMissionsInfo
    {
        public int AchievedQuantity;
        public int MissionID;
        public bool Geted;
    }
}
