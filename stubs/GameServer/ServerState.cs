// Part of the game server stand-in (stubs/GameServer; the real server is not rebuilt).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GameServer
{
    /// <summary>
    /// Everything the server holds: accounts by login identity and by token, the email accounts and the
    /// verification codes it sent, the Discord states it issued. Callers lock on it.
    /// </summary>
    public class ServerState
    {
        public readonly SpecData Spec;
        public readonly List<Account> Accounts = new List<Account>();
        /// <summary>Login identity ("device:…", "cbt:…", "gmail:…", "fb:…", "apple:…", "discord:…", "email:…") → account.</summary>
        public readonly Dictionary<string, Account> ByLogin = new Dictionary<string, Account>();
        /// <summary>Email address → verification code sent for it (create or forgot password).</summary>
        public readonly Dictionary<string, string> EmailCodes = new Dictionary<string, string>();
        /// <summary>Discord OAuth states issued by /api/discord/state.</summary>
        public readonly HashSet<string> DiscordStates = new HashSet<string>();
        /// <summary>The one Discord user of this stand-in: the one signed in to Discord in the player's browser (--discord-user).</summary>
        public string DiscordUser = "player";
        /// <summary>The CBT window (ms; 0 = none, --cbt) and the activation codes held for it (kept in the state file).</summary>
        public long CbtStart, CbtEnd;
        public HashSet<string> CbtCodes = new HashSet<string>();
        /// <summary>Support-centre session tokens issued.</summary>
        public readonly HashSet<string> SupportSessions = new HashSet<string>();
        public int TicketSerial;
        /// <summary>The clubs, and the last club id given.</summary>
        public List<Club> Clubs = new List<Club>();
        public int ClubSerial;
        /// <summary>Account fields every new account starts with (--new-account: a JSON object by field name), such as a
        /// story stage cleared and a rank score; empty for none.</summary>
        public JsonObject NewAccountFields = new JsonObject();
        /// <summary>File the accounts are kept in across restarts (--state), or null to keep them in memory only.</summary>
        public string StatePath;

        private static readonly JsonSerializerOptions StateJson = new JsonSerializerOptions { IncludeFields = true };

        public ServerState(SpecData spec)
        {
            Spec = spec;
        }

        /// <summary>Reads the accounts, their login identities (saved as account ids) and the ticket serial from
        /// StatePath, if it is set and the file exists.</summary>
        public void Load()
        {
            if (StatePath == null || !File.Exists(StatePath)) return;
            JsonNode root = JsonNode.Parse(File.ReadAllText(StatePath));
            Accounts.AddRange(root["Accounts"].Deserialize<List<Account>>(StateJson));
            foreach (var pair in root["ByLogin"].Deserialize<Dictionary<string, int>>(StateJson))
                ByLogin[pair.Key] = Accounts.First(a => a.ID == pair.Value);
            TicketSerial = (int)root["TicketSerial"];
            if (root["CbtCodes"] != null) CbtCodes = root["CbtCodes"].Deserialize<HashSet<string>>(StateJson);
            if (root["Clubs"] != null) Clubs = root["Clubs"].Deserialize<List<Club>>(StateJson);
            ClubSerial = Clubs.Select(c => c.ClubID).DefaultIfEmpty().Max();
        }

        /// <summary>Writes what Load reads to StatePath, if it is set.</summary>
        public void Save()
        {
            if (StatePath == null) return;
            var root = new JsonObject
            {
                ["Accounts"] = JsonSerializer.SerializeToNode(Accounts, StateJson),
                ["ByLogin"] = JsonSerializer.SerializeToNode(ByLogin.ToDictionary(p => p.Key, p => p.Value.ID), StateJson),
                ["TicketSerial"] = TicketSerial,
                ["CbtCodes"] = JsonSerializer.SerializeToNode(CbtCodes, StateJson),
                ["Clubs"] = JsonSerializer.SerializeToNode(Clubs, StateJson),
            };
            File.WriteAllText(StatePath, root.ToJsonString(Program.Json));
        }

        public static string NewToken() => RandomNumberGenerator.GetHexString(32, true);

        public Account ByQuicklyToken(string token) =>
            string.IsNullOrEmpty(token) ? null : Accounts.FirstOrDefault(a => a.QuicklyToken == token);

        public Account ByWsToken(string token) =>
            string.IsNullOrEmpty(token) ? null : Accounts.FirstOrDefault(a => a.WsToken == token);

        /// <summary>The account of a login identity, made on its first login.</summary>
        public Account AccountFor(string login)
        {
            if (ByLogin.TryGetValue(login, out Account found)) return found;
            Account account = NewAccount();
            ByLogin[login] = account;
            return account;
        }

        /// <summary>Opens a CBT window from now for that many days, with three activation codes when none is held yet;
        /// the codes go to the log for whoever runs the test.</summary>
        public void OpenCbt(double days)
        {
            CbtStart = Program.NowMs();
            CbtEnd = CbtStart + (long)(days * 86400000);
            const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            while (CbtCodes.Count < 3)
            {
                string code = RandomNumberGenerator.GetString(letters, 13);
                CbtCodes.Add($"{code[..5]}-{code[5..9]}-{code[9..]}");
            }
            Program.Log($"CBT until {System.DateTimeOffset.FromUnixTimeMilliseconds(CbtEnd):u}, codes {string.Join(" ", CbtCodes)}");
        }

        /// <summary>Binds a login identity to an account: refused (false) when another account holds that identity or
        /// the account is bound to another id of that kind ("Gmail", "Fb", "Apple", "Email", "Discord").</summary>
        public bool Bind(Account account, string kind, string login, string id)
        {
            if (ByLogin.TryGetValue(login, out Account holder) && holder != account) return false;
            if (account.Bindings.TryGetValue(kind, out string bound) && bound != id) return false;
            ByLogin[login] = account;
            account.Bindings[kind] = id;
            return true;
        }

        /// <summary>Issues a fresh WebSocket token for a login; the earlier one stops working.</summary>
        public string IssueWsToken(Account account)
        {
            account.WsToken = NewToken();
            return account.WsToken;
        }

        /// <summary>A new account with what the spec tables give a new player: the DEFAULT characters of
        /// CharactersVersion with their skins, icons, skills and emojis, and every mission at zero.</summary>
        private Account NewAccount()
        {
            int id = Accounts.Count + 1;
            var account = new Account
            {
                ID = id,
                Name = AccountName(id),
                NickName = "Guest" + id,
                QuicklyToken = NewToken(),
            };
            foreach (JsonObject setting in Spec.Settings("CharactersVersion"))
            {
                if (setting["CHARACTER_VER"] is not JsonArray versions) continue;
                foreach (JsonNode ver in versions)
                {
                    if (ver == null || !(bool)(ver["DEFAULT"] ?? false)) continue;
                    int characterId = (int)ver["CHARACTERS_ID"];
                    List<int> skins = SpecData.Ints(ver["DEFAULT_SKIN_IDS"]);
                    account.Characters.Add(new Account.OwnedCharacter { CharacterID = characterId, SkinID = skins.FirstOrDefault() });
                    account.Skins.AddRange(skins);
                    account.Icons.AddRange(SpecData.Ints(ver["DEFAULT_ICON_IDS"]));
                    account.Skills[characterId] = SpecData.Ints(ver["DEFAULT_SKILL_IDS"]).ToDictionary(s => s, s => 1);
                    if (ver["DEFAULT_EMOJI"] is JsonArray emojis)
                        foreach (JsonNode e in emojis)
                            account.Emojis.Add(EmojiItem((string)e));
                    // A character comes with all its character emojis; the client's first loadout places its DEFAULT_EMOJI.
                    foreach (JsonNode item in Spec.Rows("Items"))
                        if ((string)item["Setting"]?["PRIZE_TYPE"] == "CharacterEmoji" && ((string)item["Setting"]["TARGET_ID"])?.EndsWith("-" + characterId) == true
                            && !account.Emojis.Any(e => e[0] == (string)item["Setting"]["ITEM_NAME"]))
                            account.Emojis.Add(EmojiItem((string)item["Setting"]["ITEM_NAME"]));
                }
            }
            if (account.Icons.Count > 0) account.Icon = account.Icons[0];
            GiveRemarks(account, NewAccountFields["UserRemark"] as JsonObject);
            foreach (JsonNode row in Spec.Rows("Missions"))
            {
                var setting = row["Setting"];
                if (setting == null) continue;
                account.Missions[(int)setting["MISSION_ID"]] = new Account.MissionProgress { Category = (string)setting["CATEGORY"] ?? "" };
            }
            account.Mails.Add(new Account.Mail
            {
                MailID = 1, StartTime = Program.NowMs(), Title = "Welcome", Content = "A gift for your first day.",
                Items = { ["GoldCoin|0"] = 100 },
            });
            if (NewAccountFields.Count > 0)
            {
                JsonObject fields = JsonSerializer.SerializeToNode(account, StateJson).AsObject();
                foreach (var pair in NewAccountFields)
                    if (pair.Value is not JsonObject || pair.Key != nameof(Account.UserRemark)) fields[pair.Key] = pair.Value?.DeepClone();
                account = fields.Deserialize<Account>(StateJson);
            }
            Accounts.Add(account);
            return account;
        }

        /// <summary>
        /// The user remark of a new player, as the client's RemarkUserGetClass starts one: the tutorial not yet begun
        /// (TutorialStatus -1, which the client turns into its first step and saves), no lobby guide point, the ranking
        /// and ether guides never started (-1). No character remark: the client writes a character's decks itself
        /// (NewCharacterTool, when the tutorial hands over the starting character). A remark given as plain JSON in
        /// --new-account ("UserRemark":{"GuideStatePoint":8342}) is written over these keys.
        /// </summary>
        private static void GiveRemarks(Account account, JsonObject given)
        {
            var user = new JsonObject
            {
                ["TutorialStatus"] = -1,
                ["GuideStatePoint"] = 0,
                ["RankingGuideStatePoint"] = -1,
                ["EsterGuideStatePoint"] = -1,
            };
            foreach (var pair in given ?? new JsonObject()) user[pair.Key] = pair.Value?.DeepClone();
            account.UserRemark = SpecData.Compress(user.ToJsonString());
        }

        /// <summary>The account id players see and search by: the number in four groups of four digits.</summary>
        private static string AccountName(int id) => System.Text.RegularExpressions.Regex.Replace(id.ToString("D16"), "(\\d{4})(?!$)", "$1-");

        /// <summary>Item name, prize type and target id of an emoji item, from the Items table.</summary>
        private string[] EmojiItem(string itemName)
        {
            foreach (JsonNode row in Spec.Rows("Items"))
            {
                var s = row["Setting"];
                if (s != null && (string)s["ITEM_NAME"] == itemName)
                    return new[] { itemName, (string)s["PRIZE_TYPE"] ?? "", (string)s["TARGET_ID"] ?? "" };
            }
            return new[] { itemName, "Emoji", itemName };
        }
    }
}
