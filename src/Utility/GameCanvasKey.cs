/*
 * Holds prefab file names as string constants, one per member, so callers refer to each by name
 * instead of repeating a literal. Because they are const, each value is copied into calling code
 * at compile time. Changing one means rebuilding every assembly that uses it.
 */
namespace Utility
{
    /// <summary>
    /// Only constants live here; the class has no state or methods, though it is not marked static
    /// and can still be instantiated.
    /// </summary>
    public class GameCanvasKey
    {


        /// <summary>
        /// Prefix case differs between entries, such as "Cav_" here and "cav_" on
        /// PlayerFloatingWord, so copy a value as written rather than building it from a pattern.
        /// </summary>
        public const string GameBackground = "Cav_GameBackground.prefab";
        public const string PlayerFloatingWord = "cav_PlayerFloatingWord.prefab";
        public const string PlayerBuffStatus = "Cav_PlayerBuffStatus.prefab";
        public const string PlayerCardPool = "cav_PlayerCardPool.prefab";
        public const string UserCardPool = "cav_UserCardPool.prefab";
        public const string FightTip = "cav_FightTip.prefab";
        public const string Combo = "cav_Combo.prefab";
        public const string Weapon = "cav_Weapon.prefab";
        public const string CharacterSkill = "Cav_CharacterSkill.prefab";
        public const string UserFloatingWord = "cav_UserFloatingWord.prefab";
        public const string UserBuffStatus = "Cav_UserBuffStatus.prefab";
        public const string GameBackgroundTop = "Cav_GameBackgroundTop.prefab";
        public const string GameBackgroundMiddle = "Cav_GameBackgroundMiddle.prefab";
        public const string SkillTip = "Cav_SkillTip.prefab";
        public const string GameRuleTip = "Cav_GameRuleTip.prefab";
        /// <summary>
        /// Time and TimeScale name different files, cav_Time and Cav_TimeScale.
        /// </summary>
        public const string Time = "cav_Time.prefab";
        public const string Table = "cav_Table.prefab";
        public const string Defeat = "Cav_Defeat.prefab";
        public const string Tie = "Cav_Tie.prefab";
        public const string Victory = "Cav_Victory.prefab";
        public const string MainVictory = "Cav_MainVictory.prefab";
        public const string MainDefeat = "Cav_MainDefeat.prefab";
        public const string SocietiesVictory = "Cav_SocietiesVictory.prefab";
        public const string SocietiesDefeat = "Cav_SocietiesDefeat.prefab";
        public const string ResultData = "Cav_ResultData.prefab";
        public const string StartFight = "Cav_StartFight.prefab";
        public const string GameSetting = "Cav_GameSetting.prefab";
        public const string RoundRecordSetting = "Cav_RoundRecordSetting.prefab";
        public const string Hit = "Cav_Hit.prefab";
        public const string TimeScale = "Cav_TimeScale.prefab";
        public const string SkillTest = "Cav_SkillTest.prefab";
        /// <summary>
        /// The only value without a Cav_ or cav_ prefix.
        /// </summary>
        public const string CanvasRankLevel = "CanvasRankLevel.prefab";
        public const string AutoFight = "Cav_AutoFight.prefab";
        public const string AnomalyState = "Cav_AnomalyState.prefab";
        /// <summary>
        /// From here some member names keep the Cav_ prefix and others drop it, so a member name
        /// alone does not give the file name.
        /// </summary>
        public const string Cav_BattleTutorialStep0 = "Cav_BattleTutorialStep0.prefab";
        public const string Cav_BattleTutorialStep2 = "Cav_BattleTutorialStep2.prefab";
        public const string Cav_TutorialNickNameStep0 = "Cav_TutorialNickNameStep0.prefab";
        public const string Cav_LayerEffect = "Cav_LayerEffect.prefab";
        public const string Cav_Emoji = "Cav_Emoji.prefab";
        /// <summary>
        /// The qualifying and club race groups each pair a result-data file with victory, defeat
        /// and tie files, as ResultData does with Victory, Defeat and Tie above.
        /// </summary>
        public const string Cav_QualifyingResultData = "Cav_QualifyingResultData.prefab";
        public const string QualifyingDefeat = "Cav_QualifyingDefeat.prefab";
        public const string QualifyingTie = "Cav_QualifyingTie.prefab";
        public const string QualifyingVictory = "Cav_QualifyingVictory.prefab";
        public const string Cav_ClubRaceGroupResultData = "Cav_ClubRaceGroupResultData.prefab";
        public const string ClubRaceGroupDefeat = "Cav_ClubRaceGroupDefeat.prefab";
        public const string ClubRaceGroupTie = "Cav_ClubRaceGroupTie.prefab";
        public const string ClubRaceGroupVictory = "Cav_ClubRaceGroupVictory.prefab";
        /// <summary>
        /// FriendPK values insert an underscore the member names lack: FriendPKVictory maps to
        /// Cav_FriendPK_Victory.prefab.
        /// </summary>
        public const string FriendPKVictory = "Cav_FriendPK_Victory.prefab";
        public const string FriendPKDefeat = "Cav_FriendPK_Defeat.prefab";
        public const string FriendPKTie = "Cav_FriendPK_Tie.prefab";
        public const string FriendPKQualifyingVictory = "Cav_FriendPK_QualifyingVictory.prefab";
        public const string FriendPKQualifyingDefeat = "Cav_FriendPK_QualifyingDefeat.prefab";
        public const string FriendPKQualifyingTie = "Cav_FriendPK_QualifyingTie.prefab";
    }
}
