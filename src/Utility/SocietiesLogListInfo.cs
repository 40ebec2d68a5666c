using System;
using System.Collections.Generic;
using Lobby;

namespace Utility
{
    /// <summary>
    /// 社團日誌清單的回應。KeepDays 為日誌保留天數。
    /// </summary>

    [Serializable]
    public class SocietiesLogListInfo
    {
        public int e;
        /// <summary>
        /// Null when the reply has no List. The handler then substitutes an empty list.
        /// </summary>
        public List<SocietiesLogInfo> List;
        public int KeepDays;
        public string ErrString = "";
        public string s = "";
    }
}
