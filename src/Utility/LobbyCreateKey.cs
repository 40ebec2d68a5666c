/*
 * Holds the prefab file names for the children of the lobby canvas as public string constants, one
 * per screen or popup, grouped by feature under short headings. The class has no other members and
 * no state. Other code refers to a prefab through these fields instead of repeating the literal.
 * Because they are const, each value is compiled into every place that uses it, so code that reads
 * a key must be rebuilt after the value changes.
 */
using UnityEngine;
using Cysharp.Threading.Tasks;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Utility.Localization;
using Utility.Singleton;
using SuperScrollView;
using static Utility.Localization.LocalizationMGR;
using DG.Tweening;

namespace Utility
{
    /// <summary>
    /// 負責 lobby.canvas 下所有子 prefab 的識別碼。
    /// </summary>
    public class LobbyCreateKey
    {
        //帳號設定
        public const string DeleteAccountMessage = "Cav_DeleteAccountMessage.prefab";
        /// <summary>
        /// Each value holds the whole file name, extension included, so a caller that adds
        /// ".prefab" again gets a different string.
        /// </summary>
        public const string FirstReserve = "Cav_FirstReserve.prefab";
        /// <summary>
        /// Each field has its own value, and the compiler does not check for duplicates across
        /// const fields; two fields with the same string would name the same prefab.
        /// </summary>
        public const string BattlePass = "Cav_BattlePass.prefab";
        public const string PassInstructions = "Cav_PassInstructions.prefab";
        public const string AdvancedRewardsManage = "Cav_AdvancedRewardsManage.prefab";
        public const string MailMessage = "Cav_MailMessage.prefab";
        public const string EditorName = "Cav_EditorName.prefab";
        public const string EditorIcon = "Cav_EditorIcon.prefab";
        public const string Setting = "Cav_Setting.prefab";
        public const string DeleteAccount = "Cav_DeleteAccount.prefab";
        public const string DeleteAccountTip = "Cav_DeleteAccountTip.prefab";
        public const string AccountManage = "Cav_AccountManage.prefab";
        public const string BindAccount = "Cav_BindAccount.prefab";
        public const string FAQ = "Cav_FAQ.prefab";
        public const string Language = "Cav_Language.prefab";
        public const string SupportCenter = "Cav_SupportCenter.prefab";
        public const string SerialRedeem = "Cav_SerialRedeem.prefab";
        /// <summary>
        /// This value has no Cav_ prefix, unlike its neighbours, so a key cannot be rebuilt by
        /// adding "Cav_" and ".prefab" to a field name. Always read the constant.
        /// </summary>
        public const string LogOut = "LogOut.prefab";
        public const string Community = "Cav_Community.prefab";
        public const string PrivacyPolicy = "Cav_PrivacyPolicy.prefab";
        public const string TermsOfService = "Cav_TermsOfService.prefab";

        //系統功能
        public const string Announcement = "Cav_Announcement.prefab";
        //排行榜
        public const string Ranking = "Cav_Ranking.prefab";

        //聊天
        public const string FullChannelChat = "Cav_FullChannelChat.prefab";
        public const string FriendList = "Cav_FriendList.prefab";
        public const string FriendDetail = "Cav_FriendDetail.prefab";
        public const string Discuss = "Cav_Discuss.prefab";
        /// <summary>
        /// The value starts with a lowercase "cav_". Code that compares keys as exact strings
        /// matches only this casing.
        /// </summary>
        public const string Chat = "cav_Chat.prefab";



        //活動
        public const string Activity = "Cav_Activity.prefab";


        //個人檔案
        public const string UserProfile = "Cav_UserProfile.prefab";
        /// <summary>
        /// BattleRecord is listed under the profile heading. The headings only order the list and
        /// have no effect at runtime.
        /// </summary>
        public const string BattleRecord = "Cav_BattleRecord.prefab";

        //商店
        public const string Store = "Cav_Store.prefab";
        /// <summary>
        /// StoreMessageBox is the one extra store key. Its value follows the plain Cav_ plus field
        /// name pattern.
        /// </summary>
        public const string StoreMessageBox = "Cav_StoreMessageBox.prefab";


        //轉蛋
        public const string Gacha = "Cav_Gacha.prefab";
        public const string GachaAnimation = "Cav_GachaAnimation.prefab";
        /// <summary>
        /// The field name and the file name differ here: GachaResult holds the file with a 3
        /// suffix. To point at another result prefab, change only this value.
        /// </summary>
        public const string GachaResult = "Cav_GachaResult3.prefab";
        public const string GachaSpinRecord = "Cav_GachaSpinRecord.prefab";
        public const string GachaExchange = "Cav_GachaExchange.prefab";
        public const string GachaExchangeCount = "Cav_GachaExchangeCount.prefab";
        /// <summary>
        /// The spelling in the field name and in the value match letter for letter, so keep both as
        /// they stand when searching for the asset.
        /// </summary>
        public const string GachaInfomation = "Cav_GachaInfomation.prefab";

        //角色
        public const string CharacteListUI = "Cav_CharacteListUI.prefab";
        /// <summary>
        /// Skin and SetSkin are separate prefabs, each with its own key.
        /// </summary>
        public const string Skin = "Cav_Skin.prefab";

        public const string SetSkin = "Cav_SetSkin.prefab";
        public const string FightDeploy = "Cav_FightDeploy.prefab";
        public const string SkillInfo = "Cav_SkillInfo.prefab";
        public const string StudentSkill = "Cav_StudentSkill.prefab";
        /// <summary>
        /// PropertyTip sits among the character keys but follows the same pattern.
        /// </summary>
        public const string PropertyTip = "Cav_PropertyTip.prefab";
        public const string StudentStory = "Cav_StudentStory.prefab";

        //主線
        public const string MainStoryMap = "Cav_MainStoryMap.prefab";
        public const string MainStoryFirstView = "Cav_MainStoryFirstView.prefab";
        public const string StoryChapter = "Cav_StoryChapter.prefab";
        /// <summary>
        /// The field carries a Canvas prefix that the value lacks; the file is
        /// Cav_CurrentRank.prefab.
        /// </summary>
        public const string CanvasCurrentRank = "Cav_CurrentRank.prefab";
        /// <summary>
        /// The value is singular (CurrentRankAward) while the field name is plural (Awards).
        /// </summary>
        public const string CanvasCurrentRankAwards = "Cav_CurrentRankAward.prefab";

        /// <summary>
        /// These three keys come after the main story group with no heading of their own.
        /// </summary>
        public const string SelectCharacteUI = "Cav_SelectCharacteUI.prefab";
        public const string EmojiSetting = "Cav_EmojiSetting.prefab";
        public const string AccountUpLv = "Cav_AccountUpLv.prefab";
        //技能
        public const string EtherWorkshop = "Cav_EtherWorkshop.prefab";
        public const string EtherDecomposition = "Cav_EtherDecomposition.prefab";
        public const string EtherWarning = "Cav_EtherWarning.prefab";
        public const string EtherExchange = "Cav_EtherExchange.prefab";
        public const string EtherInfo = "Cav_EtherInfo.prefab";
        /// <summary>
        /// AccountStatus follows the Ether keys under the skill heading. Its value has no Ether
        /// part.
        /// </summary>
        public const string AccountStatus = "Cav_AccountStatus.prefab";


        /// <summary>
        /// TiroFrame stands alone between blank lines, with no heading of its own.
        /// </summary>
        public const string TiroFrame = "Cav_TiroFrame.prefab";

        // 其他功能
        public const string OverallRanking = "Cav_OverallRanking.prefab";

        //初心者禮包
        public const string BeginnerGift = "Cav_BeginnerGift.prefab";

        //聊天列表
        public const string ChatList = "Cav_ChatList.prefab";
        /// <summary>
        /// From here to the end the keys have no headings. Achievement, TutorialBook and the rest
        /// follow the ChatList heading only by position.
        /// </summary>
        public const string Achievement = "Cav_Achievement.prefab";
        public const string TutorialBook = "Cav_TutorialBook.prefab";
        public const string AchieveListInfo = "Cav_AchieveListInfo.prefab";
        public const string CharacterFullImage = "Cav_CharacterFullImage.prefab";
        public const string SP1 = "Cav_SP1.prefab";
        public const string SP1Exchange = "Cav_SP1Exchange.prefab";
        public const string SkillDemo = "Cav_SkillDemo.prefab";
        /// <summary>
        /// The Societies keys form the largest family. Each screen, popup and rule sheet of that
        /// feature has its own prefab; for example, BossRule and DailyBossRule are two different
        /// files.
        /// </summary>
        public const string SocietiesInit = "Cav_SocietiesInit.prefab";
        public const string SocietiesInfo = "Cav_SocietiesInfo.prefab";
        public const string SocietiesClubInfo = "Cav_SocietiesClubInfo.prefab";
        public const string SocietiesMember = "Cav_SocietiesMember.prefab";
        public const string SocietiesManage = "Cav_SocietiesManage.prefab";
        public const string SocietiesRank = "Cav_SocietiesRank.prefab";
        public const string SocietiesBadge = "Cav_SocietiesBadge.prefab";
        public const string SocietiesAppoint = "Cav_SocietiesAppoint.prefab";
        public const string SocietiesTextEdit = "Cav_SocietiesTextEdit.prefab";
        public const string SocietiesMemberModal = "Cav_SocietiesMemberModal.prefab";
        public const string SocietiesNews = "Cav_SocietiesNews.prefab";
        public const string SocietiesExchange = "Cav_SocietiesExchange.prefab";
        public const string SocietiesDailyBoss = "Cav_SocietiesDailyBoss.prefab";
        public const string SocietiesBossRule = "Cav_SocietiesBossRule.prefab";
        public const string SocietiesDailyBossRule = "Cav_SocietiesDailyBossRule.prefab";
        public const string SocietiesTrainInfo = "Cav_SocietiesTrainInfo.prefab";
        public const string SocietiesTip = "Cav_SocietiesTip.prefab";
        public const string SocietiesRaceGroup = "Cav_SocietiesRaceGroup.prefab";
        public const string SocietiesRaceGroupRule = "Cav_SocietiesRaceGroupRule.prefab";
        public const string SocietiesRaceGroupRound = "Cav_SocietiesRaceGroupRound.prefab";
        public const string SocietiesRaceGroupSeason = "Cav_SocietiesRaceGroupSeason.prefab";
        public const string SocietiesRaceGroupPrize = "Cav_SocietiesRaceGroupPrize.prefab";
        public const string SocietiesRaceGroupTrackDetail = "Cav_SocietiesRaceGroupTrackDetail.prefab";
        public const string SocietiesWeekPrize = "Cav_SocietiesWeekPrize.prefab";
        /// <summary>
        /// MonthlySign sits among the Societies keys, but its value has no Societies part.
        /// </summary>
        public const string MonthlySign = "Cav_MonthlySign.prefab";
        public const string SocietiesRewardPreview = "Cav_SocietiesRewardPreview.prefab";
        public const string SocietiesBossChallenge = "Cav_SocietiesBossChallenge.prefab";
        public const string SocietiesWeekBoss = "Cav_SocietiesWeekBoss.prefab";
        public const string SocietiesReview = "Cav_SocietiesReview.prefab";
        public const string SocietiesBuild = "Cav_SocietiesBuild.prefab";
        public const string SocietiesPlan = "Cav_SocietiesPlan.prefab";
        public const string SocietiesShop = "Cav_SocietiesShop.prefab";
        public const string SocietiesMilestone = "Cav_SocietiesMilestone.prefab";
        public const string SocietiesWeekBossRank = "Cav_SocietiesWeekBossRank.prefab";
        public const string SocietiesDispatch = "Cav_SocietiesDispatch.prefab";
        /// <summary>
        /// This is the last key of the list. A new key can go anywhere in the class, since const
        /// fields have no order that matters at runtime.
        /// </summary>
        public const string SocietiesLevel = "Cav_SocietiesLevel.prefab";
    }
}
