/*
 * Loads mini-game level rows from a JSON string into two lookups: one keyed by level ID, and one
 * per event with its list sorted by LEVEL_NO. It then answers when a level opens and how many
 * stars a score earns. Each SaveData call throws away earlier data and rebuilds both lookups,
 * records the outcome in TableCheck, and runs checks that only log errors. The static helpers ask
 * the season event table for the event's open time to get the current event day, then compare it
 * with the level's OPEN_DAY, treating any OPEN_DAY below 1 as day 1. The star and parameter
 * helpers accept a null level.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace Utility
{
    // 小遊戲關卡表。
    // 一筆 = 活動裡的一關：開放天數、積分門檻、三星門檻與獎勵都在這裡。
    public class MiniGameLevelTable : Singleton.Singleton<MiniGameLevelTable>
    {
        /// <summary>
        /// Used as the TableCheck entry prefix, as the name passed to deserialization and as the
        /// log tag.
        /// </summary>
        public const string TableName = "MiniGameLevels";

        // 是否有服務器表資料；為 false 時整張表為空。
        public bool IsFromServer { get; private set; }

        /// <summary>
        /// Both dictionaries hold the same level objects. After loading, each list in _dictByEvent
        /// is in ascending LEVEL_NO order.
        /// </summary>
        private Dictionary<int, MiniGameLevelClass> _dictByID = new Dictionary<int, MiniGameLevelClass>();
        private Dictionary<int, List<MiniGameLevelClass>> _dictByEvent = new Dictionary<int, List<MiniGameLevelClass>>();

        /// <summary>
        /// State is reset before the input is checked, so a null or empty payload leaves an empty
        /// table instead of rows from an earlier load.
        /// </summary>
        public void SaveData(string data)
        {
            IsFromServer = false;
            _dictByID = new Dictionary<int, MiniGameLevelClass>();
            _dictByEvent = new Dictionary<int, List<MiniGameLevelClass>>();

            // 服務器沒給表 → 整張表為空。
            if (string.IsNullOrEmpty(data))
            {
                Singleton.Singleton<TableCheck>.Inst.CheckTableList.Add(TableName + " _ Missing");
                Debug.LogWarning("[MiniGameLevels] spec 未提供 MiniGameLevels 欄位，小遊戲關卡表為空");
                return;
            }

            List<MiniGameLevelParse> list = TableJson.DeserializeList<MiniGameLevelParse>(data, TableName);

            foreach (MiniGameLevelParse item in list)
            {
                MiniGameLevelClass level = item?.Setting;
                // Rows with no Setting or a level ID of zero or less are dropped without a log. A
                // repeated ID replaces the earlier row in _dictByID, but both rows are added to
                // their event list.
                if (level == null || level.MINIGAME_LEVEL_ID <= 0)
                {
                    continue;
                }

                _dictByID[level.MINIGAME_LEVEL_ID] = level;
                if (!_dictByEvent.TryGetValue(level.EVENT_ID, out List<MiniGameLevelClass> levels))
                {
                    levels = new List<MiniGameLevelClass>();
                    _dictByEvent[level.EVENT_ID] = levels;
                }
                levels.Add(level);
            }

            foreach (List<MiniGameLevelClass> levels in _dictByEvent.Values)
            {
                // Sorting makes list position line up with LEVEL_NO, which Verify depends on. For
                // example, LEVEL_NO 1, 2, 4 is caught at the third entry.
                levels.Sort((a, b) => a.LEVEL_NO.CompareTo(b.LEVEL_NO));
            }

            // "True" is recorded even if every row was skipped. IsFromServer only becomes true
            // when at least one level was kept.
            Singleton.Singleton<TableCheck>.Inst.CheckTableList.Add(TableName + " _ True");
            IsFromServer = _dictByID.Count > 0;
            Verify();
        }

        public MiniGameLevelClass FindByID(int levelID)
        {
            // Returns null for an unknown ID.
            return _dictByID.TryGetValue(levelID, out MiniGameLevelClass level) ? level : null;
        }

        public List<MiniGameLevelClass> GetByEvent(int eventID)
        {
            // A known event returns the stored list itself, so changes made by the caller change
            // the table. An unknown event gets a new empty list.
            return _dictByEvent.TryGetValue(eventID, out List<MiniGameLevelClass> levels)
                ? levels
                : new List<MiniGameLevelClass>();
        }

        public MiniGameLevelClass FindByLevelNo(int eventID, int levelNo)
        {
            // Searches the event's sorted list in order and returns null when no level has that
            // number.
            return GetByEvent(eventID).Find(row => row.LEVEL_NO == levelNo);
        }

        // 活動當前是第幾天（1-based）。活動沒開放視為第 0 天，所有關卡都鎖。
        public static int GetEventDay(int eventID, long nowMs)
        {
            // Returns 0 when the event is missing or has no positive OPEN_TIME.
            SeasonEventClass seasonEvent = Singleton.Singleton<SeasonEventTable>.Inst.FindByID(eventID);
            if (seasonEvent != null && seasonEvent.OPEN_TIME > 0)
            {
                return SeasonTime.DayIndex(seasonEvent.OPEN_TIME, nowMs);
            }
            return 0;
        }

        // 關卡是否已開放（活動天數已到 OPEN_DAY）。
        public static bool IsOpen(MiniGameLevelClass level, long nowMs)
        {
            if (level == null)
            {
                return false;
            }
            int eventDay = GetEventDay(level.EVENT_ID, nowMs);
            // An OPEN_DAY of 0 or less counts as day 1. Event day 0 is below 1, so an event that
            // has not opened never passes this check.
            return eventDay >= Math.Max(1, level.OPEN_DAY);
        }

        // 距離開放還有幾天；已開放回 0，活動數據缺失回 -1。
        public static int DaysUntilOpen(MiniGameLevelClass level, long nowMs)
        {
            if (level == null)
            {
                return -1;
            }
            int eventDay = GetEventDay(level.EVENT_ID, nowMs);
            // A day of 0 alone does not mean data is missing, because an event that exists without
            // an OPEN_TIME also gives 0. Only an event absent from the table returns -1.
            if (eventDay <= 0 && Singleton.Singleton<SeasonEventTable>.Inst.FindByID(level.EVENT_ID) == null)
            {
                return -1;
            }
            // Example: OPEN_DAY 5 on event day 3 gives 2, while on day 7 the result 5 - 7 = -2 is
            // clamped to 0. If the event exists but the day is 0, OPEN_DAY 3 gives 3.
            return Math.Max(0, Math.Max(1, level.OPEN_DAY) - eventDay);
        }

        // 今日新開放。
        public static bool IsNewToday(MiniGameLevelClass level, long nowMs)
        {
            if (level == null)
            {
                return false;
            }
            // True only on the exact day equal to max(1, OPEN_DAY). For example, a level with
            // OPEN_DAY 0 is new on day 1 only.
            return GetEventDay(level.EVENT_ID, nowMs) == Math.Max(1, level.OPEN_DAY);
        }

        // 依積分算星數 1~3；未填門檻（<=0）視為不計該星級。
        public static int CalcStars(MiniGameLevelClass level, int score, bool higherIsBetter = true)
        {
            if (level == null)
            {
                return 1;
            }
            // Three stars is tested first, so a score that meets both thresholds gets 3. Example
            // with higherIsBetter and thresholds 100 and 200: score 150 gives 2 and score 50 gives
            // 1. A null level or an unmet threshold still returns 1, so the result is never below
            // one star.
            if (Reached(level.STAR3_THRESHOLD, score, higherIsBetter))
            {
                return 3;
            }
            if (Reached(level.STAR2_THRESHOLD, score, higherIsBetter))
            {
                return 2;
            }
            return 1;
        }

        // PARAM1~8 取值（內容交給各小遊戲自己解析，表只負責欄位）。
        public static string GetParam(MiniGameLevelClass level, int index)
        {
            if (level == null)
            {
                return string.Empty;
            }
            // The index is 1-based, matching PARAM1 to PARAM8. An index outside 1 to 8, or a null
            // field, gives an empty string, never null.
            switch (index)
            {
                case 1: return level.PARAM1 ?? string.Empty;
                case 2: return level.PARAM2 ?? string.Empty;
                case 3: return level.PARAM3 ?? string.Empty;
                case 4: return level.PARAM4 ?? string.Empty;
                case 5: return level.PARAM5 ?? string.Empty;
                case 6: return level.PARAM6 ?? string.Empty;
                case 7: return level.PARAM7 ?? string.Empty;
                case 8: return level.PARAM8 ?? string.Empty;
                default: return string.Empty;
            }
        }

        private static bool Reached(int threshold, int score, bool higherIsBetter)
        {
            // A threshold of 0 or less means the tier is not set, so it is never reached in either
            // direction. In lower-is-better mode this stops a score of 0 from meeting an unset
            // threshold of 0.
            if (threshold <= 0)
            {
                return false;
            }
            return higherIsBetter ? score >= threshold : score <= threshold;
        }

        /// <summary>
        /// Only logs problems; no rows are removed or changed.
        /// </summary>
        private void Verify()
        {
            foreach (KeyValuePair<int, List<MiniGameLevelClass>> kv in _dictByEvent)
            {
                // LEVEL_NO 必須從 1 連續。
                for (int i = 0; i < kv.Value.Count; i++)
                {
                    if (kv.Value[i].LEVEL_NO != i + 1)
                    {
                        Debug.LogError(string.Format("[{0}] EVENT_ID {1} 的 LEVEL_NO 重複或跳號（第 {2} 筆是 {3}）",
                            TableName, kv.Key, i + 1, kv.Value[i].LEVEL_NO));
                        // Stops at the first mismatch in each event, so one gap or duplicate logs
                        // one error for that event.
                        break;
                    }
                }

                // 活動模板要在 SeasonEvent 表裡查得到，且是小遊戲模板。
                if (Singleton.Singleton<SeasonEventTable>.Inst.IsFromServer)
                {
                    SeasonEventClass seasonEvent = Singleton.Singleton<SeasonEventTable>.Inst.FindByID(kv.Key);
                    if (seasonEvent == null || seasonEvent.TEMPLATE_TYPE != "MINIGAME")
                    {
                        Debug.LogError(string.Format("[{0}] EVENT_ID {1} 在活動表查不到或不是 MINIGAME",
                            TableName, kv.Key));
                    }
                }
            }
        }
    }

    [System.Serializable]
    public class MiniGameLevelParse
    {
        public int ID;
        /// <summary>
        /// The wrapper's ID is not read by this table; levels are keyed by MINIGAME_LEVEL_ID.
        /// </summary>
        public MiniGameLevelClass Setting;
    }

    [System.Serializable]
    public class MiniGameLevelClass
    {
        public int MINIGAME_LEVEL_ID;                                   // 關卡表行 ID
        public int EVENT_ID;                                            // 所屬活動（SeasonEvent.EVENT_ID）
        public int LEVEL_NO;                                            // 關卡序號（從 1 連續）

        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int OPEN_DAY;                                            // 活動第幾天開放
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int TIP_ID;                                              // 簡易規則

        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int STAR2_THRESHOLD;                                     // 2 星積分門檻（<=0 = 不計該星）
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int STAR3_THRESHOLD;                                     // 3 星積分門檻
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int CLEAR_COIN;                                          // 通關基礎收益
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int STAR2_COIN;                                          // 2 星收益
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int STAR3_COIN;                                          // 3 星收益
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int MIN_PLAY_SEC;                                        // 最短遊玩秒數

        // 關卡自由參數 PARAM1~8，以原始字串保存。
        [JsonConverter(typeof(RawStringConverter))]
        public string PARAM1;
        [JsonConverter(typeof(RawStringConverter))]
        public string PARAM2;
        [JsonConverter(typeof(RawStringConverter))]
        public string PARAM3;
        [JsonConverter(typeof(RawStringConverter))]
        public string PARAM4;
        [JsonConverter(typeof(RawStringConverter))]
        public string PARAM5;
        [JsonConverter(typeof(RawStringConverter))]
        public string PARAM6;
        [JsonConverter(typeof(RawStringConverter))]
        public string PARAM7;
        [JsonConverter(typeof(RawStringConverter))]
        public string PARAM8;
    }
}
