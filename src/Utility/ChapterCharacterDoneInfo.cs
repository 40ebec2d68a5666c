using System;
using System.Collections.Generic;

namespace Utility
{
    /// <summary>Answer to claiming a character story chapter's reward: whether it was granted, and the awards.</summary>
    [Serializable]
    public class ChapterCharacterDoneInfo
    {
        public int e;
        public string s;
        public string ErrString = "";
        public bool IsOk;
        public string ChapterCharacterKey;
        public List<ChapterCharacterAwardInfo> Awards = new List<ChapterCharacterAwardInfo>();
    }
}
