/*
 * Routes incoming server packets to per-route handlers: Initialize fills a string-keyed table and
 * subscribes to PacketHandlerEvent, each event's TM string picks a handler whose Process gets the
 * JSON payload, and OnDestroyEvent unsubscribes. Lookup is an exact match on the whole key, so the
 * 'category|action' form is only a naming habit and the part before the bar is never split out. A
 * handler that throws is logged and answered with an OK message box, and the packet is not
 * retried. One handler instance per key is built at registration and reused for every packet of
 * that route, so any state a handler keeps carries over between packets.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Lobby;
using QUAMEDOR;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Event;
using Utility.Singleton;

namespace Lobby
{
  public class LobbyPacketHandler : IGameService,
                                    IInitializable,
                                    IDestroyable,
                                    IEventListener<PacketHandlerEvent>
  {
    /// <summary>
    /// Keyed by the full route string with the default case-sensitive comparer, so 'mail|awardget'
    /// and 'mail|awardGet' would be different routes.
    /// </summary>
    private readonly Dictionary<string, IPacketHandler> handlers = new ();

    /// <summary>
    /// Handlers are registered before subscribing, so the first event that is delivered already
    /// finds the full table.
    /// </summary>
    public void Initialize(InitializeArgs args)
    {
      RegisterHandlers();
      EventMGR.Subscribe(this);
    }

    /// <summary>
    /// Uses the indexer rather than Add, so registering a key that already exists replaces the
    /// earlier handler instead of throwing; the last registration for a key wins.
    /// </summary>
    public void Register(string key, IPacketHandler handler)
    {
      handlers[key] = handler;
    }

    public void Handle(string target, JObject data)
    {
      // An unknown target is dropped silently. Exceptions from Process are caught here and passed
      // to the error routine.
      if (handlers.TryGetValue(target, out var packetHandler))
      {
        // Only Process sits inside the try; if it throws, whatever that handler changed before
        // failing stays as it is.
        try
        {
          packetHandler.Process(data);
        }
        catch (System.Exception ex)
        {
          Debug.LogException(ex);
          // The popup is fire-and-forget: Handle returns at once, and later packets can be
          // dispatched while the box is still open.
          HandlePacketErrorAsync(target, data, ex).Forget();
        }
      }
    }

    /// <summary>
    /// Counterpart of the subscription in Initialize; after this, events no longer reach Handle,
    /// but the handler table is kept.
    /// </summary>
    public void OnDestroyEvent()
    {
      EventMGR.UnSubscribe(this);
    }

    /// <summary>
    /// Maps each route string to its handler. The group comments are only labels: lookup uses the
    /// exact string, so some groups hold keys with other prefixes, and a route left out here is
    /// ignored by Handle.
    /// </summary>
    private void RegisterHandlers()
    {
      // User
      Register("user|ready", new UserReadyComment());

      // Self
      Register("self|icon", new SelfIconComment());
      Register("self|character", new SelfCharacterComment());

      // Collect
      Register("collect|list", new CollectListComment());

      // Prizes
      Register("prizes|update", new PrizesUpdateComment());

      // Friend
      Register("friend|list", new FriendListComment());
      Register("friend|infoUpdate", new FriendInfoUpdateComment());
      Register("friend|add", new FriendAddComment());
      Register("friend|delete", new FriendDeleteComment());
      Register("friend|confirmed", new FriendConfirmedComment());
      Register("friend|applyCancel", new FriendApplyCancelComment());
      Register("friend|detail", new FriendDetailComment());

      // Invite
      Register("invite|info", new InviteInfoComment());
      Register("invite|bind", new InviteBindComment());
      Register("invite|redeem", new InviteRedeemComment());
      Register("invite|notify", new InviteNotifyComment());

      // Mission
      Register("mission|newbieList", new MissionNewbieListComment());
      Register("mission|newbieRewardget", new MissionNewbieRewardGetComment());

      // Ranking
      Register("ranking|list", new RankingListComment());

      // Achievement
      Register("achievement|list", new AchievementListComment());
      Register("achievement|awardGet", new AchievementAwardGetComment());

      // Mail
      Register("mail|list", new MailListComment());
      Register("mail|read", new MailReadComment());
      Register("mail|awardget", new MailAwardGetComment());
      Register("mail|delete", new MailDeleteComment());

      // Announcement
      Register("announcement|list", new AnnouncementListComment());

      // Serial
      Register("serial|redeem", new SerialRedeemComment());

      // Signin
      Register("signin|signed", new SigninSignedComment());
      Register("signin|record", new SigninRecordComment());

      // Activity
      Register("activity|list", new ActivityListComment());
      Register("activity|exchangelist", new ActivityExchangelistComment());
      Register("activity|exchangeget", new ActivityExchangegetComment());

      // Blacklist
      Register("blacklist|list", new BlacklistComment());
      Register("blacklist|add", new BlacklistAddComment());
      Register("blacklist|delete", new BlacklistDeleteComment());

      // UserProfile
      Register("user|profile", new UserProfileComment());

      // CardGame
      Register("cardgame|list", new CardGameListComment());

      // AccountUpLv
      Register("accountuplv|prizelist", new AccountUpLvPrizeListComment());

      // Skin
      Register("skin|list", new SkinListComment());
      Register("skin|set", new SkinSetComment());
      // Pose, match effect and title setters sit in the skin group but have their own route
      // prefixes; each is a separate key.
      Register("victoryPose|set", new VictoryPoseSetComment());
      Register("matchEffect|set", new MatchEffectSetComment());
      Register("title|set", new TitleSetComment());

      // Card
      Register("card|list", new CardListComment());
      Register("card|set", new CardSetComment());

      // OBS
      Register("room|obs", new GachaRoomObsComment());

      // GachaMachine
      Register("gachapooluser|information", new GachaInformationComment());
      Register("gachapooluser|spin", new GachaUserSpinComment());
      Register("guide|gachaspin", new GuideGachaspinComment());
      Register("gachapooluser|quit", new GachaUserQuitComment());
      Register("gachapooluser|record", new GachaUserRecordComment());

      // Pairs with 'accountuplv|prizelist' above; where a key sits in this list has no effect on
      // dispatch.
      Register("accountuplv|prizeredeem", new AccountUpLvPrizeRedeemComment());

      //EndGameReview
      Register("battlereview|score", new BattleReviewScoreComment());
      Register("battlereview|scoregroup", new BattleReviewScoreGroupComment());
      Register("battlereview|detail", new BattleReviewDetailComment());

      //ExpUse
      Register("expItemUse|character", new CharacterExpItemUseComment());

      //Icon
      Register("icon|list", new IconListComment());

      //Self
      Register("self|nickname", new SelfNickNameComment());

      Register("account|exp", new AccountExperienceComment());
      Register("self|lock", new SelfLockComment());
      Register("self|version", new SelfVersionComment());

      //Result
      Register("result|statistics", new ResultStatisticsComment());
      Register("result|scoreRankStatistics", new ScoreRankStatisticsComment());

      // Academy
      Register("academy|info", new AcademyInfoComment());
      Register("academy|visibility", new AcademyVisibilityComment());

      //Gacha
      Register("gachapool|tablefinish", new GachaPoolTableFinishComment());
      Register("gachapooluser|exchangeopen", new GachapooluserExchangeopenComment());
      Register("gachapooluser|exchangelist", new GachapooluserExchangelistComment());
      Register("gachapooluser|exchangeuse", new GachapooluserExchangeuseComment());
      Register("gachapooluser|exchangeclose", new GachapooluserExchangecloseComment());
      Register("gachapooluser|infoupdate", new GachapooluserInfoupdateComment());

      Register("skill|uplv", new SkillUpLvComment());

      //MailRecord
      Register("mail|getrecord", new MailRecordComment());
      Register("mail|getrecorddetail", new MailRecordDetailComment());

      Register("binding|apple", new BindAppleComment());
      Register("binding|email", new BindEmailComment());
      Register("binding|emailverify", new BindEmailVerifyComment());
      Register("binding|emailpassword", new BindEmailPasswordComment());
      Register("binding|fb", new BindFacebookComment());
      Register("binding|gmail", new BindGmailComment());
      Register("binding|discord", new BindDiscordComment());
      Register("binding|list", new BindListComment());

      // Store routes mix the 'storeuser|' and 'store|' prefixes, and 'skin|buy' is registered with
      // them as a key separate from 'skin|list' and 'skin|set'.
      Register("storeuser|information", new StoreUsernformationComment());
      Register("storeuser|quit", new StoreUserQuitComment());
      Register("storeuser|cardredeem", new StoreuserCaradredeemComment());
      Register("storeuser|checkout", new StoreuserCheckoutComment());
      Register("storeuser|select", new StoreuserSelectComment());
      Register("store|purchaselist", new StorePurchaseListComment());
      Register("store|purchase", new StorePurchaseComment());
      Register("store|purchaseselect", new StorePurchaseSelectComment());
      Register("store|pendingList", new StorePendingListComment());
      Register("store|pendingCheckout", new StorePendingCheckoutComment());
      Register("skin|buy", new SkinBuyComment());

      //FightingDaily
      Register("fighting|dailyList", new FightingDailyListComment());

      //PassTicket
      Register("passticket|info", new PassTicketInfoListComment());
      Register("passticket|redeem", new PassTicketRedeemComment());
      Register("passticket|buyexp", new PassTicketBuyExpComment());

      // SeasonActivity
      Register("seasonactivity|info", new SeasonActivityInfoComment());
      Register("seasonactivity|missionlist", new SeasonActivityMissionListComment());
      Register("seasonactivity|milestoneinfo", new SeasonActivityMilestoneInfoComment());
      Register("seasonactivity|minigamestart", new SeasonActivityMinigameStartComment());
      Register("seasonactivity|minigamefinish", new SeasonActivityMinigameFinishComment());
      Register("seasonactivity|minigamelist", new SeasonActivityMinigameListComment());
      Register("seasonactivity|minigamerewardget", new SeasonActivityMinigameRewardGetComment());
      Register("seasonactivity|missionrewardget", new SeasonActivityMissionRewardGetComment());
      Register("seasonactivity|storylist", new SeasonActivityStoryListComment());
      Register("seasonactivity|storyread", new SeasonActivityStoryReadComment());

      //Prize.Type
      Register("self|prizetype", new SelfPrizeTypeComment());

      //RecordList
      Register("fighting|recordList2", new FightingRecordListComment());
      Register("fighting|recordRead", new FightingRecordReadComment());

      //StoreTableFinish
      Register("store|tablefinish", new StoreTablefinishComment());

      //Chapter
      Register("chapter|characterDone", new ChapterCharacterDoneComment());
      Register("chapter|characterList", new ChapterCharacterListComment());
      Register("chapter|mainList", new ChapterMainListComment());
      Register("chapter|mainDone", new ChapterMainDoneComment());

      //Emoji
      Register("emoji|list", new EmojiListComment());

      //GroupRank
      Register("groupRank|sortList", new GroupRankSortListComment());
      Register("groupRank|prizeList", new GroupRankPrizeListComment());
      Register("groupRank|prizeGet", new GroupRankPrizeGetComment());

      //SkillEther
      Register("skillether|exchangelist", new SkilletherExchangelistComment());
      Register("skillether|skillfragment", new SkilletherSkillfragmentComment());
      Register("skillether|exchangeskill", new SkilletherExchangeskillComment());

      //Ranking
      Register("characterRank|sortList", new CharacterRankSortListComment());

      //StoreNewbie
      Register("storeNewbie|giftList", new StoreNewbieGiftListComment());
      Register("storeNewbie|giftBuy", new StoreNewbieGiftBuyComment());

      //Chat
      Register("chat|send", new ChatSendComment());
      Register("chat|receive", new ChatReceiveComment());
      Register("chat|history", new ChatHistoryComment());
      // 'friend|messagelist' carries the friend prefix but is handled by the chat message-list
      // handler.
      Register("friend|messagelist", new ChatMessageListComment());

      // Societies - ClubGroup
      Register("clubgroup|recommendlist", new ClubGroupRecommendListComment());
      // Club routes use three prefixes, 'clubgroup|', 'club|' and 'tableclub|', each key
      // registered on its own.
      Register("clubgroup|search", new ClubGroupSearchComment());
      Register("clubgroup|detail", new ClubGroupDetailComment());
      Register("clubgroup|create", new ClubGroupCreateComment());
      Register("clubgroup|apply", new ClubGroupApplyComment());
      Register("clubgroup|quickjoin", new ClubGroupQuickJoinComment());
      Register("clubgroup|applylist", new ClubGroupApplyListComment());
      Register("clubgroup|applycancel", new ClubGroupApplyCancelComment());
      Register("clubgroup|invitelist", new ClubGroupInviteListComment());
      Register("clubgroup|invitereply", new ClubGroupInviteReplyComment());
      Register("clubgroup|invitenotify", new ClubGroupInviteNotifyComment());
      Register("club|quit", new ClubQuitComment());
      Register("club|chatsend", new SocietiesChatSendComment());
      Register("club|chathistory", new SocietiesChatHistoryComment());
      // Chat send and report share exist under both 'club|' and 'tableclub|', and each of the two
      // keys maps to a different handler.
      Register("tableclub|chatsend", new SocietiesChatBroadcastComment());
      Register("club|reportlist", new SocietiesReportListComment());
      Register("club|reportshare", new SocietiesReportShareComment());
      Register("tableclub|reportshare", new SocietiesReportBroadcastComment());
      Register("club|exchangelist", new SocietiesExchangeListComment());
      Register("club|exchangeskillpool", new SocietiesExchangeSkillPoolComment());
      Register("club|exchangecreate", new SocietiesExchangeCreateComment());
      Register("club|exchangetake", new SocietiesExchangeTakeComment());
      Register("club|exchangecancel", new SocietiesExchangeCancelComment());
      Register("tableclub|notify", new SocietiesNotifyComment());
      Register("tableclub|applyreview", new SocietiesTableApplyReviewComment());
      Register("tableclub|appoint", new SocietiesTableAppointComment());
      Register("tableclub|kick", new SocietiesTableKickComment());
      Register("club|info", new SocietiesInfoComment());
      Register("club|memberlist", new SocietiesMemberListComment());
      Register("club|ranklist", new SocietiesRankListComment());
      Register("club|levelinfo", new SocietiesLevelInfoComment());
      Register("club|recruitset", new SocietiesRecruitsetComment());
      Register("club|disband", new SocietiesDisbandComment());
      Register("club|badgeset", new SocietiesBadgesetComment());
      Register("club|appoint", new SocietiesAppointComment());
      Register("club|kick", new SocietiesKickComment());
      Register("club|leave", new SocietiesLeaveComment());
      Register("club|textset", new SocietiesTextsetComment());
      // 'club|applylist' is a different key from 'clubgroup|applylist' above, so the two reach
      // different handlers.
      Register("club|applylist", new SocietiesApplyListComment());
      Register("club|applyreview", new SocietiesApplyReviewComment());
      Register("club|invitesearch", new SocietiesInviteSearchComment());
      Register("club|invite", new SocietiesInviteComment());
      Register("club|loglist", new SocietiesLogListComment());
      Register("club|dailybossinfo", new SocietiesDailyBossInfoComment());
      Register("club|weekbossinfo", new SocietiesWeekBossInfoComment());
      Register("club|weekbossstart", new SocietiesWeekBossStartComment());
      Register("club|weekbosspersonalrank", new SocietiesWeekBossPersonalRankComment());
      Register("club|weekbossclubrank", new SocietiesWeekBossClubRankComment());
      Register("club|weekbossclubrankprizeget", new SocietiesWeekBossRankPrizeGetComment());
      Register("club|weekbossprizeget", new SocietiesWeekBossPrizeGetComment());
      Register("club|weekbossprizegetrecord", new SocietiesMilestonePrizeRecordComment());
      Register("club|weekbossclubrankprizegetrecord", new SocietiesRankPrizeRecordComment());
      Register("club|exchangeslotuplv", new SocietiesExchangeSlotUpLvComment());
      Register("club|planlist", new SocietiesPlanListComment());
      Register("club|planbuy", new SocietiesPlanBuyComment());
      Register("club|planuplv", new SocietiesPlanUpLvComment());
      Register("club|planprizegetrecord", new SocietiesPlanPrizeRecordComment());
      Register("club|planactivation", new SocietiesPlanRecordComment());
      Register("club|evaluationprizegetrecord", new SocietiesEvaluationPrizeRecordComment());
      Register("club|planprizeget", new SocietiesPlanPrizeGetComment());
      Register("club|racegroupinfo", new SocietiesRaceGroupInfoComment());
      Register("club|racegroupsignup", new SocietiesRaceGroupSignupComment());
      Register("club|racegroupautosignup", new SocietiesRaceGroupAutoSignupComment());
      Register("club|racegroupmemberlist", new SocietiesRaceGroupMemberListComment());
      Register("club|racegrouproundresult", new SocietiesRaceGroupRoundResultComment());
      Register("club|racegroupseasonrank", new SocietiesRaceGroupSeasonRankComment());
      Register("club|racegroupprizeinfo", new SocietiesRaceGroupPrizeInfoComment());
      Register("club|racegroupprizegetrecord", new SocietiesRaceGroupPrizeGetRecordComment());
      Register("club|racegroupprizeget", new SocietiesRaceGroupPrizeGetComment());
      Register("club|reviewinfo", new SocietiesReviewComment());
      Register("club|evaluationinfo", new SocietiesEvaluationComment());
      Register("club|evaluationrank", new SocietiesEvaluationRankComment());
      Register("club|evaluationprizeget", new SocietiesEvaluationPrizeGetComment());
      Register("club|dispatchinfo", new SocietiesDispatchInfoComment());
      Register("club|dispatchstart", new SocietiesDispatchStartComment());
      Register("club|dispatchclaim", new SocietiesDispatchClaimComment());
      Register("club|dispatchrecommend", new SocietiesDispatchRecommendComment());
      Register("club|shoplist", new SocietiesShopListComment());
      Register("club|shopbuy", new SocietiesShopBuyComment());
      // 'room|cDB' is the only room route in the club group and goes to the day-boss room handler.
      Register("room|cDB", new SocietiesDayBossRoomComment());

      // System
      Register("system|receive", new SystemReceiveComment());

      // CollectExchange
      Register("mission|collectList", new MissionCollectListComment());
      Register("mission|collectRewardget", new MissionCollectRewardgetComment());
      // These seasonactivity keys sit under the CollectExchange label; only the key string decides
      // dispatch.
      Register("seasonactivity|relayinfo", new SeasonactivityRelayinfoComment());
      Register("seasonactivity|teamvsinfo", new SeasonactivityTeamvsinfoComment());
      Register("seasonactivity|teamvsjoin", new SeasonactivityTeamvsjoinComment());
    }

    /// <summary>
    /// Reports a handler failure to the player: it ends the waiting state, then shows an OK box
    /// with a fixed prefix followed by the packet JSON; eventType and ex appear only in the log if
    /// this routine itself fails.
    /// </summary>
    private async UniTaskVoid HandlePacketErrorAsync(string eventType, JObject data, System.Exception ex)
    {
      try
      {
        WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
        // Interpolating the JObject calls its ToString, so the whole payload appears in the
        // message as indented JSON.
        string errMessage = $"狀況外:{data}";
        await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>()
          .ShowOKWindowResult("", errMessage);
      }
      catch (System.Exception innerEx)
      {
        // Catching here keeps a failure of the message box from escaping a UniTaskVoid, which has
        // no caller to observe it; the log carries both the original and the new exception.
        Debug.LogError($"[LobbyPacketHandler] HandlePacketErrorAsync 失敗 eventType={eventType} originalEx={ex} innerEx={innerEx}");
      }
    }

    /// <summary>
    /// Entry point from the event system: TM is the route key and Data is the payload.
    /// </summary>
    public void OnEventTrigger(PacketHandlerEvent events)
    {
      Handle(events.TM, events.Data);
    }
  }
}
