/*
 * MenuListInfo carries one row's icon name and red-dot flag, shared by the list and its cells.
 * RightListName holds the icon names, which serve both as row identifiers and as sprite-name
 * suffixes for RightIconItem.
 */
using System;
using UnityEngine;

namespace Lobby
{
    [Serializable]
    public class MenuListInfo
    {
        /// <summary>
        /// Changed by SetRedPoint, shown by RightIconItem, and counted by HasAnyRedPoint.
        /// </summary>
        public bool IsOpenRedPoint;
        public string btnName = "";
    }

    /// <summary>
    /// 右側功能列表的圖示名稱。
    /// </summary>
    [Serializable]
    public class RightListName
    {
        public const string Announcement = "announcement";
        public const string Friend = "friends";
        public const string Activity = "gift";
        public const string Mail = "mail";
        public const string OverallRankingList = "ranking";
        public const string Setting = "set";
        public const string Mission = "task";
        public const string Achievement = "achievement";
        public const string BattleRecord = "record";
        public const string TutorialBook = "help";
        public const string MonthlySign = "checkin";
    }
}
