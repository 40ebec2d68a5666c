/*
 * Parses an activity list packet and stores it in CacheData only when e is 0 and ErrString is
 * empty; a failed packet leaves the previous list in place. The other classes are plain
 * serializable shapes read by JsonUtility.
 */
using Cysharp.Threading.Tasks;
using Lobby;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using Utility;
using UnityEngine;

namespace Utility
{
    public class ActivityListComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            ActivityListInfo info = JsonUtility.FromJson<ActivityListInfo>(data.ToString());

            if (info.e == 0 && info.ErrString == "")
            {
                CacheData.Inst.ActivityListInfo = info;
            }
        }
    }

    [System.Serializable]
    public class ActivityListInfo
    {
        public int e = 0;
        public string ErrString = "";
        public string c = "";
        /// <summary>
        /// Starts as an empty list, so the field is non-null before any data is assigned.
        /// </summary>
        public List<ActivityData> List = new List<ActivityData>();
    }

    [System.Serializable]
    public class ActivityData
    {
        public int ActivityID;
        public string Name;
        public long StartTime;
        public long EndTime;
        public long ExchangeEndTime;
        public int Conf;
    }

    [System.Serializable]
    public class ActivityConf
    {
        public int MaxCoinByDay;
        public int ActivityTargetID;
    }
}
