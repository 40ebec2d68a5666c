/*
 * Keeps the asset file names of the canvas prefabs as compile-time string constants, so code that
 * loads or creates a canvas can name its prefab by a shared key instead of a literal. Each value
 * is the prefab's file name, including its ".prefab" extension.
 */
namespace Utility
{
    /// <summary>
    /// All members are const, so C# copies each value into the calling code at compile time; after
    /// changing a value here, every assembly that uses it must be rebuilt to see the new name.
    /// </summary>
    public class BaseCanvasKey
    {
        public const string Cav_CharacterLevelUp = "Cav_CharacterLevelUp.prefab";
        public const string Cav_GetCharacter = "Cav_GetCharacter.prefab";
        /// <summary>
        /// Some names here drop the "Cav_" prefix that their values still carry, so match an asset
        /// by the string value rather than by the constant's name.
        /// </summary>
        public const string QualifyingFightMatch = "Cav_QualifyingFightMatch.prefab";
        public const string Cav_QA = "Cav_QA.prefab";
        public const string Cav_BattlePlot = "Cav_BattlePlot.prefab";
        public const string FriendRequestNotify = "Cav_FriendRequestNotify.prefab";
        public const string FriendFightMatch = "Cav_FriendFightMatch.prefab";
        public const string ClubRaceGroupFightMatch = "Cav_ClubRaceGroupFightMatch.prefab";
        public const string ClubRaceGroupPace = "Cav_ClubRaceGroupPace.prefab";
        public const string Cav_Guide = "Cav_Guide.prefab";
        public const string Cav_RankingGuide = "Cav_RankingGuide.prefab";
        public const string Cav_EsterGuide = "Cav_EsterGuide.prefab";
        public const string Cav_FightMatchCharacter = "Cav_FightMatchCharacter.prefab";
        public const string Cav_QualifyingRoundMatchCharacter = "Cav_QualifyingRoundMatchCharacter.prefab";
        public const string Cav_ClubRaceGroupRoundMatchCharacter = "Cav_ClubRaceGroupRoundMatchCharacter.prefab";
        public const string Cav_FastTip = "Cav_FastTip.prefab";
        public const string Cav_RelayResultTip = "Cav_RelayResultTip.prefab";
        public const string Cav_InviteFriendPK = "Cav_InviteFriendPK.prefab";
        public const string Cav_CurrencyHint = "Cav_CurrencyHint.prefab";
        public const string Cav_Maintain = "Cav_Maintain.prefab";
        public const string Cav_GetItem = "Cav_GetItem.prefab";
        public const string Cav_ItemInfo = "Cav_ItemInfo.prefab";
        public const string Cav_TutorialLoading = "Cav_TutorialLoading.prefab";
        public const string Cav_FightLoading = "Cav_FightLoading.prefab";
        public const string Cav_TutorialCard = "Cav_TutorialCard.prefab";
    }
}
