/*
 * Declares a lobby-scope service locator on ServiceLocatorBase, whose overrides only fix its
 * singleton name and target scene and otherwise forward to the base lifecycle. It also declares
 * LobbyS2CEvent, a table of string constants each written as prefix|action, with the prefix
 * grouping related operations such as friend, mail or club.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using Utility.Localization;
using Utility.ServiceLocator;

namespace Lobby
{
    public class LobbyServiceLocator : ServiceLocatorBase<LobbyServiceLocator>
    {
        /// <summary>
        /// A fixed literal, so renaming the class leaves this name unchanged.
        /// </summary>
        protected override string GetSingletonName()
        {
            return "LobbyServiceLocator";
        }

        /// <summary>
        /// Besides returning true, this assigns SceneName on every call, so the target scene is
        /// BaseService whenever it runs.
        /// </summary>
        protected override bool IsMoveToTargetScene()
        {
            SceneName = "BaseService";
            return true;
        }

        /// <summary>
        /// Each lifecycle override only forwards to the base, so behavior matches
        /// ServiceLocatorBase until code is added beside these calls.
        /// </summary>
        protected override void OnAwake()
        {
            base.OnAwake();
        }

        protected override void OnStart()
        {
            base.OnStart();
        }

        protected override void OnUpdate()
        {
            base.OnUpdate();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

        }
    }

    /// <summary>
    /// Because these are const, their values are compiled into every place that uses them, so a
    /// changed value needs those callers rebuilt; they can also serve as switch case labels. The
    /// class holds nothing else and has no instance state.
    /// </summary>
    public class LobbyS2CEvent
    {
        /// <summary>
        /// Character and skill lists open the table; the remark values split Get and Set by target,
        /// user or character, under one remark prefix.
        /// </summary>
        public const string CharacterList = "character|list";
        public const string SkillList = "skill|list";
        public const string RemarkUserGet = "remark|userget";
        public const string RemarkUserSet = "remark|userset";
        public const string RemarkCharacterGet = "remark|characterget";
        public const string RemarkCharacterSet = "remark|characterset";
        public const string SpecList = "spec|list";
        public const string BackpackList = "backpack|list";
        /// <summary>
        /// The pool-type action keeps camelCase, cardPoolType, so any case-sensitive comparison
        /// needs it spelled exactly.
        /// </summary>
        public const string DrawCardPoolType = "draw|cardPoolType";
        public const string DrawCard = "draw|card";
        /// <summary>
        /// Friend actions mix casing, applyCancel beside plain list and add, so copy a value rather
        /// than rebuilding it by pattern; messagelist and infoUpdate further down use this prefix
        /// too.
        /// </summary>
        public const string FriendList = "friend|list";
        public const string FriendAdd = "friend|add";
        public const string FriendDelete = "friend|delete";
        public const string FriendConfirmed = "friend|confirmed";
        public const string FriendApplyCancel = "friend|applyCancel";
        public const string FriendDetail = "friend|detail";
        /// <summary>
        /// Invite values share one prefix across info, bind, redeem and notify.
        /// </summary>
        public const string InviteInfo = "invite|info";
        public const string InviteBind = "invite|bind";
        public const string InviteRedeem = "invite|redeem";
        public const string InviteNotify = "invite|notify";
        /// <summary>
        /// The daily and newbie lists each pair with a reward action ending in lowercase Rewardget;
        /// the collect pair further down follows the same pattern.
        /// </summary>
        public const string MissionList = "mission|list";
        public const string MissionComplete = "mission|complete";
        public const string MissionDailyList = "mission|dailyList";
        public const string MissionDailyRewardGet = "mission|dailyRewardget";
        public const string MissionNewbieList = "mission|newbieList";
        public const string MissionNewbieRewardGet = "mission|newbieRewardget";
        public const string RankingList = "ranking|list";
        public const string AchievementList = "achievement|list";
        /// <summary>
        /// This ends in capital awardGet, while MailAwardGet below uses lowercase awardget, so no
        /// single casing rule covers both.
        /// </summary>
        public const string AchievementAwardGet = "achievement|awardGet";
        /// <summary>
        /// Mail list, read, award and delete; the record and record-detail values further down also
        /// use the mail prefix, with getrecord actions.
        /// </summary>
        public const string MailList = "mail|list";
        public const string MailRead = "mail|read";
        public const string MailAwardGet = "mail|awardget";
        public const string MailDelete = "mail|delete";
        /// <summary>
        /// Chat send, receive and history; the club and table-club chat sends further down use
        /// their own prefixes instead.
        /// </summary>
        public const string ChatSend = "chat|send";
        public const string ChatReceive = "chat|receive";
        public const string ChatHistory = "chat|history";
        public const string FriendMessageList = "friend|messagelist";
        public const string SystemReceive = "system|receive";
        /// <summary>
        /// Each of these has a single action under its prefix except signin, which has signed and
        /// record.
        /// </summary>
        public const string AnnouncementList = "announcement|list";
        public const string SerialRedeem = "serial|redeem";
        public const string SigninSigned = "signin|signed";
        public const string SigninRecord = "signin|record";
        public const string CardGameList = "cardgame|list";
        public const string ActivityList = "activity|list";
        /// <summary>
        /// The two exchange actions differ only after the word exchange, so a prefix match on
        /// activity|exchange hits both.
        /// </summary>
        public const string ActivityExchangelist = "activity|exchangelist";
        public const string ActivityExchangeget = "activity|exchangeget";
        /// <summary>
        /// Blacklist list, add and delete reuse the friend action words under a separate prefix, so
        /// the two sets stay distinct keys.
        /// </summary>
        public const string BlacklistList = "blacklist|list";
        public const string BlacklistAdd = "blacklist|add";
        public const string BlacklistDelete = "blacklist|delete";
        /// <summary>
        /// Both contain normalMatch in the action but differ in prefix, user for the cancel and
        /// room for the other.
        /// </summary>
        public const string UserNormalMatchCancel = "user|normalMatchCancel";
        public const string RoomNormalMatch = "room|normalMatch";
        public const string UserProfile = "user|profile";
        /// <summary>
        /// DailyBonus and DailyRewardGet use the daily prefix; MissionDailyRewardGet above is a
        /// different key under mission.
        /// </summary>
        public const string DailyBonus = "daily|bonus";
        public const string DailyRewardGet = "daily|rewardget";
        public const string FightMatch = "fight|match";
        /// <summary>
        /// The two receipt actions differ only in their suffix, and the purchase-permission value
        /// shares the same cashflow prefix.
        /// </summary>
        public const string CashflowProductlist = "cashflow|productlist";
        public const string CashflowReceiptApple = "cashflow|receiptapple";
        public const string CashflowReceiptGoogle = "cashflow|receiptgoogle";
        public const string CashflowPurchasepermission = "cashflow|purchasepermission";
        public const string EmojiList = "emoji|list";
        public const string SkinList = "skin|list";
        /// <summary>
        /// The set actions here each use their own prefix, so skin|set, victoryPose|set and
        /// title|set are distinct despite the shared action.
        /// </summary>
        public const string SkinSet = "skin|set";
        public const string VictoryPoseSet = "victoryPose|set";
        public const string MatchEffectSet = "matchEffect|set";
        public const string TitleSet = "title|set";
        public const string CardList = "card|list";
        public const string CardSet = "card|set";
        /// <summary>
        /// This and AccountUpLvPrizeRedeem further down share the accountuplv prefix but are not
        /// adjacent.
        /// </summary>
        public const string AccountUpLvPrizeList = "accountuplv|prizelist";
        public const string RoomObs = "room|obs";
        /// <summary>
        /// More gachapooluser exchange and info-update values appear further down.
        /// </summary>
        public const string GachaPoolUserInformation = "gachapooluser|information";
        public const string GachaPoolUserSpin = "gachapooluser|spin";
        public const string GachaPoolUserQuit = "gachapooluser|quit";
        public const string GachaPoolUserRecord = "gachapooluser|record";
        public const string AccountUpLvPrizeRedeem = "accountuplv|prizeredeem";
        /// <summary>
        /// The three battle review values share one prefix; the group variant's action is
        /// scoregroup.
        /// </summary>
        public const string BattleReviewScore = "battlereview|score";
        public const string BattleReviewScorGroup = "battlereview|scoregroup";
        public const string BattleReviewDetail = "battlereview|detail";
        /// <summary>
        /// Here expItemUse is the prefix and character the action, the reverse of the
        /// object-then-action order elsewhere, so searching the character prefix will not find it.
        /// </summary>
        public const string CharacterExpItemUse = "expItemUse|character";
        public const string CollectList = "collect|list";
        public const string IconList = "icon|list";
        /// <summary>
        /// Self-prefixed values cover icon, character, nickname, lock, prizetype and version, with
        /// SelfInfo further down; AccountExp between them uses the account prefix.
        /// </summary>
        public const string SelfIcon = "self|icon";
        public const string SelfCharacter = "self|character";
        public const string SelfNickName = "self|nickname";
        public const string AccountExp = "account|exp";
        public const string SelfLock = "self|lock";
        public const string SelfPrizeType = "self|prizetype";
        public const string SelfVersion = "self|version";
        public const string ResultStatistics = "result|statistics";
        /// <summary>
        /// This one sits under the result prefix with a camelCase action, though its constant name
        /// does not start with Result.
        /// </summary>
        public const string ScoreRankStatistics = "result|scoreRankStatistics";
        public const string AcademyInfo = "academy|info";
        public const string AcademyVisibility = "academy|visibility";
        /// <summary>
        /// This uses the shorter gachapool prefix, unlike the gachapooluser values around it.
        /// </summary>
        public const string GachaPoolTableFinish = "gachapool|tablefinish";
        public const string GachapooluserExchangeopen = "gachapooluser|exchangeopen";
        public const string GachapooluserExchangelist = "gachapooluser|exchangelist";
        public const string GachapooluserExchangeuse = "gachapooluser|exchangeuse";
        public const string GachapooluserExchangeclose = "gachapooluser|exchangeclose";
        public const string GachapooluserInfoupdate = "gachapooluser|infoupdate";
        /// <summary>
        /// SkillUplv shares the skill prefix with SkillList near the top.
        /// </summary>
        public const string SkillUplv = "skill|uplv";
        public const string PrizesUpdate = "prizes|update";
        public const string MailRecord = "mail|getrecord";
        public const string MailRecordDetail = "mail|getrecorddetail";
        /// <summary>
        /// Some action parts differ from the constant's word, BindFacebook maps to fb and
        /// BindGoogle to gmail, so match by the string value.
        /// </summary>
        public const string BindApple = "binding|apple";
        public const string BindEmail = "binding|email";
        public const string BindEmailVerify = "binding|emailverify";
        public const string BindEmailPassword = "binding|emailpassword";
        public const string BindFacebook = "binding|fb";
        public const string BindGoogle = "binding|gmail";
        public const string BindDiscord = "binding|discord";
        public const string BindList = "binding|list";
        /// <summary>
        /// Store-user values; StoreTablefinish closes the run with the plain store prefix instead.
        /// </summary>
        public const string StoreUsernformation = "storeuser|information";
        public const string StoreUserQuit = "storeuser|quit";
        public const string StoreuserCardredeem = "storeuser|cardredeem";
        public const string StoreuserSelect = "storeuser|select";
        public const string StoreuserCheckout = "storeuser|checkout";
        public const string StoreTablefinish = "store|tablefinish";
        public const string UserReady = "user|ready";
        public const string TableInit = "table|init";
        public const string SkinBuy = "skin|buy";
        /// <summary>
        /// pendingList and pendingCheckout are camelCase while purchaselist and purchaseselect are
        /// lowercase, all under the store prefix.
        /// </summary>
        public const string StorePurchaselist = "store|purchaselist";
        public const string StorePurchaseselect = "store|purchaseselect";
        public const string StorePurchase = "store|purchase";
        public const string StorePendingList = "store|pendingList";
        public const string StorePendingCheckout = "store|pendingCheckout";
        /// <summary>
        /// The fighting record values further down share this prefix.
        /// </summary>
        public const string FightingDailyList = "fighting|dailyList";
        public const string PassTicketInfo = "passticket|info";
        public const string PassTicketRedeem = "passticket|redeem";
        public const string PassTicketBuyExp = "passticket|buyexp";
        /// <summary>
        /// Season activity actions here are all lowercase, including the minigame group; relay and
        /// team-vs values further down use the same prefix.
        /// </summary>
        public const string SeasonActivityInfo = "seasonactivity|info";
        public const string SeasonActivityMissionList = "seasonactivity|missionlist";
        public const string SeasonActivityMilestoneInfo = "seasonactivity|milestoneinfo";
        public const string SeasonActivityMinigameStart = "seasonactivity|minigamestart";
        public const string SeasonActivityMinigameFinish = "seasonactivity|minigamefinish";
        public const string SeasonActivityMinigameList = "seasonactivity|minigamelist";
        public const string SeasonActivityMinigameRewardGet = "seasonactivity|minigamerewardget";
        public const string SeasonActivityMissionRewardGet = "seasonactivity|missionrewardget";
        public const string SeasonActivityStoryList = "seasonactivity|storylist";
        public const string SeasonActivityStoryRead = "seasonactivity|storyread";
        public const string KickCustomer = "kick|customer";
        public const string SelfInfo = "self|info";
        public const string RoomReconnect = "room|reconnect";
        /// <summary>
        /// The value ends in recordList2 while the constant name has no trailing 2, so the two
        /// differ here.
        /// </summary>
        public const string FightingRecordList = "fighting|recordList2";
        public const string FightingRecordRead = "fighting|recordRead";
        /// <summary>
        /// Chapter values use camelCase actions: characterDone, characterList, mainList, mainDone.
        /// </summary>
        public const string ChapterCharacterDone = "chapter|characterDone";
        public const string ChapterCharacterList = "chapter|characterList";
        public const string ChapterMainList = "chapter|mainList";
        public const string ChapterMainDone = "chapter|mainDone";
        /// <summary>
        /// groupRank is a camelCase prefix, as are characterRank and storeNewbie below;
        /// case-sensitive matching needs that exact form.
        /// </summary>
        public const string GroupRankSortList = "groupRank|sortList";
        public const string GroupRankPrizeList = "groupRank|prizeList";
        public const string GroupRankPrizeGet = "groupRank|prizeGet";
        /// <summary>
        /// Skill ether exchange values, separate from the skill prefix above.
        /// </summary>
        public const string SkilletherExchangelist = "skillether|exchangelist";
        public const string SkilletherSkillfragment = "skillether|skillfragment";
        public const string SkilletherExchangeskill = "skillether|exchangeskill";
        public const string FriendInfoUpdate = "friend|infoUpdate";
        public const string CharacterRankSortList = "characterRank|sortList";
        public const string StoreNewbieGiftList = "storeNewbie|giftList";
        public const string StoreNewbieGiftBuy = "storeNewbie|giftBuy";
        public const string MissionCollectList = "mission|collectList";
        public const string MissionCollectRewardget = "mission|collectRewardget";
        public const string SeasonactivityRelayinfo = "seasonactivity|relayinfo";
        public const string SeasonactivityTeamvsinfo = "seasonactivity|teamvsinfo";
        public const string SeasonactivityTeamvsjoin = "seasonactivity|teamvsjoin";
        /// <summary>
        /// The clubgroup prefix is distinct from club, so clubgroup|applylist and club|applylist
        /// further down are different keys.
        /// </summary>
        public const string ClubGroupRecommendList = "clubgroup|recommendlist";
        public const string ClubGroupSearch = "clubgroup|search";
        public const string ClubGroupDetail = "clubgroup|detail";
        public const string ClubGroupCreate = "clubgroup|create";
        public const string ClubGroupApply = "clubgroup|apply";
        public const string ClubGroupQuickJoin = "clubgroup|quickjoin";
        public const string ClubGroupApplyList = "clubgroup|applylist";
        public const string ClubGroupApplyCancel = "clubgroup|applycancel";
        public const string ClubGroupInviteList = "clubgroup|invitelist";
        public const string ClubGroupInviteReply = "clubgroup|invitereply";
        public const string ClubGroupInviteNotify = "clubgroup|invitenotify";
        /// <summary>
        /// ClubQuit and ClubLeave further down are separate values, quit and leave, under the same
        /// club prefix.
        /// </summary>
        public const string ClubQuit = "club|quit";
        /// <summary>
        /// Table-club values repeat actions that also exist under club (applyreview, appoint, kick,
        /// chatsend and reportshare), differing only in prefix.
        /// </summary>
        public const string TableClubNotify = "tableclub|notify";
        public const string TableClubApplyReview = "tableclub|applyreview";
        public const string TableClubAppoint = "tableclub|appoint";
        public const string TableClubKick = "tableclub|kick";
        public const string ClubInfo = "club|info";
        public const string ClubMemberList = "club|memberlist";
        public const string ClubRankList = "club|ranklist";
        public const string ClubLevelInfo = "club|levelinfo";
        public const string ClubRecruitSet = "club|recruitset";
        public const string ClubDisband = "club|disband";
        public const string ClubBadgeSet = "club|badgeset";
        public const string ClubAppoint = "club|appoint";
        public const string ClubKick = "club|kick";
        public const string ClubTextSet = "club|textset";
        public const string ClubLeave = "club|leave";
        public const string ClubChatSend = "club|chatsend";
        public const string ClubChatHistory = "club|chathistory";
        public const string TableClubChatSend = "tableclub|chatsend";
        public const string ClubReportList = "club|reportlist";
        public const string ClubReportShare = "club|reportshare";
        public const string TableClubReportShare = "tableclub|reportshare";
        /// <summary>
        /// Club exchange list, skill pool, create, take and cancel; the slot level-up value sits
        /// after the boss values below.
        /// </summary>
        public const string ClubExchangeList = "club|exchangelist";
        public const string ClubExchangeSkillPool = "club|exchangeskillpool";
        public const string ClubExchangeCreate = "club|exchangecreate";
        public const string ClubExchangeTake = "club|exchangetake";
        public const string ClubExchangeCancel = "club|exchangecancel";
        public const string ClubApplyList = "club|applylist";
        public const string ClubApplyReview = "club|applyreview";
        public const string ClubInviteSearch = "club|invitesearch";
        public const string ClubInvite = "club|invite";
        public const string ClubLogList = "club|loglist";
        /// <summary>
        /// Boss actions run words together without separators, weekbossclubrankprizegetrecord for
        /// example, so only the pipe splits prefix from action.
        /// </summary>
        public const string ClubDailyBossInfo = "club|dailybossinfo";
        public const string ClubWeekBossInfo = "club|weekbossinfo";
        public const string ClubWeekBossStart = "club|weekbossstart";
        public const string ClubWeekBossPersonalRank = "club|weekbosspersonalrank";
        public const string ClubWeekBossClubRank = "club|weekbossclubrank";
        public const string ClubWeekBossPrizeGet = "club|weekbossprizeget";
        public const string ClubWeekBossClubRankPrizeGet = "club|weekbossclubrankprizeget";
        public const string ClubWeekBossPrizeGetRecord = "club|weekbossprizegetrecord";
        public const string ClubWeekBossClubRankPrizeGetRecord = "club|weekbossclubrankprizegetrecord";
        public const string ClubExchangeSlotUpLv = "club|exchangeslotuplv";
        /// <summary>
        /// Plan list, buy, level-up, prize record, activation and prize get, with an evaluation
        /// prize record placed among them.
        /// </summary>
        public const string ClubPlanList = "club|planlist";
        public const string ClubPlanBuy = "club|planbuy";
        public const string ClubPlanUpLv = "club|planuplv";
        public const string ClubPlanPrizeGetRecord = "club|planprizegetrecord";
        public const string ClubPlanActivation = "club|planactivation";
        public const string ClubEvaluationPrizeGetRecord = "club|evaluationprizegetrecord";
        public const string ClubPlanPrizeGet = "club|planprizeget";
        /// <summary>
        /// ClubRaceGroupEntryInfo at the end of the table also belongs to this race-group set.
        /// </summary>
        public const string ClubRaceGroupInfo = "club|racegroupinfo";
        public const string ClubRaceGroupSignup = "club|racegroupsignup";
        public const string ClubRaceGroupAutoSignup = "club|racegroupautosignup";
        public const string ClubRaceGroupMemberList = "club|racegroupmemberlist";
        public const string ClubRaceGroupRoundResult = "club|racegrouproundresult";
        public const string ClubRaceGroupSeasonRank = "club|racegroupseasonrank";
        public const string ClubRaceGroupPrizeInfo = "club|racegroupprizeinfo";
        public const string ClubRaceGroupPrizeGetRecord = "club|racegroupprizegetrecord";
        public const string ClubRaceGroupPrizeGet = "club|racegroupprizeget";
        /// <summary>
        /// Review and evaluation info; the evaluation rank and prize get sit here, and its prize
        /// record sits above among the plan values.
        /// </summary>
        public const string ClubReviewInfo = "club|reviewinfo";
        public const string ClubEvaluationInfo = "club|evaluationinfo";
        public const string ClubEvaluationRank = "club|evaluationrank";
        public const string ClubEvaluationPrizeGet = "club|evaluationprizeget";
        /// <summary>
        /// Dispatch info, start, claim and recommend, followed by the club shop list and buy.
        /// </summary>
        public const string ClubDispatchInfo = "club|dispatchinfo";
        public const string ClubDispatchStart = "club|dispatchstart";
        public const string ClubDispatchClaim = "club|dispatchclaim";
        public const string ClubDispatchRecommend = "club|dispatchrecommend";
        public const string ClubShopList = "club|shoplist";
        public const string ClubShopBuy = "club|shopbuy";
        /// <summary>
        /// These two use the room prefix with short mixed-case actions, cDB and cWB, unlike the
        /// lowercase club boss values above.
        /// </summary>
        public const string RoomClubDayBoss = "room|cDB";
        public const string RoomClubWeekBoss = "room|cWB";
        /// <summary>
        /// Placed apart from the other race-group values but built the same way under the club
        /// prefix.
        /// </summary>
        public const string ClubRaceGroupEntryInfo = "club|racegroupentryinfo";
    }
}
