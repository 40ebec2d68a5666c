using System;

namespace BaseService
{
    /// <summary>A marquee or maintenance message in one language ("zh-TW", "en-US", ...).</summary>
    [Serializable]
    public class MaintainMessageLanguageInfo
    {
        public string LanguageType;
        public string Title;
        public string Content;
    }
}
