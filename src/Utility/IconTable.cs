/*
 * Caches avatar icon rows from the server JSON as a load-ordered list and a dictionary keyed by
 * AVATAR_ID; SaveData rebuilds both and the getters read them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class IconTable : Singleton<IconTable>
    {
        private Dictionary<int, IconClass> _iconDict;
        private List<IconClass> _allIcons;

        public void SaveData(string data)
        {
            // Empty input returns before the caches are rebuilt, so an earlier load stays usable.
            if (string.IsNullOrEmpty(data))  { Singleton<TableCheck>.Inst.CheckTableList.Add("Icon _ False"); return; }

            Singleton<TableCheck>.Inst.CheckTableList.Add("Icon _ True");
            List<IconParse> parsedList = TableJson.DeserializeList<IconParse>(data, "Icon");

            int count = parsedList.Count;
            _allIcons = new List<IconClass>(count);
            _iconDict = new Dictionary<int, IconClass>(count);

            foreach (var item in parsedList)
            {
                if (item?.Setting == null) continue;

                IconClass setting = item.Setting;
                _allIcons.Add(setting);
                // A duplicate AVATAR_ID overwrites the dictionary entry, so lookups return the
                // last such row while the list keeps every one.
                _iconDict[setting.AVATAR_ID] = setting;
            }
        }

        /// <summary>
        /// Returns the cached list itself, or a new empty list before any load.
        /// </summary>
        public List<IconClass> GetAllIcon()
            => _allIcons ?? new List<IconClass>();

        public IconClass FindDataByID(int id)
        {
            if (_iconDict != null && _iconDict.TryGetValue(id, out var data))
                return data;

            return null;
        }
    }

    [Serializable]
    public class IconParse
    {
        public IconClass Setting;
    }

    [Serializable]
    public class IconClass
    {
        public int AVATAR_ID;
    }
}
