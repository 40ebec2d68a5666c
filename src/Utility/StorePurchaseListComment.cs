/*
 * Handles the product-list reply for a purchase location. Season-exchange replies reach
 * ThemeSeasonNet.ShopService before the error check, so that service also receives failures. An
 * error fires the list-fail event and stops. Otherwise the list event fires, and
 * character-interface replies are also cached on CacheData.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using UnityEngine;
using Utility;
using Utility.Singleton;

namespace Utility
{
    public class StorePurchaseListComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            StorePurchaseListInfo info = JsonUtility.FromJson<StorePurchaseListInfo>(data.ToString());

            if (info.PurchaseLocation == "季兌換所介面")
            {
                ThemeSeasonNet.ShopService.OnPurchaseList(info);
            }
            // ErrString is compared with "" directly, so a null ErrString takes this error path.
            if (info.e != 0 || info.ErrString != "")
            {
                Debug.LogError($"[StorePurchaseList] e:{info.e} ErrString:{info.ErrString} Location:{info.PurchaseLocation}");
                Lobby.StoreEvent.Trigger(Lobby.StoreType.StorePurchaseListFail,
                    null, null, null, 0, 0, 0, 0, 0L,
                    null, info);
                return;
            }
            Lobby.StoreEvent.Trigger(Lobby.StoreType.StorePurchaseList,
               null, null, null, 0, 0, 0, 0, 0L,
               null, info);

            if (info.PurchaseLocation == "角色介面")
            {
                // Cached only after the list event has fired, and only for the character
                // interface.
                CacheData.Inst.Character_StorePurchaseListInfo = info;
            }
        }
    }

    [System.Serializable]
    public class StorePurchaseListInfo
    {
        public int e;
        public string PurchaseLocation;
        public bool IsOk;
        public List<ProductsInfo> Products;
        public string ErrString = "";
    }
}
