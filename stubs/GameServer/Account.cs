// Part of the game server stand-in (stubs/GameServer; the real server is not rebuilt).
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text.Json.Serialization;

namespace GameServer
{
    /// <summary>One player's state, kept in memory (and in the --state file, if given).</summary>
    public class Account
    {
        public int ID;
        public string Name = "";
        public string NickName = "";
        public int NickNameChangeCount;
        /// <summary>Whether the player has named the account (the tutorial's nickname step); that first name is no change.</summary>
        public bool Named;
        public string QuicklyToken = "";
        public string WsToken = "";
        public string Email = "";
        public string Password = "";
        /// <summary>Login kind ("Apple", "Email", "Fb", "Gmail", "Discord") → the id it was bound with.</summary>
        public Dictionary<string, string> Bindings = new Dictionary<string, string>();

        public long GoldCoin = 1000;
        public long GammaCoin = 100;
        public long GammaFree;
        public long SkinTicket;
        public int Level = 1;
        public int Exp;
        public int Icon;
        public int IconFrame;
        public int RankScore;
        /// <summary>The highest normal score the account had before a settled match (Battle.cs's Settle); with the current
        /// score, the highest it has reached (the account level's MaxScore).</summary>
        public int RankScoreMax;
        public int SeasonID = 1;
        /// <summary>Normal matches won on FightingDay (UTC, yyyy-MM-dd).</summary>
        public int FightingWin;
        public string FightingDay = "";
        /// <summary>When the requested deletion takes effect (Unix ms); 0 = none requested.</summary>
        public long AccountDelTimeup;

        /// <summary>The compressed remark strings the client set, as it sent them.</summary>
        public string UserRemark = "";
        public Dictionary<int, string> CharacterRemarks = new Dictionary<int, string>();

        public List<OwnedCharacter> Characters = new List<OwnedCharacter>();
        public List<int> Skins = new List<int>();
        public List<int> Cards = new List<int>();
        public List<int> Icons = new List<int>();
        /// <summary>Character id → skill id → level.</summary>
        public Dictionary<int, Dictionary<int, int>> Skills = new Dictionary<int, Dictionary<int, int>>();
        /// <summary>Emoji items: item name, prize type, target id.</summary>
        public List<string[]> Emojis = new List<string[]>();
        /// <summary>"PrizeType|TargetID" → amount, for items that are not the wallet's coins; a new player has ten gacha tickets and 20 shards of its first skill (guessed).</summary>
        public Dictionary<string, long> Items = new Dictionary<string, long> { ["GeneralTicket|0"] = 10, ["SkillCurrency|100101"] = 20 };
        /// <summary>Mission id → progress.</summary>
        public Dictionary<int, MissionProgress> Missions = new Dictionary<int, MissionProgress>();
        public List<string> Friends = new List<string>();
        public List<string> Blacklist = new List<string>();
        /// <summary>Accounts that asked this one to be friends and wait for its answer.</summary>
        public List<string> FriendRequests = new List<string>();
        /// <summary>The lobby guide's free draw has been made.</summary>
        public bool GuideGachaDone;
        /// <summary>The guides ("s" of guide|rewardget) whose reward the account has taken.</summary>
        public List<string> GuideRewards = new List<string>();
        /// <summary>When the account was made (ms); the invite bind window and the monthly sign-in's days count from it.</summary>
        public long CreatedAt = Program.NowMs();
        /// <summary>The account whose invite code this one bound ("" while unbound), and when.</summary>
        public string InvitedBy = "";
        public long InviteBindTime;
        /// <summary>Inviter tiers (Lv) whose reward was redeemed.</summary>
        public List<int> InviteRedeemed = new List<int>();
        /// <summary>Private messages this account sent or received (each side keeps its own copy).</summary>
        public List<ChatMessage> Chats = new List<ChatMessage>();
        /// <summary>Finished normal matches, newest first (Records.cs).</summary>
        public List<BattleRecord> BattleRecords = new List<BattleRecord>();
        /// <summary>Finished ranked (3v3) matches, newest first; their rounds are the battle records of their TableID.</summary>
        public List<GroupRecord> GroupRecords = new List<GroupRecord>();
        public List<Ticket> Tickets = new List<Ticket>();
        public List<Mail> Mails = new List<Mail>();
        /// <summary>Story chapter key (ChapterMains or ChapterCharacters) → the stages cleared (1-based column order).</summary>
        public Dictionary<string, List<int>> ClearedStages = new Dictionary<string, List<int>>();
        /// <summary>Story chapter keys whose chapter reward (chapter|mainDone / characterDone) was claimed.</summary>
        public List<string> ClaimedChapters = new List<string>();
        /// <summary>The last main-story stage cleared: chapter key and stage (self|info ChapterMain).</summary>
        public string LastMainKey = "";
        public int LastMainStage;
        /// <summary>Account levels (AccountUpLvs SCORE_LV) whose prize was redeemed.</summary>
        public List<int> RedeemedLvs = new List<int>();
        /// <summary>Days (yyyyMMdd at UTC+8) the account entered the lobby, for the season's login missions.</summary>
        public List<string> SeasonLoginDays = new List<string>();
        /// <summary>Season mission id → the day it was claimed.</summary>
        public Dictionary<int, string> SeasonMissionClaims = new Dictionary<int, string>();
        /// <summary>Season story key → when it was read (ms).</summary>
        public Dictionary<string, long> StoriesRead = new Dictionary<string, long>();
        public List<MiniGamePlay> MiniGamePlays = new List<MiniGamePlay>();
        /// <summary>Store id → how many were bought (the season shop).</summary>
        public Dictionary<int, int> StoreBought = new Dictionary<int, int>();
        /// <summary>Team-vs event id → "RED" or "WHITE".</summary>
        public Dictionary<int, string> TeamVsTeams = new Dictionary<int, string>();
        public List<RelayBaton> RelayBatons = new List<RelayBaton>();
        /// <summary>When the account's valid battles (not given up) ended, for the season's battle missions.</summary>
        public List<long> ValidBattles = new List<long>();
        /// <summary>The team-vs points the account's PvP battles counted after it joined a team.</summary>
        public List<TeamVsGame> TeamVsGames = new List<TeamVsGame>();

        /// <summary>Days signed in (monthly sign-in), of every month.</summary>
        public List<SignedDay> SignedDays = new List<SignedDay>();
        /// <summary>The gacha draws' awards, oldest first (gachapooluser|record).</summary>
        public List<GachaDraw> GachaDraws = new List<GachaDraw>();
        /// <summary>Serial codes this account has redeemed.</summary>
        public List<string> SerialCodes = new List<string>();
        /// <summary>Pass ticket id → this account's progress on it.</summary>
        public Dictionary<int, PassProgress> Passes = new Dictionary<int, PassProgress>();
        /// <summary>Ether workshop exchange id → times exchanged.</summary>
        public Dictionary<int, int> Exchanges = new Dictionary<int, int>();
        /// <summary>The club this account is a member of (ServerState.Clubs), 0 = none.</summary>
        public int ClubID;
        /// <summary>The club race prizes taken ("season:source:round:prize", ClubRacePrize.cs).</summary>
        public List<string> RacePrizes = new List<string>();
        /// <summary>The club week prizes taken ("rank:week", "milestone:week:clubPrize", ClubWeekBossPrize.cs; "eval:week",
        /// "plan:week", ClubWeekPrize.cs).</summary>
        public List<string> WeekBossPrizes = new List<string>();
        /// <summary>This account's club dispatch: the direction out (its name; "" = none), the character and its times.</summary>
        public DispatchSlot Dispatch = new DispatchSlot();

        public class DispatchSlot
        {
            public string Direction = "";
            public int CharacterID;
            public long StartTime;
            public long EndTime;
            /// <summary>Dispatches claimed so far.</summary>
            public int Claimed;
        }
        /// <summary>Ranked season id → this account's score in it, its highest, and the ranks whose reward was claimed.</summary>
        public Dictionary<int, RankedSeason> RankedSeasons = new Dictionary<int, RankedSeason>();
        /// <summary>Whether the academy card shows its sections to other players (academy|visibility).</summary>
        public bool AcademyPublic = true;
        /// <summary>The academy card's match records by CardRoomType (0 normal matches, 5 ranked matches).</summary>
        public Dictionary<int, MatchTally> Tallies = new Dictionary<int, MatchTally>();

        /// <summary>The open WebSocket of this account, if any.</summary>
        [JsonIgnore]
        public WebSocket Socket;

        public class OwnedCharacter
        {
            public int CharacterID;
            public int SkinID;
            public int Level = 1;
            public int Exp;
            public int Score;
            public int MatchEffectID;
            public int VictoryPoseID;
        }

        public class RankedSeason
        {
            public int Score;
            public int ScoreMax;
            public List<int> Claimed = new List<int>();
        }

        public class MatchTally
        {
            public int Wins;
            public int TotalGames;
            public int WinStreak;
            public int HighestWinStreak;
            public int ScoreMax;
        }

        public class MissionProgress
        {
            public string Category = "";
            public int Amount;
            public bool Geted;
            public bool IsLock;
        }

        public class MiniGamePlay
        {
            public string StartID = "";
            public int EventID;
            public int LevelID;
            public long StartedAt;
            public long FinishedAt;
            public int Star;
            public int RewardCoin;
            public bool RewardClaimed;
        }

        /// <summary>A relay baton a counted battle passed with a character.</summary>
        public class RelayBaton
        {
            public int EventID;
            public int CharacterID;
            public long At;
        }

        public class TeamVsGame
        {
            public int EventID;
            public long At;
            public int Added;
        }

        public class Mail
        {
            public int MailID;
            public int MailType;
            public bool ReadState;
            public bool GetState;
            public long StartTime;
            public long GetTime;
            public string Title = "";
            public string Content = "";
            /// <summary>Attachments as "PrizeType|TargetID" → amount.</summary>
            public Dictionary<string, int> Items = new Dictionary<string, int>();
        }

        public class SignedDay
        {
            public int MonthID;
            public int Day;
            /// <summary>1 signed that day, 2 free make-up, 3 paid make-up (the client's MonthlySignDefine).</summary>
            public int Type;
            public long Cost;
            public long SignedAt;
        }

        public class PassProgress
        {
            public int Level = 1;
            public int Exp;
            /// <summary>PassTicketRankFree until the pass is bought (PassTicketRankBuy, PassTicketRankBuyHigh).</summary>
            public string Rank = "PassTicketRankFree";
            public List<int> Free = new List<int>();
            public List<int> Buy = new List<int>();
            /// <summary>Pass exp battles granted on ExpDay (UTC, yyyy-MM-dd), held under the row's DAY_LIMIT.</summary>
            public string ExpDay = "";
            public int ExpToday;
        }

        public class ChatMessage
        {
            public int MsgID;
            public int SenderID;
            public int ReceiverID;
            public int MsgType;
            public string MsgContent = "";
            public string StickerName = "";
            public long CreateTime;
            /// <summary>The receiver has read it (only the receiver's copy is marked).</summary>
            public bool Read;
        }

        /// <summary>A finished normal match as the record screen lists it; Zip holds its packets for the replay.</summary>
        public class BattleRecord
        {
            public long RoundID;
            public long StartTime;
            public long ResultTime;
            public List<RecordPlayer> Players = new List<RecordPlayer>();
            public string Zip = "";
            /// <summary>The ranked match the battle was a round of (0: a single battle).</summary>
            public long TableID;
        }

        public class GroupRecord
        {
            public long TableID;
            public int SeasonID;
            public long ResultTime;
            /// <summary>Each side's season score before and after, as table|finish sent it (JSON).</summary>
            public string Scores = "[]";
        }

        public class RecordPlayer
        {
            public int PlayerID;
            public string Account = "";
            public string NickName = "";
            public int CharacterID;
            public int CharacterSkinID;
            public int CharacterScore;
            public int CharacterScoreBefore;
            public int ResultType;
            /// <summary>The player's skills and levels as table|init sent them (JSON).</summary>
            public string SkillIDs = "[]";
        }

        public class GachaDraw
        {
            public string PrizeType = "";
            public int TargetID;
            public long Count;
            public long Time;
        }

        public class Ticket
        {
            public string TicketNo;
            public string Category;
            public string CategoryName;
            public string Subject;
            public string Body;
            public string CreatedAt;
        }
    }
}
