/*
 * Handles the exchange take reply. On error it fires ExchangeTakeFailed and re-requests the list
 * only for code 420402. On success it refreshes skill pieces, fires ExchangeTaken and re-requests
 * the list.
 */
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class SocietiesExchangeTakeComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<SocietiesExchangeTakeInfo>(data.ToString());
            if (info == null) return;

            // The failure event fires for every error code; only the list refresh depends on the
            // code.
            if (SocietiesErrorText.ShowIfError(info.e, info.ErrString))
            {
                SocietiesNewsEvent.Trigger(SocietiesNewsEventType.ExchangeTakeFailed);
                if (info.e == 420402) Singleton<ClientSend>.Inst.ClubExchangeList();  // 單子已過期 → 刷新列表
                return;
            }

            SocietiesRefresh.SkillPieces(key: "SocietiesExchangeTake");   // 碎片：接下來要的那疊扣下來了
            SocietiesNewsEvent.Trigger(SocietiesNewsEventType.ExchangeTaken);
            Singleton<ClientSend>.Inst.ClubExchangeList();
        }
    }
}
