/*
 * Serializable shape of the invite search reply. Info is a SocietiesMemberInfo, so the handler
 * normalizes legacy member fields before parsing.
 */
using System;
using Lobby;

namespace Utility
{
    /// <summary>
    /// 邀請搜尋的回應。Info 為目標玩家資訊、HasClub 表示是否已有社團、
    /// Invited 表示是否已被邀；搜尋不到對象時 e≠0。
    /// </summary>

    [Serializable]
    public class SocietiesInviteSearchInfo
    {
        public int e;
        public string ErrString = "";
        public string s = "";
        public string PlayerAccount;
        public SocietiesMemberInfo Info;
        public bool HasClub;
        public bool Invited;
    }
}
