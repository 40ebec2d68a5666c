/*
 * Payload of a marquee broadcast push: an error code and string, the marquee ID, and its text in
 * each language.
 */
using System.Collections.Generic;

namespace BaseService
{
    /// <summary>
    /// marquee|broadcast 推播：一則走馬燈，各語系一筆內容。
    /// </summary>
    [System.Serializable]
    public class MarqueeBroadcastInfo
    {
        /// <summary>
        /// Any value other than 0 makes MarqueeBroadcastComment drop the packet.
        /// </summary>
        public int e;
        public string s;
        public string ErrString = "";
        public int MarqueeID;
        public List<MaintainMessageLanguageInfo> Messages = new List<MaintainMessageLanguageInfo>();
    }
}
