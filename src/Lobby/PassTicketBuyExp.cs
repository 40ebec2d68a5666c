/*
 * Reply to a pass EXP purchase, filled by JsonUtility in PassTicketBuyExpComment, so field names
 * must match the JSON keys.
 */
using System.Collections.Generic;

namespace Lobby
{
    [System.Serializable]
    public class PassTicketBuyExp
    {
        /// <summary>0 = 成功；其他值視為失敗</summary>
        public int e;

        public int PassTicketID;

        public int Amount;
        /// <summary>購買後的等級</summary>
        public int CurrentLevel;
        /// <summary>購買後的經驗值</summary>
        public int CurrentExp;
        public string Rank;

        public List<LevelsRedeem> LevelsRedeem;

        public string ErrString = "";
    }
}
