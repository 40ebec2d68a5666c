/*
 * Finds the SignInviteSetting section in a table payload, whether the root is one object or an
 * array of rows, and whether the section sits at the top level or under Setting. It then fills
 * that section into a single settings object that keeps its default values. Fields the section
 * leaves out keep their current values. IsFromServer tells readers whether a load succeeded.
 * MakeupPrice reads the makeup-price array by index.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 簽到／邀請活動的共用設定。
    /// 找不到區塊則維持目前的 <see cref="Setting"/>（init 為 client 留底預設值），
    /// 讀取端要自行檢查 <see cref="IsFromServer"/>。
    /// </summary>
    public class SignInviteSettingTable : Singleton<SignInviteSettingTable>
    {
        public const string TableName = "SignInviteSetting";

        /// <summary>
        /// The one settings object, changed in place on each load, so fields left out of a later
        /// payload keep values from earlier loads.
        /// </summary>
        private readonly SignInviteSettingClass _setting = new SignInviteSettingClass();

        public SignInviteSettingClass Setting => _setting;
        public bool IsFromServer { get; private set; }

        public void SaveData(string data)
        {
            IsFromServer = false;

            var section = FindSettingObject(data);
            if (section == null)
            {
                Singleton<TableCheck>.Inst.CheckTableList.Add($"{TableName} _ Missing");
                Debug.LogWarning($"[{TableName}] KeySetting 內沒有 {TableName} 區塊，改用 client 預設值");
                return;
            }
            // init＝留底預設值；表格沒填的欄維持預設，有填的欄以原型別解析
            if (!TableJson.PopulateObject(section.ToString(), _setting, TableName)) return;

            Singleton<TableCheck>.Inst.CheckTableList.Add($"{TableName} _ True");
            IsFromServer = true;
        }

        /// <summary>第 nth 個簽到日（0 起算）的補簽扣分；查不到回 -1。</summary>
        public int MakeupPrice(int nth)
        {
            var price = _setting.SIGN_MAKEUP_PRICE;
            // With the defaults, nth 2 gives 90, and nth 5 or -1 gives -1. The stored long is cast
            // to int.
            return price == null || nth < 0 || nth >= price.Length ? -1 : (int)price[nth];
        }

        private static JObject FindSettingObject(string data)
        {
            if (string.IsNullOrEmpty(data)) return null;

            JToken root;
            try
            {
                // Bad JSON is logged and treated like a missing section.
                root = JToken.Parse(data);
            }
            catch (Exception exception)
            {
                Debug.LogError($"[{TableName}] JSON 格式錯誤：{exception.Message}");
                return null;
            }

            // An object root is checked directly. For an array, the first object row that holds
            // the section wins, and non-object items are skipped.
            if (root is JObject node) return Unwrap(node);
            if (root is JArray rows)
            {
                foreach (var item in rows)
                {
                    if (!(item is JObject row)) continue;
                    var section = Unwrap(row);
                    if (section != null) return section;
                }
            }
            return null;
        }

        /// <summary>區塊可直接以 TableName 為鍵，或包在 Setting 底下的 TableName 鍵內。</summary>
        private static JObject Unwrap(JObject row)
        {
            if (row[TableName] is JObject section) return section;
            // Only the two shapes shown are recognized; the section must be a JSON object in both.
            if (row["Setting"] is JObject group && group[TableName] is JObject nested) return nested;
            return null;
        }
    }

    [Serializable]
    public class SignInviteSettingClass
    {
        public bool SIGN_ENABLE;
        /// <summary>簽到第 1~5 日的補簽扣分。</summary>
        public long[] SIGN_MAKEUP_PRICE = { 30, 60, 90, 120, 150 };
        public long SIGN_MAKEUP_FREE_PASS = 3;
    }
}
