/*
 * Handles the reply to claiming a dispatch. After the error check, it rewrites slot state,
 * direction and resource fields that may arrive as names, using SocietiesDispatchInfoComment. It
 * then stores the slot, stops the dispatch timer, refreshes the red dot, fires DispatchClaimed and
 * asks for fresh club info. Awards are written back as owned amounts, merged per item and played
 * once the get-item UI has been cloned.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class SocietiesDispatchClaimComment : IPacketHandler
    {
        // 結算界面出來後稍等播獎勵，對齊一般「獲得獎勵」的時機
        private const int AwardPlayDelayMs = 100;

        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<SocietiesDispatchClaimResult>(data.ToString());
            if (info == null) return;
            if (SocietiesErrorText.ShowIfError(info.e, info.ErrString)) return;

            // Runs before caching and the event, so both see numeric slot direction and state.
            SocietiesDispatchInfoComment.NormalizeSlot(data["Slot"] as JObject, info.Slot);
            SocietiesDispatchInfoComment.NormalizeClaim(data, info);
            SocietiesCache.ApplyDispatchSlot(info.Slot);
            SocietiesDispatchTimer.Stop();
            SocietiesRoom.RefreshLobbyRedDot();
            SocietiesDispatchEvent.Trigger(SocietiesDispatchEventType.DispatchClaimed, claim: info);
            SocietiesRefresh.Info("");

            // A claim with no awards still ran every refresh step above.
            if (info.Awards == null || info.Awards.Count == 0) return;
            // 伺服端給現值、原地寫回，獎勵條的「目前擁有」才對得上
            SocietiesAwardPlay.ApplyOwnedAmount(info.Awards);

            var merged = MergeAwards(info.Awards);
            if (merged.Count == 0) return;
            // 先把獎勵條弄出來，稍等再把資料送進動畫
            Singleton<BaseCreate>.Inst.CloneGetItem(() => PlayAwardAsync(merged).Forget());
        }

        /// <summary>
        /// Awards data is sent first; PlayAward fires AwardPlayDelayMs (100 ms) later. The task is
        /// started with Forget, so nothing awaits it.
        /// </summary>
        private async UniTaskVoid PlayAwardAsync(List<GetAwardInfo> awards)
        {
            AwardEvent.Trigger(AwardEventType.SetAwardsData, awards);
            await UniTask.Delay(AwardPlayDelayMs);
            AwardEvent.Trigger(AwardEventType.PlayAward);
        }

        // 領取回應的獎勵列表可能每格帶 1；同一筆道具多格要合併
        private static List<GetAwardInfo> MergeAwards(List<SocietiesAwardInfo> awards)
        {
            // Merges by the key "PrizeType|TargetID" and keeps first-seen order. For example, two
            // entries with type 3, target 7 and amount 1 become one GetAwardInfo with amount 2.
            var merged = new List<GetAwardInfo>();
            var byKey = new Dictionary<string, GetAwardInfo>(awards.Count);
            for (var i = 0; i < awards.Count; i++)
            {
                var a = awards[i];
                if (a == null) continue;
                var key = a.PrizeType + "|" + a.TargetID;
                // A key is only in byKey if its first entry found an item row, so duplicates of a
                // dropped entry are looked up again and dropped again.
                if (byKey.TryGetValue(key, out var exist))
                {
                    exist.Amount += a.Amount;
                    continue;
                }
                var item = Singleton<ItemTable>.Inst.FindDataByType(a.PrizeType, a.TargetID);
                // Entries without an ItemTable row are skipped. If every entry is skipped, merged
                // is empty and Process plays no animation.
                if (item == null) continue;
                var info = new GetAwardInfo { PrizeType = a.PrizeType, TargetID = a.TargetID, Amount = a.Amount, ItemClass = item };
                byKey.Add(key, info);
                merged.Add(info);
            }
            return merged;
        }
    }
}
