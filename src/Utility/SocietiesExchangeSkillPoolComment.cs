/*
 * Parses a skill pool reply and, after the error check, fires SetExchangeSkillPool with the list
 * (empty when null) and the reply's Rarity.
 */
using System.Collections.Generic;
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Utility
{
    // 以回應帶的 Rarity 為準，不同稀有度的池子不混用。
    public class SocietiesExchangeSkillPoolComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<SocietiesExchangeSkillPoolInfo>(data.ToString());
            if (info == null) return;
            if (SocietiesErrorText.ShowIfError(info.e, info.ErrString)) return;

            // Rarity is taken from the reply, not from the request.
            SocietiesNewsEvent.Trigger(SocietiesNewsEventType.SetExchangeSkillPool, skillPool: info.List ?? new List<SocietiesExchangeSkillInfo>(), rarity: info.Rarity);
        }
    }
}
