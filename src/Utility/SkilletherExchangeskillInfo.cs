using Utility;
using System;

namespace Utility
{
    /// <summary>
    /// 【EtherWorkshop】SkilletherExchangeskill（兌換）回應資料結構
    /// </summary>
    [Serializable]
    public class SkilletherExchangeskillInfo
    {
        public int e; // 错误码（0 = 成功）
        /// <summary>
        /// Must be exactly "skill", "gold" or "item" to trigger a reload; the comparison is
        /// case-sensitive.
        /// </summary>
        public string s; // 兌換項目類型："skill" / "gold" / "item"
        public int RemainSkillEther; // 兌換後剩餘技能塵數量
        public bool IsOK; // 兌換是否成立
        public int ExchangeID; // 兌換代號
        public long ResetTime; // 可兌換數量重置時間
        /// <summary>
        /// Added to the cached ExchangeGet, and multiplies the granted rewards.
        /// </summary>
        public long UseCount; // 執行數量
        public string ErrString = "";
    }
}
