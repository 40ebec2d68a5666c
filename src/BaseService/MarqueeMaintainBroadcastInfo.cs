/*
 * Payload of a maintenance push: the announcement in each language, its window, the server's
 * current time and a cancel flag.
 */
using System;
using System.Collections.Generic;

namespace BaseService
{
    /// <summary>
    /// marquee|maintainBroadcast 推播：一則維護公告（各語系內容）與維護時段（Unix ms）；
    /// IsCancel 表示撤銷同 MarqueeID 的公告。
    /// </summary>
    [Serializable]
    public class MarqueeMaintainBroadcastInfo
    {
        public int MarqueeID;
        public List<MaintainMessageLanguageInfo> Messages = new List<MaintainMessageLanguageInfo>();
        public long StartTime;
        public long EndTime;
        /// <summary>
        /// Passed to ServerSchedule.SyncServerTime before the window is handled.
        /// </summary>
        public long ServerTime;
        public bool IsCancel;
    }
}
