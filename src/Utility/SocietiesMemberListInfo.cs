/*
 * Serializable shape of the member list reply; List may arrive null, and the handler then swaps in
 * an empty list.
 */
using System;
using System.Collections.Generic;
using Lobby;

namespace Utility
{
    /// <summary>
    /// 社員清單的回應。
    /// </summary>

    [Serializable]
    public class SocietiesMemberListInfo
    {
        public int e;
        public List<SocietiesMemberInfo> List;
        public string ErrString = "";
        public string s = "";
    }
}
