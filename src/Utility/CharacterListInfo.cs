using System;
using System.Collections.Generic;

namespace Utility
{
    /// <summary>character|list answer: the characters the player owns.</summary>
    [Serializable]
    public class CharacterListInfo
    {
        public int e;
        public string s;
        public string ErrString = "";
        public List<CharacterDataInfo> Characters = new List<CharacterDataInfo>();
    }
}
