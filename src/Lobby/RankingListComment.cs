/*
 * Handles a ranking-list packet: the JObject is turned back into JSON text and parsed with Unity's
 * JsonUtility into RankingListInfo. The list is forwarded through RankingListEvent only when e is
 * 0 and ErrString is empty, and any other reply is dropped without notice.
 */
using Utility;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json.Linq;
using Lobby;

namespace Lobby
{
    public class RankingListComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            // JsonUtility fills only public serializable fields whose names match the JSON keys,
            // so these class field names must match the packet's keys.
            var info = JsonUtility.FromJson<RankingListInfo>(data.ToString());
            if (info.e == 0 && info.ErrString == "")
            {
                RankingListEvent.Trigger(RankingListEventType.SetRankingListInfo, info.RankingList);
            }
        }
    }

    [System.Serializable]
    public class RankingListInfo
    {
        public int e = 0;
        public string s = null;
        public string ErrString = "";

        public List<RankingInfo> RankingList = null;
    }

    [System.Serializable]
    public class RankingInfo
    {
        public int Ranking = 0;
        public string Account = null;
        public string AvatarUrl = null;
        public string NickName = null;
        public int Icon = 0;
        public int IconFrame = 0;
        public string GuildName = null;
        public List<RankingAwardInfo> Award = null;
    }

    [System.Serializable]
    public class RankingAwardInfo
    {
        public int ItemID = 0;
        public int Count = 0;
    }
}
