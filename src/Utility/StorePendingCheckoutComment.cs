/*
 * Handles the pending-checkout reply; success needs e == 0 and an empty ErrString. On success,
 * awards are granted through StoreuserCheckoutComment.GrantAwards and any instant grants it
 * returns are sent on through ClientSend. PendingCheckoutResult then fires with the source s. On
 * failure the handler logs, hides the block overlay and fires PendingCheckoutError carrying e and
 * ErrString.
 */
using Lobby;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using UnityEngine;
using Utility;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 【待購買單】回應。
    /// e==0 才發資源；失敗記 e/ErrString。
    /// </summary>
    public class StorePendingCheckoutComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            StorePendingCheckoutInfo info = JsonUtility.FromJson<StorePendingCheckoutInfo>(data.ToString());
            // A null ErrString also counts as empty here.
            bool ok = info.e == 0 && string.IsNullOrEmpty(info.ErrString);

            if (ok)
            {
                if (info.Awards != null)
                {
                    //發放補單獎勵
                    List<PrizesTypeItemInput> instantGrants = StoreuserCheckoutComment.GrantAwards(info.Awards);
                    // An empty grant list sends nothing.
                    if (instantGrants.Count > 0)
                        ClientSend.Inst.SelfPrizeType(instantGrants);
                }

                //戳商店狀態機
                Lobby.StoreEvent.Trigger(Lobby.StoreType.PendingCheckoutResult,
                    null, null, null, 0, 0, 0, 0, 0L,
                    null, null, null, null, null, null, info.s);
                return;
            }

            Debug.LogWarning($"[StorePendingCheckout] 補單失敗 e={info.e} err={info.ErrString}");
            // The block is hidden before the error event fires.
            BlockEvent.Trigger(BlockEventType.HideBlock);
            Lobby.StoreEvent.Trigger(Lobby.StoreType.PendingCheckoutError,
                null, null, null, 0, 0, 0, 0, 0L,
                null, null, null, null, null, null, info.s, null, null, 0, false, false, false, SpecialBoxMode.View, info.e, info.ErrString);
        }
    }

    /// <summary>
    /// Filled from the reply by JsonUtility; s is handed back to the store event on both paths.
    /// </summary>
    [System.Serializable] public class StorePendingCheckoutInfo
    {
        public int e;                               //0=成功
        public string s;                            //來源
        public bool IsOK;
        public string OrderID;
        public long StoreID;
        public List<StoreuserCheckoutAwards> Awards;
        public string ErrString = "";
    }
}
