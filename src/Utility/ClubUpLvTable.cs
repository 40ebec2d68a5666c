/*
 * Loads the club level curve from JSON and answers lookups by level or by accumulated experience.
 * SaveData rebuilds a level-keyed dictionary and a list sorted by CLUB_LEVEL, records the highest
 * level, reports the result to TableCheck, and then runs Verify. Verify only logs problems and
 * never rejects data. Each getter returns 0 or null for an unknown level or before any successful
 * load. The getters that step through levels in order depend on the sort that SaveData applies.
 */
using Utility.Singleton;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Utility
{
    public class ClubUpLvTable : Singleton<ClubUpLvTable>
    {
        public const string TableName = "ClubUpLvs";
        /// <summary>
        /// Both collections stay null until a SaveData call with non-empty data reaches the parse
        /// step.
        /// </summary>
        Dictionary<int, ClubUpLvClass> _dictByLevel;
        List<ClubUpLvClass> _all;

        public int MaxLevel { get; private set; }
        public bool IsFromServer { get; private set; }

        public void SaveData(string data)
        {
            // Cleared first, so every early return leaves the flag false.
            IsFromServer = false;
            if (string.IsNullOrEmpty(data))
            {
                // Empty input logs Missing and returns without touching earlier collections or
                // MaxLevel.
                Singleton<TableCheck>.Inst.CheckTableList.Add($"{TableName} _ Missing");
                Debug.LogWarning($"[{TableName}] spec 未提供 {TableName} 欄位，社團等級資料為空（後端待補）");
                return;
            }

            var items = TableJson.DeserializeList<ClubUpLvParse>(data, TableName);
            _all = new List<ClubUpLvClass>(items.Count);
            _dictByLevel = new Dictionary<int, ClubUpLvClass>(items.Count);
            // Rebuilt from zero so the running maximum reflects only the current data.
            MaxLevel = 0;
            foreach (var item in items)
            {
                var row = item?.Setting;
                if (row == null) continue;
                _all.Add(row);
                // If a level appears twice, the dictionary keeps the later row while _all keeps
                // both. Verify's consecutive-level check then reports the gap or repeat.
                _dictByLevel[row.CLUB_LEVEL] = row;
                if (row.CLUB_LEVEL > MaxLevel) MaxLevel = row.CLUB_LEVEL;
            }

            if (_all.Count == 0)
            {
                Singleton<TableCheck>.Inst.CheckTableList.Add($"{TableName} _ False");
                Debug.LogError($"[{TableName}] 解析後 0 筆資料，社團等級曲線與等級頁文案全部取不到值");
                return;
            }

            // Sorting must happen before Verify and GetLevelByExp, because both walk _all by
            // position and assume ascending levels.
            _all.Sort((a, b) => a.CLUB_LEVEL.CompareTo(b.CLUB_LEVEL));
            Singleton<TableCheck>.Inst.CheckTableList.Add($"{TableName} _ True");
            IsFromServer = true;
            Verify();
        }

        /// <summary>
        /// Returns the live internal list, so changes made by a caller alter the table. It is null
        /// before the first successful load.
        /// </summary>
        public List<ClubUpLvClass> GetAll()
        {
            return _all;
        }

        public ClubUpLvClass FindByLevel(int level)
        {
            if (_dictByLevel != null && _dictByLevel.TryGetValue(level, out var row))
            {
                return row;
            }
            return null;
        }

        public int GetExpTotal(int level)
        {
            // An unknown level, or an unloaded table, yields 0.
            return FindByLevel(level)?.EXP_TOTAL ?? 0;
        }

        /// <summary>本級升下一級還需的社團經驗（已達上限回 0）。</summary>
        public int GetLevelUpExp(int level)
        {
            // Needs both the current and the next level rows. With EXP_TOTAL 100 at level 2 and
            // 500 at level 3, level 2 returns 400. At the top level, next is null, so the result
            // is 0.
            var current = FindByLevel(level);
            var next = FindByLevel(level + 1);
            if (current == null || next == null) return 0;
            return next.EXP_TOTAL - current.EXP_TOTAL;
        }

        public int GetTitleMsgID(int level)
        {
            return FindByLevel(level)?.TITLE_MSG_ID ?? 0;
        }

        public int GetSubtitleMsgID(int level)
        {
            return FindByLevel(level)?.SUBTITLE_MSG_ID ?? 0;
        }

        /// <summary>依累積經驗回傳對應等級（EXP_TOTAL 門檻制）。</summary>
        public int GetLevelByExp(int totalExp)
        {
            // Walks the sorted thresholds and keeps the last level whose EXP_TOTAL is at or below
            // totalExp. With rows 1:0, 2:100, 3:500, an input of 250 passes levels 1 and 2, stops
            // at 500, and returns 2. An input below every threshold returns the first level.
            if (_all == null || _all.Count == 0) return 0;
            var level = _all[0].CLUB_LEVEL;
            foreach (var item in _all)
            {
                if (totalExp < item.EXP_TOTAL) break;
                level = item.CLUB_LEVEL;
            }
            return level;
        }

        /// <summary>
        /// Runs only after _all has at least one row, so indexing _all[0] is within range. Every
        /// check only logs an error.
        /// </summary>
        void Verify()
        {
            for (var i = 0; i < _all.Count; i++)
            {
                var expected = i + 1;
                // Levels are expected to run 1, 2, 3 and so on by position. Only the first break
                // in that sequence is reported.
                if (_all[i].CLUB_LEVEL != expected)
                {
                    Debug.LogError($"[{TableName}] 等級不連號：第 {i + 1} 筆 CLUB_LEVEL = {_all[i].CLUB_LEVEL}，預期 {expected}");
                    break;
                }
            }

            if (_all[0].EXP_TOTAL != 0)
            {
                Debug.LogError($"[{TableName}] LV{_all[0].CLUB_LEVEL} 的 EXP_TOTAL = {_all[0].EXP_TOTAL}，累積制第一級應為 0");
            }

            for (var i = 1; i < _all.Count; i++)
            {
                if (_all[i].EXP_TOTAL < _all[i - 1].EXP_TOTAL)
                {
                    Debug.LogError($"[{TableName}] EXP_TOTAL 倒退：LV{_all[i].CLUB_LEVEL} = {_all[i].EXP_TOTAL} 小於 LV{_all[i - 1].CLUB_LEVEL} = {_all[i - 1].EXP_TOTAL}");
                }
            }

            // The level-max comparison runs only when ClubSettingTable says the server supplied
            // CLUB_LEVEL_MAX.
            if (!Singleton<ClubSettingTable>.Inst.IsServerProvided("CLUB_LEVEL_MAX"))
            {
                return;
            }
            var targetMax = Singleton<ClubSettingTable>.Inst.Setting.CLUB_LEVEL_MAX;
            if (targetMax != MaxLevel)
            {
                Debug.LogError($"[{TableName}] 等級上限與 ClubSetting 不一致：本表 {MaxLevel} 級／CLUB_LEVEL_MAX = {targetMax}，取值一律以本表為準");
            }
        }
    }

    [Serializable]
    public class ClubUpLvParse
    {
        public int ID;
        public ClubUpLvClass Setting;
    }

    [Serializable]
    public class ClubUpLvClass
    {
        public int CLUB_LEVEL;
        public int EXP_TOTAL;
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int TITLE_MSG_ID;
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int SUBTITLE_MSG_ID;
    }
}
