/*
 * Holds one friend entry as public serializable fields: account and ID, avatar and icon values,
 * nickname and guild, online and fight state with timestamps, level, pending-confirmation and
 * own-application flags, and a FriendTag.
 */
using System;

namespace Lobby
{
    [Serializable]
    public class FriendInfo
    {
        public int PlayerID;
        public string Account;
        public string AvatarUrl;
        public int Icon;
        public int IconFrame;
        public string NickName;
        public string GuildName;
        public bool IsOnline;
        public int Integral;
        public int Lv;
        public long CreateTime;
        public string Content;
        public bool IsFight;
        public long OnLineTime;
        public long OffLineTime;
        public bool ToBeConfirmend;
        public bool IsMyApplying;
        public FriendTag Tag;
    }
}
