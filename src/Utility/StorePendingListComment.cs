/*
 * Handles the order-query reply. The parsed result is stored in the static Last before any check,
 * so it holds failed replies too. A failure is only logged, and the PendingListResult store event
 * fires with the source s in every case.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using UnityEngine;
using Utility;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 【訂單查詢】回應。
    /// </summary>
    public class StorePendingListComment : IPacketHandler
    {
        /// <summary>最近一次【訂單查詢】的結果。</summary>
        public static StorePendingListInfo Last { get; private set; }

        public void Process(JObject data)
        {
            StorePendingListInfo info = JsonUtility.FromJson<StorePendingListInfo>(data.ToString());
            Last = info;
            if (info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
            {
                Debug.LogWarning($"[StorePendingList] 失敗 e={info.e} err={info.ErrString}");
            }

            //戳商店狀態機
            Lobby.StoreEvent.Trigger(Lobby.StoreType.PendingListResult,
                null, null, null, 0, 0, 0, 0, 0L,
                null, null, null, null, null, null, info.s);
        }

        private static string Short(string s)
        {
            // Null or empty gives "(無)", and up to 28 characters comes back unchanged. Anything
            // longer is cut to 28 characters plus "…", so a 30-character id returns its first 28
            // characters and the ellipsis.
            return string.IsNullOrEmpty(s) ? "(無)" : (s.Length <= 28 ? s : s.Substring(0, 28) + "…");
        }
    }

    [System.Serializable] public class StorePendingListInfo
    {
        public int e;                               //0=成功
        public string s;                            //來源
        public bool IsOK;
        public List<StorePendingOrder> Orders;
        public string ErrString = "";
    }

    /// <summary>
    /// One order record from the query; the two time fields are long values.
    /// </summary>
    [System.Serializable] public class StorePendingOrder
    {
        public string OrderID;
        public string ProviderType;
        public string ProductCode;
        public long StoreID;
        public int Status;
        public string PurchaseToken;
        public string ThirdPartyOrderID;
        public long CreateTimeUnixMilli;
        public long UpdateTimeUnixMilli;
    }
}
