/*
 * Handles the reply to deleting a friend. A failure is logged and a friend-list refresh is
 * requested with no event raised. A success only raises DeleteComplete, with no refresh request
 * here.
 */
using Utility;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Lobby
{
    /// <summary>
    /// 刪除朋友協議
    /// </summary>
    public class FriendDeleteComment : IPacketHandler
    {
        /// <summary>
        /// 開始協議
        /// </summary>
        /// <param name="data">data</param>
        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<FriendDeleteInfo>(data.ToString());
            if (info.e != 0 || info.ErrString != "")
            {
                Debug.LogError($"e:{info.e} ErrString:{info.ErrString}");
                FriendListRefresher.Request();
                return;
            }

            FriendListEvent.Trigger(FriendListEventType.DeleteComplete);
        }
    }
}
