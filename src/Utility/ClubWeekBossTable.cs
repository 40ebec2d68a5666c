/*
 * Loads the weekly club boss rows and indexes them by ID and by season. Rows whose ENABLED is not
 * 1 are dropped before any index sees them. Within each season, rows are sorted by WEEK_BOSS_ID,
 * and a row's position becomes its 1-based level, which FindByLevel and GetLevel rely on.
 * ResolveSeason maps a week number onto the count of seasons that run consecutively from 1. Verify
 * only logs: level counts that differ between seasons, a KING_TARGET_LV that cannot be reached,
 * and missing IDs.
 */
using Utility.Singleton;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Utility
{
    public class ClubWeekBossTable : Singleton<ClubWeekBossTable>
    {
        public const string TableName = "ClubWeekBosses";
        /// <summary>
        /// _dictByID and _levelByID are keyed by WEEK_BOSS_ID. If the same ID appears twice, the
        /// later row wins in both.
        /// </summary>
        Dictionary<int, ClubWeekBossClass> _dictByID;
        Dictionary<int, List<ClubWeekBossClass>> _dictBySeason;
        Dictionary<int, int> _levelByID;
        List<ClubWeekBossClass> _all;

        public bool IsFromServer { get; private set; }

        public void SaveData(string data)
        {
            // Reset first, so empty or unusable data leaves the table marked as not loaded.
            IsFromServer = false;
            if (string.IsNullOrEmpty(data))
            {
                // On empty input the earlier indexes are left as they were, because the return
                // comes before they are rebuilt.
                Singleton<TableCheck>.Inst.CheckTableList.Add($"{TableName} _ Missing");
                Debug.LogWarning($"[{TableName}] spec 未提供 {TableName} 欄位，社團週王資料為空（後端待補）");
                return;
            }

            var items = TableJson.DeserializeList<ClubWeekBossParse>(data, TableName);
            _all = new List<ClubWeekBossClass>(items.Count);
            _dictByID = new Dictionary<int, ClubWeekBossClass>(items.Count);
            _dictBySeason = new Dictionary<int, List<ClubWeekBossClass>>();
            _levelByID = new Dictionary<int, int>(items.Count);
            var disabledCount = 0;
            foreach (var item in items)
            {
                var row = item?.Setting;
                if (row == null) continue;
                // A disabled row is counted but kept out of _all, the ID index, the season index
                // and the levels.
                if (row.ENABLED != 1)
                {
                    disabledCount++;
                    continue;
                }
                _all.Add(row);
                _dictByID[row.WEEK_BOSS_ID] = row;
                // A season list is created on first use, so every list in _dictBySeason holds at
                // least one row.
                if (!_dictBySeason.TryGetValue(row.SEASON, out var list))
                {
                    list = new List<ClubWeekBossClass>();
                    _dictBySeason[row.SEASON] = list;
                }
                list.Add(row);
            }

            if (_all.Count == 0)
            {
                Singleton<TableCheck>.Inst.CheckTableList.Add($"{TableName} _ False");
                Debug.LogError($"[{TableName}] 解析後 0 筆可用資料（{disabledCount} 筆 ENABLED != 1），社團週王無法開啟");
                return;
            }

            foreach (var list in _dictBySeason.Values)
            {
                // Levels come from sorted position, not from any column. For example, season IDs
                // 103, 101 and 102 sort to 101, 102, 103 and get levels 1, 2 and 3.
                list.Sort((a, b) => a.WEEK_BOSS_ID.CompareTo(b.WEEK_BOSS_ID));
                for (var i = 0; i < list.Count; i++)
                {
                    _levelByID[list[i].WEEK_BOSS_ID] = i + 1;
                }
            }
            Singleton<TableCheck>.Inst.CheckTableList.Add($"{TableName} _ True");
            IsFromServer = true;
            Verify(disabledCount);
        }

        public List<ClubWeekBossClass> GetAll()
        {
            // Returns the live list, which is null before the first successful load.
            return _all;
        }

        public ClubWeekBossClass FindByID(int weekBossID)
        {
            if (_dictByID != null && _dictByID.TryGetValue(weekBossID, out var row))
            {
                return row;
            }
            return null;
        }

        public List<ClubWeekBossClass> FindBySeason(int season)
        {
            if (_dictBySeason != null && _dictBySeason.TryGetValue(season, out var list))
            {
                return list;
            }
            // An unknown season gets a new empty list on each call, while a known season returns
            // the stored list itself.
            return new List<ClubWeekBossClass>();
        }

        /// <summary>依賽季與等級（1 起算）取出週王。</summary>
        public ClubWeekBossClass FindByLevel(int season, int level)
        {
            var list = FindBySeason(season);
            // Levels outside 1 to Count return null. Level 1 maps to index 0.
            if (level < 1 || level > list.Count) return null;
            return list[level - 1];
        }

        /// <summary>該筆週王在本季的等級（1 起算），查無回 0。</summary>
        public int GetLevel(int weekBossID)
        {
            if (_levelByID != null && _levelByID.TryGetValue(weekBossID, out var level))
            {
                return level;
            }
            // Returns 0 for an unknown or disabled ID, or before any load.
            return 0;
        }

        public int GetMaxLevel(int season)
        {
            return FindBySeason(season).Count;
        }

        public bool HasSeason(int season)
        {
            return FindBySeason(season).Count > 0;
        }

        /// <summary>已備妥的賽季數（由 SEASON 1 起連續計算）。</summary>
        public int GetSeasonCount()
        {
            // Counts only an unbroken run from season 1. If seasons 1, 2 and 4 exist, the count is
            // 2 and season 4 is never reached.
            var count = 0;
            while (HasSeason(count + 1))
            {
                count++;
            }
            return count;
        }

        /// <summary>
        /// 由社團本週識別（WeekID）推導當前賽季；表尚無可取資料時回 0。
        /// 賽季依週輪替：WeekID = 第 n 週 → 第 ((n - 1) mod 賽季數) + 1 季。
        /// </summary>
        public int ResolveSeason(long weekID)
        {
            var seasonCount = GetSeasonCount();
            // A non-positive weekID, or no season 1, gives 0.
            if (weekID <= 0 || seasonCount <= 0) return 0;
            // With 3 seasons, weekID 5 gives (4 % 3) + 1 = 2 and weekID 3 gives 3. The seasons
            // cycle, so weekID 4 returns to season 1.
            return (int)((weekID - 1) % seasonCount) + 1;
        }

        /// <summary>取出建議陣容，未填回空清單。</summary>
        public static List<int> GetRecommendCharacters(ClubWeekBossClass boss)
        {
            // Both a null boss and a null RECOMMEND_CHARS give a new empty list.
            return boss?.RECOMMEND_CHARS ?? new List<int>();
        }

        void Verify(int disabledCount)
        {
            if (disabledCount > 0)
            {
                Debug.Log($"[{TableName}] 已濾掉 {disabledCount} 筆 ENABLED != 1 的資料，剩 {_all.Count} 筆可用");
            }

            var expectedCount = 0;
            var expectedSeason = 0;
            foreach (var pair in _dictBySeason)
            {
                // The first season the dictionary yields becomes the reference count. Every other
                // season is compared with it rather than with each other.
                if (expectedCount <= 0)
                {
                    expectedCount = pair.Value.Count;
                    expectedSeason = pair.Key;
                    continue;
                }
                if (pair.Value.Count != expectedCount)
                {
                    Debug.LogError($"[{TableName}] SEASON {pair.Key} 有 {pair.Value.Count} 級，與 SEASON {expectedSeason} 的 {expectedCount} 級不符");
                }
            }

            // The null-conditional chain turns a missing instance or Setting into a null int. A
            // null, zero or negative target skips the check.
            var targetLv = Singleton<ClubSettingTable>.Inst?.Setting?.KING_TARGET_LV;
            if (targetLv.HasValue && targetLv.Value > 0 && expectedCount > 0 && targetLv.Value > expectedCount)
            {
                Debug.LogError($"[{TableName}] KING_TARGET_LV = {targetLv.Value} 超過表上的 {expectedCount} 級，目標等級永遠達不到");
            }

            foreach (var pair in _dictBySeason)
            {
                var missingMonster = 0;
                var missingScene = 0;
                foreach (var boss in pair.Value)
                {
                    // A missing GROWTH_ID is logged per boss as an error. Missing MONSTER_ID and
                    // SCENE_ID values are tallied per season and logged once as warnings.
                    if (boss.GROWTH_ID <= 0)
                    {
                        Debug.LogError($"[{TableName}] WEEK_BOSS_ID {boss.WEEK_BOSS_ID} 未填 GROWTH_ID，該級血量成長曲線查不到");
                    }
                    if (boss.MONSTER_ID <= 0)
                    {
                        missingMonster++;
                    }
                    if (boss.SCENE_ID <= 0)
                    {
                        missingScene++;
                    }
                }
                if (missingMonster > 0)
                {
                    Debug.LogWarning($"[{TableName}] SEASON {pair.Key} 有 {missingMonster}/{pair.Value.Count} 級未填 MONSTER_ID（企劃待補）");
                }
                if (missingScene > 0)
                {
                    Debug.LogWarning($"[{TableName}] SEASON {pair.Key} 有 {missingScene}/{pair.Value.Count} 級未填 SCENE_ID（企劃待補）");
                }
            }
        }
    }

    [Serializable]
    public class ClubWeekBossParse
    {
        public int ID;
        public ClubWeekBossClass Setting;
    }

    [Serializable]
    public class ClubWeekBossClass
    {
        public int WEEK_BOSS_ID;
        public int SEASON;
        public int GROWTH_ID;
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int MONSTER_ID;
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int SCENE_ID;
        public List<int> RECOMMEND_CHARS;
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int RECOMMEND_MSG_ID;
        public string ART_KEY;
        public int ENABLED;
    }
}
