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
        public int SeasonID = 1;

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
        /// <summary>"PrizeType|TargetID" → amount, for items that are not the wallet's coins; a new player has ten gacha tickets.</summary>
        public Dictionary<string, long> Items = new Dictionary<string, long> { ["GeneralTicket|0"] = 10, ["SkillCurrency|10000101"] = 10 };
        /// <summary>Mission id → progress.</summary>
        public Dictionary<int, MissionProgress> Missions = new Dictionary<int, MissionProgress>();
        public List<string> Friends = new List<string>();
        public List<string> Blacklist = new List<string>();
        public List<Ticket> Tickets = new List<Ticket>();
        public List<Mail> Mails = new List<Mail>();
        /// <summary>Account levels (AccountUpLvs SCORE_LV) whose prize was redeemed.</summary>
        public List<int> RedeemedLvs = new List<int>();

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

        public class MissionProgress
        {
            public string Category = "";
            public int Amount;
            public bool Geted;
            public bool IsLock;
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
