/*
 * Data holder for one player in a friend list answer: ID, account, avatar, icon and frame, names,
 * online and fight state, times, and a confirm flag.
 */
using System;

namespace Lobby
{
    /// <summary>One player in a friend|list answer.</summary>
    [Serializable]
    public class FriendPlayerInfo
    {
        public int PlayerID;
        public string Account;
        public string AvatarUrl;
        public int Icon;
        public int IconFrame;
        public string NickName;
        public string GuildName;
        public bool IsOnline;
        public bool IsFightting;
        public long OnlineTime;
        public long OfflineTime;
        public bool ToBeConfirmend;
    }
}
