/*
 * Reply data for an activity exchange list, passed whole to SP1Event listeners by
 * ActivityExchangelistComment.
 */
using System;
using System.Collections.Generic;

namespace Utility
{
    [Serializable]
    public class ActivityExchangelistInfo
    {
        public int e = 0;
        public string ErrString = "";
        /// <summary>
        /// This source tag decides whether the SP1 canvas opens or only refreshes.
        /// </summary>
        public string s = "";

        public int ActivityID = 0;
        public List<ActivityExchangeData> List = new List<ActivityExchangeData>();
    }

    /// <summary>
    /// 兌換項目: ExchangeID / ResetTime / ExchangeGet
    /// </summary>
    [Serializable]
    public class ActivityExchangeData
    {
        public int ExchangeID = 0;
        public long ResetTime = 0;
        public int ExchangeGet = 0;
    }
}
