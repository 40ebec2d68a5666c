/*
 * Loads the club race NPC table from a JSON string, caching a dictionary keyed by the long NPC_ID
 * and a list sorted by NPC_ID. The helpers return an NPC's name message ID and a badge ID parsed
 * from its NPC_ICON string. Before a successful SaveData, or for an unknown ID, the helpers return
 * 0. After loading, Verify logs rows that lack a name ID or whose icon does not parse; it only
 * logs and never throws.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 社團賽跑 NPC 名稱／旗幟設定表（ClubRaceNpcs）
    ///
    /// 一筆 = 一個 NPC，以 NPC_ID 索引；
    /// NPC_NAME_MSG_ID 為顯示名稱的訊息 ID，NPC_ICON 為旗幟（club_flag_{badgeID}）。
    /// </summary>
    public class ClubRaceNpcTable : Singleton<ClubRaceNpcTable>
    {
        public const string TableName = "ClubRaceNpcs";

        // 旗幟圖示命名規則：club_flag_{badgeID}
        private const string IconPrefix = "club_flag_";

        // 按 NPC_ID 的索引（前端執行期快取）
        private Dictionary<long, ClubRaceNpcClass> _dictByID;

        // 全部資料（已排序，前端執行期快取）
        private List<ClubRaceNpcClass> _all;

        /// <summary> 啟動時由 HTTP 取得 server 版資料：true 表示 ClubRaceNpcs 欄位存在 </summary>
        public bool IsFromServer { get; private set; }

        #region Public Methods

        /// <summary>
        /// 儲存從 HTTP 取得的資料
        /// </summary>
        public void SaveData(string data)
        {
            // Cleared first. Empty input returns before the caches are rebuilt, so rows from an
            // earlier load remain.
            IsFromServer = false;

            if (string.IsNullOrEmpty(data))
            {
                TableCheck.Inst.CheckTableList.Add($"{TableName} _ Missing");
                Debug.LogWarning($"[{TableName}] spec 未提供 {TableName} 欄位，NPC 名稱／旗幟只能用封包值");
                return;
            }

            var parseList = TableJson.DeserializeList<ClubRaceNpcParse>(data, TableName);

            _all = new List<ClubRaceNpcClass>(parseList.Count);
            _dictByID = new Dictionary<long, ClubRaceNpcClass>(parseList.Count);

            foreach (var parse in parseList)
            {
                var setting = parse?.Setting;
                if (setting == null) continue;

                // A duplicate is only logged, not skipped. The later row replaces the earlier one
                // in the dictionary, but both stay in the list that GetAll returns.
                if (_dictByID.ContainsKey(setting.NPC_ID))
                {
                    Debug.LogError($"[{TableName}] NPC_ID 重複：{setting.NPC_ID}，以後出現的為準");
                }

                _all.Add(setting);
                _dictByID[setting.NPC_ID] = setting;
            }

            if (_all.Count == 0)
            {
                TableCheck.Inst.CheckTableList.Add($"{TableName} _ False");
                Debug.LogError($"[{TableName}] 解析後 0 筆資料，NPC 名稱／旗幟只能用封包值");
                return;
            }

            // Sorted after the dictionary is built, so only GetAll's order depends on it.
            _all.Sort((a, b) => a.NPC_ID.CompareTo(b.NPC_ID));

            TableCheck.Inst.CheckTableList.Add($"{TableName} _ True");
            IsFromServer = true;

            Verify();
        }

        /// <summary> 取得全部列（依 NPC_ID 排序） </summary>
        public List<ClubRaceNpcClass> GetAll() => _all;

        /// <summary>
        /// 依 NPC_ID 取得該列（前端執行期快取查詢，請勿快取結果）
        /// </summary>
        public ClubRaceNpcClass FindByID(long npcID)
        {
            if (_dictByID != null && _dictByID.TryGetValue(npcID, out var setting))
            {
                return setting;
            }
            return null;
        }

        /// <summary>
        /// NPC 顯示名稱的訊息 ID（沒設定則回傳 0）
        /// </summary>
        public long GetNameMsgID(long npcID)
        {
            // The int field widens to long. An unknown ID and a row holding 0 both give 0.
            return FindByID(npcID)?.NPC_NAME_MSG_ID ?? 0;
        }

        /// <summary>
        /// NPC 旗幟 badge ID（沒設定或格式不符則回傳 0）
        /// </summary>
        public int GetBadgeID(long npcID)
        {
            // An unknown ID passes null to ParseBadgeID, which returns 0.
            return ParseBadgeID(FindByID(npcID)?.NPC_ICON);
        }

        #endregion

        /// <summary>
        /// 從 "club_flag_{badgeID}" 解出 badgeID；格式不符、不是 club_flag_ 開頭、
        /// 或後綴不是正整數時回傳 0。
        /// </summary>
        private static int ParseBadgeID(string icon)
        {
            // The prefix match is ordinal and case-sensitive, so "Club_flag_3" yields 0.
            if (string.IsNullOrEmpty(icon) || !icon.StartsWith(IconPrefix, System.StringComparison.Ordinal))
            {
                return 0;
            }

            var suffix = icon.Substring(IconPrefix.Length);
            // The suffix must parse as a positive int. "club_flag_12" gives 12, while
            // "club_flag_0", "club_flag_x" and a suffix too large for int all give 0.
            if (!int.TryParse(suffix, out int badgeID) || badgeID <= 0)
            {
                return 0;
            }

            return badgeID;
        }

        /// <summary>
        /// 對照表自身的約束。只記日誌、不拋例外。
        /// </summary>
        private void Verify()
        {
            foreach (var row in _all)
            {
                if (row.NPC_NAME_MSG_ID <= 0)
                {
                    Debug.LogError($"[{TableName}] NPC {row.NPC_ID} 沒填 NPC_NAME_MSG_ID，跑道會只顯示「NPC」");
                }

                // Verify uses the same parser as GetBadgeID, so any row flagged here returns 0
                // from GetBadgeID.
                if (ParseBadgeID(row.NPC_ICON) == 0)
                {
                    Debug.LogError($"[{TableName}] NPC {row.NPC_ID} 的 NPC_ICON = \"{row.NPC_ICON}\" 不是 {IconPrefix}N 格式");
                }
            }
        }
    }

    #region Parse Classes

    [System.Serializable]
    public class ClubRaceNpcParse
    {
        public long ID;
        public ClubRaceNpcClass Setting;
    }

    [System.Serializable]
    public class ClubRaceNpcClass
    {
        public long NPC_ID;

        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int NPC_NAME_MSG_ID;

        public string NPC_ICON;

        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int ENABLED;
    }

    #endregion
}
