/*
 * Builds a demo theme season from the local clock and writes it into five season tables as JSON.
 * It is allowed only outside Prod, and only when an earlier injection has happened or none of the
 * five tables came from the server. Inject works out the season window, then passes shared JArrays
 * through the Add* builders. These append season, event, mini-game level, mission and milestone
 * rows through the Row, Event, Mission and Level helpers. AddPlatform edits rows made by
 * AddMiniGames and AddChallengeCard, so it must run after them. The arrays are saved only once all
 * are built, and the resulting state lives only in static properties.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Utility
{
    /// <summary>
    /// 開發者示範賽季資料：非正式環境、且伺服器尚未提供賽季資料時，在本機注入一組示範 SEASON/EVENT，
    /// 讓主題賽季外殼（小遊戲／活動里程／挑戰卡／節慶／任務清單／登入禮／接力／紅白對抗／骰子地圖）
    /// 可以實機驗收。
    /// 任一張相關 table 的資料來自伺服器就不再注入。
    /// 狀態只存在記憶體（這次 App 啟動）。
    /// </summary>
    public static class QA_ThemeSeasonDemoTable
    {
        public const int SEASON_ID = 209901;
        public const int NEXT_SEASON_ID = 209902;   // 下一季
        /// <summary>
        /// Used twice: as the ID of the current season's SEASON event row, and as the base that
        /// EventIdOf adds each mini-game type's enum value to.
        /// </summary>
        public const int EVENT_ID_BASE = 20990100;
        public const int MILESTONE_EVENT_ID = 20990110;
        public const int CARD_EVENT_ID = 20990111;
        public const int TASK_LIST_EVENT_ID = 20990112;
        public const int LOGIN_BONUS_EVENT_ID = 20990113;
        public const int RELAY_EVENT_ID = 20990114;
        public const int TEAM_VS_EVENT_ID = 20990115;
        public const int DICE_MAP_EVENT_ID = 20990116;
        private const int LOGIN_BONUS_DAYS = 7;
        private const int FOCUS_CHARACTER_ID = 1001;   // 本季焦點角色
        public const int FESTIVAL_EVENT_ID = 20990120;
        /// <summary>
        /// Worked example: level 5 gets tip ID 99990005; Level assigns a tip only to levels listed
        /// in _tipLevels.
        /// </summary>
        public const int DEMO_TIP_ID_BASE = 99990000;  // 提示 ID = 此值 + 關卡號
        /// <summary>
        /// Sets the current season's length and the next season's length; the next season starts
        /// exactly at this season's end.
        /// </summary>
        private const int SEASON_DAYS = 56;            // 8 週示範季
        private const int UNLOCK_FIRST = 3;
        /// <summary>
        /// Has two uses: the mini-game events last this many days, and each mini-game gets this
        /// many levels.
        /// </summary>
        private const int EVENT_DAYS = 15;
        /// <summary>
        /// Milestone, challenge card, relay, team-vs and dice-map events close start + 28 days
        /// after start, unless the ended state is forced.
        /// </summary>
        private const int TEMPLATE_DAYS = 28;          // 4 週示範活動
        private const int CLEAR_COIN = 120;
        private const int STAR2_COIN = 40;
        private const int STAR3_COIN = 40;
        private const string COIN = "季幣";

        public static bool IsInjected { get; private set; }
        /// <summary>賽季已結束（開發者強制看結束樣貌）</summary>
        public static bool Ended { get; private set; }
        /// <summary>示範季內目前第幾天（1＝本機今天）</summary>
        public static int Day { get; private set; } = 1;
        /// <summary>
        /// Prod never allows injection. Once IsInjected is true, injection stays allowed whatever
        /// the IsFromServer flags say, so the day or ended state can be changed again.
        /// </summary>
        public static bool CanInject =>
            StaticData.Inst.Environment != Environment.Prod &&
            (IsInjected || (!SeasonTable.Inst.IsFromServer && !SeasonEventTable.Inst.IsFromServer
                && !MiniGameLevelTable.Inst.IsFromServer && !SeasonMissionTable.Inst.IsFromServer
                && !EventMilestoneTable.Inst.IsFromServer));

        /// <summary>
        /// The result is the base ID plus the enum's integer value; AddMiniGames and AddPlatform
        /// both use it to find each mini-game's event.
        /// </summary>
        public static int EventIdOf(ThemeMiniGameType type) { return EVENT_ID_BASE + (int)type; }

        /// <summary>
        /// 注入本機示範資料（會覆蓋這 5 張 table 的本機內容）。
        /// day＝示範季內目前第幾天（1=今天）；賽季開始＝本機時間往前推 day-1 天。
        /// ended＝強制看結束狀態：各活動的結束時間改成昨天。
        /// </summary>
        public static bool Inject(int day, bool ended)
        {
            // Returns without touching Day, Ended or any table, so a refused call leaves earlier
            // demo data as it was.
            if (!CanInject)
            {
                return false;
            }

            // Clamps day to at least 1 so that start is never later than now.
            Day = Math.Max(1, day);
            Ended = ended;
            // One day is 86,400,000 ms; every window below is built from whole multiples of it.
            long DAY_MS = (long)(TimeSpan.FromDays(1).TotalMilliseconds);
            var now = SeasonTime.NowMs();
            // Example: with day 3, start = now − 2 days, so the local today falls on season day 3.
            var start = now - (Day - 1) * DAY_MS;   // 你「今天」所在的賽季天
            var end = start + SEASON_DAYS * DAY_MS;
            // Used only when ended is true, for events that end before the season does; the season
            // rows and season events still use end.
            var realEnd = now - DAY_MS;             // 昨天：結束狀態下活動的結束時間

            var seasons = new JArray();
            seasons.Add(Row(SEASON_ID, Season(SEASON_ID, "示範季", start, end)));
            // 下一季：起於本季結束後
            seasons.Add(Row(NEXT_SEASON_ID, Season(NEXT_SEASON_ID, "示範下一季", end, end + SEASON_DAYS * DAY_MS)));

            var events = new JArray();
            // The current season's SEASON event reuses EVENT_ID_BASE as its ID, and the next
            // season's event gets its own fixed ID.
            events.Add(Row(EVENT_ID_BASE, Event(EVENT_ID_BASE, SEASON_ID, "SEASON", "示範季", start, end)));
            // 下一季的 SEASON 事件
            events.Add(Row(20990200, Event(20990200, NEXT_SEASON_ID, "SEASON", "示範下一季", end, end + SEASON_DAYS * DAY_MS)));
            var levels = new JArray();
            var missions = new JArray();
            var milestones = new JArray();

            // ── A. 主題小遊戲：各自的 EVENT_ID 題池與進度 ──
            AddMiniGames(events, levels, start, ended ? realEnd : start + EVENT_DAYS * DAY_MS);

            // ── B. 活動里程 ＋ 挑戰卡（依賴任務） ──
            var milestoneOpen = start + TEMPLATE_DAYS * DAY_MS;
            // Shared by the six events built next. Festivals, the task list and the login bonus
            // use their own windows and ignore ended.
            var milestoneEnd = ended ? realEnd : milestoneOpen;
            AddMilestone(events, missions, milestones, start, milestoneEnd);
            AddChallengeCard(events, missions, start, milestoneEnd);

            // ── C. 節慶活動示範 ──
            AddFestivals(events, missions, start, end, DAY_MS);

            // ── 賽季展示設定、任務清單、開季登入禮 ──
            AddPlatform(seasons, events, missions, start, now, DAY_MS);

            // ── 接力／紅白對抗／骰子地圖 ──
            AddRelay(events, missions, start, milestoneEnd);
            AddTeamVs(events, missions, start, milestoneEnd);
            AddDiceMap(events, missions, start, milestoneEnd);

            // Each table receives the whole serialized array, and the text replaces that table's
            // local content.
            SeasonTable.Inst.SaveData(seasons.ToString());
            SeasonEventTable.Inst.SaveData(events.ToString());
            MiniGameLevelTable.Inst.SaveData(levels.ToString());
            SeasonMissionTable.Inst.SaveData(missions.ToString());
            EventMilestoneTable.Inst.SaveData(milestones.ToString());
            // Set only after all five saves, so a later CanInject check passes even if server
            // flags change.
            IsInjected = true;
            return true;
        }

        /// <summary>
        /// Makes one MINIGAME event per _types entry, in array order, with EVENT_DAYS levels each:
        /// 5 × 15 = 75 level rows. All of them share the same open and end times.
        /// </summary>
        private static void AddMiniGames(JArray events, JArray levels, long open, long end)
        {
            var order = _types;
            foreach (var type in order)
            {
                var eventId = EventIdOf(type);
                var setting = Event(eventId, SEASON_ID, "MINIGAME", "示範-" + type, open, end);
                // Replaces the empty MINIGAME_KEY that Event puts on every event.
                setting["MINIGAME_KEY"] = ThemeMiniGameFrame.KeyOf(type);
                events.Add(Row(eventId, setting));
                // 每場活動 EVENT_DAYS 關
                for (var no = 1; no <= EVENT_DAYS; no++)
                {
                    // Example: an event ID of 20990103 and level 7 give level ID 2099010307.
                    var levelId = eventId * 100 + no;
                    levels.Add(Row(levelId, Level(levelId, eventId, no)));
                }
            }
        }

        /// <summary>
        /// Adds a club-only milestone event and one milestone row with three point sources and a
        /// daily cap of 80. It then adds seven missions: personal thresholds 100/250/400 as numbers
        /// 1–3, and club percentages 25/50/75/100 as numbers 4–7.
        /// </summary>
        private static void AddMilestone(JArray events, JArray missions, JArray milestones, long open, long end)
        {
            // 活動里程（社團限定）
            var setting = Event(MILESTONE_EVENT_ID, SEASON_ID, "EVENT_MILESTONE", "示範-招募週", open, end);
            setting["CLUB_ONLY"] = 1;
            events.Add(Row(MILESTONE_EVENT_ID, setting));

            // 來源：派遣完成／小王挑戰（C）／週王挑戰（有傷害）
            milestones.Add(Row(MILESTONE_EVENT_ID, new JObject
            {
                ["EVENT_ID"] = MILESTONE_EVENT_ID,
                ["DAILY_POINT_CAP"] = 80,
                ["TARGET_PER_MEMBER"] = 1000,
                ["SRC1_CONDITION"] = "派遣完成",
                ["SRC1_PARAM"] = "",
                ["SRC1_POINT"] = 10,
                ["SRC1_DAILY_COUNT"] = 3,
                ["SRC2_CONDITION"] = "小王挑戰",
                ["SRC2_PARAM"] = "C",
                ["SRC2_POINT"] = 20,
                ["SRC2_DAILY_COUNT"] = 2,
                ["SRC3_CONDITION"] = "週王挑戰",
                ["SRC3_PARAM"] = "傷害>0",
                ["SRC3_POINT"] = 40,
                ["SRC3_DAILY_COUNT"] = 2,
            }));

            // 個人貢獻門檻
            var personal = new[] { 100, 250, 400 };
            // The counter carries on from the personal loop into the club loop, so club mission
            // numbers start at 4 and no mission IDs collide.
            var i = 1;
            foreach (var value in personal)
            {
                AddMission(missions, Mission(MILESTONE_EVENT_ID, i++, "個人貢獻 " + value + " 點", "活動里程個人點數", "", value, 200, true));
            }

            // 社團里程門檻（%）
            var club = new[] { 25, 50, 75, 100 };
            foreach (var value in club)
            {
                AddMission(missions, Mission(MILESTONE_EVENT_ID, i++, "社團里程 " + value + "%", "活動里程進度", "", value, 150, true));
            }
        }

        /// <summary>
        /// For track t (0–2), the main mission gets number t+1, the PvP sub-mission 4+2t and the
        /// club boss sub-mission 5+2t. That gives 1/4/5, 2/6/7 and 3/8/9, and the final mission is
        /// number 10.
        /// </summary>
        private static void AddChallengeCard(JArray events, JArray missions, long open, long end)
        {
            // 挑戰卡：三條軌道，每條一個主任務，PvP／社團小王子任務掛在其底下依結果加權累加
            events.Add(Row(CARD_EVENT_ID, Event(CARD_EVENT_ID, SEASON_ID, "CHALLENGE_CARD", "示範-綜合競技", open, end) ));
            var tracks = new[]
            {
                new { name = "① 基礎試煉", bonus = 12 },
                new { name = "② 進階試煉", bonus = 18 },
                new { name = "③ 極限試煉", bonus = 24 },
            };
            var chainTails = new string[tracks.Length];
            for (var t = 0; t < tracks.Length; t++)
            {
                var track = Mission(CARD_EVENT_ID, t + 1, tracks[t].name, "活動任務完成數", "", 1, 800, false);
                // The track mission IDs are collected as strings and joined with semicolons into
                // the final mission's CONDITION_PARAM, for example
                // "2099011101;2099011102;2099011103".
                chainTails[t] = track["EVENT_MISSION_ID"].ToString();
                AddMission(missions, track);
                var trackId = (int)track["EVENT_MISSION_ID"];

                // PvP：勝敗加權
                var pvp = Mission(CARD_EVENT_ID, 4 + t * 2, "PvP 對戰（敗 +1、勝 +2）", "有效戰鬥", "PvP", tracks[t].bonus, 0, false);
                // Links the sub-mission to its track's main mission. Its target is the track bonus
                // (12, 18 or 24), and its coin is 0, so Mission leaves ITEM_NAME empty.
                pvp["PARENT_MISSION_ID"] = trackId;
                // The format is "result:weight" pairs separated by semicolons, for example a win
                // counts 2 toward the target.
                pvp["RESULT_WEIGHT"] = "敗:1;勝:2";
                pvp["DAILY_LIMIT"] = 4;
                AddMission(missions, pvp);

                // 社團小王：依評等加權
                var xiaoWang = Mission(CARD_EVENT_ID, 5 + t * 2, "社團小王（C +1、B +2、A／S +3）", "小王挑戰", "", tracks[t].bonus, 0, true);
                xiaoWang["PARENT_MISSION_ID"] = trackId;
                xiaoWang["RESULT_WEIGHT"] = "C:1;B:2;A:3;S:3";
                xiaoWang["DAILY_LIMIT"] = 4;
                AddMission(missions, xiaoWang);
            }

            // 終站：前置為三條軌道主任務（分號串），數量＝軌道數
            var final = Mission(CARD_EVENT_ID, 10,
                "完成全部挑戰卡", "活動任務完成數", string.Join(";", chainTails), tracks.Length, 600, false);
            // Replaces the SORT_ORDER of 10 that Mission derived from the number, so this mission
            // sorts after the tracks.
            final["SORT_ORDER"] = 99;
            AddMission(missions, final);
        }

        /// <summary>
        /// Adds four festival events, with windows as offsets from the current season's start or
        /// end. These windows ignore ended, so a forced end state still shows them at their normal
        /// times.
        /// </summary>
        private static void AddFestivals(JArray events, JArray missions, long start, long seasonEnd, long dayMs)
        {
            // 情人節：示範季第 1～7 天
            AddFestival(events, missions, FESTIVAL_EVENT_ID, SEASON_ID, "示範-情人節巧克力",
                start, start + 7 * dayMs, "有效戰鬥");
            // 兒童節：示範季第 6～12 天
            AddFestival(events, missions, 20990121, SEASON_ID, "示範-兒童節彈珠",
                start + 5 * dayMs, start + 12 * dayMs, "小遊戲遊玩");
            // 愚人節：一天的節慶，覆寫首頁名稱
            int festivalId = 20990122;
            var setting2 = Event(festivalId, SEASON_ID, "FESTIVAL_TASK", "示範-愚人節午睡祭", start + 4 * dayMs, start + 5 * dayMs);
            setting2["HOME_NAME_OVERRIDE"] = "99990009";
            events.Add(Row(festivalId, setting2));
            // Not club-only; it needs a count of 1 and pays 50 coins.
            AddMission(missions, Mission(festivalId, 1, "看完愚人節公告", "閱讀劇情", "", 1, 50));
            // 下一季的節慶：下一季開季後一天起
            AddFestival(events, missions, 20990220, NEXT_SEASON_ID, "示範-下一季節慶",
                seasonEnd + dayMs, seasonEnd + 8 * dayMs, "有效戰鬥");
        }

        /// <summary>節慶任務：三個累積「天數」門檻，季幣＝天數 × 25（示範）</summary>
        private static void AddFestival(JArray events, JArray missions, int eventId, int seasonId, string name,
            long open, long end, string condition)
        {
            // Missions 1–3 need 2, 4 and 6 distinct days and pay 50, 100 and 150 coins.
            events.Add(Row(eventId, Event(eventId, seasonId, "FESTIVAL_TASK", name, open, end)));
            var no = 1;
            foreach (var days in new[] { 2, 4, 6 })
            {
                var task = Mission(eventId, no++, condition + " " + days + " 天", condition, "", days, days * 25);
                // Overrides the SUM mode that Mission sets.
                task["COUNT_MODE"] = "DISTINCT_DAY"; // 依不同天數計
                AddMission(missions, task);
            }
        }

        /// <summary>
        /// Adds season display settings, two STORY_KEYs, a task-list event from start+2d to
        /// start+16d, and a seven-day login bonus. It relies on the event rows already in events.
        /// </summary>
        private static void AddPlatform(JArray seasons, JArray events, JArray missions, long start, long now, long dayMs)
        {
            // 示範季的展示設定：焦點角色、回顧劇情、額外劇情（現在即開放）
            var setting = (JObject)seasons[0]["Setting"];
            // seasons[0] is the current demo season because Inject adds that row first. The
            // Setting object is changed in place inside the array.
            setting["FOCUS_CHARACTER_ID"] = FOCUS_CHARACTER_ID;
            setting["RECAP_STORY"] = 1;
            setting["EXTRA_STORY_KEY"] = "DEMO_STORY_EXTRA";
            setting["EXTRA_STORY_OPEN_TIME"] = now;
            // FindEvent returns null when the ID is absent, so this line and the next need
            // AddMiniGames and AddChallengeCard to have run first. _types[0] is Luggage.
            FindEvent(events, EventIdOf(_types[0]))["STORY_KEY"] = "DEMO_STORY_01";
            FindEvent(events, CARD_EVENT_ID)["STORY_KEY"] = "DEMO_STORY_02";

            var taskListStart = start + 2 * dayMs;
            var taskListEnd = taskListStart + 14 * dayMs;
            events.Add(Row(TASK_LIST_EVENT_ID, Event(TASK_LIST_EVENT_ID, SEASON_ID, "TASK_LIST", "示範-萬聖夜小王", taskListStart, taskListEnd)));
            AddMission(missions, Mission(TASK_LIST_EVENT_ID, 1, "挑戰小王 3 次", "小王挑戰", "", 3, 100));
            AddMission(missions, Mission(TASK_LIST_EVENT_ID, 2, "有效戰鬥 5 場", "有效戰鬥", "", 5, 100));
            AddMission(missions, Mission(TASK_LIST_EVENT_ID, 3, "派遣完成 2 次", "派遣完成", "", 2, 80));

            // 開季登入禮：開季日起 7 天；第 7 天大獎
            var open = start;
            var end = open + LOGIN_BONUS_DAYS * dayMs;
            events.Add(Row(LOGIN_BONUS_EVENT_ID, Event(LOGIN_BONUS_EVENT_ID, SEASON_ID, "LOGIN_BONUS", "示範-開季登入禮", open, end)));
            for (var d = 1; d <= LOGIN_BONUS_DAYS; d++)
            {
                // Days 1–6 pay 50 and day 7 pays 300, which is 600 in total.
                var task = Mission(LOGIN_BONUS_EVENT_ID, d, "第 " + d + " 天登入", "登入", "", 1, d == LOGIN_BONUS_DAYS ? 300 : 50);
                task["DAY_INDEX"] = d; // 第 N 天
                AddMission(missions, task);
            }
        }

        /// <summary>
        /// Scans the rows in order and returns the Setting of the first row whose ID matches, or
        /// null if none does.
        /// </summary>
        private static JObject FindEvent(JArray events, int eventId)
        {
            foreach (JToken row in events)
            {
                if ((int)row["ID"] == eventId)
                {
                    return (JObject)row["Setting"];
                }
            }

            return null;
        }

        // ── 接力 / 紅白對抗 / 骰子地圖 ─────────────────────────────────
        private static readonly int[] _relayLaps = { 1, 3, 6, 10 };
        /// <summary>
        /// A parallel array to _relayLaps, read by the same index: 1 lap pays 500 and 10 laps pay
        /// 1000. It must be at least as long as _relayLaps.
        /// </summary>
        private static readonly int[] _relayCoins = { 500, 700, 800, 1000 };

        /// <summary>
        /// In AddTeamVs, score missions are numbers 1–3 and pay coins equal to the score. Week
        /// missions are 4–6 and pay week × 100. Result missions are 7–10.
        /// </summary>
        private static readonly int[] _teamVsScores = { 100, 300, 600 };
        private static readonly int[] _teamVsWeeks = { 1, 2, 4 };
        private static readonly string[] _teamVsResults = { "紅,勝", "紅,敗", "白,勝", "白,敗" };

        private static readonly int[] _diceMapLaps = { 2, 6, 9, 16 };
        /// <summary>
        /// A parallel array to _diceMapLaps, read by the same index: 2 laps pay 400 and 16 laps pay
        /// 900.
        /// </summary>
        private static readonly int[] _diceMapCoins = { 400, 500, 700, 900 };

        private static void AddRelay(JArray events, JArray missions, long open, long end)
        {
            var setting = Event(RELAY_EVENT_ID, SEASON_ID, "RELAY", "示範-新生報到集章", open, end);
            setting["STORY_KEY"] = "DEMO_STORY_RELAY";
            events.Add(Row(RELAY_EVENT_ID, setting));
            for (var i = 0; i < _relayLaps.Length; i++)
            {
                AddMission(missions, Mission(RELAY_EVENT_ID, i + 1, "接力 " + _relayLaps[i] + " 圈", "接力圈數", "", _relayLaps[i], _relayCoins[i]));
            }
        }

        private static void AddTeamVs(JArray events, JArray missions, long open, long end)
        {
            // 紅白對抗：積分門檻、參與週數、季末結果
            var setting = Event(TEAM_VS_EVENT_ID, SEASON_ID, "TEAM_VS", "示範-紅白對抗", open, end);
            setting["STORY_KEY"] = "DEMO_STORY_TEAM_VS";
            events.Add(Row(TEAM_VS_EVENT_ID, setting));
            var i = 1;
            foreach (var score in _teamVsScores)
            {
                AddMission(missions, Mission(TEAM_VS_EVENT_ID, i++, "紅白積分 " + score, "紅白積分", "", score, score));
            }
            foreach (var week in _teamVsWeeks)
            {
                AddMission(missions, Mission(TEAM_VS_EVENT_ID, i++, "參與 " + week + " 週", "紅白週參與", "", week, week * 100));
            }
            // 季末結果：各列一種 PARAM（紅勝／紅敗／白勝／白敗），勝方獎勵較多
            foreach (var result in _teamVsResults)
            {
                // The "team,result" string becomes CONDITION_PARAM. A string ending in the win
                // character pays 1000, and any other pays 300.
                AddMission(missions, Mission(TEAM_VS_EVENT_ID, i++, "季末 " + result, "紅白季末結果", result, 1, result.EndsWith("勝") ? 1000 : 300));
            }
        }

        private static void AddDiceMap(JArray events, JArray missions, long open, long end)
        {
            // 進度＝環島圈數
            var setting = Event(DICE_MAP_EVENT_ID, SEASON_ID, "DICE_MAP", "示範-骰子環島大冒險", open, end);
            setting["NAME_ID"] = 42201;
            setting["STORY_KEY"] = "DEMO_STORY_DICE_MAP";
            events.Add(Row(DICE_MAP_EVENT_ID, setting));
            for (var i = 0; i < _diceMapLaps.Length; i++)
            {
                AddMission(missions, Mission(DICE_MAP_EVENT_ID, i + 1, "環島 " + _diceMapLaps[i] + " 圈", "環島圈數", "", _diceMapLaps[i], _diceMapCoins[i]));
            }
        }

        // ── 資料列 helpers（[{"ID":int,"Setting":{…}}]）────────

        private static JObject Row(int id, JObject setting)
        {
            // Every row in all five tables has this shape: a top-level ID plus the full Setting
            // object.
            return new JObject { ["ID"] = id, ["Setting"] = setting };
        }

        private static void AddMission(JArray missions, JObject setting)
        {
            // The row ID is read from EVENT_MISSION_ID, so the setting must have been built by
            // Mission or contain that key.
            missions.Add(Row((int)setting["EVENT_MISSION_ID"], setting));
        }

        private static JObject Season(int seasonId, string name, long start, long end)
        {
            return new JObject
            {
                ["SEASON_ID"] = seasonId,
                ["SEASON_NAME"] = name,
                ["START_TIME"] = start,
                ["END_TIME"] = end,
            };
        }

        /// <summary>
        /// MINIGAME_KEY defaults to an empty string; only AddMiniGames fills it in.
        /// </summary>
        private static JObject Event(int eventId, int seasonId, string templateType, string name, long open, long end)
        {
            return new JObject
            {
                ["EVENT_ID"] = eventId,
                ["SEASON_ID"] = seasonId,
                ["TEMPLATE_TYPE"] = templateType,
                ["EVENT_NAME"] = name,
                ["OPEN_TIME"] = open,
                ["END_TIME"] = end,
                ["MINIGAME_KEY"] = "",
            };
        }

        /// <summary>
        /// OPEN_DAY is max(1, levelNo − 2), so levels 1–3 open on day 1, level 10 on day 8 and
        /// level 15 on day 13.
        /// </summary>
        private static JObject Level(int levelId, int eventId, int levelNo)
        {
            return new JObject
            {
                ["MINIGAME_LEVEL_ID"] = levelId,
                ["EVENT_ID"] = eventId,
                ["LEVEL_NO"] = levelNo,
                ["OPEN_DAY"] = Math.Max(1, levelNo - 2),
                ["TIP_ID"] = Array.IndexOf(_tipLevels, levelNo) >= 0 ? DEMO_TIP_ID_BASE + levelNo : 0,
                ["CLEAR_COIN"] = CLEAR_COIN,
                ["STAR2_COIN"] = STAR2_COIN,
                ["STAR3_COIN"] = STAR3_COIN,
            };
        }

        /// <summary>
        /// Read by Level through Array.IndexOf; level numbers missing from this list get TIP_ID 0.
        /// </summary>
        private static readonly int[] _tipLevels = { 4, 5, 6 };   // 只有這幾關有提示

        /// <summary>
        /// The mission ID is eventId × 100 + no, and no is also the default SORT_ORDER. COUNT_MODE
        /// defaults to SUM, and ITEM_NAME is the season coin only when coin &gt; 0.
        /// </summary>
        private static JObject Mission(int eventId, int no, string name, string condition, string param,
            int quantity, int coin, bool clubOnly = false)
        {
            return new JObject
            {
                ["EVENT_MISSION_ID"] = eventId * 100 + no,
                ["EVENT_ID"] = eventId,
                ["MISSION_NAME"] = name,
                ["SORT_ORDER"] = no,
                ["CONDITION"] = condition,
                ["CONDITION_PARAM"] = param,
                ["ACHIEVED_QUANTITY"] = quantity,
                ["COUNT_MODE"] = "SUM",
                ["RESET_TIME_TYPE"] = "不重置",
                ["CLUB_ONLY"] = clubOnly ? 1 : 0,
                ["ITEM_NAME"] = coin > 0 ? COIN : "",
                ["QUANTITY"] = coin,
            };
        }

        /// <summary>
        /// The order sets the mini-game event creation order, and the first entry receives
        /// DEMO_STORY_01 in AddPlatform.
        /// </summary>
        private static readonly ThemeMiniGameType[] _types =
        {
            ThemeMiniGameType.Luggage,
            ThemeMiniGameType.Ball,
            ThemeMiniGameType.Watermelon,
            ThemeMiniGameType.Fireworks,
            ThemeMiniGameType.PullPin,
        };
    }
}
