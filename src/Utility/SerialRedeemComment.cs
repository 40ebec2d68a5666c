/*
 * Handles the serial-number redemption reply. The JSON is read into SerialRedeemInfo. A nonzero e
 * or a non-empty ErrString raises a Failed event carrying the code, its localized message and the
 * echoed s. Otherwise a Succeeded event is raised before the prizes are granted and shown.
 * ErrorMessage and IsRetryable read the same code table, so a code listed there gets its own text
 * and is also reported as not worth retrying with the same serial.
 */
using Cysharp.Threading.Tasks;
using Utility;
using System.Collections.Generic;
using UnityEngine;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// EnterSerialNumber（序號兌獎）回應處理
    /// </summary>
    public class SerialRedeemComment : IPacketHandler
    {
        /// <summary>
        /// 伺服端 e 錯誤碼 → 語系key；未列出者皆走 979
        /// </summary>
        private static readonly Dictionary<int, string> ErrorKeys = new()
        {
            { 1001, "33106" },
            { 1002, "33107" },
            { 1003, "33108" },
            { 1004, "33109" },
            { 1005, "33110" },
            { 1006, "33111" },
        };

        public void Process(Newtonsoft.Json.Linq.JObject data)
        {
            SerialRedeemInfo info = JsonUtility.FromJson<SerialRedeemInfo>(data.ToString());
            // Either signal alone means failure: e = 0 with a non-empty ErrString still takes this
            // path. IsOk is never consulted.
            if (info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
            {
                SerialRedeemEvent.Trigger(SerialRedeemEventType.Failed, info.e, ErrorMessage(info.e), info.s);
                return;
            }

            // Success is announced before the prizes are applied, and the event carries no prize
            // list, only the echoed s.
            SerialRedeemEvent.Trigger(SerialRedeemEventType.Succeeded, 0, null, info.s);

            // 發獎：伺服有 Prizes 用 Prizes，否則 fallback Awards。
            PrizeGrantHelper.ApplyAndShow(
                info.Prizes != null && info.Prizes.Count > 0 ? info.Prizes : info.Awards);
        }

        /// <summary>伺服端錯誤碼轉顯示文字（純語系轉換）</summary>
        public static string ErrorMessage(int errorCode)
        {
            // Example: 1003 maps to key "33108", while 1007 or 0 is not in the table and falls
            // back to key "979".
            string key = ErrorKeys.TryGetValue(errorCode, out var k) ? k : "979";
            return LocalizationMGR.Inst.GetLocalizedString(key);
        }

        /// <summary>
        /// 該錯誤碼是否值得用「相同序號」再次嘗試：ErrorKeys 已列出者回傳 false，其餘回傳 true。
        /// </summary>
        public static bool IsRetryable(int errorCode)
        {
            // Example: 1004 is listed, so the result is false; 1500 is not listed, so true. 0 is
            // not a key either, so it also gives true.
            return !ErrorKeys.ContainsKey(errorCode);
        }
    }
}
