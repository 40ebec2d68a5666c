/*
 * Holds one daily boss difficulty: its boss and monster IDs, HP cap, display and art keys, the
 * four per-grade reward values, and today's join state, best rank, grade and prizes. No logic;
 * every string and list starts non-null.
 */
using System.Collections.Generic;
using Utility;
using Utility.Singleton;
using Utility.Localization;
using UnityEngine;

namespace Lobby
{
    /// <summary>
    /// 每日 BOSS 難度資料
    /// </summary>
    public class SocietiesDailyBossTier
    {
        public int Difficulty;
        public long BossID;
        public long MonsterID;
        public long HpMax;
        public string Name = string.Empty;
        public string ArtKey = string.Empty;
        public string IdleSpineKey = string.Empty;
        public long RewardC;
        public long RewardB;
        public long RewardA;
        public long RewardS;
        public bool Joined;                          // 今日是否已參加
        public int BestRank;
        public string Grade = string.Empty;
        public List<SocietiesAwardInfo> Awards = new List<SocietiesAwardInfo>();
    }
}
