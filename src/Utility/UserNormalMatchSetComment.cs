/*
 * Handles a normal, friend-PK match selection reply. An error logs a warning and raises
 * MatchSetFail. On success, it marks the game as a friend PK, then raises the ready event for the
 * local player or for the opponent, depending on the packet's account.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class UserNormalMatchSetComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            string dataStr = data.ToString();
            UserNormalMatchSetInfo info = JsonUtility.FromJson<UserNormalMatchSetInfo>(dataStr);

            // 設定選取訊息失敗
            if (info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
            {
                Debug.LogWarning($"[UserNormalMatchSet] 回錯 e:{info.e} ErrString:{info.ErrString}");
                Lobby.FriendListEvent.Trigger(Lobby.FriendListEventType.MatchSetFail);
                return;
            }

            // Set only on success and before either ready event, so listeners already see
            // IsFriendPK true.
            Singleton<GameData>.Inst.IsFriendPK = true;

            // Only the opponent's event carries SelectCharacterID; SelectSkillIDs is not forwarded
            // in either case.
            if (info.Account == Singleton<CacheData>.Inst.SelfInfo.Account)
                Lobby.FriendListEvent.Trigger(Lobby.FriendListEventType.UserReadyFightSelf);
            else
                Lobby.FriendListEvent.Trigger(Lobby.FriendListEventType.UserReadyFightOpponent, selectCharacterID: info.SelectCharacterID);
            return;

        }
    }

    [System.Serializable]
    public class UserNormalMatchSetInfo
    {
        public int e;
        public string ErrString="";
        public string c="";
        public int SelectCharacterID;
        public List<int> SelectSkillIDs = new List<int>();
        public bool IsOk;
        public string Account="";
    }
}
