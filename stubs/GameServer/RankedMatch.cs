// Part of the game server stand-in (stubs/GameServer; the real server is not rebuilt).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace GameServer
{
    /// <summary>
    /// Part of the game server stand-in: the ranked (qualifying) match, three characters a side, best of three rounds.
    /// room|groupMatch waits for another player; none comes in this stand-in, so after RankedPairMs the server's bot
    /// (three characters of the spec) is paired. user|readyGroup sets the player's order, table|animation shows both
    /// orders, then each round is a battle as in the normal match (room|normalMatch MatchType 5, user|ready, table|init
    /// ... table|result) and table|finish ends the match and moves the season score (Ranked.cs).
    /// </summary>
    public partial class GameSocket
    {
        /// <summary>Waits of the match (guessed): the pairing with the bot, the order screen's clock, the order
        /// animation before the first round, the pause after a round's result before the next round.</summary>
        private const int RankedPairMs = 5000, RankedReadyMs = 30000, RankedAnimationMs = 5000, RankedRoundGapMs = 6000;
        /// <summary>Season points a ranked match adds or takes (guessed; the score never goes below 0).</summary>
        private const int RankedScoreVictory = 30, RankedScoreDefeat = -15;

        public class RankedMatch
        {
            public const string Matching = "Matching", Ordering = "Ordering", Rounds = "Rounds";
            public string Phase = Matching;
            /// <summary>The rounds' MatchType: a ranked match, or a club race (ClubRace.cs) whose foe is an NPC club's player.</summary>
            public int MatchType = MatchTypeRanked;
            public string Foe;
            public int Pace;
            public long TableID;
            public int SceneID;
            public List<BattleTable.Side> User = new List<BattleTable.Side>();
            public List<BattleTable.Side> Bot = new List<BattleTable.Side>();
            /// <summary>The round being played (1-based) and its table.</summary>
            public int Round;
            public BattleTable Table;
            public List<int> Results = new List<int>();
            public JsonArray TableResults = new JsonArray();
            public JsonObject Finish;

            /// <summary>The match is decided: a side has two rounds, or three rounds are played.</summary>
            public bool Decided => Results.Count(x => x == BattleTable.ResultVictory) >= 2 || Results.Count(x => x == BattleTable.ResultDefeat) >= 2 || Results.Count >= 3;

            /// <summary>The player's result of the whole match: more rounds won than lost wins.</summary>
            public int FinalResult
            {
                get
                {
                    int won = Results.Count(x => x == BattleTable.ResultVictory), lost = Results.Count(x => x == BattleTable.ResultDefeat);
                    return won > lost ? BattleTable.ResultVictory : won < lost ? BattleTable.ResultDefeat : BattleTable.ResultTie;
                }
            }
        }

        private RankedMatch _ranked;

        /// <summary>room|groupMatch: three distinct owned characters; answered once the bot is paired (the reply waits).</summary>
        private void RoomGroupMatch(JsonObject q, JsonObject r) => StartGroupMatch(q, r, new RankedMatch());

        private bool StartGroupMatch(JsonObject q, JsonObject r, RankedMatch match)
        {
            List<BattleTable.Side> sides = GroupSides(q, r);
            if (sides == null) return false;
            match.TableID = System.Threading.Interlocked.Increment(ref _roundSerial);
            match.User = sides;
            _ranked = match;
            var reply = (JsonObject)r.DeepClone();
            r.Clear();   // answered when paired
            _ = PairRanked(match, reply);
            return true;
        }

        /// <summary>The Selects of q as a side each: three distinct owned characters with their skills; else null (r failed).</summary>
        private List<BattleTable.Side> GroupSides(JsonObject q, JsonObject r)
        {
            var selects = (q["Selects"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
            var ids = selects.Select(s => Int(s, "CharacterID") ?? 0).ToList();
            if (ids.Count != 3 || ids.Distinct().Count() != 3 || ids.Any(id => _account.Characters.All(c => c.CharacterID != id))
                || _table is { Ended: false, State: not BattleTable.StateMatched })
            {
                Fail(r, _table is { Ended: false } ? "already in a battle" : "three owned characters are needed");
                return null;
            }
            return selects.Select(s =>
            {
                int id = Int(s, "CharacterID") ?? 0;
                Account.OwnedCharacter owned = _account.Characters.First(c => c.CharacterID == id);
                return new BattleTable.Side
                {
                    Account = _account.Name, NickName = _account.NickName, PlayerID = _account.ID, CharacterID = id, CharacterLv = owned.Level,
                    SkinID = owned.SkinID, CardID = FirstCard(id), Icon = _account.Icon, IconFrame = _account.IconFrame,
                    Skills = SkillsOf(id, IntsOf(s, "SkillIDs").Where(x => x != null).Select(x => (int)x).ToList()),
                };
            }).ToList();
        }

        /// <summary>No other player came: the bot is paired with three characters of the spec, and the order screen's
        /// clock starts (at its end the order chosen so far, else the picked order, is taken).</summary>
        private async Task PairRanked(RankedMatch match, JsonObject reply)
        {
            await Task.Delay(RankedPairMs);
            lock (_state)
            {
                if (_ranked != match || match.Phase != RankedMatch.Matching) return;
                var characters = _state.Spec.Settings("Characters").OrderBy(_ => Battles.Next()).ToList();
                string bot = match.Foe ?? "bot" + match.TableID;
                foreach (JsonObject c in characters.Concat(characters).Concat(characters).Take(3))
                    match.Bot.Add(new BattleTable.Side
                    {
                        Account = bot, NickName = "Bot" + match.TableID, CharacterID = (int?)c["CHARACTERS_ID"] ?? 0, IsBot = true,
                        SkinID = SpecData.Ints(c["CHARACTERS_SKINS"]).FirstOrDefault(), CardID = FirstCard((int?)c["CHARACTERS_ID"] ?? 0),
                        Skills = SpecData.Ints(c["CHARACTERS_DEFAULT_SKILLS"]).Select(id => new[] { id, 1 }).ToList(),
                    });
                match.SceneID = RandomScene();
                GroupMatched(match, reply);
            }
            await Send(reply, "paired");
            await Task.Delay(RankedReadyMs);
            JsonObject animation;
            lock (_state)
            {
                if (_ranked != match || match.Phase != RankedMatch.Ordering) return;
                animation = RankedAnimation(match);
            }
            await Send(animation, "push");
        }

        /// <summary>A paired match's room|groupMatch: both sides' picks (the player's first); the order screen's clock starts.</summary>
        private JsonObject GroupMatched(RankedMatch match, JsonObject reply)
        {
            match.Phase = RankedMatch.Ordering;
            long now = Program.NowMs();
            reply["State"] = BattleTable.StateMatched;
            reply["TableID"] = match.TableID;
            reply["SceneID"] = match.SceneID;
            reply["ReadyDuration"] = RankedReadyMs;
            reply["ReadyTimeup"] = now + RankedReadyMs;
            reply["TimeDuration"] = BattleTable.FightMs;
            reply["Players"] = new JsonArray(GroupPlayer(match.User), GroupPlayer(match.Bot));
            return reply;
        }

        /// <summary>A scene of the Scenes table without a monster (0 when there is none).</summary>
        private int RandomScene()
        {
            int[] scenes = _state.Spec.Settings("Scenes").Where(s => (string)s["MONSTER_INFORMATION"] != "是").Select(s => (int?)s["SCENE_ID"] ?? 0).ToArray();
            return scenes.Length > 0 ? scenes[Battles.Next(scenes.Length)] : 0;
        }

        /// <summary>A side as RoomGroupPlayerInfo: its characters in their order, with the season score.</summary>
        private JsonObject GroupPlayer(List<BattleTable.Side> sides)
        {
            JsonArray Of(Func<BattleTable.Side, int> f) => new JsonArray(sides.Select(s => (JsonNode)f(s)).ToArray());
            BattleTable.Side first = sides[0];
            return new JsonObject
            {
                ["Account"] = first.Account, ["NickName"] = first.NickName, ["AvatarUrl"] = "", ["Icon"] = first.Icon,
                ["Score"] = RankedSeason(_account.SeasonID).Score, ["TitleID"] = 0,
                ["CharacterID"] = Of(s => s.CharacterID), ["SkinID"] = Of(s => s.SkinID), ["CardID"] = Of(s => s.CardID),
                ["CharacterRank"] = Of(_ => 1), ["MatchEffectID"] = Of(_ => 0), ["VictoryPoseID"] = Of(_ => 0),
                ["Skills"] = new JsonArray(), ["WinloseRecord"] = new JsonArray(),
            };
        }

        /// <summary>A cancel while matching drops the match; once paired, the match goes on (400402 as the normal match).</summary>
        private void UserGroupMatchCancel(JsonObject r)
        {
            if (_ranked is { Phase: RankedMatch.Matching })
            {
                _ranked = null;
                r["IsOk"] = true;
                return;
            }
            r["e"] = ErrMatchFound;
            r["IsOk"] = false;
        }

        /// <summary>user|readyGroup: the player's order, each of the three picked characters once; the bot is always
        /// ready, so table|animation follows.</summary>
        private void UserReadyGroup(JsonObject q, JsonObject r)
        {
            var order = IntsOf(q, "CharacterSortID").Select(x => (int?)x ?? 0).ToList();
            RankedMatch match = _ranked;
            if (match is not { Phase: RankedMatch.Ordering } || !RankedOrderValid(match.User.Select(s => s.CharacterID).ToList(), order))
            {
                Fail(r, "no order to set");
                r["IsOk"] = false;
                return;
            }
            match.User = order.Select(id => match.User.First(s => s.CharacterID == id)).ToList();
            r["IsOk"] = true;
            r["CharacterSortIDs"] = new JsonArray(order.Select(x => (JsonNode)x).ToArray());
            r["FinalSortID"] = new JsonArray(order.Select(x => (JsonNode)x).ToArray());
            if (PkGroup) PkOrderSet();
            else _pushes.Add(RankedAnimation(match));
        }

        /// <summary>An order names each picked character exactly once.</summary>
        public static bool RankedOrderValid(List<int> picked, List<int> order) =>
            order.Count == picked.Count && order.Distinct().Count() == order.Count && order.All(picked.Contains);

        /// <summary>table|animation with both orders; the first round follows when it has played.</summary>
        private JsonObject RankedAnimation(RankedMatch match)
        {
            match.Phase = RankedMatch.Rounds;
            JsonObject animation = BattleTable.Packet("animation", GroupPlayer(match.User), GroupPlayer(match.Bot));
            animation["Timeup"] = Program.NowMs() + RankedAnimationMs;
            animation["TimeDuration"] = RankedAnimationMs;
            _ = NextRankedRound(match, null, RankedAnimationMs);
            return animation;
        }

        /// <summary>After the wait, the next round's room|normalMatch (MatchType 5) against the bot's character of that
        /// round; user|ready then starts its table as in the normal match. Nothing if the match was left meanwhile.</summary>
        private async Task NextRankedRound(RankedMatch match, BattleTable last, int waitMs)
        {
            await Task.Delay(waitMs);
            JsonObject room;
            lock (_state)
            {
                if (_ranked != match || match.Table != last || (last != null && _table != last) || (PkGroup && _account != _pk.Inviter)) return;
                match.Round++;
                BattleTable.Side user = match.User[match.Round - 1], bot = match.Bot[match.Round - 1];
                _table = match.Table = new BattleTable(_state.Spec, System.Threading.Interlocked.Increment(ref _roundSerial), match.SceneID, user, bot, Battles);
                _story = null;
                long now = Program.NowMs();
                int score = RankedSeason(_account.SeasonID).Score;
                room = new JsonObject
                {
                    ["t"] = "room", ["m"] = "normalMatch", ["e"] = 0, ["ErrString"] = "", ["s"] = "",
                    ["MatchType"] = match.MatchType, ["State"] = _table.State, ["SceneID"] = match.SceneID,
                    ["CurRoundCount"] = match.Round - 1, ["MaxRoundCount"] = 3,
                    ["ReadyDuration"] = MatchReadyMs, ["ReadyTimeup"] = now + MatchReadyMs, ["TimeDuration"] = BattleTable.FightMs,
                    ["Players"] = new JsonArray(MatchPlayer(user, score), MatchPlayer(bot, score)),
                };
                if (PkGroup) PkRound(match, room);
            }
            await Send(room, "push");
        }

        /// <summary>table|result of a ranked round (no score moves by a round); the decided match's table|finish
        /// (Settled sends it after the result) moves the season score, else the next round follows.</summary>
        private JsonObject RankedSettle(BattleTable table)
        {
            RankedMatch match = _ranked;
            BattleTable.Side mine = MineOf(table), foe = table.Other(mine);
            match.Results.Add(table.ResultTypeOf(mine));
            JsonObject Player(BattleTable.Side s) => new JsonObject
            {
                ["Account"] = s.Account, ["NickName"] = s.NickName, ["AvatarUrl"] = "", ["CharacterID"] = s.CharacterID, ["Icon"] = s.Icon,
                ["IconFrame"] = s.IconFrame, ["HP"] = s.HP, ["ResultType"] = table.ResultTypeOf(s), ["Awards"] = new JsonArray(),
                ["StatisticsTotalDmgAtkValue"] = s.DamageDealt, ["StatisticsTotalDefAtkValue"] = table.Other(s).DamageDealt,
                ["Statistics"] = new JsonArray(), ["ResultCharacterExpUp"] = s == mine ? CharacterExpUp(s.CharacterID) : null,
            };
            JsonObject result = BattleTable.Packet("result", Player(mine), Player(foe));
            result["MatchType"] = match.MatchType;
            result["ResultMode"] = table.ResultMode;
            result["CurRoundCount"] = match.Round;
            result["MaxRoundCount"] = 3;
            match.TableResults.Add(new JsonObject { ["MatchType"] = match.MatchType, ["ResultMode"] = table.ResultMode, ["Players"] = result["Players"].DeepClone() });
            if (!match.Decided)
            {
                _ = NextRankedRound(match, table, RankedRoundGapMs);
                return result;
            }
            if (match.MatchType == MatchTypeRace)
            {
                match.Finish = RaceFinish(match, table);
                return result;
            }

            var season = RankedSeason(_account.SeasonID);
            int final = match.FinalResult, before = season.Score;
            if (_pk?.Table != table)   // a friend PK moves no score
            {
                season.Score = RankedScoreAfter(before, final);
                season.ScoreMax = Math.Max(season.ScoreMax, season.Score);
                Tally(_account, RecordGroup, final, season.Score);
                _state.Save();
            }
            JsonObject Final(BattleTable.Side s, bool self) => new JsonObject
            {
                ["Account"] = s.Account, ["NickName"] = s.NickName, ["AvatarUrl"] = "", ["CharacterID"] = s.CharacterID, ["Icon"] = s.Icon,
                ["ResultType"] = self ? final : final == BattleTable.ResultTie ? final : 1 - final,
                ["BeforeScore"] = self ? before : 0, ["AfterScore"] = self ? season.Score : 0, ["Awards"] = new JsonArray(),
            };
            match.Finish = BattleTable.Packet("finish", Final(mine, true), Final(foe, false));
            match.Finish["MatchType"] = MatchTypeRanked;
            match.Finish["ResultMode"] = table.ResultMode;
            match.Finish["TableID"] = match.TableID;
            match.Finish["SeasonID"] = _account.SeasonID;
            match.Finish["TableRoundCount"] = match.Round;
            match.Finish["TableResults"] = match.TableResults.DeepClone();
            return result;
        }

        /// <summary>A round's character exp of the player's side: the owned character's level and exp (no exp is given).</summary>
        private JsonObject CharacterExpUp(int characterId)
        {
            Account.OwnedCharacter owned = _account.Characters.FirstOrDefault(c => c.CharacterID == characterId);
            return new JsonObject { ["BeforeLv"] = owned?.Level ?? 1, ["AfterLv"] = owned?.Level ?? 1, ["BeforeExp"] = owned?.Exp ?? 0, ["AfterExp"] = owned?.Exp ?? 0 };
        }

        /// <summary>The season score after a match of that result: up on a victory, down on a defeat, never below 0.</summary>
        public static int RankedScoreAfter(int before, int result) =>
            Math.Max(0, before + (result == BattleTable.ResultVictory ? RankedScoreVictory : result == BattleTable.ResultDefeat ? RankedScoreDefeat : 0));
    }
}
