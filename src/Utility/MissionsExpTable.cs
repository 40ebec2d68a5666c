/*
 * Stores mission experience rows parsed from JSON in a list and in a dictionary keyed by
 * MISSIONEXP_ID, and looks rows up by that ID. On a null or empty payload SaveData records a False
 * entry and returns without touching stored data. Otherwise it rebuilds both collections, skips
 * rows with no Setting, and lets a later duplicate ID replace an earlier one in the dictionary.
 */
using System.Collections.Generic;

namespace Utility
{
    public class MissionsExpTable : Singleton.Singleton<MissionsExpTable>
    {
        private Dictionary<int, MissionsExpClass> _missionsExpDict;
        private List<MissionsExpClass> _allMissionsExp;

        public void SaveData(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                Singleton.Singleton<TableCheck>.Inst.CheckTableList.Add("MissionsExp _ False");
                return;
            }
            Singleton.Singleton<TableCheck>.Inst.CheckTableList.Add("MissionsExp _ True");

            List<MissionsExpParse> list = TableJson.DeserializeList<MissionsExpParse>(data, "MissionsExp");
            int estimatedCount = list.Count;
            _allMissionsExp = new List<MissionsExpClass>(estimatedCount);
            _missionsExpDict = new Dictionary<int, MissionsExpClass>(estimatedCount);

            foreach (MissionsExpParse item in list)
            {
                if (item?.Setting != null)
                {
                    MissionsExpClass entry = item.Setting;
                    _allMissionsExp.Add(entry);
                    _missionsExpDict[entry.MISSIONEXP_ID] = entry;
                }
            }
        }

        public MissionsExpClass FindDataByID(int id)
        {
            // The null check covers lookups made before any successful SaveData; in that case, or
            // for an unknown ID, the result is null.
            if (_missionsExpDict != null && _missionsExpDict.TryGetValue(id, out MissionsExpClass data))
                return data;
            return null;
        }
    }

    [System.Serializable]
    public class MissionsExpParse
    {
        public int ID;
        public MissionsExpClass Setting;
    }

    [System.Serializable]
    public class MissionsExpClass
    {
        public int MISSIONEXP_ID;
        public int PRIZE_ID;
    }
}
