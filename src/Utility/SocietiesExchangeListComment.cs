/*
 * Handles the exchange list reply. After the error check it syncs the server clock and marks the
 * orders owned by the local character. It then turns Badge into a SocietiesExchangeCoin and fires
 * SetExchangeList with the list, empty when the reply has none.
 */
using System.Collections.Generic;
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class SocietiesExchangeListComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<SocietiesExchangeListInfo>(data.ToString());
            if (info == null) return;
            if (SocietiesErrorText.ShowIfError(info.e, info.ErrString)) return;

            // 同步伺服器時間，本地判斷過期時以它為準
            SocietiesExchangeDefine.SyncServerNow(info.ServerNow);
            ResolveIsMine(info.List);
            var coin = new SocietiesExchangeCoin();
            coin.ApplyBadge(info.Badge);
           
            SocietiesNewsEvent.Trigger(SocietiesNewsEventType.SetExchangeList, exchangeList: info.List ?? new List<SocietiesExchangeInfo>(), exchangeCoin: coin);
        }

        // 算是自己的單：以自己角色 ID 比對 OwnerID。
        // 回傳「新標出幾筆自己的單」。
        private static int ResolveIsMine(List<SocietiesExchangeInfo> list)
        {
            // Only ever sets IsMine to true, never clears it. Entries already marked, or with
            // OwnerID ≤ 0, are skipped. With self 42 and owners 42, 7, 42 all unmarked, two
            // entries are marked and 2 is returned.
            if (list == null) return 0;
            var self = Singleton<CacheData>.Inst?.SelfInfo != null ? Singleton<CacheData>.Inst.SelfInfo.ID : 0L;
            if (self <= 0) return 0;  // 角色 ID 還沒到就維持原值
            var newlyMine = 0;
            for (var i = 0; i < list.Count; i++)
            {
                var info = list[i];
                if (info == null || info.IsMine || info.OwnerID <= 0) continue;
                if (info.OwnerID != self) continue;
                info.IsMine = true;
                newlyMine++;
            }
            return newlyMine;
        }
    }
}
