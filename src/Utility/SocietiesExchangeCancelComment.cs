/*
 * Handles the exchange cancel reply. On error it re-requests the exchange list only for code
 * 420402. On success it refreshes skill pieces, fires ExchangeCancelled and re-requests the list.
 */
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class SocietiesExchangeCancelComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<SocietiesExchangeCancelInfo>(data.ToString());
            if (info == null) return;

            if (SocietiesErrorText.ShowIfError(info.e, info.ErrString))
            {
                // Unlike create and take, no failure event is fired here; the modal from
                // ShowIfError is the only feedback.
                if (info.e == 420402) Singleton<ClientSend>.Inst.ClubExchangeList();
                return;
            }

            SocietiesRefresh.SkillPieces(key: "SocietiesExchangeCancel");   // 碎片：掛著的 Want 那份要退回
            SocietiesNewsEvent.Trigger(SocietiesNewsEventType.ExchangeCancelled);
            Singleton<ClientSend>.Inst.ClubExchangeList();
        }
    }
}
