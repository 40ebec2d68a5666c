/*
 * Handles the exchange create reply. On error it fires ExchangeCreateFailed and re-requests the
 * list for every error code. On success it refreshes skill pieces, fires ExchangeCreated and
 * re-requests the list.
 */
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class SocietiesExchangeCreateComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<SocietiesExchangeCreateInfo>(data.ToString());
            if (info == null) return;

            if (SocietiesErrorText.ShowIfError(info.e, info.ErrString))
            {
                SocietiesNewsEvent.Trigger(SocietiesNewsEventType.ExchangeCreateFailed);
                Singleton<ClientSend>.Inst.ClubExchangeList();  // 刷新列表
                return;
            }

            SocietiesRefresh.SkillPieces(key: "SocietiesExchangeCreate");   // 碎片扣了 Want 那一疊
            // The event carries the whole reply, including ExchangeOrderID and ExpireTime.
            SocietiesNewsEvent.Trigger(SocietiesNewsEventType.ExchangeCreated, exchangeCreated: info);
            Singleton<ClientSend>.Inst.ClubExchangeList();
        }
    }
}
