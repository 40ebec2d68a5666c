/*
 * Defines the data shapes for the leaderboards: server reply classes for account-score and
 * character-score rankings, the row model shared by the list, podium and self row, and
 * OverallRankingFormat for score text and the caller's own rank.
 */
using System;
using System.Collections.Generic;
using Utility.Other;

namespace Lobby
{
    /// <summary>
    /// 綜合排行榜列表資訊
    /// </summary>
    [System.Serializable]
    public class OverallRankItemInfo
    {
        public int Ranking;
        public string Account;
        public string NickName; // 原名稱
        public int Icon;        // 原頭像
        public int Score;
        public string RankIcon; // 原顯示等級
        public string GuildName; // 原工會名稱

        // 角色排行榜專用欄位，供 CharacterRankingView 向列表傳遞角色 ID（角色分數 = Score）
        public int CharacterID;
    }

    /// <summary>
    /// 排行榜顯示格式化工具
    /// </summary>
    public static class OverallRankingFormat
    {
        /// <summary>
        /// 分數以 3 位千分位顯示，上限 999,999。
        /// </summary>
        public static string Score(int score)
        {
            // Scores above 999,999 show as 999,999. For example, 1234567 gives "999,999" and 12345
            // gives "12,345", with a comma whatever the device culture.
            int capped = Math.Min(score, 999999);
            return capped.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 解析玩家自己的排名。
        /// 優先使用後端 SortID；若不大於 0，退回為以 account 在 list 中查找。
        /// </summary>
        public static int ResolveSelfRanking(int sortID, string account, List<OverallRankItemInfo> list)
        {
            // A positive sortID is returned as is; with no account or no list, a non-positive
            // sortID comes back unchanged.
            if (sortID > 0 || string.IsNullOrEmpty(account) || list == null)
                return sortID;
            OverallRankItemInfo hit = list.Find(item => item.Account == account);
            // For example, sortID 0 with an account whose entry has Ranking 7 gives 7; no match
            // gives 0.
            return hit != null ? hit.Ranking : 0;
        }
    }

    [System.Serializable]
    public class ScoreRankSortListInfo
    {
        public int e;
        public List<ScoreRankSortList> List;
        public ScoreRankSortList My;
        public string ErrString = "";
    }

    [System.Serializable]
    public class ScoreRankSortList
    {
        public int SortID;
        public string Account;
        public string Nickname;
        public int Icon;
        public int TotalScore;
        public string GuildName;
    }

    [System.Serializable]
    public class CharacterRankSortListInfo
    {
        public int e;
        public int CharacterID;
        public List<CharacterRankSortList> List;
        public CharacterRankSortList My;
        public string ErrString = "";
    }

    [System.Serializable]
    public class CharacterRankSortList
    {
        public int SortID;
        public string Account;
        public string Nickname;
        public int Icon;
        public int CharacterScore;
        public string GuildName;
        public int CharacterID;
    }
}
