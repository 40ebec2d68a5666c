// Part of the game server stand-in (stubs/GameServer; the real server is not rebuilt).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace GameServer
{
    /// <summary>The normal match: a bot opponent from the spec tables, its table (BattleTable) and the result
    /// written to the account.</summary>
    public partial class GameSocket
    {
        /// <summary>Error codes the client's battle handlers name: a cancel after the match was found (400402), a
        /// release the server refuses (400227). ErrChain for an illegal selection is a guess (any non-zero fails it).</summary>
        private const int ErrMatchFound = 400402, ErrRelease = 400227, ErrChain = 400226;
        /// <summary>Score a normal match adds or takes (guessed; the score never goes below 0), and the Prizes row a
        /// victory gives.</summary>
        private const int ScoreVictory = 20, ScoreDefeat = -10, VictoryPrizeID = 1;
        private const int MatchReadyMs = 10000;
        /// <summary>The timer loop's step.</summary>
        private const int TickMs = 100;

        private static readonly Random Battles = new Random();
        private static long _roundSerial;
        private BattleTable _table;

        /// <summary>Finds a bot for the asked character: another character of the Characters table (any when there is
        /// no other) with its default skills and skin, on a scene of the Scenes table that has no monster.</summary>
        private void RoomNormalMatch(JsonObject q, JsonObject r)
        {
            int matchType = Int(q, "MatchType") ?? 0;
            int characterId = Int(q, "SelectCharacterID") ?? 0;
            Account.OwnedCharacter owned = _account.Characters.FirstOrDefault(c => c.CharacterID == characterId);
            int[] scenes = _state.Spec.Settings("Scenes").Where(s => (string)s["MONSTER_INFORMATION"] != "是")
                .Select(s => (int?)s["SCENE_ID"] ?? 0).ToArray();
            if (matchType != 0 || owned == null || scenes.Length == 0 || _table is { Ended: false, State: not BattleTable.StateMatched })
            {
                Fail(r, matchType != 0 ? "only the normal match is run here" : owned == null ? "character not owned" : scenes.Length == 0 ? "no scene" : "already in a battle");
                return;
            }
            List<int> asked = IntsOf(q, "SelectSkillIDs").Where(x => x != null).Select(x => (int)x).ToList();
            var characters = _state.Spec.Settings("Characters").Select(c => (int?)c["CHARACTERS_ID"] ?? 0).Where(id => id != 0).ToList();
            var others = characters.Where(id => id != characterId).ToList();
            if (others.Count == 0) others = characters;
            int botCharacter = others[Battles.Next(others.Count)];
            JsonObject botSpec = _state.Spec.Settings("Characters").First(c => (int?)c["CHARACTERS_ID"] == botCharacter);
            long round = System.Threading.Interlocked.Increment(ref _roundSerial);
            var user = new BattleTable.Side
            {
                Account = _account.Name, NickName = _account.NickName, PlayerID = _account.ID, CharacterID = characterId,
                CharacterLv = owned.Level, SkinID = owned.SkinID, CardID = FirstCard(characterId), Icon = _account.Icon, IconFrame = _account.IconFrame,
                Skills = SkillsOf(characterId, asked),
            };
            var bot = new BattleTable.Side
            {
                Account = "bot" + round, NickName = "Bot" + round, CharacterID = botCharacter, IsBot = true,
                SkinID = SpecData.Ints(botSpec["CHARACTERS_SKINS"]).FirstOrDefault(), CardID = FirstCard(botCharacter),
                Skills = SpecData.Ints(botSpec["CHARACTERS_DEFAULT_SKILLS"]).Select(id => new[] { id, 1 }).ToList(),
            };
            _table = new BattleTable(_state.Spec, round, scenes[Battles.Next(scenes.Length)], user, bot, Battles);
            _story = null;
            _clubFight = null;
            long now = Program.NowMs();
            r["MatchType"] = matchType;
            r["State"] = _table.State;
            r["SceneID"] = _table.SceneID;
            r["CurRoundCount"] = 1;
            r["ReadyDuration"] = MatchReadyMs;
            r["ReadyTimeup"] = now + MatchReadyMs;
            r["TimeDuration"] = BattleTable.FightMs;
            r["Players"] = new JsonArray(MatchPlayer(user, _account.RankScore), MatchPlayer(bot, _account.RankScore));
        }

        private int FirstCard(int characterId) => _state.Spec.Settings("Cards")
            .Where(c => (int?)c["CHARACTER_ID"] == characterId).Select(c => (int?)c["CARD_ID"] ?? 0).FirstOrDefault();

        /// <summary>The asked skills the account holds for the character, with their levels; all it holds when none is asked.</summary>
        private List<int[]> SkillsOf(int characterId, List<int> asked)
        {
            var levels = _account.Skills.TryGetValue(characterId, out var held) ? held : new Dictionary<int, int>();
            var ids = asked.Where(levels.ContainsKey).Distinct().ToList();
            return (ids.Count > 0 ? ids : levels.Keys.ToList()).Select(id => new[] { id, levels[id] }).ToList();
        }

        private static JsonObject MatchPlayer(BattleTable.Side s, int score) => new JsonObject
        {
            ["CharacterID"] = s.CharacterID,
            ["SkinID"] = s.SkinID,
            ["CardID"] = s.CardID,
            ["Account"] = s.Account,
            ["AvatarUrl"] = "",
            ["NickName"] = s.NickName,
            ["CharacterRank"] = 1,
            ["Icon"] = s.Icon,
            ["Score"] = score,
            ["Skills"] = new JsonArray(s.Skills.Select(x => (JsonNode)x[0]).ToArray()),
            ["WinloseRecord"] = new JsonArray(),
        };

        /// <summary>A cancel before any match is found is answered; once found, the match goes on.</summary>
        private void UserNormalMatchCancel(JsonObject r)
        {
            if (_table is { Ended: false })
            {
                r["e"] = ErrMatchFound;
                return;
            }
            r["IsOk"] = true;
        }

        /// <summary>The player is ready with the skills the match screen shows: table|init follows.</summary>
        private void UserReady(JsonObject q, JsonObject r)
        {
            if (_pk?.Table != null && _pk.Table == _table && _table.State == BattleTable.StateMatched)
            {
                PkReady(q, r);
                return;
            }
            if (_table == null || _table.State != BattleTable.StateMatched)
            {
                Fail(r, "no match waiting");
                return;
            }
            var asked = IntsOf(q, "Skills").Where(x => x != null).Select(x => (int)x).Where(x => x != 0).ToList();
            if (asked.Count > 0) _table.User.Skills = SkillsOf(_table.User.CharacterID, asked);
            _table.State = BattleTable.StateReady;
            r["IsOK"] = true;
            r["UseSkills"] = new JsonArray(_table.User.Skills.Select(x => (JsonNode)new JsonArray(x[0], x[1])).ToArray());
            _pushes.Add(TableInit());
        }

        /// <summary>The table as table|init describes it: both sides as they stand now, the scene and settings.</summary>
        private JsonObject TableInit()
        {
            JsonObject init = BattleTable.Packet("init", BattleTable.InitPlayer(_table.User), BattleTable.InitPlayer(_table.Bot));
            init["RoundID"] = _table.RoundID;
            init["SceneID"] = _table.SceneID;
            init["CurRoundCount"] = _ranked?.Table == _table ? _ranked.Round : 1;
            init["FriendInviterAccount"] = "";
            init["SpacConf"] = SpacConf();
            return init;
        }

        /// <summary>The table's settings; BuffConf lists the Buffs table's ids, gzip + URL-safe Base64 as BuffTool reads it.</summary>
        private JsonObject SpacConf()
        {
            var buffs = new JsonArray(_state.Spec.Settings("Buffs").Select(b => (JsonNode)new JsonObject { ["BuffID"] = (int?)b["BUFF_ID"] ?? 0 }).ToArray());
            JsonArray Of(int[] values) => new JsonArray(values.Select(v => (JsonNode)v).ToArray());
            return new JsonObject
            {
                ["SkillConf"] = "",
                ["BuffConf"] = SpecData.Compress(buffs.ToJsonString()).Replace('+', '-').Replace('/', '_').TrimEnd('='),
                ["BoardIds"] = new JsonArray(),
                ["WattingDropDuration"] = new JsonObject
                {
                    ["DropTime"] = Of(BattleTable.DropTime),
                    ["SelectDoneDropTime"] = Of(BattleTable.SelectDoneDropTime),
                    ["PopUp"] = 500,
                    ["TipTime"] = 500,
                    ["BlackHoleAnimationTime"] = 250,
                    ["DieTipTime"] = 1000,
                },
                ["SettingLineConfig"] = Of(BattleTable.LineConfig),
                ["SettingInterruptionConfig"] = Of(BattleTable.InterruptionConfig),
                ["SettingAntiBreakConfig"] = Of(BattleTable.AntiBreakConfig),
            };
        }

        /// <summary>The battle scene has loaded: the clock starts, both boards are dealt and the table's loop runs.</summary>
        private void UserReadyFight(JsonObject r)
        {
            if (_pk?.Table != null && _pk.Table == _table && _table.State is BattleTable.StateMatched or BattleTable.StateReady)
            {
                PkReadyFight(r);
                return;
            }
            if (_table == null || _table.State != BattleTable.StateReady)
            {
                Fail(r, "no table ready");
                return;
            }
            _pushes.Add(_table.Fight(Program.NowMs()));
            _ = RunTable(_table);
        }

        /// <summary>Ticks the table until it ends, it is left, or the socket closes; then sends its result.</summary>
        private async Task RunTable(BattleTable table)
        {
            while (_socket.State == WebSocketState.Open)
            {
                await Task.Delay(TickMs);
                var outbox = new List<JsonObject>();
                lock (_state)
                {
                    if (_table != table || table.Ended) return;
                    if (table.Tick(Program.NowMs(), outbox)) outbox.AddRange(Settled(table));
                }
                foreach (JsonObject packet in outbox) await SendTable(packet);
                if (table.Ended) return;
            }
        }

        /// <summary>A play of the player's own board: select, unselect, cancel or release.</summary>
        private void UserPlay(JsonObject q, JsonObject r, string m)
        {
            if (_table == null || _table.State != BattleTable.StateFighting)
            {
                Fail(r, "no battle running");
                return;
            }
            BattleTable.Side me = Me;
            List<int> posIds = IntsOf(q, "PosIDs").Where(x => x != null).Select(x => (int)x).ToList();
            bool ok = m switch
            {
                "selectCard" or "unselectCard" => _table.Select(me, posIds, _pushes, m),
                "cancelSelect" => _table.Select(me, new List<int>(), _pushes, m),
                _ => _table.ReleaseSelection(me, Program.NowMs(), _pushes),
            };
            if (!ok)
            {
                r["e"] = m == "releaseSkill" ? ErrRelease : ErrChain;
                r["ErrString"] = "chain not playable";
            }
            r["IsOK"] = ok;
            r["IsOk"] = ok;
            if (m != "releaseSkill") r["PosIDs"] = new JsonArray(me.Selection.Select(x => (JsonNode)x).ToArray());
        }

        private void UserCancelSkill(JsonObject q, JsonObject r)
        {
            r["IsOK"] = _table != null && _table.State == BattleTable.StateFighting;
            if ((bool)r["IsOK"])
                _table.CancelReleases(Me, IntsOf(q, "ReleaseIDs").Where(x => x != null).Select(x => (int)x).ToList(), Program.NowMs(), _pushes);
        }

        private void UserGiveup(JsonObject r)
        {
            r["IsOK"] = _table != null && _table.State == BattleTable.StateFighting;
            if (!(bool)r["IsOK"])
            {
                Fail(r, "no battle running");
                return;
            }
            _table.End(BattleTable.ResultModeGiveup, _table.Other(Me));
            _pushes.AddRange(Settled(_table));
        }

        /// <summary>An emoji the account holds is shown to both sides of the running table.</summary>
        private void UserEmoji(JsonObject q, JsonObject r)
        {
            string name = Str(q, "EmojiName");
            r["EmojiName"] = name;
            r["IsOk"] = _table != null && !_table.Ended && _account.Emojis.Any(e => e[0] == name);
            if ((bool)r["IsOk"])
                _pushes.Add(BattleTable.Packet("emoji", new JsonObject { ["Account"] = _account.Name, ["EmojiName"] = name }));
        }

        /// <summary>Auto fight: the server plays the player's chains as it plays the bot's.</summary>
        private void UserAutoFight(JsonObject q, JsonObject r)
        {
            bool on = q["AutoFight"] is JsonValue v && v.TryGetValue(out bool b) && b;
            r["AutoFight"] = on;
            r["IsOk"] = _table != null && _table.State == BattleTable.StateFighting;
            if (!(bool)r["IsOk"]) return;
            Me.AutoFight = on;
            Me.NextPlay = on ? Program.NowMs() : long.MaxValue;
        }

        /// <summary>Leaving the room: a battle still running is lost as a give-up (its result is not sent).</summary>
        private void UserQuit(JsonObject r)
        {
            if (_table is { State: BattleTable.StateFighting })
            {
                _table.End(BattleTable.ResultModeGiveup, _table.Other(Me));
                Settle(_table);
            }
            PkLeave();
            _table = null;
            _story = null;
            _clubFight = null;
            r["IsOK"] = true;
        }

        /// <summary>The packets an ended table sends: its result, a story stage's finish after its last round, and the
        /// theme season's settlements of a valid battle.</summary>
        private IEnumerable<JsonObject> Settled(BattleTable table)
        {
            if (_pk?.Table == table) return PkSettled(table);
            JsonObject result = Settle(table);
            JsonObject finish = _story?.Finish ?? _clubFight?.Finish ?? (_ranked?.Table == table ? _ranked.Finish : null);
            return (finish == null ? new[] { result } : new[] { result, finish }).Concat(SeasonBattleSettled(table, _story == null && _clubFight == null)).ToList();
        }

        /// <summary>table|result of an ended table: the player's score moves by the result, a victory adds the prize of
        /// VictoryPrizeID and counts toward today's wins, the match counts in the academy card's records (Academy.cs); all of it
        /// is written to the account.</summary>
        private JsonObject Settle(BattleTable table)
        {
            if (_story != null) return StorySettle(table);
            if (_ranked?.Table == table) return RankedSettle(table);
            if (_clubFight != null) return ClubFightSettle(table);
            Account a = _account;
            BattleTable.Side mine = MineOf(table);
            bool friendly = _pk?.Table == table;
            int type = table.ResultTypeOf(mine);
            int before = a.RankScore;
            a.RankScoreMax = Math.Max(a.RankScoreMax, before);
            if (!friendly) a.RankScore = Math.Max(0, before + (type == BattleTable.ResultVictory ? ScoreVictory : type == BattleTable.ResultDefeat ? ScoreDefeat : 0));
            if (!friendly) Tally(a, RecordDuel, type, a.RankScore);
            Account.OwnedCharacter owned = a.Characters.FirstOrDefault(c => c.CharacterID == mine.CharacterID);
            if (owned != null) owned.Score = a.RankScore;
            var today = DateTime.UtcNow.Date;
            if (a.FightingDay != today.ToString("yyyy-MM-dd"))
            {
                a.FightingDay = today.ToString("yyyy-MM-dd");
                a.FightingWin = 0;
            }
            var awards = new JsonArray();
            if (type == BattleTable.ResultVictory && !friendly)
            {
                a.FightingWin++;
                JsonObject prize = _state.Spec.Settings("Prizes").FirstOrDefault(p => (int?)p["PRIZE_ID"] == VictoryPrizeID);
                foreach (JsonNode item in prize?["PRIZE_SETTING"] as JsonArray ?? new JsonArray())
                {
                    string prizeType = (string)item["PRIZE_TYPE"] ?? "", target = (string)item["TARGET_ID"] ?? "0";
                    long amount = (long?)item["QUANTITY"] ?? 0;
                    Grant(prizeType, target, amount);
                    awards.Add(new JsonObject { ["TypeKey"] = "Victory", ["PrizeType"] = prizeType, ["TargetID"] = target, ["Amount"] = amount, ["After"] = Amount(prizeType, target) });
                }
            }
            JsonArray passExp = friendly ? null : BattlePassExp(type == BattleTable.ResultVictory);
            _state.Save();
            JsonObject Result(BattleTable.Side s, bool self) => new JsonObject
            {
                ["Account"] = s.Account,
                ["NickName"] = s.NickName,
                ["AvatarUrl"] = "",
                ["CharacterID"] = s.CharacterID,
                ["Icon"] = s.Icon,
                ["IconFrame"] = s.IconFrame,
                ["HP"] = s.HP,
                ["ResultType"] = table.ResultTypeOf(s),
                ["BeforeScore"] = self ? before : 0,
                ["AfterScore"] = self ? a.RankScore : 0,
                ["ScoreAddStateValue"] = 0,
                ["Awards"] = self ? awards : new JsonArray(),
                ["FightingDaily"] = self ? new JsonObject
                {
                    ["FightingWin"] = a.FightingWin,
                    ["Timeup"] = new DateTimeOffset(today.AddDays(1)).ToUnixTimeMilliseconds(),
                    ["Rewardget"] = new JsonArray(),
                } : null,
                ["ResultCharacterExpUp"] = self ? new JsonObject
                {
                    ["BeforeLv"] = owned?.Level ?? 1, ["AfterLv"] = owned?.Level ?? 1, ["BeforeExp"] = owned?.Exp ?? 0, ["AfterExp"] = owned?.Exp ?? 0,
                } : null,
                ["NormalPassTicket"] = self ? passExp : null,
                ["StatisticsTotalDmgAtkValue"] = s.DamageDealt,
                ["StatisticsTotalDefAtkValue"] = table.Other(s).DamageDealt,
            };
            JsonObject result = BattleTable.Packet("result", Result(mine, true), Result(table.Other(mine), false));
            result["MatchType"] = 0;
            result["ResultMode"] = table.ResultMode;
            result["CurRoundCount"] = 1;
            result["MaxRoundCount"] = 1;
            return result;
        }
    }
}
