/*
 * Plain data holders for the exchange screen. One holds a single skill card's counts, level flags,
 * rarity, state and blocked-selection texts, and the other holds a pickable character entry with
 * its picked flag.
 */
namespace Lobby
{
    /// <summary>交換作業中，單一技能卡資訊</summary>
    public class SocietiesExchangeCard
    {
        public long SkillID;
        public int Level;
        public bool MaxLevel;
        public long Owned;
        public int Need;
        public SocietiesSkillRarity Rarity;
        public SocietiesExchangeCardState State;
        public bool Hideable;
        /// <summary>
        /// Text fields start as empty strings rather than null.
        /// </summary>
        public string Name = string.Empty;
        /// <summary>無法選取的原因</summary>
        public string BlockedReason = string.Empty;
        /// <summary>無法選取時提示訊息的文字 ID</summary>
        public string BlockedToastID = string.Empty;
        public string CountText = string.Empty;
    }

    /// <summary>交換作業中可挑選的角色資訊</summary>
    public class SocietiesExchangeCharacterEntry
    {
        public long CharacterID;
        public int SkinID;
        public bool Picked;
        public string Name = string.Empty;
    }
}
