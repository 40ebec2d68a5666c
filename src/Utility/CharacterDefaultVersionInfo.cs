/*
 * Reply body of character|defaultVersion. Success is e 0 with an empty ErrString, and an omitted
 * list stays empty rather than null.
 */
using System.Collections.Generic;

namespace Utility
{
    /// <summary>
    /// character|defaultVersion 回傳：新手預設取得的角色。
    /// </summary>
    [System.Serializable]
    public class CharacterDefaultVersionInfo
    {
        public int e;
        public string s;
        public string ErrString = "";
        public List<DefaultsVersionList> DefaultsVersion = new List<DefaultsVersionList>();
    }
}
