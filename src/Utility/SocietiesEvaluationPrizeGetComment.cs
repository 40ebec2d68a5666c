/*
 * Handles the evaluation prize claim reply. SocietiesEntryPrize.OnClaimReplied sees the reply
 * first. When it returns true, only the prize record refresh and owned-amount write-back run on
 * success, and no award animation plays here. Otherwise a failure fires ClaimFailed and refetches
 * review info. A success refetches review info, writes owned amounts back, merges awards per item
 * and plays them after the get-item UI is cloned.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class SocietiesEvaluationPrizeGetComment : IPacketHandler
    {
        // 結算界面出來後稍等播獎勵，對齊一般「獲得獎勵」的時機
        private const int AwardPlayDelayMs = 100;

        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<SocietiesEvaluationPrizeGetInfo>(data.ToString());
            if (info == null) return;

            // 中央路由攔截；回 false 就落下走原流程。
            if (SocietiesEntryPrize.OnClaimReplied(SocietiesWeekPrizeKind.Evaluation, info.s, info.e, info.Awards))
            {
                // A failed reply taken by the router ends here without this handler's modal,
                // ClaimFailed event or review refetch.
                if (info.e != 0) return;
                SocietiesRefresh.EvaluationPrizeGetRecord("");
                SocietiesAwardPlay.ApplyOwnedAmount(info.Awards);
                return;
            }
            // The refetch uses its own key so it can be told apart from the success refetch below.
            if (SocietiesErrorText.ShowIfError(info.e, info.ErrString, true, info.s)) { SocietiesReviewEvent.Trigger(SocietiesReviewEventType.ClaimFailed); SocietiesRefresh.ReviewInfo("SocietiesEvaluationPrizeGetError"); return; }  // 失敗 → 重抓評分資料回原本
            // Requested even when the reply has no awards.
            SocietiesRefresh.ReviewInfo("SocietiesEvaluationPrizeGet");

            if (info.Awards == null || info.Awards.Count == 0) return;
            // 伺服端給現值、原地寫回，獎勵條的「目前擁有」才對得上
            SocietiesAwardPlay.ApplyOwnedAmount(info.Awards);

            // 獎勵列表可能每格帶 1；同一筆道具多格合併
            var merged = MergeAwards(info.Awards);
            if (merged.Count == 0) return;
            // 先把獎勵條弄出來，稍等再把資料送進動畫
            Singleton<BaseCreate>.Inst.CloneGetItem(() => PlayAwardAsync(merged).Forget());
        }

        /// <summary>
        /// Sets the awards data, waits AwardPlayDelayMs (100 ms), then fires PlayAward; it is
        /// started with Forget and not awaited.
        /// </summary>
        private async UniTaskVoid PlayAwardAsync(List<GetAwardInfo> awards)
        {
            AwardEvent.Trigger(AwardEventType.SetAwardsData, awards);
            await UniTask.Delay(AwardPlayDelayMs);
            AwardEvent.Trigger(AwardEventType.PlayAward);
        }

        // 同一筆道具可能帶多格（各格 1），合併成一格
        private static List<GetAwardInfo> MergeAwards(List<SocietiesAwardInfo> awards)
        {
            // Merges by "PrizeType|TargetID" in first-seen order; two entries of type 3, target 7,
            // amount 1 become one with amount 2.
            var merged = new List<GetAwardInfo>();
            var byKey = new Dictionary<string, GetAwardInfo>(awards.Count);
            for (var i = 0; i < awards.Count; i++)
            {
                var a = awards[i];
                if (a == null) continue;
                var key = a.PrizeType + "|" + a.TargetID;
                if (byKey.TryGetValue(key, out var exist)) { exist.Amount += a.Amount; continue; }
                var item = Singleton<ItemTable>.Inst.FindDataByType(a.PrizeType, a.TargetID);
                // Entries with no ItemTable row are dropped; if all are dropped, no animation
                // plays.
                if (item == null) continue;
                var info = new GetAwardInfo { PrizeType = a.PrizeType, TargetID = a.TargetID, Amount = a.Amount, ItemClass = item };
                byKey.Add(key, info);
                merged.Add(info);
            }
            return merged;
        }
    }
}
