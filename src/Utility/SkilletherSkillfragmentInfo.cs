using Utility;
using System;
using System.Collections.Generic;

namespace Utility
{
    /// <summary>
    /// 【EtherWorkshop】SkilletherSkillfragment（技能分解）回應資料結構
    /// </summary>
    [Serializable]
    public class SkilletherSkillfragmentInfo
    {
        public int e; // 错误码
        public string s; // 返回状态
        /// <summary>
        /// A null or empty list is handled as a failed decomposition.
        /// </summary>
        public List<SkilletherSkillfragmentList> ResultSkillFragmentlist; // 分解結果清單
        public string ErrString = "";
    }

    /// <summary>
    /// 【EtherWorkshop】分解結果單筆資料
    /// </summary>
    [Serializable]
    public class SkilletherSkillfragmentList
    {
        public int CharacterID; // 角色編號
        public int SkillID; // 技能編號
        public int BeforeSkillCurrency; // 分解前所持有的技能塵數量
        /// <summary>
        /// This is the absolute amount after decomposition and is written over the cache.
        /// </summary>
        public int AfterSkillCurrency; // 分解後所持有的技能塵數量
        /// <summary>
        /// An empty type or target ID keeps this result out of the reward display.
        /// </summary>
        public string GetPrizeType; // 對應道具類別
        public string GetPrizeTargetID; // 道具 ID
        /// <summary>
        /// Summed across results that share the same type and target ID.
        /// </summary>
        public long GetPrizeAmount; // 增加道具數量
    }

    /// <summary>
    /// 【EtherWorkshop】分解請求項目
    /// </summary>
    [Serializable]
    public class EtherSkillfragment
    {
        public int CharacterID; // 角色編號
        public int SkillID; // 技能編號
        public int UseCurrency; // 使用技能塵數量
    }
}
