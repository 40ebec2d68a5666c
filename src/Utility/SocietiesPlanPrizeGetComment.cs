/*
 * Handles the reply to claiming a club plan prize, parsed as the week-boss claim result.
 * SocietiesEntryPrize.OnClaimReplied sees every parsed reply first and reports whether its entry
 * flow owns it. That answer decides both whether an error is shown and how the awards are
 * presented.
 */
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// 俱樂部計畫獎勵領取的回應
    /// </summary>
    public class SocietiesPlanPrizeGetComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<SocietiesWeekBossPrizeGetResult>(data.ToString());

            if (info == null)
            {
                return;
            }

            // Called before the error check, so the entry flow hears about failures too.
            bool owned = SocietiesEntryPrize.OnClaimReplied(SocietiesWeekPrizeKind.Plan, info.s, info.e, info.Awards);
            if (info.e != 0)
            {
                // An owned failure is left to the entry flow, and no error text is shown here.
                if (owned)
                {
                    return;
                }

                // 非入口流程時彈出錯誤提示
                SocietiesErrorText.ShowIfError(info.e, info.ErrString, true, "");
                return;
            }

            // The plan list is requested again on every successful claim, owned or not.
            SocietiesRefresh.PlanList();

            // 入口流程持有時只更新持有數量，否則播放獎勵動畫
            if (owned)
            {
                SocietiesAwardPlay.ApplyOwnedAmount(info.Awards);
            }
            else
            {
                SocietiesAwardPlay.Play(info.Awards);
            }
        }
    }
}
