/*
 * Serializable shapes for the club skill exchange. The list, skill pool, create, take and cancel
 * replies each carry e, ErrString and s next to their own payload. SocietiesExchangeWantEntry
 * pairs one wanted skill with the skills offered for it.
 */
using System;
using System.Collections.Generic;
using Lobby;
using UnityEngine;

namespace Utility
{
    [Serializable]
    public class SocietiesExchangeListInfo
    {
        public int e;
        // 預設 "" 避免收到 null
        public string ErrString = "";
        public string s;
        public List<SocietiesExchangeInfo> List;
        /// <summary>
        /// Turned into a SocietiesExchangeCoin by ApplyBadge in the list handler.
        /// </summary>
        public long[] Badge;
        // 伺服器現在時間（毫秒）
        public long ServerNow;
    }

    [Serializable]
    public class SocietiesExchangeSkillPoolInfo
    {
        public int e;
        // 預設 "" 避免收到 null
        public string ErrString = "";
        public string s;
        // 這包篩選池的稀有度
        public int Rarity;
        /// <summary>
        /// The skill pool handler replaces a null List with an empty one before firing its event.
        /// </summary>
        public List<SocietiesExchangeSkillInfo> List;
    }

    [Serializable]
    public class SocietiesExchangeSkillInfo
    {
        public long SkillID;
        public long Owned;
        public bool MaxLevel;
        public bool Equipped;
        public bool CanOffer;
        public bool CanReceive;
    }

    // 想換的技能 + 願意給的多個技能。
    [Serializable]
    public class SocietiesExchangeWantEntry
    {
        public long WantSkillID;
        /// <summary>
        /// Starts as an empty list, so callers can add offers without a null check.
        /// </summary>
        public List<long> OfferSkillID = new List<long>();
    }

    [Serializable]
    public class SocietiesExchangeCreateInfo
    {
        public int e;
        // 預設 "" 避免收到 null
        public string ErrString = "";
        public string s;
        public long WantSkillID;
        public List<long> OfferSkillID;
        public long ExchangeOrderID;
        public long ExpireTime;
    }

    [Serializable]
    public class SocietiesExchangeTakeInfo
    {
        public int e;
        // 預設 "" 避免收到 null
        public string ErrString = "";
        public string s;
        public long ExchangeOrderID;
        public long TakeSkillID;
    }

    [Serializable]
    public class SocietiesExchangeCancelInfo
    {
        public int e;
        // 預設 "" 避免收到 null
        public string ErrString = "";
        public string s;
        public long ExchangeOrderID;
    }
}
