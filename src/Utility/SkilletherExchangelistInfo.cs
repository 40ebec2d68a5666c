using Utility;
using System;
using System.Collections.Generic;

namespace Utility
{
    /// <summary>
    /// 【EtherWorkshop】SkilletherExchangelist（查詢兌換配額／內容）回應資料結構
    /// </summary>
    [Serializable]
    public class SkilletherExchangelistnfo
    {
        public int e; // 错误码（0 = 成功）
        public string s; // 返回状态
        public List<SkilletherExchangelist> List; // 兌換項目清單
        public string ErrString = "";
    }

    /// <summary>
    /// 【EtherWorkshop】兌換項目
    /// </summary>
    [Serializable]
    public class SkilletherExchangelist
    {
        /// <summary>
        /// This is the key for merging cached items and for the GachaExchangeTable lookup. Find
        /// takes the first item with a given ID.
        /// </summary>
        public int ExchangeID; // 兌換代號
        public long ResetTime; // 可兌換數量重置時間
        /// <summary>
        /// Raised locally by UseCount right after an exchange, then overwritten by the Refresh
        /// reply.
        /// </summary>
        public long ExchangeGet; // 已使用兌換次數
    }
}
