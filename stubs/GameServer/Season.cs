// Part of the game server stand-in (stubs/GameServer; the real server is not rebuilt).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace GameServer
{
    /// <summary>
    /// The theme season (seasonactivity|*): the running season's tables, its missions and their claims, story reads,
    /// the mini-game plays with their stars and coin, the season shop, and the relay and team-vs states. Progress is
    /// counted from what this server keeps of the account; conditions it never sees (club bosses, the dice map's local laps) stay at 0.
    /// </summary>
    public partial class GameSocket
    {
        private const long DayMs = 86400000L;

        /// <summary>The season's days are counted at UTC+8, as the client's SeasonTime does.</summary>
        private static string SeasonDay(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).ToOffset(TimeSpan.FromHours(8)).ToString("yyyyMMdd");

        private static bool InRange(JsonObject row, string open, string end, long now) =>
            ((long?)row[open] ?? 0) <= now && (((long?)row[end] ?? 0) == 0 || now < (long?)row[end]);

        private IEnumerable<JsonObject> RunningSeasons(long now) => _state.Spec.Settings("Seasons").Where(s => InRange(s, "START_TIME", "END_TIME", now));

        private JsonObject SeasonEvent(int eventId) => _state.Spec.Settings("SeasonEvents").FirstOrDefault(e => (int?)e["EVENT_ID"] == eventId);

        private IEnumerable<JsonObject> EventMissions(int eventId) => _state.Spec.Settings("SeasonMissions").Where(m => (int?)m["EVENT_ID"] == eventId);

        private static JsonArray Copies(IEnumerable<JsonObject> rows) => new JsonArray(rows.Select(r => r.DeepClone()).ToArray());

        /// <summary>
        /// The running seasons with their events, mini-game levels and milestone rows (none when no season runs), and
        /// which of them have a mission to claim. Entering the lobby counts a login day.
        /// </summary>
        private void SeasonActivityInfo(JsonObject r)
        {
            long now = Program.NowMs();
            if (Str(r, "s") == "LobbyEnter" && !_account.SeasonLoginDays.Contains(SeasonDay(now)))
                _account.SeasonLoginDays.Add(SeasonDay(now));
            var seasons = RunningSeasons(now).ToList();
            var seasonIds = new HashSet<int>(seasons.Select(s => (int?)s["SEASON_ID"] ?? 0));
            var events = _state.Spec.Settings("SeasonEvents").Where(e => seasonIds.Contains((int?)e["SEASON_ID"] ?? 0)).ToList();
            var eventIds = new HashSet<int>(events.Select(e => (int?)e["EVENT_ID"] ?? 0));
            r["Now"] = now;
            r["Seasons"] = Copies(seasons);
            r["Events"] = Copies(events);
            r["MiniGameLevels"] = Copies(_state.Spec.Settings("MiniGameLevels").Where(l => eventIds.Contains((int?)l["EVENT_ID"] ?? 0)));
            r["EventMilestones"] = Copies(_state.Spec.Settings("EventMilestones").Where(l => eventIds.Contains((int?)l["EVENT_ID"] ?? 0)));
            var eventClaimable = new JsonObject();
            foreach (JsonObject e in events.Where(e => InRange(e, "OPEN_TIME", "END_TIME", now)))
                eventClaimable[((int?)e["EVENT_ID"] ?? 0).ToString()] = EventMissions((int?)e["EVENT_ID"] ?? 0).Any(m => MissionClaimable(m, now));
            var seasonClaimable = new JsonObject();
            foreach (int id in seasonIds)
                seasonClaimable[id.ToString()] = events.Any(e => (int?)e["SEASON_ID"] == id && eventClaimable[((int?)e["EVENT_ID"] ?? 0).ToString()] is JsonValue v && (bool)v);
            r["SeasonClaimable"] = seasonClaimable;
            r["EventClaimable"] = eventClaimable;
            r["PassTicketClaimable"] = new JsonObject();
        }

        private void SeasonStoryList(JsonObject r)
        {
            r["Stories"] = new JsonArray(_account.StoriesRead.Select(p => (JsonNode)new JsonObject { ["StoryKey"] = p.Key, ["ReadAt"] = p.Value }).ToArray());
        }

        private void SeasonStoryRead(JsonObject q, JsonObject r)
        {
            string key = Str(q, "StoryKey");
            if (key.Length == 0)
            {
                Fail(r, "StoryKey missing");
                return;
            }
            if (!_account.StoriesRead.ContainsKey(key)) _account.StoriesRead[key] = Program.NowMs();
            r["StoryKey"] = key;
            r["ReadAt"] = _account.StoriesRead[key];
        }

        /// <summary>
        /// A mission's progress (all of it, and today's part) from what the server keeps: lobby login days, story reads,
        /// finished mini-game plays, valid battles, relay laps, team-vs points, milestone points and done sibling
        /// missions. A "DISTINCT_DAY" mission counts days.
        /// </summary>
        private (int amount, int today) MissionProgress(JsonObject m, long now)
        {
            int eventId = (int?)m["EVENT_ID"] ?? 0;
            JsonObject ev = SeasonEvent(eventId);
            long open = (long?)ev?["OPEN_TIME"] ?? 0, end = (long?)ev?["END_TIME"] ?? 0;
            bool InEvent(long t) => t >= open && (end == 0 || t < end);
            string today = SeasonDay(now), param = m["CONDITION_PARAM"]?.ToString() ?? "";
            bool byDay = (string)m["COUNT_MODE"] == "DISTINCT_DAY";
            (int, int) Count(IEnumerable<long> times)
            {
                var days = times.Where(InEvent).Select(SeasonDay).ToList();
                int ofToday = days.Count(d => d == today);
                return byDay ? (days.Distinct().Count(), Math.Min(1, ofToday)) : (days.Count, ofToday);
            }
            switch ((string)m["CONDITION"])
            {
                case "登入":
                    return (_account.SeasonLoginDays.Count(d => string.CompareOrdinal(d, SeasonDay(open)) >= 0 && (end == 0 || string.CompareOrdinal(d, SeasonDay(end)) <= 0)),
                        _account.SeasonLoginDays.Contains(today) ? 1 : 0);
                case "閱讀劇情":
                    string story = param.Length > 0 ? param : (string)ev?["STORY_KEY"] ?? "";
                    return _account.StoriesRead.TryGetValue(story, out long at) ? (1, SeasonDay(at) == today ? 1 : 0) : (0, 0);
                case "小遊戲遊玩":
                    return Count(_account.MiniGamePlays.Where(p => p.FinishedAt > 0).Select(p => p.FinishedAt));
                case "有效戰鬥":
                    return Count(_account.ValidBattles);
                case "接力圈數":
                    return (_account.RelayBatons.Count(b => b.EventID == eventId) / RelayDailyBatons, 0);
                case "紅白積分":
                    var points = _account.TeamVsGames.Where(g => g.EventID == eventId).ToList();
                    return (points.Sum(g => g.Added), points.Where(g => SeasonDay(g.At) == today).Sum(g => g.Added));
                case "活動里程個人點數":
                    var milestone = MilestonePoints(_account, eventId, now);
                    return (milestone.total, milestone.today);
                case "活動任務完成數":
                    var ids = param.Split(';').Where(s => int.TryParse(s, out _)).Select(int.Parse).ToList();
                    var children = ids.Count > 0
                        ? _state.Spec.Settings("SeasonMissions").Where(c => ids.Contains((int?)c["EVENT_MISSION_ID"] ?? 0))
                        : EventMissions(eventId).Where(c => (int?)c["PARENT_MISSION_ID"] == (int?)m["EVENT_MISSION_ID"]);
                    return (children.Count(c => MissionProgress(c, now).amount >= ((int?)c["ACHIEVED_QUANTITY"] ?? 1)), 0);
                default:
                    return (0, 0);
            }
        }

        /// <summary>
        /// Personal milestone points: each day, each source of the EventMilestones row that this server sees (a finished
        /// mini-game play "小遊戲遊玩", a valid battle "有效戰鬥") gives its POINT up to DAILY_COUNT times, and the day's
        /// points stop at DAILY_POINT_CAP.
        /// </summary>
        private (int total, int today) MilestonePoints(Account account, int eventId, long now)
        {
            JsonObject row = _state.Spec.Settings("EventMilestones").FirstOrDefault(x => (int?)x["EVENT_ID"] == eventId);
            if (row == null) return (0, 0);
            JsonObject ev = SeasonEvent(eventId);
            long open = (long?)ev?["OPEN_TIME"] ?? 0;
            int cap = (int?)row["DAILY_POINT_CAP"] ?? 0, total = 0, today = 0;
            var sources = new Dictionary<string, List<string>>
            {
                ["小遊戲遊玩"] = account.MiniGamePlays.Where(p => p.FinishedAt >= open).Select(p => SeasonDay(p.FinishedAt)).ToList(),
                ["有效戰鬥"] = account.ValidBattles.Where(t => t >= open).Select(SeasonDay).ToList(),
            };
            foreach (string day in sources.Values.SelectMany(d => d).Distinct())
            {
                int points = 0;
                for (int i = 1; row["SRC" + i + "_CONDITION"] != null; i++)
                {
                    if (!sources.TryGetValue((string)row["SRC" + i + "_CONDITION"], out var days)) continue;
                    int limit = (int?)row["SRC" + i + "_DAILY_COUNT"] ?? 0, count = days.Count(d => d == day);
                    points += (limit > 0 ? Math.Min(limit, count) : count) * ((int?)row["SRC" + i + "_POINT"] ?? 0);
                }
                if (cap > 0) points = Math.Min(cap, points);
                total += points;
                if (day == SeasonDay(now)) today = points;
            }
            return (total, today);
        }

        /// <summary>Claimed, and for a daily-reset mission claimed today.</summary>
        private bool MissionClaimed(JsonObject m, long now) =>
            _account.SeasonMissionClaims.TryGetValue((int?)m["EVENT_MISSION_ID"] ?? 0, out string day)
            && ((string)m["RESET_TIME_TYPE"] != "每日重置" || day == SeasonDay(now));

        private bool MissionClaimable(JsonObject m, long now) =>
            ((int?)m["PARENT_MISSION_ID"] ?? 0) <= 0 && ((int?)m["ACHIEVED_QUANTITY"] ?? 0) > 0
            && MissionProgress(m, now).amount >= (int?)m["ACHIEVED_QUANTITY"] && !MissionClaimed(m, now)
            && !(((int?)m["CLUB_ONLY"] ?? 0) == 1);

        private void SeasonMissionList(JsonObject q, JsonObject r)
        {
            long now = Program.NowMs();
            int eventId = Int(q, "EventID") ?? 0;
            if (SeasonEvent(eventId) == null)
            {
                Fail(r, "no such event");
                return;
            }
            r["EventID"] = eventId;
            r["Missions"] = new JsonArray(EventMissions(eventId).Select(m =>
            {
                var (amount, today) = MissionProgress(m, now);
                return (JsonNode)new JsonObject
                {
                    ["MissionID"] = (int?)m["EVENT_MISSION_ID"] ?? 0,
                    ["ParentMissionID"] = (int?)m["PARENT_MISSION_ID"] ?? 0,
                    ["Amount"] = amount,
                    ["TodayAmount"] = today,
                    ["Claimed"] = MissionClaimed(m, now),
                    ["Conf"] = m.DeepClone(),
                };
            }).ToArray());
        }

        /// <summary>
        /// The account's points and its club's (0s with no club): the members' points summed, and a target of the
        /// milestone row's TARGET_PER_MEMBER for each active member, one who entered the club room on a day since the
        /// event opened (guessed).
        /// </summary>
        private void SeasonMilestoneInfo(JsonObject q, JsonObject r)
        {
            long now = Program.NowMs();
            int eventId = Int(q, "EventID") ?? 0;
            var (total, today) = MilestonePoints(_account, eventId, now);
            Club club = MyClub;
            string openDay = DateTimeOffset.FromUnixTimeMilliseconds((long?)SeasonEvent(eventId)?["OPEN_TIME"] ?? 0).UtcDateTime.ToString("yyyyMMdd");
            int active = club?.Members.Count(m => club.ActiveDays.TryGetValue(m.AccountID, out var days) && days.Any(d => string.CompareOrdinal(d, openDay) >= 0)) ?? 0;
            JsonObject row = _state.Spec.Settings("EventMilestones").FirstOrDefault(x => (int?)x["EVENT_ID"] == eventId);
            r["EventID"] = eventId;
            r["PersonalPoint"] = total;
            r["TodayPersonalPoint"] = today;
            r["ClubID"] = club?.ClubID ?? 0;
            r["ClubPoint"] = club?.Members.Select(m => AccountOf(m.AccountID)).Where(a => a != null).Sum(a => MilestonePoints(a, eventId, now).total) ?? 0;
            r["ClubTarget"] = active * ((int?)row?["TARGET_PER_MEMBER"] ?? 0);
            r["ActiveMemberCount"] = active;
            r["Advances"] = new JsonArray();
        }

        /// <summary>The item a mission or level pays: the Items row named ITEM_NAME.</summary>
        private (string type, string target) ItemOf(string itemName)
        {
            JsonObject item = _state.Spec.Settings("Items").FirstOrDefault(i => (string)i["ITEM_NAME"] == itemName);
            return ((string)item?["PRIZE_TYPE"] ?? itemName ?? "", (string)item?["TARGET_ID"] ?? "0");
        }

        private JsonObject Award(string type, string target, long amount)
        {
            Grant(type, target, amount);
            return new JsonObject { ["PrizeType"] = type, ["TargetID"] = target, ["Amount"] = amount, ["After"] = Amount(type, target) };
        }

        /// <summary>Pays a reached, unclaimed mission of an open event its ITEM_NAME × QUANTITY.</summary>
        private void SeasonMissionRewardGet(JsonObject q, JsonObject r)
        {
            long now = Program.NowMs();
            int id = Int(q, "MissionID") ?? 0;
            JsonObject m = _state.Spec.Settings("SeasonMissions").FirstOrDefault(x => (int?)x["EVENT_MISSION_ID"] == id);
            JsonObject ev = m == null ? null : SeasonEvent((int?)m["EVENT_ID"] ?? 0);
            if (ev == null || !InRange(ev, "OPEN_TIME", "END_TIME", now) || !MissionClaimable(m, now))
            {
                Fail(r, "mission not claimable");
                return;
            }
            _account.SeasonMissionClaims[id] = SeasonDay(now);
            var (type, target) = ItemOf((string)m["ITEM_NAME"]);
            r["MissionID"] = id;
            r["Awards"] = new JsonArray(Award(type, target, (long?)m["QUANTITY"] ?? 0));
        }

        private JsonObject LevelRow(int levelId) => _state.Spec.Settings("MiniGameLevels").FirstOrDefault(l => (int?)l["MINIGAME_LEVEL_ID"] == levelId);

        private int BestStar(int levelId) => _account.MiniGamePlays.Where(p => p.LevelID == levelId).Select(p => p.Star).DefaultIfEmpty(0).Max();

        private void SeasonMiniGameList(JsonObject r)
        {
            r["Starts"] = new JsonArray(_account.MiniGamePlays.Select(p => (JsonNode)new JsonObject
            {
                ["EventID"] = p.EventID,
                ["LevelID"] = p.LevelID,
                ["StartID"] = p.StartID,
                ["FinishedAt"] = p.FinishedAt,
                ["RewardCoin"] = p.RewardCoin,
                ["RewardClaimed"] = p.RewardClaimed,
                ["BestStar"] = BestStar(p.LevelID),
            }).ToArray());
        }

        /// <summary>A play of a level of an open event; the account's unfinished play named in ReuseStartID is taken for it.</summary>
        private void SeasonMiniGameStart(JsonObject q, JsonObject r)
        {
            long now = Program.NowMs();
            int eventId = Int(q, "EventID") ?? 0, levelId = Int(q, "LevelID") ?? 0;
            JsonObject level = LevelRow(levelId), ev = SeasonEvent(eventId);
            if (level == null || (int?)level["EVENT_ID"] != eventId || ev == null || !InRange(ev, "OPEN_TIME", "END_TIME", now)
                || now < ((long?)ev["OPEN_TIME"] ?? 0) + (((int?)level["OPEN_DAY"] ?? 1) - 1) * DayMs)
            {
                Fail(r, "level not open");
                return;
            }
            string reuse = Str(q, "ReuseStartID");
            Account.MiniGamePlay play = _account.MiniGamePlays.FirstOrDefault(p => reuse.Length > 0 && p.StartID == reuse);
            if (reuse.Length > 0 && (play == null || play.FinishedAt > 0))
            {
                Fail(r, "start not reusable");
                return;
            }
            if (play == null)
            {
                play = new Account.MiniGamePlay { StartID = $"{_account.ID}-{_account.MiniGamePlays.Count + 1}" };
                _account.MiniGamePlays.Add(play);
            }
            play.EventID = eventId;
            play.LevelID = levelId;
            play.StartedAt = now;
            r["StartID"] = play.StartID;
        }

        /// <summary>
        /// Ends a play with its stars (0 to 3). A level after the first needs a star on the one before; a play shorter
        /// than MIN_PLAY_SEC does not count. The coin is that of the star steps the best star newly reaches
        /// (CLEAR_COIN, STAR2_COIN, STAR3_COIN); a second finish of one play is a duplicate.
        /// </summary>
        private void SeasonMiniGameFinish(JsonObject q, JsonObject r)
        {
            long now = Program.NowMs();
            string startId = Str(q, "StartID");
            Account.MiniGamePlay play = _account.MiniGamePlays.FirstOrDefault(p => p.StartID == startId);
            JsonObject level = play == null ? null : LevelRow(play.LevelID);
            if (level == null)
            {
                Fail(r, "no such start");
                return;
            }
            if (play.FinishedAt > 0)
            {
                r["Duplicate"] = true;
                r["RewardCoin"] = play.RewardCoin;
                r["BestStar"] = BestStar(play.LevelID);
                return;
            }
            int no = (int?)level["LEVEL_NO"] ?? 1;
            JsonObject previous = _state.Spec.Settings("MiniGameLevels").FirstOrDefault(l => (int?)l["EVENT_ID"] == play.EventID && (int?)l["LEVEL_NO"] == no - 1);
            if (previous != null && BestStar((int?)previous["MINIGAME_LEVEL_ID"] ?? 0) == 0)
            {
                Fail(r, "mini game level skipped");
                return;
            }
            if (now - play.StartedAt < ((int?)level["MIN_PLAY_SEC"] ?? 0) * 1000L)
            {
                Fail(r, "mini game duration insufficient");
                return;
            }
            int star = Math.Clamp(Int(q, "Star") ?? 0, 0, 3), before = BestStar(play.LevelID);
            int coin = 0;
            if (before < 1 && star >= 1) coin += (int?)level["CLEAR_COIN"] ?? 0;
            if (before < 2 && star >= 2) coin += (int?)level["STAR2_COIN"] ?? 0;
            if (before < 3 && star >= 3) coin += (int?)level["STAR3_COIN"] ?? 0;
            play.Star = star;
            play.FinishedAt = now;
            play.RewardCoin = coin;
            r["Duplicate"] = false;
            r["RewardCoin"] = coin;
            r["BestStar"] = BestStar(play.LevelID);
        }

        /// <summary>Pays a finished play's coin once, in the coin of the season the play's event belongs to.</summary>
        private void SeasonMiniGameRewardGet(JsonObject q, JsonObject r)
        {
            Account.MiniGamePlay play = _account.MiniGamePlays.FirstOrDefault(p => p.StartID == Str(q, "StartID"));
            JsonObject ev = play == null ? null : SeasonEvent(play.EventID);
            JsonObject season = _state.Spec.Settings("Seasons").FirstOrDefault(s => (int?)s["SEASON_ID"] == (int?)ev?["SEASON_ID"]);
            if (season == null || play.FinishedAt == 0 || play.RewardClaimed || play.RewardCoin <= 0)
            {
                Fail(r, "no reward to claim");
                return;
            }
            play.RewardClaimed = true;
            var (type, target) = ItemOf((string)season["SEASON_COIN"]);
            r["StartID"] = play.StartID;
            r["Awards"] = new JsonArray(Award(type, target, play.RewardCoin));
        }

        /// <summary>
        /// Buys a season-shop row (priced in "季活動幣", the coin of the season whose SHOP_TARGET is the row's ITEM_TARGET)
        /// within its purchase limit: pays the price and grants the row's ITEM_NAME × ITEM_AMOUNT. Other rows are not sold here.
        /// </summary>
        private void StorePurchase(JsonObject q, JsonObject r)
        {
            int id = Int(q, "StoreID") ?? 0, count = Math.Max(1, Int(q, "Amount") ?? 1);
            JsonObject row = _state.Spec.Settings("Stores").FirstOrDefault(s => (int?)s["STORE_ID"] == id);
            JsonObject season = row == null ? null : _state.Spec.Settings("Seasons").FirstOrDefault(s => (string)s["SHOP_TARGET"] == (string)row["ITEM_TARGET"]);
            r["StoreID"] = id;
            if (season == null || (string)row["PRICE_UNIT"] != "季活動幣" || !InRange(season, "START_TIME", "END_TIME", Program.NowMs()))
            {
                Fail(r, "not sold here");
                return;
            }
            var (coinType, coinTarget) = ItemOf((string)season["SEASON_COIN"]);
            long price = ((int?)row["ITEM_PRICE"] ?? 0) * (long)count;
            int limit = (int?)row["PURCHASE_COUNT"] ?? 0, bought = _account.StoreBought.TryGetValue(id, out int n) ? n : 0;
            if (Amount(coinType, coinTarget) < price || (limit > 0 && bought + count > limit))
            {
                r["e"] = 922;
                r["ErrString"] = "balance not enough or sold out";
                return;
            }
            Grant(coinType, coinTarget, -price);
            _account.StoreBought[id] = bought + count;
            var (type, target) = ItemOf((string)row["ITEM_NAME"]);
            long amount = ((int?)row["ITEM_AMOUNT"] ?? 1) * (long)count;
            Grant(type, target, amount);
            r["IsOk"] = true;
            r["Awards"] = new JsonArray(
                new JsonObject { ["PrizeType"] = coinType, ["TargetID"] = coinTarget, ["Amount"] = -price, ["After"] = new JsonObject { ["AfterAmount"] = Amount(coinType, coinTarget) } },
                new JsonObject { ["PrizeType"] = type, ["TargetID"] = target, ["Amount"] = amount, ["After"] = new JsonObject { ["AfterAmount"] = Amount(type, target) } });
        }

        /// <summary>The relay batons the account's valid battles passed (SeasonBattle.cs).</summary>
        private void SeasonRelayInfo(JsonObject q, JsonObject r)
        {
            int eventId = Int(q, "EventID") ?? 0;
            if (SeasonEvent(eventId)?["TEMPLATE_TYPE"]?.ToString() != "RELAY")
            {
                Fail(r, "not a relay event");
                return;
            }
            SeasonRelayProgress(eventId, r);
        }

        private void SeasonRelayProgress(int eventId, JsonObject r)
        {
            var batons = _account.RelayBatons.Where(b => b.EventID == eventId).ToList();
            string today = SeasonDay(Program.NowMs());
            r["EventID"] = eventId;
            r["TotalBatons"] = batons.Count;
            r["TodayBatons"] = batons.Count(b => SeasonDay(b.At) == today);
            r["TodayCharacterIDs"] = new JsonArray(batons.Where(b => SeasonDay(b.At) == today).Select(b => (JsonNode)b.CharacterID).ToArray());
        }

        private const int TeamVsDailyGames = 5;

        /// <summary>
        /// The account's team-vs state (its points from SeasonBattle.cs) and the weeks since the event opened: each team's
        /// points, the players who scored and the average (×100); a finished week goes to the higher average, the season
        /// to the team with more weeks. Joining needs the main story's stage 1-10 cleared, or a stage of a
        /// later main chapter (as the client's own check reads it).
        /// </summary>
        private JsonObject TeamVsInfo(int eventId, JsonObject ev)
        {
            long now = Program.NowMs(), open = (long?)ev["OPEN_TIME"] ?? 0, end = (long?)ev["END_TIME"] ?? 0;
            _account.TeamVsTeams.TryGetValue(eventId, out string team);
            var weeks = new JsonArray();
            var mine = new JsonObject();
            int redWins = 0, whiteWins = 0;
            for (int w = 1; open + (w - 1) * 7 * DayMs <= now; w++)
            {
                long weekStart = open + (w - 1) * 7 * DayMs, weekEnd = weekStart + 7 * DayMs;
                // A team's week: its players' points in the week, and how many of them scored (the average's divisor).
                (long score, long players) Week(string t)
                {
                    var points = _state.Accounts.Where(a => a.TeamVsTeams.TryGetValue(eventId, out string x) && x == t)
                        .Select(a => a.TeamVsGames.Where(g => g.EventID == eventId && g.At >= weekStart && g.At < weekEnd).Sum(g => g.Added))
                        .Where(p => p > 0).ToList();
                    return (points.Sum(), points.Count);
                }
                var (red, white) = (Week("RED"), Week("WHITE"));
                long redAverage = red.players > 0 ? red.score * 100 / red.players : 0, whiteAverage = white.players > 0 ? white.score * 100 / white.players : 0;
                string winner = weekEnd > now || redAverage == whiteAverage ? "" : redAverage > whiteAverage ? "RED" : "WHITE";
                redWins += winner == "RED" ? 1 : 0;
                whiteWins += winner == "WHITE" ? 1 : 0;
                if (_account.TeamVsGames.Any(g => g.EventID == eventId && g.At >= weekStart && g.At < weekEnd)) mine[w.ToString()] = true;
                weeks.Add(new JsonObject
                {
                    ["Week"] = w, ["RedScore"] = red.score, ["WhiteScore"] = white.score, ["RedPlayers"] = red.players, ["WhitePlayers"] = white.players,
                    ["RedAverage"] = redAverage, ["WhiteAverage"] = whiteAverage, ["Finished"] = weekEnd <= now, ["Winner"] = winner,
                });
            }
            bool finished = end > 0 && end <= now;
            return new JsonObject
            {
                ["EventID"] = eventId,
                ["Team"] = team ?? "",
                ["JoinedAt"] = 0,
                ["Score"] = _account.TeamVsGames.Where(g => g.EventID == eventId).Sum(g => g.Added),
                ["DayID"] = long.Parse(SeasonDay(now)),
                ["TodayGames"] = _account.TeamVsGames.Count(g => g.EventID == eventId && SeasonDay(g.At) == SeasonDay(now)),
                ["TodayLimit"] = TeamVsDailyGames,
                ["ExtraDayID"] = 0,
                ["TeamEligible"] = TeamVsEligible(),
                ["ParticipatedWeeks"] = mine,
                ["TeamWeeks"] = mine.DeepClone(),
                ["Weeks"] = weeks,
                ["SeasonFinished"] = finished,
                ["SeasonWinner"] = !finished || redWins == whiteWins ? "" : redWins > whiteWins ? "RED" : "WHITE",
            };
        }

        private bool TeamVsEligible()
        {
            var mains = _state.Spec.Settings("ChapterMains").Select(c => (string)c["CHAPTER_MAIN_KEY"]).ToList();
            return _account.ClearedStages.TryGetValue("S1C01", out var stages) && stages.Contains(10)
                || _account.ClearedStages.Keys.Any(k => mains.IndexOf(k) > mains.IndexOf("S1C01"));
        }

        private void SeasonTeamVsInfo(JsonObject q, JsonObject r, bool join)
        {
            int eventId = Int(q, "EventID") ?? 0;
            JsonObject ev = SeasonEvent(eventId);
            if (ev?["TEMPLATE_TYPE"]?.ToString() != "TEAM_VS")
            {
                Fail(r, "not a team-vs event");
                return;
            }
            if (join && (_account.TeamVsTeams.ContainsKey(eventId) || !TeamVsEligible()))
            {
                Fail(r, "not eligible to join");
                return;
            }
            // A joining account goes to the team with fewer players (red on a tie), for the whole season.
            if (join)
            {
                int red = _state.Accounts.Count(a => a.TeamVsTeams.TryGetValue(eventId, out string t) && t == "RED");
                _account.TeamVsTeams[eventId] = red <= _state.Accounts.Count(a => a.TeamVsTeams.ContainsKey(eventId)) - red ? "RED" : "WHITE";
            }
            r["Info"] = TeamVsInfo(eventId, ev);
        }
    }
}
