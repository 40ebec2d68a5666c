/*
 * Holds one exchange order record as plain public fields and derives its display and state values
 * from them. The wanted skills come from `WantSkillIDs` or, if that is empty, from the single
 * `WantSkillID`. Offer selectability treats a missing flag as selectable, unless
 * `ForceOfferSelectable` overrides it. Expiry comes from `ExpireTime`, or else from `CreateTime`
 * plus the club setting, and it feeds `IsExpired`, `RemainMs`, `IsActionable` and `TimeLabel`.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using Utility;
using Utility.Localization;
using Utility.Singleton;

namespace Lobby
{
    [Serializable]
    public class SocietiesExchangeInfo
    {
        public long ExchangeOrderID;
        public long OwnerID;
        public string OwnerNick;
        public string OwnerAvatar;
        public long WantSkillID;
        public int Rarity;
        public string Status;
        public long CreateTime;
        public long ExpireTime;
        public bool IsMine;
        /// <summary>
        /// The fallback lists are new on every read, so changes made to them are not kept.
        /// </summary>
        public List<long> WantIDs => WantSkillIDs != null && WantSkillIDs.Count > 0
            ? WantSkillIDs
            : (WantSkillID > 0 ? new List<long> { WantSkillID } : new List<long>());

        public long OrderID => ExchangeOrderID;
        public SocietiesSkillRarity RarityEnum => (SocietiesSkillRarity)Rarity;
        public SocietiesExchangeStatus StatusEnum => SocietiesExchangeDefine.ParseStatus(Status);

        public List<long> WantSkillIDs = new List<long>();
        public List<long> OfferSkillID = new List<long>();
        public List<bool> OfferSelectable = new List<bool>();
        public bool ForceOfferSelectable { get; set; }
        public bool IsOfferSelectable(int index)
        {
            return ForceOfferSelectable || IsOfferSelectableRaw(index);
        }
        public bool HasSelectableOffer
        {
            get
            {
                // An order with no offers counts as having a selectable offer.
                if (OfferSkillID == null || OfferSkillID.Count == 0) return true;
                for (int i = 0; i < OfferSkillID.Count; i++)
                {
                    if (IsOfferSelectable(i)) return true;
                }
                return false;
            }
        }
        public bool IsOfferSelectableRaw(int index)
        {
            // A null flag list or an index outside it counts as selectable; only an explicit false
            // blocks an offer.
            return OfferSelectable == null || index < 0 || index >= OfferSelectable.Count || OfferSelectable[index];
        }

        public bool IsOpen => StatusEnum == SocietiesExchangeStatus.Open;
        public bool IsExpired
        {
            get
            {
                long expireAt = ExpireAtMs;
                // An unknown expiry (0) or an unavailable clock never counts as expired.
                if (expireAt <= 0) return false;
                long now = SocietiesExchangeDefine.NowMs();
                return now > 0 && now >= expireAt;
            }
        }
        public long ExpireAtMs
        {
            get
            {
                // `ExpireTime` wins. Otherwise, for example, a `CreateTime` of 1000 with a 2-hour
                // setting gives 1000 + 7,200,000.
                if (ExpireTime > 0) return ExpireTime;
                if (CreateTime <= 0) return 0;
                double expire = Singleton<ClubSettingTable>.Inst?.ExchangeOrderExpire.TotalMilliseconds ?? 0;
                return expire <= 0 ? 0 : CreateTime + (long)expire;
            }
        }
        public long RemainMs
        {
            get
            {
                long expireAt = ExpireAtMs;
                if (expireAt <= 0) return 0;
                long now = SocietiesExchangeDefine.NowMs();
                if (now <= 0) return 0;
                return Math.Max(0L, expireAt - now);
            }
        }
        public bool IsActionable => IsOpen && !IsExpired;
        /// <summary>
        /// Actionable orders show the time remaining; all others show their creation time.
        /// </summary>
        public string TimeLabel => IsActionable
            ? SocietiesExchangeDefine.RemainLabel(RemainMs)
            : SocietiesExchangeDefine.FormatTime(CreateTime);

        public bool TryGetOnlyOffer(out long skillID)
        {
            skillID = 0;
            // Succeeds only when exactly one offer exists.
            if (OfferSkillID == null || OfferSkillID.Count != 1) return false;
            skillID = OfferSkillID[0];
            return true;
        }
    }
}
