/*
 * Loads the club daily boss table and keeps only rows with ENABLED equal to 1. It groups them by
 * rotation day, with each day's list sorted by DAY_BOSS_ID so that list index is the difficulty
 * tier. SaveData records the outcome in TableCheck and sets IsFromServer only when at least one
 * usable row exists. It then runs Verify, which only logs inconsistencies and changes no data.
 * Lookups by ID, by day, or by day and tier read the collections SaveData built, and return null,
 * an empty list or 0 when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class ClubDayBossTable : Singleton<ClubDayBossTable>
    {
        public const string TableName = "ClubDayBosses";

        private Dictionary<int, ClubDayBossClass> _dictByID;
        private Dictionary<int, List<ClubDayBossClass>> _dictByRotationDay;
        private List<ClubDayBossClass> _all;

        /// <summary>
        /// 資料表中是否有後端提供的資料（false 表示未提供或無可用資料）
        /// </summary>
        public bool IsFromServer { get; private set; }

        public void SaveData(string data)
        {
            // Cleared first so that a reload finding no data or no usable rows reports false even
            // after an earlier success.
            IsFromServer = false;

            if (string.IsNullOrEmpty(data))
            {
                // This path returns before the collections are rebuilt, so rows from an earlier
                // load stay queryable while IsFromServer is false.
                Singleton<TableCheck>.Inst.CheckTableList.Add("ClubDayBosses _ Missing");
                Debug.LogWarning("[ClubDayBosses] spec 未提供 ClubDayBosses 欄位，社團小王資料為空（後端待補）");
                return;
            }

            List<ClubDayBossParse> parseList = TableJson.DeserializeList<ClubDayBossParse>(data, TableName);

            _all = new List<ClubDayBossClass>(parseList.Count);
            _dictByID = new Dictionary<int, ClubDayBossClass>(parseList.Count);
            _dictByRotationDay = new Dictionary<int, List<ClubDayBossClass>>();
            int disabledCount = 0;

            foreach (var row in parseList)
            {
                ClubDayBossClass boss = row?.Setting;
                if (boss == null) continue;
                // Disabled rows are counted for the logs but kept out of every index.
                if (boss.ENABLED != 1) { disabledCount++; continue; }

                _all.Add(boss);
                // A repeated DAY_BOSS_ID replaces the earlier boss in this map, while both remain
                // in _all and in their day lists.
                _dictByID[boss.DAY_BOSS_ID] = boss;

                if (!_dictByRotationDay.TryGetValue(boss.ROTATION_DAY, out List<ClubDayBossClass> dayBosses))
                {
                    dayBosses = new List<ClubDayBossClass>();
                    _dictByRotationDay[boss.ROTATION_DAY] = dayBosses;
                }
                dayBosses.Add(boss);
            }

            // Reaching here with nothing usable leaves the new empty collections in place. Lookups
            // then return empty results, and Verify is skipped.
            if (_all.Count == 0)
            {
                Singleton<TableCheck>.Inst.CheckTableList.Add("ClubDayBosses _ False");
                Debug.LogError($"[{TableName}] 解析後 0 筆可用資料（{disabledCount} 筆 ENABLED != 1），社團小王無法開啟");
                return;
            }

            // 每一天依難度檔序（DAY_BOSS_ID 由小到大）排序、索引即「第幾檔」
            foreach (List<ClubDayBossClass> dayBosses in _dictByRotationDay.Values)
            {
                // Example: day 2 bosses with IDs 205, 201 and 203 become [201, 203, 205], so tier
                // index 1 is boss 203.
                dayBosses.Sort((a, b) => a.DAY_BOSS_ID.CompareTo(b.DAY_BOSS_ID));
            }

            Singleton<TableCheck>.Inst.CheckTableList.Add("ClubDayBosses _ True");
            IsFromServer = true;

            Verify(disabledCount);
        }

        public List<ClubDayBossClass> GetAll() => _all;

        public ClubDayBossClass FindByID(int dayBossID)
        {
            return _dictByID != null && _dictByID.TryGetValue(dayBossID, out ClubDayBossClass result)
                ? result
                : null;
        }

        /// <summary>
        /// 依輪替日取得當日所有 boss（依 DAY_BOSS_ID 排序）
        /// </summary>
        public List<ClubDayBossClass> FindByRotationDay(int rotationDay)
        {
            return _dictByRotationDay != null && _dictByRotationDay.TryGetValue(rotationDay, out List<ClubDayBossClass> result)
                ? result
                : new List<ClubDayBossClass>();
        }

        /// <summary>
        /// 依輪替日與難度檔序取得 boss（index 0 = 第 1 檔）
        /// </summary>
        public ClubDayBossClass FindByRotationDay(int rotationDay, int difficultyIndex)
        {
            List<ClubDayBossClass> dayBosses = FindByRotationDay(rotationDay);
            // Out-of-range tiers return null instead of throwing, including any tier on a day with
            // no bosses.
            if (difficultyIndex < 0 || difficultyIndex >= dayBosses.Count)
                return null;
            return dayBosses[difficultyIndex];
        }

        /// <summary>
        /// 該輪替日是否有可挑戰的 boss
        /// </summary>
        public bool HasBoss(int rotationDay) => FindByRotationDay(rotationDay).Count > 0;

        /// <summary>
        /// 依 grade（S/A/B/C，一律大寫比對）取得對應的 prize id；無資料回 0
        /// </summary>
        public static int GetPrizeID(ClubDayBossClass boss, string grade)
        {
            if (boss == null || string.IsNullOrEmpty(grade))
                return 0;

            // Upper-casing lets "s" and "S" both map to PRIZE_S; any other grade yields 0.
            switch (grade.ToUpperInvariant())
            {
                case "S": return boss.PRIZE_S;
                case "A": return boss.PRIZE_A;
                case "B": return boss.PRIZE_B;
                case "C": return boss.PRIZE_C;
                default: return 0;
            }
        }

        private void Verify(int disabledCount)
        {
            if (disabledCount > 0)
                Debug.Log($"[{TableName}] 已濾掉 {disabledCount} 筆 ENABLED != 1 的資料，剩 {_all.Count} 筆可用");

            // 每天難度檔數一致性 — 以 BOSS_DIFFICULTY_COUNT（後端）為準，缺漏則以第一天為準
            int expectedCount = ClubSettingTable.Inst.IsServerProvided("BOSS_DIFFICULTY_COUNT")
                ? ClubSettingTable.Inst.Setting.BOSS_DIFFICULTY_COUNT
                : 0;
            // A server value of 0 or less counts as absent. That leaves expectedSource null until
            // the first enumerated day fills it in.
            string expectedSource = expectedCount > 0 ? $"BOSS_DIFFICULTY_COUNT({expectedCount})" : null;

            foreach (var kvp in _dictByRotationDay)
            {
                if (expectedCount <= 0)
                {
                    // With no server count, the first day in dictionary enumeration order sets the
                    // expected tier count. Example: days with 3, 3 and 2 bosses log one error for
                    // the 2-boss day, provided a 3-boss day is enumerated first.
                    expectedCount = kvp.Value.Count;
                    expectedSource = $"ROTATION_DAY {kvp.Key} 的 {expectedCount} 檔";
                }
                else if (kvp.Value.Count != expectedCount)
                {
                    Debug.LogError($"[{TableName}] ROTATION_DAY {kvp.Key} 有 {kvp.Value.Count} 檔難度，與 {expectedSource} 不符");
                }
            }

            List<int> missingMonster = null, missingScene = null;
            foreach (ClubDayBossClass boss in _all)
            {
                // The lists are created only at the first gap, so the warnings below appear only
                // when some boss lacks the ID.
                if (boss.MONSTER_ID <= 0) (missingMonster ??= new List<int>()).Add(boss.DAY_BOSS_ID);
                if (boss.SCENE_ID <= 0)   (missingScene ??= new List<int>()).Add(boss.DAY_BOSS_ID);

                // Each boss missing any of its four grade prizes gets its own error line.
                if (boss.PRIZE_C <= 0 || boss.PRIZE_B <= 0 || boss.PRIZE_A <= 0 || boss.PRIZE_S <= 0)
                    Debug.LogError($"[{TableName}] DAY_BOSS_ID {boss.DAY_BOSS_ID} 評級獎勵未填齊：C={boss.PRIZE_C} B={boss.PRIZE_B} A={boss.PRIZE_A} S={boss.PRIZE_S}");
            }

            if (missingMonster != null)
                Debug.LogWarning("[ClubDayBosses] 以下 DAY_BOSS_ID 未填 MONSTER_ID（企劃待補）：" + string.Join(", ", missingMonster));
            if (missingScene != null)
                Debug.LogWarning("[ClubDayBosses] 以下 DAY_BOSS_ID 未填 SCENE_ID（企劃待補）：" + string.Join(", ", missingScene));
        }
    }
}
