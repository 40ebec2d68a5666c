/*
 * Handles the account-level prize list reply. On success it caches the parsed info, trims the
 * redeemed-Lv suppression set and notifies listeners. Once MaxScore reaches 600, it may also
 * request system conditions and open the ranking guide. On failure it logs and ends the waiting
 * screen unless the request came from a background source.
 */
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Singleton;

namespace Utility
{
    public class AccountUpLvPrizeListComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<AccountUpLvPrizeInfo>(data.ToString());

            if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
            {
                Singleton<CacheData>.Inst.AccountUpLvPrizeInfo = info;
                // server 已反映「已簽收」的 Lv 從抑制集移除
                info.ReconcileJustRedeemed();
                // This is triggered after ReconcileJustRedeemed, so listeners that call
                // HasClaimableReward no longer skip Lvs the server already marks as redeemed.
                AccountUpLvEvent.Trigger(AccountUpLvEventType.AccountUpLvPrizeList, null, info);
                if (info.MaxScore >= 600)
                {
                    // The request is skipped only when earlier condition info exists and already
                    // has CardRoomType5 set; with no cached info it is always sent.
                    if (Singleton<CacheData>.Inst.SystemConditionInfo_Before == null
                        || !Singleton<CacheData>.Inst.SystemConditionInfo_Before.CardRoomType5)
                    {
                        Singleton<ClientSend>.Inst.SystemCondition();
                    }
                }

                // The guide opens only while RankingGuideStatePoint is -1, and the service lookup
                // is null-conditional, so a missing CanvasRankingGuide shows nothing.
                if (info.MaxScore >= 600
                    && Singleton<UserEditorHandler>.Inst.RankingGuideStatePoint == -1)
                {
                    Singleton<BaseCreate>.Inst.CloneRankingGuide(() =>
                    {
                        MonoSingleton<BaseServiceLocator>.Inst
                            .GetService<CanvasRankingGuide>()?.ShowFromStart();
                    });
                }
            }
            else
            {
                Debug.LogWarning($"[AccountUpLvPrizeListComment] 取得清單失敗 e:{info.e} {info.ErrString}");
                // s="redpoint" / s="refresh" 為背景刷新, 不關 Waiting
                if (info.s != AccountUpLvPrizeInfo.RedPointSource
                    && info.s != AccountUpLvPrizeInfo.RefreshSource)
                {
                    WaitingEvent.Trigger(WaitingEventType.EndWaiting);
                }
            }
        }
    }
}
