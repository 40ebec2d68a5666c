/*
 * Parses the disband reply. ShowIfError ends it on failure; otherwise SocietiesLeaveClub.Apply
 * runs with the disbanded text and returns to the initial state.
 */
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Utility
{
    // 解散公會結果 — 成功時顯示「已解散」短訊並清掉記錄；失敗才彈 modal。
    public class SocietiesDisbandComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<SocietiesDisbandInfo>(data.ToString());
            if (info == null) return;

            if (SocietiesErrorText.ShowIfError(info.e, info.ErrString)) return;  // 失敗：modal 已彈
            SocietiesLeaveClub.Apply(SocietiesLeaveClub.TxtDisbanded, backToInit: true);
        }
    }
}
