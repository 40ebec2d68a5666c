/*
 * Data holder for the exp item answer: error fields, plus the character ID with its new level and
 * exp.
 */
namespace Lobby
{
    /// <summary>
    /// 使用經驗道具回傳：角色的新等級與經驗。
    /// </summary>
    [System.Serializable]
    public class CharacterExpItemUseInfo
    {
        public int e;
        public string s;
        public string ErrString = "";
        public int CharacterID;
        public int Level;
        public int Exp;
    }
}
