/*
 * Serializable shape of the kick reply; the handler reads only e and ErrString from it.
 */
using System;

namespace Utility
{
    /// <summary>
    /// 踢出社員的回應。e=0 表示已踢出。
    /// </summary>

    [Serializable]
    public class SocietiesKickInfo
    {
        public int e;
        public long PlayerID;
        public string ErrString = "";
        public string s = "";
    }
}
