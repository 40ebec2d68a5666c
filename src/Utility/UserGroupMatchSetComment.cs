/*
 * Handles a group match selection reply. Any error code or message logs a warning and raises
 * MatchSetFail. Otherwise, it raises the ready event for the local player or for the opponent,
 * depending on whose account the packet names.
 */
using System.Collections.Generic;
using QUAMEDOR;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class UserGroupMatchSetComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            string dataStr = data.ToString();
            UserGroupMatchSetInfo info = JsonUtility.FromJson<UserGroupMatchSetInfo>(dataStr);

            // 設定選取訊息失敗
            if (info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
            {
                Debug.LogWarning($"[UserGroupMatchSet] 回錯 e:{info.e} ErrString:{info.ErrString}");
                Lobby.FriendListEvent.Trigger(Lobby.FriendListEventType.MatchSetFail);
                return;
            }

            // This relies on CacheData.SelfInfo having been set by a successful self-info packet.
            // The Selects list is not forwarded with either event.
            if (info.Account == Singleton<CacheData>.Inst.SelfInfo.Account)
                Lobby.FriendListEvent.Trigger(Lobby.FriendListEventType.UserReadyFightSelf);
            else
                Lobby.FriendListEvent.Trigger(Lobby.FriendListEventType.UserReadyFightOpponent);
            return;

        }
    }

    [System.Serializable]
    public class UserGroupMatchSetInfo
    {
        public int e;
        public bool IsOk;
        public string ErrString="";
        public string c="";
        public List<SelectsInfo> Selects = new List<SelectsInfo>();
        public string Account="";
    }
}
