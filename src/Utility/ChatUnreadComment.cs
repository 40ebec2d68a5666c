/*
 * Handles the chat|unread push. It logs and drops failed replies, caches the list after removing
 * non-friends, lights the friend red point when anything is unread, and raises ChatUnread.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 聊天室未讀推播：存進 CacheData.ChatUnreadInfo（只留好友），有未讀時亮好友紅點，並派發 ChatUnread。
    /// </summary>
    public class ChatUnreadComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<ChatUnreadInfo>(data.ToString());
            if (info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
            {
                Debug.LogWarning($"[ChatUnread] e:{info.e} ErrString:{info.ErrString}");
                return;
            }
            info.List ??= new List<ChatUnreadItem>();
            Singleton<CacheData>.Inst.ChatUnreadInfo = info;
            PurgeNonFriendEntries();

            bool hasUnread = info.List.Exists(x => x != null && x.UnreadCount > 0);
            // The red point is only switched on here, never off, so a push with no unread leaves
            // it as it was.
            if (hasUnread)
                RedPointEvent.Trigger(RedPointEventType.Friend_RedPoint, true);
            ChatEvent.Trigger(ChatEventType.ChatUnread, null, null, info);
        }

        /// <summary>
        /// Drops the unread entries of players who are no longer friends. Without a friend list
        /// nothing is dropped.
        /// </summary>
        public static void PurgeNonFriendEntries()
        {
            var unread = Singleton<CacheData>.Inst.ChatUnreadInfo;
            var friends = Singleton<CacheData>.Inst.FriendListInfo?.FriendList;
            if (unread?.List == null || friends == null) return;
            // An entry is kept only if its PlayerID is in the friend list, and null entries go
            // too. Because this runs on the cached object, the check and event above see the
            // filtered list.
            unread.List.RemoveAll(x => x == null || !friends.Exists(f => f != null && f.PlayerID == x.PlayerID));
        }
    }
}
