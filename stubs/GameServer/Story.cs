// Server stand-in (no counterpart in the client): the main story and the student story. Chapter lists come from the
// account's cleared stages; room|pVE plays a stage against the monster of its scenes (Scenes SCENE_MONSTER, Monsters
// table) on the normal match's table, one round per scene of the stage (user|next between them), then table|finishPVE
// with the stage's awards (granted the first time only) and the stage marked cleared.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace GameServer
{
    public partial class GameSocket
    {
        /// <summary>MatchType of a main-story and a student-story battle (the client compares these literals).</summary>
        private const int MatchMainStory = 4, MatchStudentStory = 41;
        private const int StageColumns = 30;

        /// <summary>The story stage being fought: its chapter, stage, the scenes of its rounds and the round played.</summary>
        private class StoryStage
        {
            public string Table = "", KeyField = "", ChapterKey = "";
            public int Stage, Round, CharacterID;
            public List<int> Scenes = new List<int>();
            public List<int[]> Skills = new List<int[]>();
            public List<List<string>> Reward = new List<List<string>>();
            /// <summary>table|finishPVE, once the last round's result is out; sent after it.</summary>
            public JsonObject Finish;
        }

        private StoryStage _story;

        /// <summary>A chapter row's stages in column order: the scene ids of each (SCENE_ID_nn) and its reward (ITEM_ID_nn).</summary>
        private static List<(List<int> Scenes, List<List<string>> Reward)> Stages(JsonObject chapter)
        {
            var stages = new List<(List<int>, List<List<string>>)>();
            for (int i = 1; i <= StageColumns; i++)
            {
                var scenes = (chapter[$"SCENE_ID_{i:00}"] as JsonArray ?? new JsonArray()).Where(x => x != null)
                    .Select(x => int.TryParse(x.ToString(), out int id) ? id : 0).Where(id => id > 0).ToList();
                if (scenes.Count == 0) continue;
                stages.Add((scenes, Rewards(chapter[$"ITEM_ID_{i:00}"] ?? chapter[$"ITEM_ID_{i}"])));
            }
            return stages;
        }

        /// <summary>A reward column: [item name, amount] entries.</summary>
        private static List<List<string>> Rewards(JsonNode column) => (column as JsonArray ?? new JsonArray()).OfType<JsonArray>()
            .Select(e => e.Select(x => x?.ToString() ?? "").ToList()).ToList();

        /// <summary>Grants [item name, amount] entries (prize type and target from the Items table) and lists them as awards.</summary>
        private JsonArray GrantItems(List<List<string>> entries, string typeKey)
        {
            var awards = new JsonArray();
            foreach (List<string> entry in entries.Where(e => e.Count >= 2))
            {
                JsonObject item = _state.Spec.Settings("Items").FirstOrDefault(i => (string)i["ITEM_NAME"] == entry[0]);
                string prizeType = (string)item?["PRIZE_TYPE"] ?? entry[0], target = (string)item?["TARGET_ID"] ?? "0";
                long amount = long.TryParse(entry[1], out long n) ? n : 0;
                Grant(prizeType, target, amount);
                awards.Add(new JsonObject { ["TypeKey"] = typeKey, ["PrizeType"] = prizeType, ["TargetID"] = target, ["Amount"] = amount, ["After"] = Amount(prizeType, target) });
            }
            return awards;
        }

        private List<int> Cleared(string chapterKey) =>
            _account.ClearedStages.TryGetValue(chapterKey, out var done) ? done : new List<int>();

        /// <summary>The chapters asked for (all of the table's when none is named), each stage done once cleared.</summary>
        private void ChapterList(JsonObject q, JsonObject r, string keysField, string table, string keyField)
        {
            var asked = new HashSet<string>((q[keysField] as JsonArray ?? new JsonArray()).Where(k => k != null).Select(k => (string)k));
            r[keysField] = new JsonArray(asked.Select(k => (JsonNode)k).ToArray());
            r["List"] = new JsonArray(_state.Spec.Settings(table)
                .Where(s => (string)s[keyField] != null && (asked.Count == 0 || asked.Contains((string)s[keyField])))
                .Select(s =>
                {
                    string key = (string)s[keyField];
                    var scenes = Stages(s).Select((_, i) => new JsonObject { ["ID"] = i + 1, ["IsDone"] = Cleared(key).Contains(i + 1) }).ToList();
                    return (JsonNode)new JsonObject
                    {
                        [keyField == "CHAPTER_MAIN_KEY" ? "ChapterMainKey" : "ChapterCharacterKey"] = key,
                        ["IsDone"] = scenes.Count > 0 && scenes.All(x => (bool)x["IsDone"]),
                        ["ChapterScenes"] = new JsonArray(scenes.Select(x => (JsonNode)x).ToArray()),
                    };
                }).ToArray());
        }

        /// <summary>self|info ChapterMain: the last main-story stage cleared (MaxLast, TimeLast), as the client's unlocks read it.</summary>
        private JsonObject ChapterMainInfo()
        {
            JsonObject Last() => new JsonObject { ["ChapterMainKey"] = _account.LastMainKey, ["ChapterSceneID"] = _account.LastMainStage };
            return new JsonObject { ["MaxLast"] = Last(), ["TimeLast"] = Last() };
        }

        /// <summary>room|pVE: a stage of a main chapter (ChapterMainKey) or a character chapter (ChapterCharacterKey), fought
        /// with the asked character. A chapter whose prerequisite stage is not cleared, an unknown stage or an unowned
        /// character is refused.</summary>
        private void RoomPVE(JsonObject q, JsonObject r)
        {
            string mainKey = Str(q, "ChapterMainKey"), characterKey = Str(q, "ChapterCharacterKey");
            bool main = !string.IsNullOrEmpty(mainKey);
            var story = new StoryStage
            {
                Table = main ? "ChapterMains" : "ChapterCharacters",
                KeyField = main ? "CHAPTER_MAIN_KEY" : "CHAPTER_CHARACTER_KEY",
                ChapterKey = main ? mainKey : characterKey,
                Stage = Int(q, "ChapterSceneID") ?? 0,
                CharacterID = Int(q, "SelectCharacterID") ?? 0,
            };
            JsonObject chapter = _state.Spec.Settings(story.Table).FirstOrDefault(s => (string)s[story.KeyField] == story.ChapterKey);
            var stages = chapter == null ? new List<(List<int>, List<List<string>>)>() : Stages(chapter);
            if (chapter == null || story.Stage < 1 || story.Stage > stages.Count || !_account.Characters.Any(c => c.CharacterID == story.CharacterID)
                || !PrerequisiteCleared(chapter, story) || _table is { Ended: false, State: not BattleTable.StateMatched })
            {
                Fail(r, "stage not open");
                return;
            }
            (story.Scenes, story.Reward) = stages[story.Stage - 1];
            story.Skills = SkillsOf(story.CharacterID, IntsOf(q, "SelectSkillIDs").Where(x => x != null).Select(x => (int)x).ToList());
            _story = story;
            _clubFight = null;
            StoryRound(r);
        }

        /// <summary>A main chapter's PREREQUISITE [chapter, stage, ...] must be cleared (stage 0: the whole chapter); a
        /// chapter's stage after the first needs the stage before it.</summary>
        private bool PrerequisiteCleared(JsonObject chapter, StoryStage story)
        {
            if (story.Stage > 1 && !Cleared(story.ChapterKey).Contains(story.Stage - 1)) return false;
            var pre = (chapter["PREREQUISITE"] as JsonArray ?? new JsonArray()).Select(x => x?.ToString().Trim() ?? "").ToList();
            if (pre.Count == 0 || pre[0] == "") return true;
            int stage = pre.Count > 1 && int.TryParse(pre[1], out int s) ? s : 0;
            JsonObject pc = _state.Spec.Settings("ChapterMains").FirstOrDefault(c => (string)c["CHAPTER_MAIN_KEY"] == pre[0]);
            int count = pc == null ? 0 : Stages(pc).Count;
            return stage > 0 ? Cleared(pre[0]).Contains(stage) : Enumerable.Range(1, count).All(Cleared(pre[0]).Contains);
        }

        /// <summary>The next round of the stage: a table against the monster of its scene; answers the room (first
        /// round) and pushes table|init (the client sends no user|ready for a PvE battle).</summary>
        private void StoryRound(JsonObject r)
        {
            StoryStage story = _story;
            int sceneId = story.Scenes[story.Round];
            story.Round++;
            JsonObject scene = _state.Spec.Settings("Scenes").FirstOrDefault(s => (int?)s["SCENE_ID"] == sceneId);
            (BattleTable.Side user, BattleTable.Side foe) = NewMonsterTable(story.CharacterID, story.Skills, sceneId, (int?)scene?["SCENE_MONSTER"] ?? 0);
            _table.State = BattleTable.StateReady;
            if (story.Round == 1)
            {
                long now = Program.NowMs();
                r["State"] = _table.State;
                r["SceneID"] = sceneId;
                r["CurRoundCount"] = story.Round;
                r["MaxRoundCount"] = story.Scenes.Count;
                r["ReadyDuration"] = MatchReadyMs;
                r["ReadyTimeup"] = now + MatchReadyMs;
                r["TimeDuration"] = BattleTable.FightMs;
                r["Players"] = new JsonArray(MatchPlayer(user, _account.RankScore), MatchPlayer(foe, 0));
            }
            JsonObject init = BattleTable.Packet("init", BattleTable.InitPlayer(user), BattleTable.InitPlayer(foe));
            init["RoundID"] = _table.RoundID;
            init["SceneID"] = sceneId;
            init["CurRoundCount"] = story.Round;
            init["ChapterMainKey"] = story.Table == "ChapterMains" ? story.ChapterKey : "";
            init["ChapterCharacterKey"] = story.Table == "ChapterMains" ? "" : story.ChapterKey;
            init["FriendInviterAccount"] = "";
            init["SpacConf"] = SpacConf();
            _pushes.Add(init);
        }

        /// <summary>A new table of the account's character (with those skills) against a monster of the Monsters table
        /// on the scene; it waits for the player's readyfight.</summary>
        private (BattleTable.Side User, BattleTable.Side Foe) NewMonsterTable(int characterId, List<int[]> userSkills, int sceneId, int monsterId)
        {
            JsonObject monster = _state.Spec.Settings("Monsters").FirstOrDefault(m => (int?)m["MONSTER_ID"] == monsterId);
            Account.OwnedCharacter owned = _account.Characters.First(c => c.CharacterID == characterId);
            long round = System.Threading.Interlocked.Increment(ref _roundSerial);
            var user = new BattleTable.Side
            {
                Account = _account.Name, NickName = _account.NickName, PlayerID = _account.ID, CharacterID = characterId,
                CharacterLv = owned.Level, SkinID = owned.SkinID, CardID = FirstCard(characterId), Icon = _account.Icon, IconFrame = _account.IconFrame,
                Skills = userSkills,
            };
            var skills = SpecData.Ints(monster?["MONSTER_SKILLS"]);
            var levels = SpecData.Ints(monster?["MONSTER_SKILLS_LV"]);
            var foe = new BattleTable.Side
            {
                Account = "Monster", NickName = (string)monster?["MONSTER_NAME"] ?? "", CharacterID = monsterId, IsBot = true,
                SkinID = (int?)monster?["SKIN_ID"] ?? 0,
                Skills = skills.Select((id, i) => new[] { id, i < levels.Count ? levels[i] : 1 }).ToList(),
            };
            _table = new BattleTable(_state.Spec, round, sceneId, user, foe, Battles);
            foe.MaxHP = foe.HP = (int?)monster?["MONSTER_HP"] ?? 1;
            foe.Attack = (int?)monster?["MONSTER_ATTACK"] ?? 0;
            foe.Healing = (int?)monster?["MONSTER_HEAL"] ?? 0;
            _table.State = BattleTable.StateReady;
            return (user, foe);
        }

        /// <summary>user|next: the round after a won round of the stage.</summary>
        private void UserNext(JsonObject r)
        {
            if (WeekBossNext(r)) return;
            if (_story == null || _story.Finish != null || _table == null || _table.ResultTypeOf(_table.User) != BattleTable.ResultVictory
                || _story.Round >= _story.Scenes.Count)
            {
                Fail(r, "no next round");
                return;
            }
            r["IsOk"] = true;
            StoryRound(r);
        }

        /// <summary>table|result of a story round (MatchType 4 or 41); after the last round or a lost one, table|finishPVE
        /// follows: a won stage is marked cleared and its reward granted the first time only.</summary>
        private JsonObject StorySettle(BattleTable table)
        {
            StoryStage story = _story;
            int type = table.ResultTypeOf(table.User);
            int matchType = story.Table == "ChapterMains" ? MatchMainStory : MatchStudentStory;
            JsonObject Player(BattleTable.Side s) => new JsonObject
            {
                ["Account"] = s.Account, ["NickName"] = s.NickName, ["CharacterID"] = s.CharacterID, ["Icon"] = s.Icon, ["IconFrame"] = s.IconFrame,
                ["HP"] = s.HP, ["ResultType"] = table.ResultTypeOf(s), ["Awards"] = new JsonArray(),
                ["StatisticsTotalDmgAtkValue"] = s.DamageDealt, ["StatisticsTotalDefAtkValue"] = table.Other(s).DamageDealt,
            };
            JsonObject result = BattleTable.Packet("result", Player(table.User), Player(table.Bot));
            result["MatchType"] = matchType;
            result["ResultMode"] = table.ResultMode;
            result["CurRoundCount"] = story.Round;
            result["MaxRoundCount"] = story.Scenes.Count;
            if (type == BattleTable.ResultVictory && story.Round < story.Scenes.Count) return result;

            JsonArray awards = new JsonArray();
            List<int> cleared = Cleared(story.ChapterKey);
            if (type == BattleTable.ResultVictory && !cleared.Contains(story.Stage))
            {
                _account.ClearedStages[story.ChapterKey] = cleared.Append(story.Stage).ToList();
                awards = GrantItems(story.Reward, "Story");
                if (story.Table == "ChapterMains")
                {
                    _account.LastMainKey = story.ChapterKey;
                    _account.LastMainStage = story.Stage;
                }
            }
            _state.Save();
            JsonObject finish = BattleTable.Packet("finishPVE",
                new JsonObject { ["Account"] = table.User.Account, ["ResultType"] = type, ["Awards"] = awards },
                new JsonObject { ["Account"] = table.Bot.Account, ["ResultType"] = table.ResultTypeOf(table.Bot), ["Awards"] = new JsonArray() });
            finish["TableID"] = table.RoundID;
            finish["TableRoundCount"] = story.Round;
            finish["MatchType"] = matchType;
            story.Finish = finish;
            return result;
        }

        /// <summary>chapter|mainDone / characterDone: a chapter whose stages are all cleared gives its CHAPTER_REWARD
        /// ([item name, amount] entries) once.</summary>
        private void ChapterDone(JsonObject q, JsonObject r, string table, string keyField, string replyKey)
        {
            string key = Str(q, replyKey);
            r[replyKey] = key;
            JsonObject chapter = _state.Spec.Settings(table).FirstOrDefault(s => (string)s[keyField] == key);
            int count = chapter == null ? 0 : Stages(chapter).Count;
            if (chapter == null || count == 0 || !Enumerable.Range(1, count).All(Cleared(key).Contains) || _account.ClaimedChapters.Contains(key))
            {
                Fail(r, "chapter reward not claimable");
                return;
            }
            _account.ClaimedChapters.Add(key);
            JsonArray awards = GrantItems(Rewards(chapter["CHAPTER_REWARD"]), "Chapter");
            _state.Save();
            r["IsOk"] = true;
            r["Awards"] = awards;
        }
    }
}
