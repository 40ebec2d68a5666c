/*
 * Snapshot for an exchange confirmation: the wanted skill, its pieces, owned amount and rarity,
 * the offer limit, the badge cost and badges held, and the offered skills.
 */
using System.Collections.Generic;

namespace Lobby
{
    /// <summary>
    /// 技能兌換確認時的資料快照。
    /// </summary>
    public class SocietiesExchangeConfirmSnapshot
    {
        public long WantSkillID;

        public int WantPieces;

        public long WantOwned;

        public SocietiesSkillRarity Rarity;

        public int MaxOffers;

        public int BadgeCost;

        public long BadgeOwned;

        public readonly List<SocietiesExchangeConfirmOffer> Offers = new List<SocietiesExchangeConfirmOffer>();
    }
}
