/*
 * Holds mission rows parsed from JSON, indexed by MISSION_ID and kept in load order in a list, and
 * filters them by category string with an optional sort order. MissionsCategory supplies the
 * category strings for the day groups and the stage group. On null or empty input SaveData records
 * False and keeps any earlier data. Otherwise it rebuilds both collections and skips rows with no
 * Setting.
 */
using System.Collections.Generic;

namespace Utility
{
    public class MissionsTable : Singleton.Singleton<MissionsTable>
    {
        private Dictionary<int, MissionsClass> _missionsDict;
        private List<MissionsClass> _allMissions;

        public void SaveData(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                Singleton.Singleton<TableCheck>.Inst.CheckTableList.Add("Missions _ False");
                return;
            }
            Singleton.Singleton<TableCheck>.Inst.CheckTableList.Add("Missions _ True");

            List<MissionsParse> list = TableJson.DeserializeList<MissionsParse>(data, "Missions");
            int estimatedCount = list.Count;
            _allMissions = new List<MissionsClass>(estimatedCount);
            _missionsDict = new Dictionary<int, MissionsClass>(estimatedCount);

            foreach (MissionsParse item in list)
            {
                if (item?.Setting != null)
                {
                    MissionsClass entry = item.Setting;
                    _allMissions.Add(entry);
                    // With a duplicate MISSION_ID, the dictionary keeps the last row while the
                    // list keeps both.
                    _missionsDict[entry.MISSION_ID] = entry;
                }
            }
        }

        public MissionsClass FindDataByID(int id)
        {
            if (_missionsDict != null && _missionsDict.TryGetValue(id, out MissionsClass data))
                return data;
            return null;
        }

        public List<MissionsClass> GetAllMissions()
        {
            // Returns the stored list itself, shared with the caller, or a new empty list before
            // any load.
            return _allMissions ?? new List<MissionsClass>();
        }

        /// <summary>
        /// An order of -1 accepts any SORT_ORDER; any other value must match exactly. For example,
        /// (MissionsCategory.Day1, 2) returns only Day1 missions with SORT_ORDER 2, in load order.
        /// Category matching is exact string equality.
        /// </summary>
        public List<MissionsClass> FindDataByCategory(string category, int order = -1)
        {
            List<MissionsClass> result = new List<MissionsClass>();
            if (_allMissions == null || string.IsNullOrEmpty(category))
                return result;

            foreach (var mission in _allMissions)
            {
                if (mission.CATEGORY == category)
                {
                    if (order == -1 || mission.SORT_ORDER == order)
                        result.Add(mission);
                }
            }
            return result;
        }
    }

    [System.Serializable]
    public class MissionsParse
    {
        public int ID;
        public MissionsClass Setting;
    }

    [System.Serializable]
    public class MissionsClass
    {
        public int MISSION_ID;
        public string CATEGORY;
        public int NAME_ID;
        public int ACHIEVED_QUANTITY;
        public string NAVIGATION_INTERFACE;
        public string CONDITION;
        public string ITEM_NAME;
        public int QUANTITY;
        public int PRIZE_ID;
        public int PRIZE_AMOUNT;
        public string OPENING_ANIMATION;
        public int SORT_ORDER;
    }

    public static class MissionsCategory
    {
        public const string Day1 = "新手任務Day1";
        public const string Day2 = "新手任務Day2";
        public const string Day3 = "新手任務Day3";
        public const string Day4 = "新手任務Day4";
        public const string Day5 = "新手任務Day5";
        public const string Day6 = "新手任務Day6";
        public const string Day7 = "新手任務Day7";
        public const string Stage = "新手任務階段";

        /// <summary>
        /// For 1 to 7 this builds the same string as the matching DayN constant. Other numbers
        /// produce strings that have no constant.
        /// </summary>
        public static string Day(int day)
        {
            return string.Format("新手任務Day{0}", day);
        }
    }
}
