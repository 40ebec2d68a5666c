/*
 * Serializable shape of the leave reply, holding only the error fields.
 */
using System;

namespace Utility
{
    /// <summary>
    /// 退出社團的回應。e=0 表示已退出。
    /// </summary>

    [Serializable]
    public class SocietiesLeaveInfo
    {
        public int e;
        public string ErrString = "";
        public string s = "";
    }
}
