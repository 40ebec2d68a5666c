/*
 * Loads season event rows into a map by EVENT_ID and into per-season lists sorted by open time,
 * then sort order, then ID. It answers questions about a season's rows: which is the season row,
 * which are main or festival events, which open row overrides the home screen, and when a featured
 * event stops being featured. Unlike the other tables, SaveData clears everything first, so an
 * empty load leaves the table empty with IsFromServer false. Feature end times also read
 * SeasonTable. Verify checks season IDs against SeasonTable only when that table reports
 * IsFromServer, so SeasonTable must be loaded first for that check to run.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 策劃版 SeasonEvents 表：一季一列 SEASON + 其下活動列。
    /// </summary>
    public class SeasonEventTable : Singleton<SeasonEventTable>
    {
        public const string TableName = "SeasonEvents";

        /// <summary>
        /// Starts empty so lookups work before SaveData; each load replaces it rather than clearing
        /// it.
        /// </summary>
        private Dictionary<int, SeasonEventClass> _dictByID = new Dictionary<int, SeasonEventClass>();
        private Dictionary<int, List<SeasonEventClass>> _dictBySeason =
            new Dictionary<int, List<SeasonEventClass>>();

        /// <summary>資料是否來自後端寄發。</summary>
        public bool IsFromServer { get; private set; }

        public void SaveData(string data)
        {
            // The reset comes before the empty check, so calling with empty data wipes the
            // previous load.
            IsFromServer = false;
            _dictByID = new Dictionary<int, SeasonEventClass>();
            _dictBySeason = new Dictionary<int, List<SeasonEventClass>>();

            if (string.IsNullOrEmpty(data))
            {
                TableCheck.Inst.CheckTableList.Add(TableName + " _ Missing");
                return;
            }

            List<SeasonEventParse> parseList = TableJson.DeserializeList<SeasonEventParse>(data, TableName);
            foreach (SeasonEventParse parse in parseList)
            {
                SeasonEventClass row = parse?.Setting;
                // Rows without a positive EVENT_ID are dropped entirely and never reach either
                // map.
                if (row == null || row.EVENT_ID <= 0)
                {
                    continue;
                }
                // A repeated EVENT_ID replaces the map entry, but both rows stay in the season
                // list.
                _dictByID[row.EVENT_ID] = row;

                if (!_dictBySeason.TryGetValue(row.SEASON_ID, out List<SeasonEventClass> rows))
                {
                    rows = new List<SeasonEventClass>();
                    _dictBySeason[row.SEASON_ID] = rows;
                }
                rows.Add(row);
            }

            foreach (List<SeasonEventClass> rows in _dictBySeason.Values)
            {
                // The reverse scans and the next-main-event search below depend on this one-time
                // sort.
                rows.Sort(CompareByOpen);
            }

            TableCheck.Inst.CheckTableList.Add(TableName + " _ True");
            // IsFromServer becomes true only after a non-empty parse finishes; if deserialization
            // throws, the maps stay empty and the flag stays false.
            IsFromServer = true;
            // Verify only logs; rows it flags stay loaded.
            Verify();
        }

        public SeasonEventClass FindByID(int eventID)
        {
            return _dictByID.TryGetValue(eventID, out SeasonEventClass row) ? row : null;
        }

        /// <summary>此賽季的所有列（含 SEASON 列），依開放時間排序。</summary>
        public List<SeasonEventClass> FindBySeason(int seasonID)
        {
            // A known season returns the stored list itself, so a caller that edits it changes the
            // table; unknown seasons get a fresh empty list.
            return _dictBySeason.TryGetValue(seasonID, out List<SeasonEventClass> rows)
                ? rows
                : new List<SeasonEventClass>();
        }

        /// <summary>此賽季的 SEASON 列。</summary>
        public SeasonEventClass FindSeasonRow(int seasonID)
        {
            // If a season has several season rows, the earliest in sort order is returned; if it
            // has none, the result is null.
            return FindBySeason(seasonID).Find(row => row.IsSeasonRow);
        }

        /// <summary>此賽季的主頁面層 A 活動（排除 SEASON 列與層 B）。</summary>
        public List<SeasonEventClass> GetMainEvents(int seasonID)
        {
            // Only season rows, LOGIN_BONUS rows and FESTIVAL_TASK rows are excluded, so rows with
            // unknown template types count as main events.
            return FindBySeason(seasonID).FindAll(row => row.IsMainEvent);
        }

        /// <summary>此賽季的層 B 每日挑戰。</summary>
        public List<SeasonEventClass> GetFestivals(int seasonID)
        {
            return FindBySeason(seasonID).FindAll(
                row => row.TEMPLATE_TYPE == SeasonTemplateType.FestivalTask);
        }

        /// <summary>主頁面背景覆寫：當下最後一個有效 HOME_BG_OVERRIDE。</summary>
        public SeasonEventClass GetHomeBgOverride(int seasonID, long nowMs)
        {
            List<SeasonEventClass> rows = FindBySeason(seasonID);
            // Scanning from the end makes the open row that opens latest win, with sort order and
            // ID breaking ties. Example: rows opening at 100 and 200, both open now and both with
            // a background set, return the row at 200.
            for (int i = rows.Count - 1; i >= 0; i--)
            {
                SeasonEventClass row = rows[i];
                if (!string.IsNullOrEmpty(row.HOME_BG_OVERRIDE) && row.IsOpen(nowMs))
                {
                    return row;
                }
            }
            return null;
        }

        /// <summary>主頁面標題覆寫：當下最後一個有效 HOME_NAME_OVERRIDE。</summary>
        public SeasonEventClass GetHomeNameOverride(int seasonID, long nowMs)
        {
            // Same reverse scan as the background override but independent of it, so the
            // background and the title can come from different rows.
            List<SeasonEventClass> rows = FindBySeason(seasonID);
            for (int i = rows.Count - 1; i >= 0; i--)
            {
                SeasonEventClass row = rows[i];
                if (!string.IsNullOrEmpty(row.HOME_NAME_OVERRIDE) && row.IsOpen(nowMs))
                {
                    return row;
                }
            }
            return null;
        }

        /// <summary>
        /// 「目前特色」結束時間：優先使用顯式 FEATURE_END_TIME；未填時
        /// 回退到（下一筆主特色開放 → 賽季結束）。賽季結束取賽季表 END_TIME，
        /// 查無則退用 SEASON 列 END_TIME，皆無則用本列 END_TIME。
        /// </summary>
        public long GetFeatureEnd(SeasonEventClass row)
        {
            if (row == null)
            {
                return 0L;
            }
            // An explicit positive FEATURE_END_TIME wins outright.
            if (row.FEATURE_END_TIME > 0L)
            {
                return row.FEATURE_END_TIME;
            }

            List<SeasonEventClass> mains = GetMainEvents(row.SEASON_ID);
            // IndexOf compares references, so a row not taken from this table's lists, or one that
            // is not a main event, gives -1 and skips the search.
            int index = mains.IndexOf(row);
            for (int i = index + 1; index >= 0 && i < mains.Count; i++)
            {
                // Mains that share the row's OPEN_TIME are passed over. Example: for mains opening
                // at 100, 100 and 300, asking about the first returns 300.
                if (mains[i].OPEN_TIME > row.OPEN_TIME)
                {
                    return mains[i].OPEN_TIME;
                }
            }

            // A non-positive value at each step falls through to the next; the row's own END_TIME
            // is returned as is, even if it is zero.
            var season = Singleton<SeasonTable>.Inst.FindByID(row.SEASON_ID);
            long seasonEnd = season?.END_TIME ?? 0L;
            if (seasonEnd <= 0L)
            {
                seasonEnd = FindSeasonRow(row.SEASON_ID)?.END_TIME ?? 0L;
            }
            return seasonEnd > 0L ? seasonEnd : row.END_TIME;
        }

        /// <summary>此列是否正站在「目前特色」位置。</summary>
        public bool IsFeatured(SeasonEventClass row, long nowMs)
        {
            // The end comes from GetFeatureEnd, not END_TIME, so the featured window can differ
            // from the window IsOpen uses.
            return row != null && SeasonTime.InRange(row.OPEN_TIME, GetFeatureEnd(row), nowMs);
        }

        private static int CompareByOpen(SeasonEventClass a, SeasonEventClass b)
        {
            // Ties on OPEN_TIME fall to SORT_ORDER and then EVENT_ID, so rows with distinct IDs
            // always get a fixed order.
            int cmp = a.OPEN_TIME.CompareTo(b.OPEN_TIME);
            if (cmp == 0)
            {
                cmp = a.SORT_ORDER.CompareTo(b.SORT_ORDER);
            }
            if (cmp == 0)
            {
                cmp = a.EVENT_ID.CompareTo(b.EVENT_ID);
            }
            return cmp;
        }

        private void Verify()
        {
            foreach (KeyValuePair<int, List<SeasonEventClass>> pair in _dictBySeason)
            {
                // The existence check runs only when SeasonTable reports IsFromServer; otherwise
                // missing seasons go unreported.
                if (Singleton<SeasonTable>.Inst.IsFromServer &&
                    Singleton<SeasonTable>.Inst.FindByID(pair.Key) == null)
                {
                    Debug.LogError($"[{TableName}] SEASON_ID {pair.Key} 在活動季表查不到");
                }

                // Counts rows that are season rows by ID or by template; a count of zero, or of
                // two or more, is logged as an error.
                int seasonRows = pair.Value.FindAll(row => row.IsSeasonRow).Count;
                if (seasonRows != 1)
                {
                    Debug.LogError($"[{TableName}] SEASON_ID {pair.Key} 有 {seasonRows} 列 SEASON（應恰好 1 列）");
                }

                foreach (SeasonEventClass row in pair.Value)
                {
                    if (!SeasonTemplateType.IsKnown(row.TEMPLATE_TYPE))
                    {
                        Debug.LogWarning($"[{TableName}] EVENT_ID {row.EVENT_ID} 的 TEMPLATE_TYPE「{row.TEMPLATE_TYPE}」此版本不支援，入口會顯示請更新版本");
                    }
                }
            }
        }
    }

    /// <summary>TEMPLATE_TYPE 字面值。</summary>
    public static class SeasonTemplateType
    {
        public const string Season = "SEASON";
        public const string MiniGame = "MINIGAME";
        public const string EventMilestone = "EVENT_MILESTONE";
        public const string ChallengeCard = "CHALLENGE_CARD";
        public const string TaskList = "TASK_LIST";
        public const string LoginBonus = "LOGIN_BONUS";
        public const string FestivalTask = "FESTIVAL_TASK";
        public const string Relay = "RELAY";
        public const string TeamVs = "TEAM_VS";
        public const string DiceMap = "DICE_MAP";

        private static readonly HashSet<string> Known = new HashSet<string>
        {
            Season,
            MiniGame,
            EventMilestone,
            ChallengeCard,
            TaskList,
            LoginBonus,
            FestivalTask,
            Relay,
            TeamVs,
            DiceMap,
        };

        public static bool IsKnown(string type)
        {
            // Null or empty types are unknown, and the match is case-sensitive, so a lowercase
            // season is not known.
            return !string.IsNullOrEmpty(type) && Known.Contains(type);
        }
    }

    [Serializable]
    public class SeasonEventParse
    {
        /// <summary>
        /// Not read by SaveData; rows are keyed by Setting.EVENT_ID.
        /// </summary>
        public int ID;
        public SeasonEventClass Setting;
    }

    [Serializable]
    public class SeasonEventClass
    {
        /// <summary>
        /// An EVENT_ID ending in 00, such as 1200, marks the season row, while 1201 is an ordinary
        /// event. Values of zero or less are never loaded.
        /// </summary>
        public int EVENT_ID;
        public int SEASON_ID;
        public string TEMPLATE_TYPE;
        public string EVENT_NAME;
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int NAME_ID;
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int DESC_ID;
        [JsonConverter(typeof(SeasonDateConverter))]
        public long OPEN_TIME;
        [JsonConverter(typeof(SeasonDateConverter))]
        public long END_TIME;
        /// <summary>
        /// 「目前特色」結束時間。
        /// 0 = 依下一筆主活動開放時間或賽季結束時間回退計算。
        /// </summary>
        [JsonConverter(typeof(SeasonDateConverter))]
        public long FEATURE_END_TIME;
        public string STORY_KEY;
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int CLUB_ONLY;
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int SORT_ORDER;
        public string ENTRY_ICON;
        public string PAGE_BG;
        public string HOME_BG_OVERRIDE;
        /// <summary>主頁面主標題覆寫。</summary>
        public string HOME_NAME_OVERRIDE;
        public string MINIGAME_KEY;

        /// <summary>EVENT_ID 後兩碼 =="00" 或 TEMPLATE_TYPE=="SEASON"</summary>
        public bool IsSeasonRow => (EVENT_ID % 100) == 0 || TEMPLATE_TYPE == SeasonTemplateType.Season;

        /// <summary>層 A 主活動（排除 SEASON 列、層 B 登入挑戰與每日挑戰）。</summary>
        public bool IsMainEvent =>
            !IsSeasonRow &&
            TEMPLATE_TYPE != SeasonTemplateType.LoginBonus &&
            TEMPLATE_TYPE != SeasonTemplateType.FestivalTask;

        /// <summary>
        /// Only the exact value 1 counts; other nonzero values do not.
        /// </summary>
        public bool IsClubOnly => CLUB_ONLY == 1;

        public bool HasHomeOverride =>
            !string.IsNullOrEmpty(HOME_BG_OVERRIDE) || !string.IsNullOrEmpty(HOME_NAME_OVERRIDE);

        /// <summary>
        /// The open-window test used by both home override scans.
        /// </summary>
        public bool IsOpen(long nowMs)
        {
            return SeasonTime.InRange(OPEN_TIME, END_TIME, nowMs);
        }
    }
}
