/*
 * Serializable shape of the invite reply, which JsonUtility fills from the packet JSON by field
 * name.
 */
using System;

namespace Utility
{
    /// <summary>
    /// 社員管理邀請的回應。e=0 表示已對指定玩家送出邀請，
    /// Joined=true 代表邀請當下該玩家已直接加入。
    /// </summary>

    [Serializable]
    public class SocietiesInviteInfo
    {
        public int e;
        public string ErrString = "";
        public string s = "";
        public string PlayerAccount;
        public bool Joined;
    }
}
