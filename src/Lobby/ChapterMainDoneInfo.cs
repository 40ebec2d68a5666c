/*
 * Data holder for the chapter done answer: error fields, the finished chapter key, and the awards
 * added to items.
 */
using System.Collections.Generic;
using Utility;

namespace Lobby
{
    /// <summary>
    /// chapter|mainDone 回傳：完成的章節與發放的獎勵。
    /// </summary>
    [System.Serializable]
    public class ChapterMainDoneInfo
    {
        public int e;
        public string s;
        public string ErrString = "";
        public bool IsOk;
        public string ChapterMainKey;
        public List<GetItemInfo> Awards = new List<GetItemInfo>();
    }
}
