/*
 * Reply data for an activity exchange, parsed with JsonUtility by ActivityExchangegetComment.
 */
using System;
using System.Collections.Generic;

namespace Utility
{
    [Serializable]
    public class ActivityExchangegetInfo
    {
        public int e = 0;
        public string ErrString = "";
        public string s = "";
        public long ActivityID = 0;
        /// <summary>
        /// This is cast to int when it is matched against GachaExchangeTable rows in the award
        /// fallback.
        /// </summary>
        public long ExchangeID = 0;
        public long ResetTime = 0;
        /// <summary>
        /// Used as the award Amount, or as the multiplier of each prize QUANTITY, only when Awards
        /// is null or empty.
        /// </summary>
        public long UseCount = 0;
        public long RemainActivityCoin = 0;

        // server 確認兌換成功才 true; false 代表收到但兌換未成立
        public bool IsOK = false;

        // server 回傳的獎勵清單, Client 直接照這個開預覽
        public List<ActivityExchangeAward> Awards = new List<ActivityExchangeAward>();
    }

    /// <summary>
    /// 單次兌換實際給使用者的獎勵: type/ID/數量。
    /// </summary>
    [Serializable]
    public class ActivityExchangeAward
    {
        public string PrizeType;
        public string TargetID;
        public long Amount = 0;
    }
}
