/*
 * Names the prize types as string constants, each holding its own name as its value, so prize type
 * text can be compared against fixed names. A nested enum gives integer codes to a shorter list of
 * categories. The two lists do not pair one to one: the enum has ten members, including
 * CharacterExp, while the strings include CharacterItemExp and many types with no enum member.
 */
namespace Utility
{
    /// <summary>
    /// 獎勵類型
    /// </summary>
    public class PrizeType
    {
        /// <summary>
        /// Each value is the exact text of its name, and string == is case-sensitive, so table text
        /// must use this casing to match.
        /// </summary>
        public const string GammaCoin = "GammaCoin";
        public const string GoldCoin = "GoldCoin";
        public const string SkillCurrency = "SkillCurrency";
        public const string ActivityCurrency = "ActivityCurrency";
        public const string CharacterID = "CharacterID";
        public const string SkinID = "SkinID";
        public const string CardID = "CardID";
        public const string AccountExp = "AccountExp";
        public const string CharacterItemExp = "CharacterItemExp";
        public const string Item = "Item";
        public const string AccountLevelUp = "AccountLevelUp";
        public const string EventTicket = "EventTicket";
        public const string GeneralTicket = "GeneralTicket";
        public const string SkillEther = "SkillEther";
        public const string SkinTicket = "SkinTicket";
        public const string Money = "Money";
        public const string SkillCrystal = "SkillCrystal";
        public const string Emoji = "Emoji";
        public const string CharacterEmoji = "CharacterEmoji";
        public const string ActivityCoin = "ActivityCoin";
        public const string SeasonPassTicket = "SeasonPassTicket";
        public const string ClubMedal = "ClubMedal";
        public const string ClubRaceMedal = "ClubRaceMedal";
        public const string ClubSkillExchangeVoucher = "ClubSkillExchangeVoucher";
        public const string ClubRaidTicket = "ClubRaidTicket";
        public const string ClubRaidCompensateTicket = "ClubRaidCompensateTicket";
        public const string RandSkillCurrency = "RandSkillCurrency";
        public const string TitleID = "TitleID";
        public const string MatchEffectID = "MatchEffectID";
        public const string VictoryPoseID = "VictoryPoseID";
        public const string EventItem = "EventItem";

        /// <summary>
        /// 獎勵類型分類
        /// </summary>
        public enum PrizeTypeCategory
        {
            /// <summary>
            /// Null is the zero value, so a default PrizeTypeCategory field reads as Null rather
            /// than as a real category.
            /// </summary>
            Null = 0,
            GammaCoin = 1,
            GoldCoin = 2,
            SkillCurrency = 3,
            ActivityCurrency = 4,
            CharacterID = 5,
            SkinID = 6,
            AccountExp = 7,
            CharacterExp = 8,
            Item = 9,
        }
    }
}
