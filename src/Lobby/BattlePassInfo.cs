using System;
using System.Collections.Generic;
using UnityEngine;
using Utility;
using Utility.Localization;
using Utility.Singleton;
using Random = UnityEngine.Random;

namespace Lobby
{
    /// <summary>
    /// One row of the reward track. IsTitle rows are headers and are skipped by IndexOfLevel in
    /// BattlePassScrollInitialize.
    /// </summary>
    [Serializable]
    public class BattlePassItemInfo
    {
        /// <summary>
        /// 基本通行證的物品
        /// </summary>
        public BattlePassAwardItemInfo       FreeGitItemInfo;

        /// <summary>
        /// 高級通行證的物品
        /// </summary>
        public List<BattlePassAwardItemInfo> BuyGitItemInfos;

        /// <summary>
        /// 自身等級
        /// </summary>
        public int SelfLevel;

        /// <summary>
        /// 目前等級
        /// </summary>
        public int CurrentLevel;

        /// <summary>
        /// 總等級
        /// </summary>
        public int TotalLevel;

        /// <summary>
        /// 最高等級
        /// </summary>
        public int MaxLevel;

        /// <summary>
        /// 達到升級條件所需要的經驗值和
        /// </summary>
        public int CurrentExp;

        /// <summary>
        /// 達到這個等級所需要的經驗值和
        /// </summary>
        public int TotalExp;

        /// <summary>
        /// 達到此等級升級所需要的經驗值
        /// </summary>
        public int CurrentLevelNeedExp;

        /// <summary>
        /// 購買通行證使用的經驗成本
        /// </summary>
        public int BuyPassExp;

        /// <summary>
        /// 購買通行證使用的等級成本
        /// </summary>
        public int BuyPassLv;

        /// <summary>
        /// 為標題(高級通行證)
        /// </summary>
        public bool IsTitle;

        /// <summary>
        /// 等級是否已滿，是滿的話必須是循環獎勵
        /// </summary>
        public bool IsLicense;

        /// <summary>
        /// 循環獎勵列表
        /// </summary>
        public List<LevelsRedeem> LoopLevelsRedeem;
        
        public int PassTicketID;

        /// <summary>
        /// 獲取升等所消耗的鑽石
        /// </summary>
        /// <param name="needExp">自身的等級需要的經驗值</param>
        /// <returns>升等需要的鑽石</returns>
        public int GetLevelUpCost(int needExp) { return needExp * BuyPassExp + BuyPassLv; }
    }

    /// <summary>
    /// Reward entry for one level. The free track holds one per row, the premium track a list.
    /// </summary>
    [Serializable]
    public class BattlePassAwardItemInfo
    {
        /// <summary>
        /// Start as empty strings so a freshly built instance never holds null text.
        /// </summary>
        public string LevelAmonut = "";
        public string MaxAwardCount = "";
        public int PassTicketID;
        
        public int      Level;
        public ItemClass    ItemClass;
        public PrizeInfo    PrizeInfo;
        public Sprite   SpriteLevelIcon; // 等級Icon

        /// <summary>
        /// 是否已領取
        /// </summary>
        public bool IsReceived;

        /// <summary>
        /// 等級是否小於或等於玩家自身等級
        /// </summary>
        public bool IsAtOrBelowCurrentLevel;

        /// <summary>
        /// 是否可以領取等級獎勵
        /// </summary>
        public bool IsLicense;

        /// <summary>
        /// 達成的每個獎勵條件
        /// </summary>
        public List<LevelsRedeem> LevelsRedeem;

        public string TipText;

        /// <summary>
        /// 獲取獎勵名稱
        /// 優先使用ItemClass綁定的名稱，若為null或空，則使用PrizeInfo綁定的名稱
        /// </summary>
        /// <returns>獎勵名稱</returns>
        public string GetItemName()
        {
            // ItemClass wins only when its MESSAGE_ID is non-empty. Otherwise the lookup falls
            // through to PrizeInfo.
            if (ItemClass!=null&&!string.IsNullOrEmpty(ItemClass.MESSAGE_ID))
            {
                var localName = MonoSingleton<LocalizationMGR>.Inst;
                return localName.GetLocalizedString(ItemClass.MESSAGE_ID);
            }

            if (PrizeInfo!=null)
            {
                var localName = MonoSingleton<LocalizationMGR>.Inst;
                // NAME_ID is numeric, so it is turned into a string to serve as the localization
                // key.
                return localName.GetLocalizedString(PrizeInfo.NAME_ID.ToString());
            }

            // With neither source, callers get an empty string, never null.
            return string.Empty;
        }
    }
}
