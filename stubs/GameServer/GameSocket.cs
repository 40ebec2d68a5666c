// Part of the game server stand-in (stubs/GameServer; the real server is not rebuilt).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace GameServer
{
    /// <summary>
    /// The WebSocket at /ws?token=…: one JSON text frame a packet. From the client {"t","m","s"?,…}; to the
    /// client flat {"t","m","e","ErrString","s",…}. A request this server knows is answered from the
    /// account's state; any other gets the acknowledgement built from it.
    /// </summary>
    public partial class GameSocket
    {
        private delegate void Handler(GameSocket socket, JsonObject request, JsonObject reply);

        private static readonly Dictionary<string, Handler> Handlers = new Dictionary<string, Handler>
        {
            ["system|time"] = (g, q, r) => r["c"] = Program.NowMs(),
            ["self|info"] = (g, q, r) => g.SelfInfo(r),
            ["system|condition"] = (g, q, r) => g.SystemCondition(r),
            ["friend|list"] = (g, q, r) => g.FriendList(r),
            ["blacklist|list"] = (g, q, r) => r["BlackList"] = new JsonArray(g._account.Blacklist.Select(g.PlayerEntry).ToArray()),
            ["groupRank|prizeList"] = (g, q, r) => g.GroupRankPrizeList(q, r),
            ["remark|userget"] = (g, q, r) => r["Remark"] = g._account.UserRemark,
            ["remark|userset"] = (g, q, r) => g.RemarkUserSet(q, r),
            ["remark|characterget"] = (g, q, r) => g.RemarkCharacterGet(q, r),
            ["remark|characterset"] = (g, q, r) => g.RemarkCharacterSet(q, r),
            ["fighting|recordList2"] = (g, q, r) => r["UnReads"] = new JsonArray(),
            ["mission|newbieList"] = (g, q, r) => g.MissionNewbieList(r),
            ["mission|collectList"] = (g, q, r) => g.MissionCollectList(r),
            ["activity|list"] = (g, q, r) => r["List"] = new JsonArray(),
            ["chapter|mainList"] = (g, q, r) => g.ChapterList(q, r, "ChapterMainKeys", "ChapterMains", "CHAPTER_MAIN_KEY"),
            ["chapter|characterList"] = (g, q, r) => g.ChapterList(q, r, "ChapterCharacterKeys", "ChapterCharacters", "CHAPTER_CHARACTER_KEY"),
            ["cardgame|list"] = (g, q, r) => g.CardGameList(r),
            ["collect|list"] = (g, q, r) => g.CollectList(q, r),
            ["character|list"] = (g, q, r) => g.CharacterList(q, r),
            ["skill|list"] = (g, q, r) => g.SkillList(q, r),
            ["skill|uplv"] = (g, q, r) => g.SkillUpLv(q, r),
            ["skin|list"] = (g, q, r) => r["Skins"] = g.IdList(g._account.Skins, q, "Skins", "SKIN_ID"),
            ["skin|set"] = (g, q, r) => g.SkinSet(q, r),
            ["card|list"] = (g, q, r) => r["Cards"] = g.IdList(g._account.Cards, q, "Cards", "CARD_ID"),
            ["icon|list"] = (g, q, r) => r["Icons"] = g.IdList(g._account.Icons, null, null, null),
            ["emoji|list"] = (g, q, r) => g.EmojiList(r),
            ["passticket|info"] = (g, q, r) => g.PassTicketInfo(r),
            ["self|prizetype"] = (g, q, r) => g.SelfPrizeType(q, r),
            ["binding|list"] = (g, q, r) => g.BindingList(r),
            ["mission|newbieRewardget"] = (g, q, r) => g.MissionNewbieRewardGet(q, r),
            ["fighting|dailyList"] = (g, q, r) => g.FightingDailyList(r),
            ["accountuplv|prizelist"] = (g, q, r) => g.AccountUpLvPrizeList(r),
            ["accountuplv|prizeredeem"] = (g, q, r) => g.AccountUpLvPrizeRedeem(q, r),
            ["mail|list"] = (g, q, r) => r["MailList"] = g.MailEntries(false),
            ["mail|getrecord"] = (g, q, r) => r["MailList"] = g.MailEntries(true),
            ["mail|read"] = (g, q, r) => g.MailsAsked(q).ForEach(m => m.ReadState = true),
            ["mail|awardget"] = (g, q, r) => g.MailAwardGet(q, r),
            ["mail|getrecorddetail"] = (g, q, r) => r["Prizes"] = g.MailPrizes(g._account.Mails.FirstOrDefault(m => m.MailID == Int(q, "MailID")), false),
            ["room|obs"] = (g, q, r) => { if (Int(q, "RoomID") == ClubRoomID) g.ClubRoomObs(q, r); else g.MallRoomObs(r); },
            ["storeuser|select"] = (g, q, r) => g.StoreuserSelect(q, r),
            ["storeuser|checkout"] = (g, q, r) => g.StoreuserCheckout(q, r),
            ["gachapooluser|spin"] = (g, q, r) => g.GachaSpin(q, r),
            ["gachapooluser|record"] = (g, q, r) => g.GachaRecord(r),
            ["academy|info"] = (g, q, r) => g.AcademyInfo(q, r),
            ["academy|visibility"] = (g, q, r) => g.AcademyVisibility(q, r),
            ["self|icon"] = (g, q, r) => g.SelfIcon(q, r),
            ["self|nickname"] = (g, q, r) => g.SelfNickname(q, r),
            // The normal match and its battle (Battle.cs).
            ["room|normalMatch"] = (g, q, r) => g.RoomNormalMatch(q, r),
            ["user|normalMatchCancel"] = (g, q, r) => g.UserNormalMatchCancel(r),
            ["user|ready"] = (g, q, r) => g.UserReady(q, r),
            ["user|readyfight"] = (g, q, r) => g.UserReadyFight(r),
            ["user|selectCard"] = (g, q, r) => g.UserPlay(q, r, "selectCard"),
            ["user|unselectCard"] = (g, q, r) => g.UserPlay(q, r, "unselectCard"),
            ["user|cancelSelect"] = (g, q, r) => g.UserPlay(q, r, "cancelSelect"),
            ["user|releaseSkill"] = (g, q, r) => g.UserPlay(q, r, "releaseSkill"),
            ["user|cancelSkill"] = (g, q, r) => g.UserCancelSkill(q, r),
            ["user|giveup"] = (g, q, r) => g.UserGiveup(r),
            ["user|emoji"] = (g, q, r) => g.UserEmoji(q, r),
            ["user|autofight"] = (g, q, r) => g.UserAutoFight(q, r),
            ["user|quit"] = (g, q, r) => g.UserQuit(r),
            // The main and student story (Story.cs).
            ["room|pVE"] = (g, q, r) => g.RoomPVE(q, r),
            ["user|next"] = (g, q, r) => g.UserNext(r),
            ["chapter|mainDone"] = (g, q, r) => g.ChapterDone(q, r, "ChapterMains", "CHAPTER_MAIN_KEY", "ChapterMainKey"),
            ["chapter|characterDone"] = (g, q, r) => g.ChapterDone(q, r, "ChapterCharacters", "CHAPTER_CHARACTER_KEY", "ChapterCharacterKey"),
            // Lobby screens (LobbyScreens.cs): monthly sign-in, serial codes, achievements, battle pass, beginner gift, ether workshop
            ["signin|signed"] = (g, q, r) => r["State"] = g.SigninState(),
            ["signin|record"] = (g, q, r) => g.SigninRecord(q, r),
            ["serial|redeem"] = (g, q, r) => g.SerialRedeem(q, r),
            ["mission|collectRewardget"] = (g, q, r) => g.MissionCollectRewardGet(q, r),
            ["passticket|redeem"] = (g, q, r) => g.PassTicketRedeem(q, r),
            ["passticket|buyexp"] = (g, q, r) => g.PassTicketBuyExp(q, r),
            ["store|purchaselist"] = (g, q, r) => g.StorePurchaseList(q, r),
            ["store|purchaseselect"] = (g, q, r) => g.StorePurchaseSelect(q, r),
            ["storeNewbie|giftList"] = (g, q, r) => g.StoreNewbieGiftList(r),
            ["storeNewbie|giftBuy"] = (g, q, r) => g.StoreNewbieGiftBuy(q, r),
            ["skillether|exchangelist"] = (g, q, r) => g.SkillEtherExchangeList(r),
            ["skillether|skillfragment"] = (g, q, r) => g.SkillEtherSkillFragment(q, r),
            ["skillether|exchangeskill"] = (g, q, r) => g.SkillEtherExchangeSkill(q, r),
            // Ops: account deletion.
            ["self|lock"] = (g, q, r) => g.SelfLock(q, r),
            // Friends, blacklist, invites, private chat and rankings (Social.cs)
            ["friend|detail"] = (g, q, r) => g.FriendDetail(q, r),
            ["result|statistics"] = (g, q, r) => g.ResultStatistics(q, r),
            ["friend|add"] = (g, q, r) => g.FriendAdd(q, r),
            ["friend|confirmed"] = (g, q, r) => g.FriendConfirmed(q, r),
            ["friend|applyCancel"] = (g, q, r) => g.FriendApplyCancel(q, r),
            ["friend|delete"] = (g, q, r) => g.FriendDelete(q, r),
            ["blacklist|add"] = (g, q, r) => g.BlacklistAdd(q, r),
            ["blacklist|delete"] = (g, q, r) => g.BlacklistDelete(q, r),
            ["invite|info"] = (g, q, r) => g.InviteInfo(r),
            ["invite|bind"] = (g, q, r) => g.InviteBind(q, r),
            ["invite|redeem"] = (g, q, r) => g.InviteRedeem(q, r),
            ["chat|history"] = (g, q, r) => g.ChatHistory(q, r),
            ["chat|send"] = (g, q, r) => g.ChatSend(q, r),
            ["chat|markread"] = (g, q, r) => g.ChatMarkRead(q, r),
            ["friend|messagelist"] = (g, q, r) => g.FriendMessageList(r),
            ["characterRank|sortList"] = (g, q, r) => g.CharacterRankSortList(q, r),
            ["groupRank|sortList"] = (g, q, r) => g.GroupRankSortList(q, r),
            // The theme season (Season.cs).
            ["seasonactivity|info"] = (g, q, r) => g.SeasonActivityInfo(r),
            ["seasonactivity|storylist"] = (g, q, r) => g.SeasonStoryList(r),
            ["seasonactivity|storyread"] = (g, q, r) => g.SeasonStoryRead(q, r),
            ["seasonactivity|missionlist"] = (g, q, r) => g.SeasonMissionList(q, r),
            ["seasonactivity|milestoneinfo"] = (g, q, r) => g.SeasonMilestoneInfo(q, r),
            ["seasonactivity|missionrewardget"] = (g, q, r) => g.SeasonMissionRewardGet(q, r),
            ["seasonactivity|minigamelist"] = (g, q, r) => g.SeasonMiniGameList(r),
            ["seasonactivity|minigamestart"] = (g, q, r) => g.SeasonMiniGameStart(q, r),
            ["seasonactivity|minigamefinish"] = (g, q, r) => g.SeasonMiniGameFinish(q, r),
            ["seasonactivity|minigamerewardget"] = (g, q, r) => g.SeasonMiniGameRewardGet(q, r),
            ["seasonactivity|relayinfo"] = (g, q, r) => g.SeasonRelayInfo(q, r),
            ["seasonactivity|teamvsinfo"] = (g, q, r) => g.SeasonTeamVsInfo(q, r, false),
            ["seasonactivity|teamvsjoin"] = (g, q, r) => g.SeasonTeamVsInfo(q, r, true),
            ["store|purchase"] = (g, q, r) => g.StorePurchase(q, r),
            // Lobby jobs (LobbyJobs.cs): announcements
            ["announcement|list"] = (g, q, r) => g.AnnouncementList(r),
            // Account binding (Binding.cs)
            ["binding|gmail"] = (g, q, r) => g.Bind(r, "Gmail", "gmail", Str(q, "UserId")),
            ["binding|fb"] = (g, q, r) => g.Bind(r, "Fb", "fb", Str(q, "UserId")),
            ["binding|apple"] = (g, q, r) => g.Bind(r, "Apple", "apple", Str(q, "User")),
            ["binding|discord"] = (g, q, r) => g.BindDiscord(q, r),
            ["binding|email"] = (g, q, r) => g.BindEmail(q, r),
            ["binding|emailverify"] = (g, q, r) => g.BindEmailVerify(q, r),
            // Battle records (Records.cs)
            ["battlereview|score"] = (g, q, r) => g.BattleReviewScore(r),
            ["battlereview|scoregroup"] = (g, q, r) => g.BattleReviewScoreGroup(r),
            ["battlereview|detail"] = (g, q, r) => g.BattleReviewDetail(q, r),
            // Clubs: find, create, join, the club room, info, members, leave (Club.cs)
            ["clubgroup|recommendlist"] = (g, q, r) => g.ClubRecommendList(q, r),
            ["clubgroup|search"] = (g, q, r) => g.ClubSearch(q, r),
            ["clubgroup|detail"] = (g, q, r) => g.ClubDetail(q, r),
            ["clubgroup|create"] = (g, q, r) => g.ClubCreate(q, r),
            ["clubgroup|apply"] = (g, q, r) => g.ClubApply(q, r),
            ["clubgroup|quickjoin"] = (g, q, r) => g.ClubQuickJoin(r),
            ["clubgroup|applylist"] = (g, q, r) => g.ClubMyApplies(r),
            ["clubgroup|applycancel"] = (g, q, r) => g.ClubApplyCancel(q, r),
            ["clubgroup|invitelist"] = (g, q, r) => g.ClubInviteList(r),
            ["club|info"] = (g, q, r) => g.ClubInfo(r),
            ["club|memberlist"] = (g, q, r) => g.ClubMemberList(r),
            ["club|leave"] = (g, q, r) => g.ClubLeave(r),
            ["club|disband"] = (g, q, r) => g.ClubDisband(r),
            ["club|appoint"] = (g, q, r) => g.ClubAppoint(q, r),
            ["club|kick"] = (g, q, r) => g.ClubKick(q, r),
            ["club|applylist"] = (g, q, r) => g.ClubApplyList(r),
            ["club|applyreview"] = (g, q, r) => g.ClubApplyReview(q, r),
            ["club|recruitset"] = (g, q, r) => g.ClubSet(q, r, "recruit"),
            ["club|textset"] = (g, q, r) => g.ClubSet(q, r, "text"),
            ["club|badgeset"] = (g, q, r) => g.ClubSet(q, r, "badge"),
            ["club|loglist"] = (g, q, r) => g.ClubLogList(r),
            ["club|chathistory"] = (g, q, r) => g.ClubChatHistory(r),
            ["club|chatsend"] = (g, q, r) => g.ClubChatSend(q, r),
            ["club|reportlist"] = (g, q, r) => g.ClubReportList(r),
            ["club|levelinfo"] = (g, q, r) => g.ClubLevelInfo(r),
            ["club|dispatchinfo"] = (g, q, r) => g.ClubDispatchInfo(r),
            ["club|dispatchstart"] = (g, q, r) => g.ClubDispatchStart(q, r),
            ["club|dispatchclaim"] = (g, q, r) => g.ClubDispatchClaim(r),
            ["club|dispatchrecommend"] = (g, q, r) => g.ClubDispatchRecommend(q, r),
            ["club|shoplist"] = (g, q, r) => g.ClubShopList(r),
            ["club|shopbuy"] = (g, q, r) => g.ClubShopBuy(q, r),
            ["club|planlist"] = (g, q, r) => g.ClubPlanList(r),
            ["club|planbuy"] = (g, q, r) => g.ClubPlanBuy(q, r),
            ["club|planuplv"] = (g, q, r) => g.ClubPlanUpLv(r),
            ["club|planactivation"] = (g, q, r) => g.ClubPlanRecord(r),
            ["club|evaluationinfo"] = (g, q, r) => g.ClubEvaluationInfo(r),
            ["club|evaluationrank"] = (g, q, r) => g.ClubEvaluationRank(r),
            // The ranked season and match (Ranked.cs).
            ["groupRank|prizeGet"] = (g, q, r) => g.GroupRankPrizeGet(q, r),
            // The ranked match (RankedMatch.cs).
            ["room|groupMatch"] = (g, q, r) => g.RoomGroupMatch(q, r),
            ["user|groupMatchCancel"] = (g, q, r) => g.UserGroupMatchCancel(r),
            ["user|readyGroup"] = (g, q, r) => g.UserReadyGroup(q, r),
            // Back into a battle after a new login (Reconnect.cs).
            ["room|reconnect"] = (g, q, r) => g.ResumeTable(r),
            // The tutorial's starting character and the lobby guides' rewards (Tutorial.cs).
            ["character|defaultVersion"] = (g, q, r) => g.CharacterDefaultVersion(r),
            ["guide|gachaspin"] = (g, q, r) => g.GuideGachaspin(r),
            ["guide|rewardget"] = (g, q, r) => g.GuideRewardget(q, r),
            // Club battles: the daily boss (ClubBattle.cs).
            ["club|dailybossinfo"] = (g, q, r) => g.ClubDailyBossInfo(r),
            ["room|cDB"] = (g, q, r) => g.RoomClubDayBoss(q, r),
            ["club|weekbossinfo"] = (g, q, r) => g.ClubWeekBossInfo(r),
            ["room|cWB"] = (g, q, r) => g.RoomClubWeekBoss(q, r),
            ["club|racegroupinfo"] = (g, q, r) => g.ClubRaceGroupInfo(r),
            ["club|racegroupsignup"] = (g, q, r) => g.ClubRaceGroupSignup(r),
            // The friend PK: invite, answer, both characters set, then the normal match's table (FriendPk.cs).
            ["friendFight|invite"] = (g, q, r) => g.FriendFightInvite(q, r),
            ["friendFight|inviteAnswer"] = (g, q, r) => g.FriendFightAnswer(q, r),
            ["user|normalMatchSet"] = (g, q, r) => g.UserNormalMatchSet(q, r),
            ["user|groupMatchSet"] = (g, q, r) => g.UserGroupMatchSet(q, r),
            // Clubs: the skill-card exchange (ClubExchange.cs)
            ["club|exchangelist"] = (g, q, r) => g.ClubExchangeList(r),
            ["club|exchangecreate"] = (g, q, r) => g.ClubExchangeCreate(q, r),
            ["club|exchangetake"] = (g, q, r) => g.ClubExchangeTake(q, r),
            ["club|exchangecancel"] = (g, q, r) => g.ClubExchangeCancel(q, r),
            ["club|exchangeslotuplv"] = (g, q, r) => g.ClubExchangeSlotUpLv(r),
            // The club race group's runs, played as the ranked match against an NPC club's player (ClubRace.cs).
            ["club|racegroupentryinfo"] = (g, q, r) => g.ClubRaceGroupEntryInfo(r),
            ["room|cRG"] = (g, q, r) => g.RoomClubRace(q, r),
            ["club|racegroupmemberlist"] = (g, q, r) => g.ClubRaceGroupMemberList(r),
            ["club|racegrouproundresult"] = (g, q, r) => g.ClubRaceGroupRoundResult(q, r),
            ["club|racegroupseasonrank"] = (g, q, r) => g.ClubRaceGroupSeasonRank(q, r),
            // The club race group's prizes by round and season rank, taken once, and the auto sign-up (ClubRacePrize.cs).
            ["club|racegroupprizeinfo"] = (g, q, r) => g.ClubRaceGroupPrizeInfo(r),
            ["club|racegroupprizegetrecord"] = (g, q, r) => g.ClubRaceGroupPrizeRecord(r),
            ["club|racegroupprizeget"] = (g, q, r) => g.ClubRaceGroupPrizeGet(q, r),
            ["club|racegroupautosignup"] = (g, q, r) => g.ClubRaceGroupAutoSignup(q, r),
            // Clubs: the ranking's week-boss tabs (ClubRanking.cs)
            ["club|weekbossclubrank"] = (g, q, r) => g.ClubWeekBossClubRank(r),
            ["club|weekbosspersonalrank"] = (g, q, r) => g.ClubWeekBossPersonalRank(r),
            // Clubs: the week boss prizes of past weeks: the club rank prize, taken once; milestone records of dates only (ClubWeekBossPrize.cs)
            ["club|weekbossclubrankprizegetrecord"] = (g, q, r) => g.ClubWeekBossRankPrizeRecord(r),
            ["club|weekbossclubrankprizeget"] = (g, q, r) => g.ClubWeekBossRankPrizeGet(q, r),
            ["club|weekbossprizegetrecord"] = (g, q, r) => g.ClubWeekBossPrizeRecord(r),
            ["club|weekbossprizeget"] = (g, q, r) => g.ClubWeekBossPrizeGet(r),
            // Clubs: the evaluation's and the plan's prizes of past weeks, taken once (ClubWeekPrize.cs)
            ["club|evaluationprizegetrecord"] = (g, q, r) => g.ClubEvaluationPrizeRecord(r),
            ["club|evaluationprizeget"] = (g, q, r) => g.ClubEvaluationPrizeGet(q, r),
            ["club|planprizegetrecord"] = (g, q, r) => g.ClubPlanPrizeRecord(r),
            ["club|planprizeget"] = (g, q, r) => g.ClubPlanPrizeGet(q, r),
            // Clubs: invites (ClubInvite.cs)
            ["club|invitesearch"] = (g, q, r) => g.ClubInviteSearch(q, r),
            ["club|invite"] = (g, q, r) => g.ClubInvite(q, r),
            ["clubgroup|invitereply"] = (g, q, r) => g.ClubInviteReply(q, r),
            // Clubs: battle reports shared into the club's news (ClubReport.cs)
            ["club|reportshare"] = (g, q, r) => g.ClubReportShare(q, r),
        };

        private readonly ServerState _state;
        private readonly Account _account;
        private readonly WebSocket _socket;
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        /// <summary>Packets a handler pushes after its answer.</summary>
        private readonly List<JsonObject> _pushes = new List<JsonObject>();

        private GameSocket(ServerState state, Account account, WebSocket socket)
        {
            _state = state;
            _account = account;
            _socket = socket;
        }

        /// <summary>Accepts the upgrade only for a token this server issued, then serves the socket until it closes.</summary>
        public static async Task Accept(HttpContext ctx, ServerState state)
        {
            string token = ctx.Request.Query["token"];
            Account account;
            lock (state) account = state.ByWsToken(token);
            if (!ctx.WebSockets.IsWebSocketRequest || account == null)
            {
                int status = ctx.WebSockets.IsWebSocketRequest ? 401 : 400;
                Program.Log($"WS {ctx.Request.Path}?token={token} -> {status} ({(account == null ? "token not issued" : "not a WebSocket request")})");
                ctx.Response.StatusCode = status;
                return;
            }

            WebSocket socket = await ctx.WebSockets.AcceptWebSocketAsync();
            WebSocket previous;
            lock (state)
            {
                previous = account.Socket;
                account.Socket = socket;
            }
            Program.Log($"WS account {account.ID} connected");
            if (previous != null && previous.State == WebSocketState.Open)
                _ = KickPrevious(previous);

            var session = new GameSocket(state, account, socket);
            Sessions[socket] = session;
            Online[account.ID] = session;
            await session.Run();
            Sessions.TryRemove(socket, out _);
            lock (state)
            {
                if (account.Socket == socket) account.Socket = null;
                session.SuspendTable();
            }
            Online.TryRemove(new KeyValuePair<int, GameSocket>(account.ID, session));
            Program.Log($"WS account {account.ID} closed ({socket.CloseStatus})");
        }

        private async Task Run()
        {
            JsonObject info, reconnect;
            lock (_state)
            {
                MarkLoginMissions();
                info = Reply("self", "info", "");
                SelfInfo(info);
                reconnect = Reply("room", "reconnect", "");
                RoomReconnect(reconnect);
            }
            JsonObject skills;
            lock (_state)
            {
                // The client asks for no skill list on login (its handler is always registered): the server sends it.
                skills = Reply("skill", "list", "");
                SkillList(new JsonObject(), skills);
            }
            await Send(info, "push");
            await Send(reconnect, "push");
            await Send(skills, "push");
            JsonObject broadcast = MaintainBroadcast();
            if (broadcast != null) await Send(broadcast, "push");

            var buffer = new byte[64 * 1024];
            var message = new List<byte>();
            try
            {
                while (_socket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult result = await _socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        break;
                    }
                    message.AddRange(new ArraySegment<byte>(buffer, 0, result.Count));
                    if (!result.EndOfMessage) continue;
                    string text = Encoding.UTF8.GetString(message.ToArray());
                    message.Clear();
                    await Handle(text);
                }
            }
            catch (WebSocketException e)
            {
                Program.Log($"WS account {_account.ID} dropped: {e.Message}");
            }
        }

        private async Task Handle(string text)
        {
            JsonObject request;
            try
            {
                request = JsonNode.Parse(text) as JsonObject;
            }
            catch (JsonException)
            {
                request = null;
            }
            string t = Str(request, "t");
            string m = Str(request, "m");
            if (request == null || t.Length == 0 || m.Length == 0)
            {
                Program.Log($"WS account {_account.ID} <- {Program.Short(text)} -> (no t/m: not answered)");
                return;
            }

            JsonObject reply = Reply(t, m, Str(request, "s"));
            lock (_state)
            {
                if (Handlers.TryGetValue(t + "|" + m, out Handler handler))
                    handler(this, request, reply);
            }
            if (reply.Count > 0) await Send(reply, Program.Short(text));   // a handler that answers later clears it
            JsonObject[] pushes;
            lock (_state)
            {
                pushes = _pushes.ToArray();
                _pushes.Clear();
            }
            foreach (JsonObject push in pushes)
                await SendTable(push);
        }

        private async Task Send(JsonObject packet, string request)
        {
            KeepTablePacket(packet);
            string text = packet.ToJsonString(Program.Json);
            Program.Log($"WS account {_account.ID} <- {request} -> {Program.Short(text)}");
            await _sendLock.WaitAsync();
            try
            {
                if (_socket.State == WebSocketState.Open)
                    await _socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>The acknowledgement every answer starts from.</summary>
        private static JsonObject Reply(string t, string m, string s) => new JsonObject
        {
            ["t"] = t,
            ["m"] = m,
            ["e"] = 0,
            ["ErrString"] = "",
            ["s"] = s,
        };

        private static void Fail(JsonObject reply, string error)
        {
            reply["e"] = HttpApi.ErrEmptyField;
            reply["ErrString"] = error;
        }

        private static string Str(JsonObject obj, string name)
        {
            return obj?[name] is JsonValue v && v.TryGetValue(out string s) ? s : "";
        }

        /// <summary>An int field that may come as a number or a numeric string; null when absent.</summary>
        private static int? Int(JsonObject obj, string name)
        {
            if (obj?[name] is not JsonValue v) return null;
            if (v.TryGetValue(out int i)) return i;
            return v.TryGetValue(out string s) && int.TryParse(s, out i) ? i : null;
        }

        private static JsonArray IntsOf(JsonObject obj, string name)
        {
            return obj?[name] as JsonArray ?? new JsonArray();
        }

        #region Answers

        private void SelfInfo(JsonObject r)
        {
            Account a = _account;
            r["ID"] = a.ID;
            r["Account"] = a.Name;
            r["NickName"] = a.NickName;
            r["AvatarUrl"] = "";
            r["Icon"] = a.Icon;
            r["IconFrame"] = a.IconFrame;
            r["GoldCoin"] = a.GoldCoin;
            r["GammaCoin"] = a.GammaCoin;
            r["GammaFree"] = a.GammaFree;
            r["SkinTicket"] = a.SkinTicket;
            r["Exp"] = a.Exp;
            r["Level"] = a.Level;
            r["ClubID"] = a.ClubID;
            r["AccountDelTimeup"] = a.AccountDelTimeup;
            r["RankScore"] = a.RankScore;
            r["LeagueName"] = "";
            r["FirstRecharged"] = false;
            r["SeasonID"] = a.SeasonID;
            r["ClientLog"] = false;
            r["NickNameChangeCount"] = a.NickNameChangeCount;
            r["NickNameChangeCost"] = NickNameCost(a);
            r["ChapterMain"] = ChapterMainInfo();
            // What the ranked mode needs (data/server/GroupRankConditions.json, guessed), the same for every player.
            JsonObject need = _state.Spec.Settings("GroupRankConditions").FirstOrDefault();
            r["SystemCondition"] = new JsonObject
            {
                ["GroupRank"] = new JsonObject { ["Characters"] = (int?)need?["CHARACTERS"] ?? 0, ["GameScore"] = (int?)need?["GAME_SCORE"] ?? 0 },
            };
        }

        private void RoomReconnect(JsonObject r)
        {
            bool battle = Suspended.ContainsKey(_account.ID);
            r["Reconnect"] = battle;
            r["GameID"] = battle ? GameIdBattle : 0;
            r["List"] = battle ? new JsonArray(new JsonObject { ["GameID"] = GameIdBattle }) : new JsonArray();
            r["LoginData"] = new JsonObject
            {
                ["Account"] = _account.Name,
                ["AvatarUrl"] = "",
                ["EmailAccount"] = _account.Email,
                ["IP"] = "127.0.0.1",
                ["Nickname"] = _account.NickName,
                ["Password"] = "",
                ["QuicklyToken"] = _account.QuicklyToken,
            };
        }

        /// <summary>Every system is open for every account here.</summary>
        private void SystemCondition(JsonObject r)
        {
            foreach (string name in new[] { "PassTicket", "FirstReserve", "Store", "LobbyLinkStore", "GachaPool", "GachaPoolRecord", "SkillEther", "CardRoomType0", "CardRoomType5", "CardRoomType", "NewbieTraining", "CampusTour", "ChapterCharacter" })
                r[name] = true;
            r["CharacterList"] = new JsonObject { ["Main"] = true, ["SkillUplv"] = true, ["Emoji"] = true, ["TryOut"] = true, ["Unlock"] = true, ["Skin"] = true };
        }

        private JsonNode PlayerEntry(string name)
        {
            Account other = _state.Accounts.FirstOrDefault(x => x.Name == name);
            return new JsonObject
            {
                ["PlayerID"] = other?.ID ?? 0,
                ["IsOnline"] = other != null && Online.ContainsKey(other.ID),
                ["Account"] = name,
                ["AvatarUrl"] = "",
                ["Icon"] = other?.Icon ?? 0,
                ["IconFrame"] = other?.IconFrame ?? 0,
                ["NickName"] = other?.NickName ?? name,
                ["GuildName"] = "",
                ["CreateTime"] = 0,
            };
        }

        private void FriendList(JsonObject r)
        {
            r["FriendList"] = new JsonArray(_account.Friends.Select(PlayerEntry).ToArray());
            r["ApplyingList"] = new JsonArray(_state.Accounts.Where(a => a.FriendRequests.Contains(_account.Name)).Select(a => PlayerEntry(a.Name)).ToArray());
            r["ToBeConfirmendList"] = new JsonArray(_account.FriendRequests.Select(PlayerEntry).ToArray());
        }

        /// <summary>The season's time from the Seasons table; a rank entry for each rank of the season the score reached.</summary>
        private void RemarkUserSet(JsonObject q, JsonObject r)
        {
            if (q["Remark"] == null)
            {
                Fail(r, "Remark missing");
                return;
            }
            _account.UserRemark = Str(q, "Remark");
        }

        private void RemarkCharacterGet(JsonObject q, JsonObject r)
        {
            JsonArray ids = IntsOf(q, "CharacterID");
            r["CharacterID"] = ids.DeepClone();
            var list = new JsonArray();
            foreach (JsonNode id in ids)
            {
                if (id != null && _account.CharacterRemarks.TryGetValue((int)id, out string remark))
                    list.Add(new JsonObject { ["CharacterID"] = (int)id, ["Remark"] = remark });
            }
            r["List"] = list;
        }

        private void RemarkCharacterSet(JsonObject q, JsonObject r)
        {
            int? id = Int(q, "CharacterID");
            if (id == null || q["Remark"] == null)
            {
                Fail(r, "CharacterID or Remark missing");
                r["IsOK"] = false;
                return;
            }
            _account.CharacterRemarks[id.Value] = Str(q, "Remark");
            r["IsOK"] = true;
        }

        /// <summary>Progress of the account's missions whose category starts with the given one.</summary>
        private JsonArray Missions(string category, bool withLock)
        {
            var list = new JsonArray();
            foreach (var pair in _account.Missions.Where(p => p.Value.Category.StartsWith(category)).OrderBy(p => p.Key))
            {
                var entry = new JsonObject { ["MissionID"] = pair.Key, ["Amount"] = pair.Value.Amount, ["Geted"] = pair.Value.Geted };
                if (withLock) entry["IsLock"] = pair.Value.IsLock;
                list.Add(entry);
            }
            return list;
        }

        /// <summary>Mission categories of the newbie days ("新手任務Day1"…) and stages, as the client's MissionsTable names them.</summary>
        private const string NewbieDay = "新手任務Day", NewbieStage = "新手任務階段";

        private void MissionNewbieList(JsonObject r)
        {
            r["DayList"] = Missions(NewbieDay, true);
            r["StateList"] = Missions(NewbieStage, false);
        }

        /// <summary>The match modes this server runs; the game score is the account's. 40001 is the card game whose
        /// score the client's lobby and chapter unlocks read.</summary>
        private void CardGameList(JsonObject r)
        {
            r["List"] = new JsonArray(
                new JsonObject { ["CardgameID"] = 1, ["CardgameName"] = "Normal", ["MatchType"] = 0, ["IsRunning"] = true, ["GameScore"] = _account.RankScore },
                new JsonObject { ["CardgameID"] = 40001, ["CardgameName"] = "Ranking", ["MatchType"] = MatchTypeRanked, ["IsRunning"] = true, ["GameScore"] = RankedSeason(_account.SeasonID).Score });
        }

        private void CollectList(JsonObject q, JsonObject r)
        {
            var types = new HashSet<string>((q["PrizeTypes"] as JsonArray ?? new JsonArray()).Where(x => x != null).Select(x => (string)x));
            r["List"] = new JsonArray(_account.Items
                .Select(p => p.Key.Split('|'))
                .Where(k => types.Count == 0 || types.Contains(k[0]))
                .Select(k => (JsonNode)new JsonObject { ["Amount"] = _account.Items[k[0] + "|" + k[1]], ["PrizeType"] = k[0], ["TargetID"] = k[1] })
                .ToArray());
        }

        private void CharacterList(JsonObject q, JsonObject r)
        {
            int? only = Int(q, "CharacterID");
            int limit = Int(q, "Limit") ?? int.MaxValue;
            r["Characters"] = new JsonArray(_account.Characters
                .Where(c => only == null || c.CharacterID == only)
                .Take(limit)
                .Select(c => (JsonNode)new JsonObject
                {
                    ["CharacterID"] = c.CharacterID,
                    ["SkinID"] = c.SkinID,
                    ["Level"] = c.Level,
                    ["Exp"] = c.Exp,
                    ["Score"] = c.Score,
                    ["MatchEffectID"] = c.MatchEffectID,
                    ["VictoryPoseID"] = c.VictoryPoseID,
                }).ToArray());
        }

        private void SkillList(JsonObject q, JsonObject r)
        {
            var asked = new HashSet<int>(IntsOf(q, "CharacterIDs").Where(x => x != null).Select(x => (int)x));
            r["CharacterIDs"] = new JsonArray(asked.Select(x => (JsonNode)x).ToArray());
            r["Skills"] = new JsonArray(_account.Skills
                .Where(p => asked.Count == 0 || asked.Contains(p.Key))
                .Select(p => (JsonNode)new JsonObject
                {
                    ["CharacterID"] = p.Key,
                    ["Datas"] = new JsonArray(p.Value.Select(s => (JsonNode)new JsonObject
                    {
                        ["ID"] = s.Key,
                        ["Level"] = s.Value,
                        ["Currency"] = Amount("SkillCurrency", s.Key.ToString()),
                    }).ToArray()),
                }).ToArray());
        }

        /// <summary>Wears an owned skin on the owned character it belongs to (the Skins table's CHARACTER_ID).</summary>
        private void SkinSet(JsonObject q, JsonObject r)
        {
            int character = Int(q, "CharacterID") ?? 0, skin = Int(q, "SkinID") ?? 0;
            r["CharacterID"] = character;
            r["SkinID"] = skin;
            var owned = _account.Characters.FirstOrDefault(c => c.CharacterID == character);
            bool ofCharacter = _state.Spec.Settings("Skins").Any(s => (int?)s["SKIN_ID"] == skin && (int?)s["CHARACTER_ID"] == character);
            r["IsOK"] = owned != null && ofCharacter && _account.Skins.Contains(skin);
            if (!(bool)r["IsOK"])
            {
                Fail(r, "skin or character not owned");
                return;
            }
            owned.SkinID = skin;
        }

        /// <summary>Raises each asked skill of an owned character one level, paying the SkillUpLvs cost of its rarity (SSR) and
        /// rank at that level in gold and the skill's shards; the character gains the
        /// row's CHARACTER_EXP and the CharactersLvs level that exp reaches. Nothing changes when any step cannot be paid
        /// or its skill is at the row's MAX (or has no cost there).</summary>
        private void SkillUpLv(JsonObject q, JsonObject r)
        {
            int character = Int(q, "CharacterID") ?? 0;
            var owned = _account.Characters.FirstOrDefault(c => c.CharacterID == character);
            if (owned == null || !_account.Skills.TryGetValue(character, out var levels))
            {
                Fail(r, "character not owned");
                return;
            }
            long gold = 0, exp = 0;
            var steps = new List<(int Skill, long Shards)>();
            foreach (JsonNode item in IntsOf(q, "UpLv"))
            {
                int skill = Int(item as JsonObject, "SkillID") ?? 0;
                if (!levels.TryGetValue(skill, out int level) || steps.Any(x => x.Skill == skill))
                {
                    Fail(r, "skill not owned or at max level");
                    return;
                }
                JsonObject spec = _state.Spec.Settings("Skills").FirstOrDefault(x => (int?)x["SKILL_ID"] == skill);
                JsonObject up = _state.Spec.Settings("SkillUpLvs").FirstOrDefault(x =>
                    (string)x["SSR"] == (string)spec?["RARITY"] && (int?)x["RANK"] == (int?)spec?["SKILL_RANK"]);
                JsonNode cost = (up?["DATA"] as JsonArray)?.ElementAtOrDefault(level);
                if (cost == null || level >= ((int?)up["MAX"] ?? 0))
                {
                    Fail(r, "skill at its max level");
                    return;
                }
                gold += (long?)cost?["GOLD"] ?? 0;
                exp += (long?)up?["CHARACTER_EXP"] ?? 0;
                long shards = (long?)cost?["SKILL_CURRENCY"] ?? 0;
                if (Amount("SkillCurrency", skill.ToString()) < shards)
                {
                    Fail(r, "not enough shards");
                    return;
                }
                steps.Add((skill, shards));
            }
            if (_account.GoldCoin < gold)
            {
                Fail(r, "not enough gold");
                return;
            }
            int beforeLv = owned.Level, beforeExp = owned.Exp;
            _account.GoldCoin -= gold;
            owned.Exp += (int)exp;
            owned.Level = _state.Spec.Settings("CharactersLvs")
                .Where(x => (int?)x["CHARACTERS_ID"] == character && ((int?)x["EXP"] ?? 0) <= owned.Exp)
                .Select(x => (int?)x["LEVEL"] ?? 0).DefaultIfEmpty(owned.Level).Max();
            var datas = new JsonArray();
            foreach (var (skill, shards) in steps)
            {
                string key = "SkillCurrency|" + skill;
                _account.Items[key] = Amount("SkillCurrency", skill.ToString()) - shards;
                levels[skill]++;
                datas.Add(new JsonObject { ["ID"] = skill, ["Level"] = levels[skill], ["Currency"] = _account.Items[key] });
            }
            r["IsOk"] = true;
            r["GoldCoin"] = _account.GoldCoin;
            r["UpdataSkills"] = new JsonObject
            {
                ["CharacterID"] = character,
                ["Datas"] = datas,
                ["Character"] = new JsonObject { ["BeforeLv"] = beforeLv, ["BeforeExp"] = beforeExp, ["AfterLv"] = owned.Level, ["AfterExp"] = owned.Exp },
            };
        }

        /// <summary>Owned ids as [{ID}], only those of the character asked for (by the table's CHARACTER_ID) when one is.</summary>
        private JsonArray IdList(List<int> owned, JsonObject q, string table, string idField)
        {
            int? character = Int(q, "CharacterID");
            IEnumerable<int> ids = owned;
            if (character != null && table != null)
            {
                var ofCharacter = new HashSet<int>(_state.Spec.Settings(table)
                    .Where(s => (int?)s["CHARACTER_ID"] == character).Select(s => (int?)s[idField] ?? 0));
                ids = ids.Where(ofCharacter.Contains);
            }
            int limit = Int(q, "Limit") ?? int.MaxValue;
            return new JsonArray(ids.Take(limit).Select(id => (JsonNode)new JsonObject { ["ID"] = id }).ToArray());
        }

        private void EmojiList(JsonObject r)
        {
            JsonArray Of(string type) => new JsonArray(_account.Emojis.Where(e => e[1] == type)
                .Select(e => (JsonNode)new JsonObject { ["ItemName"] = e[0], ["PrizeType"] = e[1], ["TargetID"] = e[2] }).ToArray());
            r["List"] = new JsonObject { ["General"] = Of("Emoji"), ["Character"] = Of("CharacterEmoji") };
        }

        /// <summary>The pass tickets of the PassTickets table running now, with this account's progress on each.</summary>
        private void PassTicketInfo(JsonObject r)
        {
            long now = Program.NowMs();
            r["PassTickets"] = new JsonArray(_state.Spec.Settings("PassTickets")
                .Where(s => ((long?)s["START_TIME"] ?? 0) <= now && (((long?)s["END_TIME"] ?? 0) == 0 || now <= (long?)s["END_TIME"]))
                .Select(s => (Spec: s, Progress: Pass((int?)s["PASS_TICKET_ID"] ?? 0)))
                .Select(x => (JsonNode)new JsonObject
                {
                    ["PassTicketID"] = (int?)x.Spec["PASS_TICKET_ID"] ?? 0,
                    ["PassTicketType"] = (string)x.Spec["PASS_TICKET_TYPE"] ?? "",
                    ["CurrentLevel"] = x.Progress.Level,
                    ["CurrentExp"] = x.Progress.Exp,
                    ["Rank"] = x.Progress.Rank,
                    ["HasClaimable"] = PassLevels(x.Spec).Any(l => ((int?)l["LEVEL"] ?? 0) <= x.Progress.Level && !x.Progress.Free.Contains((int?)l["LEVEL"] ?? 0)),
                    ["LevelsRedeem"] = LevelsRedeem(x.Progress),
                }).ToArray());
        }

        private void SelfPrizeType(JsonObject q, JsonObject r)
        {
            var list = new JsonArray();
            foreach (JsonNode item in q["Prizes"] as JsonArray ?? new JsonArray())
            {
                string type = Str(item as JsonObject, "PrizeType");
                string target = Str(item as JsonObject, "TargetID");
                list.Add(new JsonObject { ["PrizeType"] = type, ["TargetID"] = target, ["Amount"] = Amount(type, target) });
            }
            r["Prizes"] = list;
        }

        /// <summary>How much of a prize the account holds.</summary>
        private long Amount(string type, string target)
        {
            Account a = _account;
            bool Owns(List<int> ids) => int.TryParse(target, out int id) && ids.Contains(id);
            switch (type)
            {
                case "GoldCoin": return a.GoldCoin;
                case "GammaCoin": return target == "2" ? a.GammaFree : a.GammaCoin;
                case "SkinTicket": return a.SkinTicket;
                case "CharacterID": return Owns(a.Characters.Select(c => c.CharacterID).ToList()) ? 1 : 0;
                case "SkinID": return Owns(a.Skins) ? 1 : 0;
                case "IconID": return Owns(a.Icons) ? 1 : 0;
                default: return a.Items.TryGetValue(type + "|" + target, out long n) ? n : 0;
            }
        }

        /// <summary>The unclaimed mails, or the claimed ones (the claim record).</summary>
        private JsonArray MailEntries(bool claimed)
        {
            return new JsonArray(_account.Mails.Where(m => m.GetState == claimed).Select(m => (JsonNode)new JsonObject
            {
                ["MailType"] = m.MailType,
                ["MailID"] = m.MailID,
                ["ReadState"] = m.ReadState,
                ["GetState"] = m.GetState,
                ["IsTimeup"] = false,
                ["StartTime"] = m.StartTime,
                ["EndTime"] = 0,
                ["GetTime"] = m.GetTime,
                ["Message"] = new JsonArray(new JsonObject { ["LanguageType"] = "EN", ["Title"] = m.Title, ["Content"] = m.Content, ["ImageUrl"] = "" }),
                ["PrizeIDs"] = new JsonArray(),
                ["Items"] = new JsonArray(m.Items.Select(i => (JsonNode)new JsonObject
                    { ["PrizeType"] = i.Key.Split('|')[0], ["TargetID"] = i.Key.Split('|')[1], ["Amount"] = i.Value }).ToArray()),
            }).ToArray());
        }

        private List<Account.Mail> MailsAsked(JsonObject q)
        {
            var ids = new HashSet<int>(IntsOf(q, "MailIDs").Where(x => x != null).Select(x => (int)x));
            return _account.Mails.Where(m => ids.Contains(m.MailID)).ToList();
        }

        /// <summary>A mail's attachments as prizes; with grant, added to the account first (After is the new amount).</summary>
        private JsonArray MailPrizes(Account.Mail mail, bool grant)
        {
            var list = new JsonArray();
            foreach (var item in mail?.Items ?? new Dictionary<string, int>())
            {
                string[] k = item.Key.Split('|');
                if (grant) Grant(k[0], k[1], item.Value);
                list.Add(new JsonObject { ["PrizeID"] = 0, ["PrizeType"] = k[0], ["TargetID"] = k[1], ["Amount"] = item.Value, ["After"] = Amount(k[0], k[1]) });
            }
            return list;
        }

        /// <summary>Today's battle progress (the normal matches won today), reset at the next UTC midnight. The
        /// Missions table holds no daily battle missions.</summary>
        private void FightingDailyList(JsonObject r)
        {
            r["Timeup"] = new DateTimeOffset(DateTime.UtcNow.Date.AddDays(1)).ToUnixTimeMilliseconds();
            r["FightingWin"] = _account.FightingDay == DateTime.UtcNow.Date.ToString("yyyy-MM-dd") ? _account.FightingWin : 0;
            r["Missions"] = new JsonArray();
        }

        /// <summary>The account levels reached: those of the AccountUpLvs table whose SCORE_SUM the account's highest
        /// score (its rank score, the one the lobby reads) has reached; a level stays reached when the score falls.</summary>
        private IEnumerable<JsonObject> AccountLvsReached() =>
            _state.Spec.Settings("AccountUpLvs").Where(l => ((int?)l["SCORE_SUM"] ?? 0) <= Math.Max(_account.RankScoreMax, _account.RankScore));

        private void AccountUpLvPrizeList(JsonObject r)
        {
            r["MaxScore"] = Math.Max(_account.RankScoreMax, _account.RankScore);
            r["CurScore"] = _account.RankScore;
            r["List"] = new JsonArray(_state.Spec.Settings("AccountUpLvs").Select(l => (JsonNode)new JsonObject
            {
                ["Lv"] = (int?)l["SCORE_LV"] ?? 0,
                ["PrizeIDs"] = new JsonArray(((int?)l["PRIZE_ID"] ?? 0) is int id && id > 0 ? new JsonNode[] { id } : new JsonNode[0]),
                ["IsRedeem"] = _account.RedeemedLvs.Contains((int?)l["SCORE_LV"] ?? 0),
            }).ToArray());
        }

        /// <summary>Redeems the asked levels that are reached, not yet redeemed and have a prize (the Prizes table's
        /// PRIZE_SETTING items).</summary>
        private void AccountUpLvPrizeRedeem(JsonObject q, JsonObject r)
        {
            var asked = new HashSet<int>(IntsOf(q, "PrizeredeemLvs").Where(x => x != null).Select(x => (int)x));
            var list = new JsonArray();
            foreach (JsonObject lv in AccountLvsReached())
            {
                int level = (int?)lv["SCORE_LV"] ?? 0;
                int prizeId = (int?)lv["PRIZE_ID"] ?? 0;
                if (!asked.Contains(level) || prizeId <= 0 || _account.RedeemedLvs.Contains(level)) continue;
                var awards = new JsonArray();
                JsonObject prize = _state.Spec.Settings("Prizes").FirstOrDefault(p => (int?)p["PRIZE_ID"] == prizeId);
                foreach (JsonNode item in prize?["PRIZE_SETTING"] as JsonArray ?? new JsonArray())
                {
                    string type = (string)item["PRIZE_TYPE"] ?? "", target = (string)item["TARGET_ID"] ?? "0";
                    long amount = (long?)item["QUANTITY"] ?? 0;
                    Grant(type, target, amount);
                    awards.Add(new JsonObject { ["PrizeID"] = prizeId, ["PrizeType"] = type, ["TargetID"] = target, ["Amount"] = amount });
                }
                _account.RedeemedLvs.Add(level);
                list.Add(new JsonObject { ["PrizeredeemLv"] = level, ["Awards"] = awards });
            }
            r["PrizeredeemLvs"] = new JsonArray(asked.Select(x => (JsonNode)x).ToArray());
            r["List"] = list;
        }

        /// <summary>Adds a prize to the account: the wallet's coins, a character, else an item amount.</summary>
        private void Grant(string type, string target, long amount)
        {
            if (type == "GoldCoin") _account.GoldCoin += amount;
            else if (type == "GammaCoin" && target == "2") _account.GammaFree += amount;
            else if (type == "GammaCoin") _account.GammaCoin += amount;
            else if (type == "SkinTicket") _account.SkinTicket += amount;
            else if (type == "CharacterID" && _state.Spec.Settings("Characters").FirstOrDefault(c => c["CHARACTERS_ID"]?.ToString() == target) is JsonObject c) GiveCharacter(c);
            // A prize's shards name "skill-character" (the client's item key); the account keeps them by skill.
            else if (type == "SkillCurrency" && target.Contains('-')) Grant(type, target.Split('-')[0], amount);
            else _account.Items[type + "|" + target] = Amount(type, target) + amount;
        }

        private JsonObject MissionSpec(int id) => _state.Spec.Settings("Missions").FirstOrDefault(m => (int?)m["MISSION_ID"] == id);

        /// <summary>Missions whose condition is logging in are done once the account connects.</summary>
        private void MarkLoginMissions()
        {
            foreach (JsonObject spec in _state.Spec.Settings("Missions").Where(m => (string)m["CONDITION"] == "Login"))
                if (_account.Missions.TryGetValue((int)spec["MISSION_ID"], out Account.MissionProgress p))
                    p.Amount = Math.Max(p.Amount, (int?)spec["ACHIEVED_QUANTITY"] ?? 1);
        }

        /// <summary>Claims the asked newbie missions that are achieved and not yet claimed: each gives its ITEM_NAME
        /// (prize type and target from the Items table) × QUANTITY; the stage missions count the claimed day missions.</summary>
        private void MissionNewbieRewardGet(JsonObject q, JsonObject r)
        {
            var awards = new JsonArray();
            foreach (JsonNode idNode in IntsOf(q, "MissionIDs"))
            {
                int id = (int)idNode;
                JsonObject spec = MissionSpec(id);
                if (spec == null || !_account.Missions.TryGetValue(id, out Account.MissionProgress p) || p.Geted
                    || p.Amount < ((int?)spec["ACHIEVED_QUANTITY"] ?? 1)) continue;
                JsonObject item = _state.Spec.Settings("Items").FirstOrDefault(i => (string)i["ITEM_NAME"] == (string)spec["ITEM_NAME"]);
                string type = (string)item?["PRIZE_TYPE"] ?? (string)spec["ITEM_NAME"] ?? "";
                string target = (string)item?["TARGET_ID"] ?? "0";
                long amount = (long?)spec["QUANTITY"] ?? 0;
                Grant(type, target, amount);
                p.Geted = true;
                awards.Add(new JsonObject { ["PrizeType"] = type, ["TargetID"] = target, ["Amount"] = amount });
            }
            int daysClaimed = _account.Missions.Values.Count(m => m.Category.StartsWith(NewbieDay) && m.Geted);
            foreach (var m in _account.Missions.Values.Where(m => m.Category == NewbieStage)) m.Amount = daysClaimed;
            if (awards.Count == 0) Fail(r, "nothing to claim");
            r["Awards"] = awards;
        }

        private void MailAwardGet(JsonObject q, JsonObject r)
        {
            var prizes = new JsonArray();
            foreach (Account.Mail mail in MailsAsked(q).Where(m => !m.GetState))
            {
                foreach (JsonNode prize in MailPrizes(mail, true)) prizes.Add(prize.DeepClone());
                mail.ReadState = mail.GetState = true;
                mail.GetTime = Program.NowMs();
            }
            r["IsOk"] = true;
            r["Prizes"] = prizes;
        }

        private void BindingList(JsonObject r)
        {
            r["IsOK"] = true;
            foreach (string kind in new[] { "Apple", "Email", "Fb", "Gmail", "Discord" })
            {
                bool bound = _account.Bindings.TryGetValue(kind, out string id);
                r[kind + "Binding"] = new JsonObject { ["IsBinding"] = bound, ["BindingID"] = bound ? id : "" };
            }
        }

        /// <summary>The first rename is free, each later one costs this many diamonds.</summary>
        private static int NickNameCost(Account a) => a.NickNameChangeCount == 0 ? 0 : 300;

        /// <summary>The academy card of the asked account (the asker's own when none is named), with its sections
        /// (Academy.cs) unless another player's card is hidden.</summary>
        private void AcademyInfo(JsonObject q, JsonObject r)
        {
            string name = Str(q, "PlayerAccount");
            Account a = name.Length == 0 ? _account : _state.Accounts.FirstOrDefault(x => x.Name == name);
            if (a == null)
            {
                Fail(r, "no such account");
                return;
            }
            r["PlayerAccount"] = a.Name;
            r["IsSelf"] = a == _account;
            r["IsPublic"] = a.AcademyPublic;
            r["PlayerNickname"] = a.NickName;
            r["PlayerIcon"] = a.Icon;
            if (!a.AcademyPublic && a != _account) return;   // another player's hidden card: the name card only
            AcademySections(a, r);
            r["Collections"] = new JsonArray(
                new JsonObject { ["CollectionType"] = "CharacterID", ["Owned"] = a.Characters.Count, ["Total"] = _state.Spec.Rows("Characters").Count() },
                new JsonObject { ["CollectionType"] = "SkinID", ["Owned"] = a.Skins.Count, ["Total"] = _state.Spec.Rows("Skins").Count() });
        }

        /// <summary>Names or renames the account; a rename pays its cost from free diamonds first.</summary>
        private void SelfNickname(JsonObject q, JsonObject r)
        {
            Account a = _account;
            string name = Str(q, "NewNickname").Trim();
            if (name.Length == 0)
            {
                Fail(r, "NewNickname missing");
                return;
            }
            int cost = a.Named ? NickNameCost(a) : 0;
            if (a.GammaFree + a.GammaCoin < cost)
            {
                r["e"] = 457;
                return;
            }
            long free = Math.Min(a.GammaFree, cost);
            a.GammaFree -= free;
            a.GammaCoin -= cost - free;
            a.NickName = name;
            if (a.Named) a.NickNameChangeCount++;
            a.Named = true;
            r["IsOk"] = true;
            r["NewNickName"] = name;
            r["NickNameChangeCount"] = a.NickNameChangeCount;
            r["NickNameChangeCost"] = NickNameCost(a);
            r["GammaCoin"] = a.GammaCoin;
            r["GammaFree"] = a.GammaFree;
        }

        #endregion
    }
}
