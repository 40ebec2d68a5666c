/*
 * Loads per-event milestone settings keyed by EVENT_ID. Fixed columns map onto
 * EventMilestoneClass, and every other JSON property lands in Extra. BuildSources then groups keys
 * of the form SRCn_FIELD into one source per n, ordered by n, and drops any source without a
 * condition. Verify logs rows that have no usable source or non-positive caps. If SeasonEventTable
 * has already loaded from server, it also checks each EVENT_ID against that table, so the order in
 * which the two tables load decides whether that check runs.
 */
using Utility.Singleton;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Utility
{
    public class EventMilestoneTable : Singleton<EventMilestoneTable>
    {
        public const string TableName = "EventMilestones";
        Dictionary<int, EventMilestoneClass> _dictByEvent = new Dictionary<int, EventMilestoneClass>();
        /// <summary>
        /// For example, "SRC12_POINT" gives index 12 in group 1 and field POINT in group 2. Keys
        /// with other suffixes or shapes do not match.
        /// </summary>
        static readonly Regex SourceKey = new Regex(@"^SRC(\d+)_(CONDITION|PARAM|POINT|DAILY_COUNT)$", RegexOptions.Compiled);
        public bool IsFromServer { get; private set; }

        public void SaveData(string data)
        {
            IsFromServer = false;
            // The dictionary is replaced before the empty check, so empty input clears any earlier
            // rows.
            _dictByEvent = new Dictionary<int, EventMilestoneClass>();
            if (string.IsNullOrEmpty(data))
            {
                Singleton<TableCheck>.Inst.CheckTableList.Add("EventMilestones _ Missing");
                Debug.LogWarning("[EventMilestones] 未提供 EventMilestones 資料，活動里程參數表為空");
                return;
            }
            var items = TableJson.DeserializeList<EventMilestoneParse>(data, TableName);
            foreach (var item in items)
            {
                var row = item?.Setting;
                // A row with a non-positive EVENT_ID is skipped. A repeated EVENT_ID keeps the
                // later row.
                if (row == null || row.EVENT_ID <= 0) continue;
                row.Sources = BuildSources(row);
                _dictByEvent[row.EVENT_ID] = row;
            }
            Singleton<TableCheck>.Inst.CheckTableList.Add("EventMilestones _ True");
            IsFromServer = true;
            Verify();
        }

        public EventMilestoneClass FindByEvent(int eventID)
        {
            return _dictByEvent.TryGetValue(eventID, out var row) ? row : null;
        }

        List<EventMilestoneSource> BuildSources(EventMilestoneClass row)
        {
            // SortedDictionary orders by the numeric index, so SRC10 comes after SRC2, not between
            // SRC1 and SRC2.
            var dict = new SortedDictionary<int, EventMilestoneSource>();
            if (row.Extra == null) return new List<EventMilestoneSource>();
            foreach (var kv in row.Extra)
            {
                var match = SourceKey.Match(kv.Key);
                if (!match.Success) continue;
                // Group 1 contains only digits, so Parse reads it without culture effects.
                var index = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                if (!dict.TryGetValue(index, out var source))
                {
                    source = new EventMilestoneSource { Index = index };
                    dict[index] = source;
                }
                var text = ToText(kv.Value);
                switch (match.Groups[2].Value)
                {
                    case "CONDITION": source.Condition = text; break;
                    case "PARAM": source.Param = text; break;
                    case "POINT": source.Point = ToInt(text, row.EVENT_ID, kv.Key); break;
                    case "DAILY_COUNT": source.DailyCount = ToInt(text, row.EVENT_ID, kv.Key); break;
                }
            }
            var result = new List<EventMilestoneSource>(dict.Count);
            foreach (var source in dict.Values)
            {
                // A source whose CONDITION is missing or empty is discarded even if its POINT or
                // PARAM were set.
                if (!string.IsNullOrEmpty(source.Condition)) result.Add(source);
            }
            return result;
        }

        static string ToText(JToken token)
        {
            // A null or JSON-null value becomes an empty string. Strings pass through as they are,
            // and other tokens become compact JSON text, so the number 5 becomes "5".
            if (token == null || token.Type == JTokenType.Null) return string.Empty;
            return token.Type == JTokenType.String ? (string)token : token.ToString(Newtonsoft.Json.Formatting.None);
        }

        static int ToInt(string text, int eventID, string key)
        {
            // Blank gives 0 silently, " 12 " parses to 12, and non-numeric text such as "x" logs
            // an error and gives 0.
            if (string.IsNullOrWhiteSpace(text)) return 0;
            if (int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)) return value;
            Debug.LogError($"[{TableName}] EVENT_ID {eventID} 的 {key} 不是整數：\"{text}\"");
            return 0;
        }

        void Verify()
        {
            foreach (var row in _dictByEvent.Values)
            {
                if (row.DAILY_POINT_CAP <= 0 || row.TARGET_PER_MEMBER <= 0)
                {
                    Debug.LogError($"[{TableName}] EVENT_ID {row.EVENT_ID} 的 DAILY_POINT_CAP／TARGET_PER_MEMBER 應為正整數");
                }
                if (row.Sources.Count == 0)
                {
                    Debug.LogError($"[{TableName}] EVENT_ID {row.EVENT_ID} 沒有任何加點來源（SRCn_CONDITION 全空）");
                }
                // The cross-check is skipped while SeasonEventTable has not loaded from server.
                if (Singleton<SeasonEventTable>.Inst.IsFromServer)
                {
                    var eventRow = Singleton<SeasonEventTable>.Inst.FindByID(row.EVENT_ID);
                    if (eventRow == null || eventRow.TEMPLATE_TYPE != "EVENT_MILESTONE")
                    {
                        Debug.LogError($"[{TableName}] EVENT_ID {row.EVENT_ID} 在活動表查不到或不是 EVENT_MILESTONE");
                    }
                }
            }
        }
    }

    [Serializable]
    public class EventMilestoneParse
    {
        public int ID;
        public EventMilestoneClass Setting;
    }

    [Serializable]
    public class EventMilestoneClass
    {
        public int EVENT_ID;
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int DAILY_POINT_CAP;
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int TARGET_PER_MEMBER;
        /// <summary>
        /// Collects every property not mapped to a field above, not only the SRC keys.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> Extra;
        /// <summary>
        /// Kept out of JSON and filled by BuildSources after deserialization. The initializer keeps
        /// it non-null for rows it never reaches.
        /// </summary>
        [JsonIgnore]
        public List<EventMilestoneSource> Sources = new List<EventMilestoneSource>();
    }

    public class EventMilestoneSource
    {
        public int Index;
        public string Condition = string.Empty;
        public string Param = string.Empty;
        public int Point;
        public int DailyCount;
    }
}
