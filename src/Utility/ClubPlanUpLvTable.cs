/*
 * Loads the club plan level table from a JSON string and caches it two ways: a dictionary keyed by
 * CLUB_PLAN_LEVEL and a list sorted by that level. It also records the highest level seen.
 * SaveData must run before any lookup; until a call with data succeeds, FindByPlanLevel returns
 * null and the Get* helpers return 0. Each SaveData call adds one Missing, False or True entry to
 * TableCheck.Inst.CheckTableList. After a successful load, Verify logs rule breaks, checking
 * against PrizeTable and ClubUpLvTable, and never throws.
 */
using System.Collections.Generic;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 社團啟用計畫升級表（ClubPlanUpLvs）
    ///
    /// 這張表回答四件事：
    ///   1. 啟用「計畫 N」要社團等級到多少（CLUB_LEVEL，擋關用的最低社團等級）
    ///   2. 升到計畫 N 要花多少資金（PLAN_UPGRADE_COST）
    ///   3. 計畫 N 的啟用費（PLAN_COST）
    ///   4. 計畫 N 對應獎勵表的哪一筆（PLAN_PRIZE_ID）
    ///
    /// 只保存表格本身的數值（設計表值），不在這裡快取玩家狀態。
    /// </summary>
    public class ClubPlanUpLvTable : Singleton<ClubPlanUpLvTable>
    {
        public const string TableName = "ClubPlanUpLvs";

        // 按 CLUB_PLAN_LEVEL 的索引（1-based，1=第1階）（前端執行期快取）
        private Dictionary<int, ClubPlanUpLvClass> _dictByLevel;

        // 全部資料（已排序，前端執行期快取）
        private List<ClubPlanUpLvClass> _all;

        /// <summary> 計畫最高階（有幾檔都不寫死，由這裡推得） </summary>
        public int MaxPlanLevel { get; private set; }

        /// <summary> 啟動時由 HTTP 取得 server 版資料：true 表示 ClubPlanUpLvs 欄位存在 </summary>
        public bool IsFromServer { get; private set; }

        #region Public Methods

        /// <summary>
        /// 儲存從 HTTP 取得的資料
        /// </summary>
        public void SaveData(string data)
        {
            // Cleared first so an empty or all-null reload reads false. On empty input the return
            // comes before the caches are rebuilt, so rows from any earlier load stay in place.
            IsFromServer = false;

            if (string.IsNullOrEmpty(data))
            {
                TableCheck.Inst.CheckTableList.Add($"{TableName} _ Missing");
                Debug.LogWarning($"[{TableName}] spec 未提供 {TableName} 欄位，社團計畫等級資料為空（後端待補）");
                return;
            }

            var parseList = TableJson.DeserializeList<ClubPlanUpLvParse>(data, TableName);

            // Both caches and MaxPlanLevel are rebuilt from scratch, so each call fully replaces
            // the previous data.
            _all = new List<ClubPlanUpLvClass>(parseList.Count);
            _dictByLevel = new Dictionary<int, ClubPlanUpLvClass>(parseList.Count);
            MaxPlanLevel = 0;

            foreach (var parse in parseList)
            {
                var setting = parse?.Setting;
                if (setting == null) continue;

                _all.Add(setting);
                // If two rows share a level, the dictionary keeps the later one but the list keeps
                // both. Verify's consecutive-level check then reports the repeat.
                _dictByLevel[setting.CLUB_PLAN_LEVEL] = setting;

                // This is the largest level value, not the row count. Levels 1, 2, 5 give
                // MaxPlanLevel 5.
                if (setting.CLUB_PLAN_LEVEL > MaxPlanLevel)
                {
                    MaxPlanLevel = setting.CLUB_PLAN_LEVEL;
                }
            }

            // Reached when every parsed entry or its Setting was null. The caches are then empty
            // but not null, and Verify is not run.
            if (_all.Count == 0)
            {
                TableCheck.Inst.CheckTableList.Add($"{TableName} _ False");
                Debug.LogError($"[{TableName}] 解析後 0 筆資料，計畫頁的鎖態／花費／獎勵全部取不到值");
                return;
            }

            // Sorting happens after the dictionary is filled because only the list's order
            // matters. Verify indexes the list by position, and GetAll promises level order.
            _all.Sort((a, b) => a.CLUB_PLAN_LEVEL.CompareTo(b.CLUB_PLAN_LEVEL));

            TableCheck.Inst.CheckTableList.Add($"{TableName} _ True");
            IsFromServer = true;

            Verify();
        }

        /// <summary> 取得全部列（依 CLUB_PLAN_LEVEL 排序） </summary>
        public List<ClubPlanUpLvClass> GetAll() => _all;

        /// <summary>
        /// 依計畫等級取得該列（前端執行期快取查詢，請勿快取結果）
        ///
        /// 查不到時回傳 null。
        /// </summary>
        public ClubPlanUpLvClass FindByPlanLevel(int planLevel)
        {
            // The null check covers calls made before any SaveData that had data.
            if (_dictByLevel != null && _dictByLevel.TryGetValue(planLevel, out var setting))
            {
                return setting;
            }
            return null;
        }

        /// <summary>
        /// 啟用該計畫的最低社團等級（擋關判定用）
        /// 未設定則回傳 0
        /// </summary>
        public int GetClubLevel(int planLevel)
        {
            // Returns 0 both for an unknown level and for a row whose CLUB_LEVEL is 0, so callers
            // cannot tell the two apart from this value alone.
            return FindByPlanLevel(planLevel)?.CLUB_LEVEL ?? 0;
        }

        /// <summary>
        /// 升到該計畫要花的資金
        /// </summary>
        public int GetUpgradeCost(int planLevel)
        {
            return FindByPlanLevel(planLevel)?.PLAN_UPGRADE_COST ?? 0;
        }

        /// <summary>
        /// 該計畫的啟用費
        /// </summary>
        public int GetPlanCost(int planLevel)
        {
            return FindByPlanLevel(planLevel)?.PLAN_COST ?? 0;
        }

        /// <summary>
        /// 該計畫在獎勵表中的獎勵 ID
        /// </summary>
        public int GetPlanPrizeID(int planLevel)
        {
            return FindByPlanLevel(planLevel)?.PLAN_PRIZE_ID ?? 0;
        }

        #endregion

        /// <summary>
        /// 對照表自身的約束。只記日誌、不拋例外。
        /// </summary>
        private void Verify()
        {
            // CLUB_PLAN_LEVEL 必須從 1 連號遞增
            for (int i = 0; i < _all.Count; i++)
            {
                // Index 0 must hold level 1, index 1 level 2, and so on. Levels 1, 2, 4 fail at
                // index 2, where 3 is expected. Only the first gap is logged.
                int expected = i + 1;
                if (_all[i].CLUB_PLAN_LEVEL != expected)
                {
                    Debug.LogError($"[{TableName}] 計畫等級不連號：第 {i + 1} 筆 CLUB_PLAN_LEVEL = {_all[i].CLUB_PLAN_LEVEL}，預期 {expected}");
                    break;
                }
            }

            for (int i = 0; i < _all.Count; i++)
            {
                ClubPlanUpLvClass row = _all[i];

                // CLUB_LEVEL 未填時，鎖態文字會顯示成「尚未解鎖」
                if (row.CLUB_LEVEL <= 0)
                {
                    Debug.LogError($"[{TableName}] 計畫 Lv{row.CLUB_PLAN_LEVEL} 未填 CLUB_LEVEL，鎖態文字會顯示成「尚未解鎖」");
                }

                // PLAN_PRIZE_ID 未填，或在獎勵表查不到，該列獎勵都會是空白
                if (row.PLAN_PRIZE_ID <= 0)
                {
                    Debug.LogError($"[{TableName}] 計畫 Lv{row.CLUB_PLAN_LEVEL} 未填 PLAN_PRIZE_ID，該列獎勵會是空白");
                }
                else if (PrizeTable.Inst != null && PrizeTable.Inst.FindDataByID(row.PLAN_PRIZE_ID) == null)
                {
                    // This lookup runs only when PrizeTable.Inst is not null. Without it, a
                    // positive PLAN_PRIZE_ID goes unchecked.
                    Debug.LogError($"[{TableName}] 計畫 Lv{row.CLUB_PLAN_LEVEL} 的 PLAN_PRIZE_ID {row.PLAN_PRIZE_ID} 在獎勵表查不到，該列獎勵會是空白");
                }

                // PLAN_COST 未填，啟用費會顯示 0
                if (row.PLAN_COST <= 0)
                {
                    Debug.LogError($"[{TableName}] 計畫 Lv{row.CLUB_PLAN_LEVEL} 未填 PLAN_COST，啟用費會顯示 0");
                }
            }

            // 各階 CLUB_LEVEL 應逐階遞增，否則「升級所需社團等級」會出現倒退
            for (int i = 1; i < _all.Count; i++)
            {
                // Neighbours are compared in level order, and equal values pass. CLUB_LEVEL values
                // 5, 5, 3 log once, at the third row.
                if (_all[i].CLUB_LEVEL < _all[i - 1].CLUB_LEVEL)
                {
                    Debug.LogError($"[{TableName}] CLUB_LEVEL 倒退：計畫 Lv{_all[i].CLUB_PLAN_LEVEL} = {_all[i].CLUB_LEVEL} 小於 計畫 Lv{_all[i - 1].CLUB_PLAN_LEVEL} = {_all[i - 1].CLUB_LEVEL}");
                }
            }

            // 最高階所需社團等級若超出 ClubUpLvs 的最高等級，該階永遠解不開
            var clubMaxLevel = ClubUpLvTable.Inst?.MaxLevel ?? 0;
            // The value is 0 when ClubUpLvTable.Inst is null or reports no positive MaxLevel. The
            // cap check is then skipped.
            if (clubMaxLevel <= 0)
            {
                return;
            }

            // After sorting, the last row is the highest plan level. The list is known to be
            // non-empty because SaveData returns before Verify when it is empty.
            int highestRequired = _all[_all.Count - 1].CLUB_LEVEL;
            if (highestRequired > clubMaxLevel)
            {
                Debug.LogError($"[{TableName}] 最高階計畫需社團 Lv{highestRequired}，但 ClubUpLvs 最高只到 Lv{clubMaxLevel}，該階永遠解不開");
            }
        }
    }

    #region Parse Classes

    [System.Serializable]
    public class ClubPlanUpLvParse
    {
        public int ID;
        public ClubPlanUpLvClass Setting;
    }

    /// <summary>
    /// One plan level per row. SaveData reads only the Setting of each ClubPlanUpLvParse wrapper.
    /// </summary>
    [System.Serializable]
    public class ClubPlanUpLvClass
    {
        public int CLUB_PLAN_LEVEL;
        public int PLAN_UPGRADE_COST;
        public int CLUB_LEVEL;
        public int PLAN_COST;
        public int PLAN_PRIZE_ID;
    }

    #endregion
}
