/*
 * Loads the shared club prize table from a JSON string and keeps three caches: a list, a
 * dictionary by CLUB_PRIZE_ID, and a dictionary by REWARD_GROUP whose lists are sorted by TIER.
 * Lookups by ID, group, tier plus optional variant, and tier count all read these caches. Group
 * and variant strings are upper-cased before comparison, so "plan" matches PLAN, and null or empty
 * maps to the empty key. Before a successful SaveData, FindByID returns null and FindByGroup
 * returns a new empty list. After loading, Verify runs row, tier-sequence, rank, percentile and
 * EVAL-count checks, consulting PrizeTable and ClubSettingTable. These checks only log and never
 * throw.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 社團共用獎勵設定表（ClubPrizes）
    ///
    /// 一個 CLUB_PRIZE_ID 只對應一個 REWARD_GROUP，組內依 TIER 排序：
    ///   DISPATCH       派任務獎勵
    ///   DISPATCH_COIN  派任務金幣
    ///   MILESTONE      里程碑（每個 TIER 有 BASE／COMPLETE 兩列）
    ///   RANK           社團名次獎勵
    ///   EVAL           社團評分
    ///   EVAL_RANK      評分百分位
    ///   PLAN           社團計畫用（只有這組帶 COST）
    ///   RACE_RUN       賽跑
    ///
    /// REWARD_GROUP 與 VARIANT 的業務 key 以下列常數為唯一定義處。
    /// </summary>
    public class ClubPrizeTable : Singleton<ClubPrizeTable>
    {
        public const string TableName = "ClubPrizes";

        // REWARD_GROUP 業務 key（CMS 端同一組字串）
        public const string GroupDispatch = "DISPATCH";
        public const string GroupDispatchCoin = "DISPATCH_COIN";
        public const string GroupMilestone = "MILESTONE";
        public const string GroupRank = "RANK";
        public const string GroupEval = "EVAL";
        public const string GroupEvalRank = "EVAL_RANK";
        public const string GroupPlan = "PLAN";
        public const string GroupRaceRun = "RACE_RUN";

        // MILESTONE / RACE_RUN 使用的 VARIANT key
        public const string VariantBase = "BASE";
        public const string VariantComplete = "COMPLETE";

        // PERCENT_MAX 以萬分位存整數（例 2000 = 20%）
        public const int PercentMyriadFull = 10000;

        // 按 CLUB_PRIZE_ID 的索引（前端執行期快取）
        private Dictionary<int, ClubPrizeClass> _dictByID;

        // 按 REWARD_GROUP 的索引，每組內已依 TIER 排序（前端執行期快取）
        private Dictionary<string, List<ClubPrizeClass>> _dictByGroup;

        // 全部資料（前端執行期快取）
        private List<ClubPrizeClass> _all;

        /// <summary> 啟動時由 HTTP 取得 server 版資料：true 表示 ClubPrizes 欄位存在 </summary>
        public bool IsFromServer { get; private set; }

        #region Public Methods

        /// <summary>
        /// 儲存從 HTTP 取得的資料
        /// </summary>
        public void SaveData(string data)
        {
            // Cleared first, as in the other tables. Empty input returns before the caches are
            // rebuilt, so data from an earlier load is kept.
            IsFromServer = false;

            if (string.IsNullOrEmpty(data))
            {
                TableCheck.Inst.CheckTableList.Add($"{TableName} _ Missing");
                Debug.LogWarning($"[{TableName}] spec 未提供 {TableName} 欄位，社團獎勵資料為空（後端待補）");
                return;
            }

            var parseList = TableJson.DeserializeList<ClubPrizeParse>(data, TableName);

            // All three caches are replaced on every call.
            _all = new List<ClubPrizeClass>(parseList.Count);
            _dictByID = new Dictionary<int, ClubPrizeClass>(parseList.Count);
            _dictByGroup = new Dictionary<string, List<ClubPrizeClass>>();

            foreach (var parse in parseList)
            {
                var setting = parse?.Setting;
                if (setting == null) continue;

                // The first row with a given ID wins. A later duplicate is kept out of all three
                // caches, not just the ID index.
                if (_dictByID.ContainsKey(setting.CLUB_PRIZE_ID))
                {
                    Debug.LogError($"[{TableName}] CLUB_PRIZE_ID {setting.CLUB_PRIZE_ID} 重複，後面那筆被忽略");
                    continue;
                }

                _all.Add(setting);
                _dictByID[setting.CLUB_PRIZE_ID] = setting;

                // The group key is normalized. Rows tagged "Milestone" and "MILESTONE" share one
                // list, and a null group lands under the empty string.
                var groupKey = NormalizeGroup(setting.REWARD_GROUP);
                if (!_dictByGroup.TryGetValue(groupKey, out var groupRows))
                {
                    groupRows = new List<ClubPrizeClass>();
                    _dictByGroup[groupKey] = groupRows;
                }
                groupRows.Add(setting);
            }

            // The message shows both counts, so a table whose every entry was null or duplicated
            // shows as 0 of N.
            if (_all.Count == 0)
            {
                TableCheck.Inst.CheckTableList.Add($"{TableName} _ False");
                Debug.LogError($"[{TableName}] 解析後 0 筆可用資料（收到 {parseList.Count} 筆），社團獎勵無法顯示");
                return;
            }

            // List.Sort is not stable. The relative order of rows that share a TIER, such as a
            // MILESTONE BASE and COMPLETE pair, is therefore not guaranteed to follow input order.
            foreach (var groupRows in _dictByGroup.Values)
            {
                groupRows.Sort((a, b) => a.TIER.CompareTo(b.TIER));
            }

            TableCheck.Inst.CheckTableList.Add($"{TableName} _ True");
            IsFromServer = true;

            Verify();
        }

        /// <summary> 取得全部資料 </summary>
        public List<ClubPrizeClass> GetAll() => _all;

        /// <summary>
        /// 依主鍵取得一列（前端執行期快取查詢，請勿快取結果）
        /// </summary>
        public ClubPrizeClass FindByID(int clubPrizeID)
        {
            if (_dictByID != null && _dictByID.TryGetValue(clubPrizeID, out var setting))
            {
                return setting;
            }
            return null;
        }

        /// <summary>
        /// 取得某個 REWARD_GROUP 的整列（已依 TIER 排序，前端執行期快取查詢，請勿快取結果）
        /// </summary>
        public List<ClubPrizeClass> FindByGroup(string rewardGroup)
        {
            // The caller's group is normalized the same way as the keys, so any letter case finds
            // the group.
            var groupKey = NormalizeGroup(rewardGroup);
            if (_dictByGroup != null && _dictByGroup.TryGetValue(groupKey, out var rows))
            {
                // This is the cached list itself; changing it changes what later lookups see.
                return rows;
            }
            // A new empty list is returned so callers can iterate without a null check. It is not
            // stored, so adding to it has no effect on the table.
            return new List<ClubPrizeClass>();
        }

        /// <summary>
        /// 依 REWARD_GROUP + TIER（+ VARIANT）取得一列
        ///
        /// sparse：查不到就回傳 null。
        /// MILESTONE 的 BASE／COMPLETE 兩列共用同一個 TIER，必須帶 VARIANT 區分；
        /// 不帶 VARIANT 時回傳該 TIER 的第一列。
        /// </summary>
        public ClubPrizeClass FindByTier(string rewardGroup, int tier, string variant = null)
        {
            // The group's rows are scanned linearly. With no variant, the first row whose TIER
            // matches is returned. Because of the unstable sort, for MILESTONE that first row may
            // be either BASE or COMPLETE.
            var rows = FindByGroup(rewardGroup);
            for (int i = 0; i < rows.Count; i++)
            {
                var setting = rows[i];
                if (setting.TIER != tier) continue;
                // Variants are compared case-insensitively. For example, FindByTier("milestone",
                // 2, "complete") finds the MILESTONE tier-2 COMPLETE row if one exists.
                if (string.IsNullOrEmpty(variant) || SameVariant(setting.VARIANT, variant))
                {
                    return setting;
                }
            }
            return null;
        }

        /// <summary>
        /// 某個 REWARD_GROUP 的「檔數」──MILESTONE 每個 TIER 各有 BASE／COMPLETE 兩列，
        /// 檔數不算 COMPLETE 列；其他組直接回傳列數。
        /// </summary>
        public int TierCountOf(string rewardGroup)
        {
            var rows = FindByGroup(rewardGroup);
            // Every group except MILESTONE reports its plain row count.
            if (!SameGroup(rewardGroup, GroupMilestone))
            {
                return rows.Count;
            }

            int count = 0;
            for (int i = 0; i < rows.Count; i++)
            {
                // Rows with BASE, an empty variant, or any other non-COMPLETE variant are all
                // counted. Tiers 1 to 3 with one BASE and one COMPLETE row each make 6 rows and
                // return 3.
                if (!SameVariant(rows[i].VARIANT, VariantComplete))
                {
                    count++;
                }
            }
            return count;
        }

        #endregion

        private static string NormalizeGroup(string rewardGroup)
        {
            // ToUpperInvariant keeps matching independent of the device culture. SameVariant
            // reuses this helper for variant strings.
            return string.IsNullOrEmpty(rewardGroup) ? string.Empty : rewardGroup.ToUpperInvariant();
        }

        private static bool SameGroup(string a, string b)
        {
            return string.Equals(NormalizeGroup(a), NormalizeGroup(b), StringComparison.Ordinal);
        }

        private static bool SameVariant(string a, string b)
        {
            return string.Equals(NormalizeGroup(a), NormalizeGroup(b), StringComparison.Ordinal);
        }

        /// <summary>
        /// 對照表自身的約束。只記日誌、不拋例外。
        /// </summary>
        private void Verify()
        {
            // The RANK group's percentile check is not listed here because VerifyRank runs it
            // after its rank-range checks.
            VerifyRows();
            VerifyGroupTiers();
            VerifyRank();
            VerifyPercent(GroupEvalRank);
            VerifyEvalGradeCount();
        }

        /// <summary>
        /// row 層級的欄位檢查（TIER／PRIZE_ID／VARIANT／COST）。
        /// </summary>
        private void VerifyRows()
        {
            List<int> missingPrizeRows = null;
            var prizeTable = PrizeTable.Inst;
            // Missing PRIZE_ID lookups are only collected when PrizeTable already holds parsed
            // data. Otherwise every ID would be reported as missing.
            bool prizeTableReady = prizeTable != null && prizeTable.PrizeParses != null && prizeTable.PrizeParses.Count > 0;

            foreach (var row in _all)
            {
                var group = NormalizeGroup(row.REWARD_GROUP);

                // TIER 應從 1 起算
                if (row.TIER <= 0)
                {
                    Debug.LogError($"[{TableName}] CLUB_PRIZE_ID {row.CLUB_PRIZE_ID} 的 TIER＝{row.TIER}，應為 1 起算");
                }

                // PRIZE_ID 漏填，該格會是空白；獎勵表已載入時，把查不到的 ID 收集起來一次列出
                if (row.PRIZE_ID <= 0)
                {
                    Debug.LogError($"[{TableName}] CLUB_PRIZE_ID {row.CLUB_PRIZE_ID} 未填 PRIZE_ID，該格會是空白");
                }
                else if (prizeTableReady && prizeTable.FindDataByID(row.PRIZE_ID) == null)
                {
                    // The list is created lazily, so nothing is logged when all IDs resolve.
                    // Otherwise a single message lists them all.
                    if (missingPrizeRows == null) missingPrizeRows = new List<int>();
                    missingPrizeRows.Add(row.PRIZE_ID);
                }

                bool isMilestone = SameGroup(group, GroupMilestone);
                bool hasVariant = !string.IsNullOrEmpty(row.VARIANT);

                // MILESTONE 的 VARIANT 只能是 BASE／COMPLETE；其他組除了 RACE_RUN 都不該帶 VARIANT
                if (isMilestone &&
                    !SameVariant(row.VARIANT, VariantBase) &&
                    !SameVariant(row.VARIANT, VariantComplete))
                {
                    // An empty or null VARIANT on a MILESTONE row also lands here, because the
                    // empty string matches neither BASE nor COMPLETE.
                    Debug.LogError($"[{TableName}] CLUB_PRIZE_ID {row.CLUB_PRIZE_ID} 是 MILESTONE 但 VARIANT「{row.VARIANT}」不是 BASE／COMPLETE");
                }
                else if (!isMilestone && hasVariant && !SameGroup(group, GroupRaceRun))
                {
                    // RACE_RUN rows may carry any variant without a warning. This code does not
                    // check which variant values RACE_RUN uses.
                    Debug.LogWarning($"[{TableName}] CLUB_PRIZE_ID {row.CLUB_PRIZE_ID}（{group}）帶了 VARIANT「{row.VARIANT}」，只有 MILESTONE／RACE_RUN 該有");
                }

                bool isPlan = SameGroup(group, GroupPlan);
                // PLAN rows need a positive COST, while every other group should leave COST at 0
                // or below.
                if (isPlan && row.COST <= 0)
                {
                    Debug.LogError($"[{TableName}] CLUB_PRIZE_ID {row.CLUB_PRIZE_ID} 是 PLAN 但沒有 COST，啟用成本會顯示 0");
                }
                else if (!isPlan && row.COST > 0)
                {
                    Debug.LogWarning($"[{TableName}] CLUB_PRIZE_ID {row.CLUB_PRIZE_ID}（{group}）帶了 COST＝{row.COST}，只有 PLAN 該有");
                }
            }

            if (missingPrizeRows != null)
            {
                Debug.LogError($"[{TableName}] 以下 PRIZE_ID 在獎勵表查不到（畫面會是空格）：{string.Join(", ", missingPrizeRows.ToArray())}");
            }
        }

        /// <summary>
        /// 每組 TIER 必須從 1 開始連號──FindByTier 以 TIER 查單格。
        /// </summary>
        private void VerifyGroupTiers()
        {
            foreach (var pair in _dictByGroup)
            {
                // 帶 VARIANT 的組（如 MILESTONE 的 BASE／COMPLETE）共用同一組 TIER，必須依 VARIANT 分開檢查
                var variantKeys = new System.Collections.Generic.HashSet<string>();
                // Variants are collected per group after upper-casing, so "base" and "BASE" count
                // as one sequence.
                foreach (var row in pair.Value)
                {
                    if (!string.IsNullOrEmpty(row.VARIANT))
                    {
                        variantKeys.Add(NormalizeGroup(row.VARIANT));
                    }
                }

                if (variantKeys.Count == 0)
                {
                    // A group with no variants at all is checked as one TIER sequence.
                    VerifyTierSequence(pair.Key, pair.Value, null);
                    continue;
                }

                foreach (var variant in variantKeys)
                {
                    // Each variant is checked as its own run. In a group that has variants, rows
                    // with an empty VARIANT match none of the runs and are never sequence-checked.
                    VerifyTierSequence(pair.Key, pair.Value, variant);
                }
            }
        }

        private void VerifyTierSequence(string group, List<ClubPrizeClass> rows, string variant)
        {
            // This relies on the group list already being sorted by TIER. Tiers 1, 2, 4 fail at
            // the third row, where 3 is expected. A repeated tier also fails: 1, 1 expects 2 at
            // the second row. Only the first break in each run is logged.
            int expected = 1;
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                if (!string.IsNullOrEmpty(variant) && !SameVariant(row.VARIANT, variant))
                {
                    continue;
                }

                if (row.TIER != expected)
                {
                    var variantLabel = string.IsNullOrEmpty(variant) ? string.Empty : $"／{variant}";
                    Debug.LogError($"[{TableName}] {group}{variantLabel} 的 TIER 不連號：預期 {expected}，實際 {row.TIER}（CLUB_PRIZE_ID {row.CLUB_PRIZE_ID}）");
                    return;
                }
                expected++;
            }
        }

        /// <summary>
        /// RANK 的名次區間必須是「1 起算、連號」；百分位檔一律排在名次檔之後，
        /// 且每檔 PERCENT_MAX 嚴格遞增。否則同一名次會同時命中兩檔，或整檔永遠不會命中。
        /// </summary>
        private void VerifyRank()
        {
            var rows = FindByGroup(GroupRank);
            if (rows.Count == 0)
            {
                // 空組代表該榜零獎勵（合法，避免檢查噪音）
                return;
            }

            int expectedRankFrom = 1;
            bool seenPercentRow = false;
            bool seenOpenRankRow = false;

            foreach (var row in rows)
            {
                // A row counts as a rank row if either bound is positive, and as a percentile row
                // if PERCENT_MAX is positive. A row that is both, or neither, is logged and
                // skipped without updating the tracking state.
                bool isRankRow = row.RANK_FROM > 0 || row.RANK_TO > 0;
                bool isPercentRow = row.PERCENT_MAX > 0;

                if (isRankRow && isPercentRow)
                {
                    Debug.LogError($"[{TableName}] CLUB_PRIZE_ID {row.CLUB_PRIZE_ID} 同時填了名次區間與 PERCENT_MAX，判定會有歧義");
                    continue;
                }

                if (!isRankRow && !isPercentRow)
                {
                    Debug.LogError($"[{TableName}] CLUB_PRIZE_ID {row.CLUB_PRIZE_ID} 是 RANK 但名次區間與 PERCENT_MAX 都沒填，這一檔永遠不會命中");
                    continue;
                }

                if (isRankRow)
                {
                    if (seenPercentRow)
                    {
                        Debug.LogError($"[{TableName}] CLUB_PRIZE_ID {row.CLUB_PRIZE_ID} 的名次區間排在百分位檔之後，TIER 順序應為「名次在前、百分位在後」");
                    }
                    if (seenOpenRankRow)
                    {
                        Debug.LogError($"[{TableName}] CLUB_PRIZE_ID {row.CLUB_PRIZE_ID} 排在開放區間（第 {expectedRankFrom - 1} 名以後）之後，這一檔永遠不會命中");
                    }

                    // A RANK_TO of 0 or less means an open range: from RANK_FROM to the end of the
                    // ranking.
                    bool open = row.RANK_TO <= 0;
                    if (!open && row.RANK_FROM > row.RANK_TO)
                    {
                        Debug.LogError($"[{TableName}] CLUB_PRIZE_ID {row.CLUB_PRIZE_ID} 的名次區間顛倒：{row.RANK_FROM}~{row.RANK_TO}");
                    }
                    else if (row.RANK_FROM != expectedRankFrom)
                    {
                        // This is only checked when the range is not reversed, so a reversed row
                        // logs one error, not two.
                        Debug.LogError($"[{TableName}] CLUB_PRIZE_ID {row.CLUB_PRIZE_ID} 的名次區間不連續：預期從 {expectedRankFrom} 起，實際 {row.RANK_FROM}");
                    }

                    if (open)
                    {
                        seenOpenRankRow = true;
                        // After an open row, expectedRankFrom moves past its start. Any later rank
                        // row is then flagged both for following the open range and for
                        // continuity. Trace for 1~1, 2~5, 6~open: the expected start goes 1, 2, 6,
                        // then 7.
                        expectedRankFrom = Math.Max(expectedRankFrom, row.RANK_FROM + 1);
                    }
                    else
                    {
                        // Math.Max keeps the expected start from moving backwards when a row ends
                        // before an earlier row did.
                        expectedRankFrom = Math.Max(expectedRankFrom, row.RANK_TO + 1);
                    }
                }
                else
                {
                    seenPercentRow = true;
                }
            }

            VerifyPercent(GroupRank);
        }

        /// <summary>
        /// 百分位門檻類（RANK／EVAL_RANK）PERCENT_MAX 必須嚴格遞增，否則後面的級距整段被前一個吃掉。
        /// </summary>
        private void VerifyPercent(string group)
        {
            var rows = FindByGroup(group);
            // Rows with no PERCENT_MAX are skipped, so rank rows in RANK do not take part. The
            // first percentile row only has to exceed 0.
            int previousMax = 0;
            foreach (var row in rows)
            {
                if (row.PERCENT_MAX <= 0)
                {
                    continue;
                }

                // Values 1000, 3000, 3000 log at the third row. Values above 10000 are reported
                // only when they also exceed the previous maximum.
                if (row.PERCENT_MAX <= previousMax)
                {
                    Debug.LogError($"[{TableName}] CLUB_PRIZE_ID {row.CLUB_PRIZE_ID} 的 PERCENT_MAX＝{row.PERCENT_MAX} 沒有大於前一檔（{previousMax}），級距會被前一檔吃掉");
                }
                else if (row.PERCENT_MAX > PercentMyriadFull)
                {
                    Debug.LogError($"[{TableName}] CLUB_PRIZE_ID {row.CLUB_PRIZE_ID} 的 PERCENT_MAX＝{row.PERCENT_MAX} 超過萬分位上限 {PercentMyriadFull}");
                }
                // The running maximum never drops. Values 1000, 5000, 3000, 4000 log at both the
                // third and the fourth row.
                previousMax = Math.Max(previousMax, row.PERCENT_MAX);
            }
        }

        /// <summary>
        /// EVAL 組的檔數應等於 ClubSettingTable.EVAL_GRADE_MIN 決定的評分數（N 個門檻 ＋ D 保底）。
        /// 只在 EVAL_GRADE_MIN 確實來自 server 時比對。
        /// </summary>
        private void VerifyEvalGradeCount()
        {
            var rows = FindByGroup(GroupEval);
            if (rows.Count == 0)
            {
                return;
            }

            var settingTable = ClubSettingTable.Inst;
            // The count is compared only when ClubSettingTable exists and says EVAL_GRADE_MIN came
            // from the server. Otherwise the check is skipped without logging.
            if (settingTable == null || !settingTable.IsServerProvided("EVAL_GRADE_MIN"))
            {
                return;
            }

            int threshold = settingTable.Setting?.EVAL_GRADE_MIN?.Length ?? 0;
            if (threshold <= 0)
            {
                return;
            }

            // One extra row is expected for the D grade. An EVAL_GRADE_MIN with Length 4 requires
            // exactly 5 EVAL rows.
            int expected = threshold + 1;
            if (rows.Count != expected)
            {
                Debug.LogError($"[{TableName}] EVAL 有 {rows.Count} 檔，與 EVAL_GRADE_MIN（{threshold} 門檻＋D）推得的 {expected} 檔不符");
            }
        }
    }

    #region Parse Classes

    [Serializable]
    public class ClubPrizeParse
    {
        public int ID;
        public ClubPrizeClass Setting;
    }

    /// <summary>
    /// One row per CLUB_PRIZE_ID. The converter attribute on the int fields is Newtonsoft's
    /// JsonConverter hook, which hands each field to EmptyAsZeroIntConverter during
    /// deserialization.
    /// </summary>
    [Serializable]
    public class ClubPrizeClass
    {
        public int CLUB_PRIZE_ID;
        public string REWARD_GROUP;
        public int TIER;
        public string VARIANT;

        /// <summary> 只有 PLAN 該有值，其他組填 0 </summary>
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int COST;

        /// <summary> 0 表示該項沒有獎勵 </summary>
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int PRIZE_ID;

        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int RANK_FROM;

        /// <summary> 0 表示開放區間 </summary>
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int RANK_TO;

        /// <summary> 整數，例 2000 = 20% </summary>
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int PERCENT_MAX;

        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int RANK_MIN;
    }

    #endregion
}
