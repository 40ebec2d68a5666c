/*
 * Serializable shapes for the reply to a pass reward claim: the error fields, the claimed free and
 * paid levels, and Awards whose PrizeType, TargetID and Amount are added to local item counts.
 */
using Utility;
using System;
using System.Collections.Generic;
using Utility.Localization;

namespace Lobby
{
    [Serializable]
    public class PassTicketRedeem
    {
        public int e;
        public int PassTicketID;
        public RedemptionItemsList FreeItems = null;
        public RedemptionItemsList BuyItems = null;
        public List<PassTicketRedeemAwardInfo> Awards = null;
        public string ErrString = "";
    }

    [Serializable]
    public class PassTicketRedeemAwardInfo
    {
        public int Amount;
        public string PrizeType = "";
        public string TargetID = "";
    }

    [Serializable]
    public class PassTicketRedeemSkipItems
    {
        public int Level;
        public string Type = "";
        public string Code = "";
        public string Error = "";
    }
}
