using System;
using System.Collections.Generic;
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// Public fields and their initializers give the serialized shape and the values a new player
    /// starts with.
    /// </summary>
    [Serializable]
    public class RemarkUserGetClass
    {
        //User
        public int UsingLobbySkin;
        public int GuideStatePoint;
        public int GuideBattle12Shown;       // 新手教學 第 1-2 關 教學播放標誌
        public int GuideBattle13Shown;       // 新手教學 第 1-3 關 教學播放標誌
        public int GuideBattle14Shown;       // 新手教學 第 1-4 關 教學播放標誌
        public int GuideWinIntroShown;       // 新手教學 win_* 系列 播放標誌
        public int GuideBattle11Shown;       // 新手教學 第 1-1 關 教學播放標誌
        public int GuideFrostSegment;       // 新手教學 冰棺段 播放進度
        public int Guide8335Shown;
        public int ClubDayBossDifficulty; // 共鬥Boss難度 
        /// <summary>
        /// Holds a date as an int in yyyyMMdd form, so 2024-05-01 becomes 20240501.
        /// </summary>
        public int ClubDayBossHintDay = 0; // 共鬥Boss難度 Hint 顯示的日期 (yyyyMMdd)
        public long ClubWeekPrizePopupWeekID = 0; // 社團共鬥週獎勵彈框已顯示的週編號
        public int GuestIapBindTipState = 0; // 登入抑制邏輯
        /// <summary>
        /// These three start at -1, not 0.
        /// </summary>
        public int TutorialStatus = -1;
        public int RankingGuideStatePoint = -1;
        public int EsterGuideStatePoint = -1;
        public string TutorialCardRead = "";
        /// <summary>編輯中的佈告欄 emoji 欄位順序；空集合表示沿用 Local 預設順序。</summary>
        public List<string> EmojiSlots = new List<string>();
        /// <summary>收藏角色排序</summary>
        public List<int> CharacterFavoritesList = new List<int>();
        public int UsingFightCharacter;// 我的戰鬥角色
        //Rank
        public int[] RankCharacterIDs = new int[3] { 0, 0, 0 };
        public List<string> RankTeamNames = new List<string>();
        public List<int> RankTeamNameCodes = new List<int>();
    }

}
