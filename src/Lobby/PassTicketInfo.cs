/*
 * Serializable shapes filled by JsonUtility from pass ticket info replies. A PassTicketInfo holds
 * PassTicket entries. Each entry carries its level, experience, rank and LevelsRedeem records,
 * which show whether a level's free or paid reward was claimed.
 */
using Utility;
using System;
using System.Collections.Generic;

namespace Lobby
{
    [Serializable]
    public class PassTicketInfo
    {
        public int e;
        public List<PassTicket> PassTickets = null;
        public string ErrString = "";
        /// <summary>
        /// Process compares this against ThemeSeasonPass, RedPoint and StopRefresh to route the
        /// reply; a nonzero e or a non-empty ErrString counts as failure.
        /// </summary>
        public string s = "";
    }

    [Serializable]
    public class PassTicket
    {
        public int PassTicketID;
        public string PassTicketType;
        public int CurrentLevel;
        public int CurrentExp;
        public string Rank;
        public bool HasClaimable;
        public List<LevelsRedeem> LevelsRedeem = null;
    }

    [Serializable]
    public class LevelsRedeem
    {
        public int Level;
        public bool Free;
        public bool Buy;
    }

    [Serializable]
    public class RedemptionItems
    {
        public int Level;
        public string Type;
    }

    [Serializable]
    public class RedemptionItemsList
    {
        public List<int> Levels;
    }
}
