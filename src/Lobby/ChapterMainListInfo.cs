/*
 * Data holder for the main chapter list answer; the handler compares s with "Cache" to skip the
 * map update.
 */
using System.Collections.Generic;
using Utility;

namespace Lobby
{
    /// <summary>
    /// chapter|mainList 回傳：各主線章節的進度。
    /// </summary>
    [System.Serializable]
    public class ChapterMainListInfo
    {
        public int e;
        public string s;
        public string ErrString = "";
        public List<string> ChapterMainKeys = new List<string>();
        public List<ChapterMainStory> List = new List<ChapterMainStory>();
    }
}
