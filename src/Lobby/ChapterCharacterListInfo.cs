/*
 * Data holder for the character chapter answer; e and ErrString carry failure, and s names the
 * source the handler branches on.
 */
using System.Collections.Generic;
using Utility;

namespace Lobby
{
    /// <summary>
    /// chapter|characterList 回傳：各角色劇情章節的進度。
    /// </summary>
    [System.Serializable]
    public class ChapterCharacterListInfo
    {
        public int e;
        public string s;
        public string ErrString = "";
        public List<string> ChapterCharacterKeys = new List<string>();
        public List<ChapterCharacterListData> List = new List<ChapterCharacterListData>();
    }
}
