/*
 * Serializable types for battle records parsed from server JSON. The data is a list of rounds,
 * each with its ID, creation time and players, and each player carries scores before and after, a
 * result code and skill entries.
 */
using System.Collections.Generic;

namespace Lobby
{
    // 說明：
    // 戰績是由服務器回傳的 Json 直接解析出來的值，除非必要，否则不要修改請求的命名。
    [System.Serializable]
    public class UserRecordData
    {
        public List<UserRecordList> Records;

        public UserRecordData()
        {
            
        }
    }

    [System.Serializable]
    public class UserRecordList
    {
        public int RoundID;
        /// <summary>
        /// Passed to BattleRecordElapsedText.Format to build the cell's time text.
        /// </summary>
        public long CreateTime;
        public List<UserRecordPlayerInfo> Players;
        public bool IsThreeVsThree;
    }

    [System.Serializable]
    public class UserRecordPlayerInfo
    {
        public int PlayerID;            // 玩家唯一值
        public int CharacterID;         // 角色的 CharacterID
        public int CharacterSkinID;     // 角色的 SkinID
        public int CharacterScore;      // 角色這場遊戲後的分數
        public int CharacterScoreBefore; // 角色這場遊戲前的分數

        public int Icon;                // 頭像圖示
        public string Account;              // 玩家唯一帳號值
        public string NickName;             // 玩家暱稱
        public int ResultType;          // 結果、勝負代碼
        public int Point;               // 顯示的分數
        /// <summary>
        /// Starts as an empty list. Each inner list is read as {ID, level}, and shorter ones are
        /// treated as unequipped.
        /// </summary>
        public List<List<int>> SkillIDs = new List<List<int>>(); // 戰技（每列 {技能ID, 技能等級}）

        public int PointsLevel;         // 顯示的分數等級
    }
}
