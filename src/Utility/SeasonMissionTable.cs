/*
 * Loads season mission rows from table JSON and indexes them three ways: by mission ID, by event
 * ID, and by parent mission ID for route rows. SaveData rebuilds all three indexes from scratch
 * and sorts each list by SORT_ORDER. It then checks that every route's parent card exists, lives
 * in the same event, and belongs to an event that SeasonEventTable knows. MergeEvent swaps in one
 * event's rows without a full reload. Queries such as GetKind and GetRoutes tell cards, routes and
 * plain missions apart only by PARENT_MISSION_ID links.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class SeasonMissionTable : Singleton<SeasonMissionTable>
    {
        public const string TableName = "SeasonMissions";

        /// <summary>
        /// Every row with a positive EVENT_MISSION_ID, keyed by that ID; a later row with the same
        /// ID replaces the earlier one here.
        /// </summary>
        private Dictionary<int, SeasonMissionClass> _dictByID = new Dictionary<int, SeasonMissionClass>();
        /// <summary>
        /// Rows grouped by EVENT_ID, cards and routes together, each list sorted with
        /// CompareBySort.
        /// </summary>
        private Dictionary<int, List<SeasonMissionClass>> _dictByEvent = new Dictionary<int, List<SeasonMissionClass>>();
        /// <summary>
        /// Route rows grouped by their PARENT_MISSION_ID; a mission counts as a card only when it
        /// is a key here.
        /// </summary>
        private Dictionary<int, List<SeasonMissionClass>> _routesByParent = new Dictionary<int, List<SeasonMissionClass>>();

        /// <summary>
        /// True only after a successful SaveData or any MergeEvent; reset to false at the start of
        /// every SaveData.
        /// </summary>
        public bool IsFromServer { get; private set; }

        public void SaveData(string data)
        {
            IsFromServer = false;

            // New dictionaries replace the old ones, so a reload never mixes with earlier data,
            // and an empty payload leaves all indexes empty.
            _dictByID = new Dictionary<int, SeasonMissionClass>();
            _dictByEvent = new Dictionary<int, List<SeasonMissionClass>>();
            _routesByParent = new Dictionary<int, List<SeasonMissionClass>>();

            if (string.IsNullOrEmpty(data))
            {
                Singleton<TableCheck>.Inst.CheckTableList.Add($"{TableName} _ Missing");
                return;
            }

            var list = TableJson.DeserializeList<SeasonMissionParse>(data, TableName);
            foreach (var parse in list)
            {
                var row = parse?.Setting;
                // Rows with a null Setting or a non-positive ID are skipped without a log.
                if (row == null || row.EVENT_MISSION_ID <= 0) continue;

                // A duplicate ID overwrites this index but is still appended to the event and
                // route lists, so lists can hold both copies.
                _dictByID[row.EVENT_MISSION_ID] = row;
                AddTo(_dictByEvent, row.EVENT_ID, row);
                // Rows with PARENT_MISSION_ID 0 (cards and plain missions) are not indexed as
                // routes.
                if (row.PARENT_MISSION_ID > 0) AddTo(_routesByParent, row.PARENT_MISSION_ID, row);
            }

            // Sorting runs once after all rows are in, so the file order does not matter. For
            // example, ID 5 and ID 3 with equal SORT_ORDER 2 come out as 3 then 5.
            foreach (var listOfOneEvent in _dictByEvent.Values)
            {
                listOfOneEvent.Sort(CompareBySort);
            }
            foreach (var routeList in _routesByParent.Values)
            {
                routeList.Sort(CompareBySort);
            }

            Singleton<TableCheck>.Inst.CheckTableList.Add($"{TableName} _ True");
            IsFromServer = true;

            // Runs after IsFromServer is set, so callers see the table as loaded even when Verify
            // logs errors.
            Verify();
        }

        /// <summary>
        /// 卡片與路線各是一列任務，
        /// 路線列靠 PARENT_MISSION_ID 掛回卡片。
        /// </summary>
        public SeasonMissionClass FindByID(int missionID)
        {
            return _dictByID.TryGetValue(missionID, out var row) ? row : null;
        }

        /// <summary>預設只拿 PARENT_MISSION_ID = 0 的列；includeRoutes 時連路線一起回傳。</summary>
        public List<SeasonMissionClass> GetByEvent(int eventID, bool includeRoutes = false)
        {
            if (!_dictByEvent.TryGetValue(eventID, out var list))
            {
                return new List<SeasonMissionClass>();
            }
            // With includeRoutes the stored list itself is returned, so changing it changes the
            // table. Without it, FindAll builds a new list that keeps the sorted order.
            return includeRoutes ? list : list.FindAll(row => row.PARENT_MISSION_ID <= 0);
        }

        public List<SeasonMissionClass> GetRoutes(int cardMissionID)
        {
            // Returns the stored, sorted list when the card has routes. Otherwise it returns a new
            // empty list on each call.
            return _routesByParent.TryGetValue(cardMissionID, out var list) ? list : new List<SeasonMissionClass>();
        }

        /// <summary>
        /// Route means the row has a parent. Card means at least one loaded row names this row as
        /// its parent. Normal covers the rest, including null.
        /// </summary>
        public SeasonMissionKind GetKind(SeasonMissionClass row)
        {
            if (row == null) return SeasonMissionKind.Normal;
            if (row.PARENT_MISSION_ID > 0) return SeasonMissionKind.Route;
            return _routesByParent.ContainsKey(row.EVENT_MISSION_ID)
                ? SeasonMissionKind.Card
                : SeasonMissionKind.Normal;
        }

        /// <summary>
        /// 簽到任務是用 DAY_INDEX 對日的。
        /// </summary>
        public SeasonMissionClass FindLoginBonusDay(int eventID, int dayIndex)
        {
            // Day indexes start at 1, so 0 or below returns null. Find returns the first match in
            // SORT_ORDER order, and route rows of the event are searched too.
            if (dayIndex <= 0 || !_dictByEvent.TryGetValue(eventID, out var list)) return null;
            return list.Find(row => row.DAY_INDEX == dayIndex);
        }

        /// <summary>以整檔活動資料取代該活動原有的列。</summary>
        public void MergeEvent(int eventID, List<SeasonMissionClass> rows)
        {
            if (_dictByEvent.TryGetValue(eventID, out var old))
            {
                foreach (var row in old)
                {
                    _dictByID.Remove(row.EVENT_MISSION_ID);
                    // Removes the whole route list under that parent key, including any routes of
                    // the same parent that came from other events.
                    if (row.PARENT_MISSION_ID > 0) _routesByParent.Remove(row.PARENT_MISSION_ID);
                }
                _dictByEvent.Remove(eventID);
            }

            foreach (var row in rows)
            {
                if (row == null || row.EVENT_MISSION_ID <= 0) continue;
                _dictByID[row.EVENT_MISSION_ID] = row;
                // Grouped under the eventID argument, not under the row's own EVENT_ID.
                AddTo(_dictByEvent, eventID, row);
                if (row.PARENT_MISSION_ID > 0) AddTo(_routesByParent, row.PARENT_MISSION_ID, row);
            }
            if (_dictByEvent.TryGetValue(eventID, out var list)) list.Sort(CompareBySort);
            // Re-sorts every route list, because new routes may have joined lists that were
            // already sorted.
            foreach (var routeList in _routesByParent.Values) routeList.Sort(CompareBySort);
            IsFromServer = true;
        }

        /// <summary>
        /// Creates the list for a key the first time it is seen, then appends the row.
        /// </summary>
        private static void AddTo(Dictionary<int, List<SeasonMissionClass>> dict, int key, SeasonMissionClass row)
        {
            if (!dict.TryGetValue(key, out var list))
            {
                list = new List<SeasonMissionClass>();
                dict[key] = list;
            }
            list.Add(row);
        }

        /// <summary>
        /// Orders by SORT_ORDER, then by EVENT_MISSION_ID, so rows with distinct IDs always get a
        /// fixed order.
        /// </summary>
        private static int CompareBySort(SeasonMissionClass a, SeasonMissionClass b)
        {
            var c = a.SORT_ORDER.CompareTo(b.SORT_ORDER);
            return c != 0 ? c : a.EVENT_MISSION_ID.CompareTo(b.EVENT_MISSION_ID);
        }

        /// <summary>
        /// 最容易填錯的是「路線掛錯卡」與「跨檔活動」。
        /// </summary>
        private void Verify()
        {
            // For a parent that does not exist, one error is logged, naming the first route in its
            // sorted list.
            foreach (var pair in _routesByParent)
            {
                var card = FindByID(pair.Key);
                if (card == null)
                {
                    Debug.LogError($"[{TableName}] 路線列 {pair.Value[0].EVENT_MISSION_ID} 的 PARENT_MISSION_ID {pair.Key} 查不到");
                    continue;
                }
                foreach (var route in pair.Value)
                {
                    // Each route must share its card's EVENT_ID; every mismatching route is logged
                    // on its own.
                    if (route.EVENT_ID != card.EVENT_ID)
                    {
                        Debug.LogError($"[{TableName}] 路線列 {route.EVENT_MISSION_ID} 與所屬卡 {card.EVENT_MISSION_ID} 不在同一檔活動");
                    }
                }
            }

            // The event-ID check runs only if SeasonEventTable was loaded first, so load order
            // decides whether it happens.
            if (Singleton<SeasonEventTable>.Inst.IsFromServer)
            {
                foreach (var eventID in _dictByEvent.Keys)
                {
                    if (Singleton<SeasonEventTable>.Inst.FindByID(eventID) == null)
                    {
                        Debug.LogError($"[{TableName}] EVENT_ID {eventID} 在活動表查不到");
                    }
                }
            }
        }
    }

    [Serializable]
    public class SeasonMissionParse
    {
        public int ID;
        public SeasonMissionClass Setting;
    }

    [Serializable]
    public class SeasonMissionClass
    {
        public int EVENT_MISSION_ID;
        public int EVENT_ID;
        public string MISSION_NAME;
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int NAME_ID;
        /// <summary>list 依 SORT_ORDER 排序</summary>
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int SORT_ORDER;
        /// <summary>七天簽到的日序（1=第一天）；其他任務留 0。</summary>
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int DAY_INDEX;
        public string CONDITION;
        /// <summary>
        /// A non-string JSON value here is kept as its compact JSON text, and null becomes an empty
        /// string.
        /// </summary>
        [JsonConverter(typeof(RawStringConverter))]
        public string CONDITION_PARAM;
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int ACHIEVED_QUANTITY;
        public string COUNT_MODE;
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int DAILY_LIMIT;
        /// <summary>路線任務掛在哪張卡底下；卡片留 0（整列沒填就是 ""，要轉成 0）。</summary>
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int PARENT_MISSION_ID;
        public string RESULT_WEIGHT;
        public string RESET_TIME_TYPE;
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int CLUB_ONLY;
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int PASS_EXP;
        public string ITEM_NAME;
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int QUANTITY;
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int PRIZE_ID;
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int PRIZE_AMOUNT;
        public string NAVIGATION_INTERFACE;

        /// <summary>
        /// Only the value 1 counts as club-only.
        /// </summary>
        public bool IsClubOnly => CLUB_ONLY == 1;
        /// <summary>
        /// Exact, case-sensitive match against a fixed table value; any other text means no daily
        /// reset.
        /// </summary>
        public bool IsDailyReset => RESET_TIME_TYPE == "每日重置";
    }
}
