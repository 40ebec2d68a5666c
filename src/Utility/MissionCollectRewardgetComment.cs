/*
 * Handles the server's reply to a mission reward claim. It closes the waiting indicator, parses
 * the JSON into MissionCollectRewardgetInfo, and sends any error or empty award list to
 * OnClaimFailed. On success, every award except DailyExp is added to the local ItemTool balance
 * and collected for the get-item popup. Wallet and achievement listeners are then notified. Both
 * the success and failure paths end by requesting the mission list again, so the client view is
 * rebuilt from server data.
 */
using Newtonsoft.Json.Linq;
using Lobby;
using UnityEngine;
using Utility.Localization;
using Utility.Singleton;
using System.Collections.Generic;

namespace Utility
{
    public class MissionCollectRewardgetComment : IPacketHandler
    {
        private const string LocKeyClaimFailed = "979";

        public void Process(JObject data)
        {
            // Waiting ends before parsing, so the indicator closes on failure as well as on
            // success.
            WaitingEvent.Trigger(WaitingEventType.EndWaiting);

            MissionCollectRewardgetInfo reply = JsonUtility.FromJson<MissionCollectRewardgetInfo>(data.ToString());

            // Any one of these counts as a failed claim: a null reply, a nonzero e, a non-empty
            // ErrString, or a missing or empty Awards list.
            if (reply == null || reply.e != 0 || !string.IsNullOrEmpty(reply.ErrString)
                || reply.Awards == null || reply.Awards.Count == 0)
            {
                OnClaimFailed(reply);
                return;
            }

            List<GetItemInfo> newGetItemInfos = new List<GetItemInfo>();

            for (int i = 0; i < reply.Awards.Count; i++)
            {
                GetItemInfo info = new GetItemInfo();
                // A DailyExp award is neither shown in the popup nor added to ItemTool.
                if (reply.Awards[i].PrizeType == "DailyExp")
                {
                    continue;
                }
                // Awards from this reply carry no server PrizeID, so -1 is stored.
                info.PrizeID = -1;
                info.PrizeType = reply.Awards[i].PrizeType;
                info.TargetID = reply.Awards[i].TargetID;
                info.Amount = reply.Awards[i].Amount;
                newGetItemInfos.Add(info);

                int plus_amount = reply.Awards[i].Amount;
                string type = reply.Awards[i].PrizeType;
                string targetID = reply.Awards[i].TargetID;
                // GetItem returns -1 when no balance is known, and the award amount then becomes
                // the balance. Example: a balance of 50 plus an award of 20 gives 70; no known
                // balance plus 20 gives 20.
                long item = ItemTool.Inst.GetItem(type, targetID);
                if (item != -1)
                {
                    ItemTool.Inst.SetItem(type, targetID, item + plus_amount);
                }
                else
                {
                    ItemTool.Inst.SetItem(type, targetID, plus_amount);
                }
            }

            // If every award was DailyExp, the list is empty, and neither the popup nor
            // WalletUpdate fires.
            if (newGetItemInfos.Count > 0)
            {
                // The get-item event is raised from the CloneGetItem callback, which uses the list
                // captured here.
                BaseCreate.Inst.CloneGetItem(() =>
                {
                    ItemEvent.Trigger(ItemEventType.GetItemEvent, 0, null, newGetItemInfos);
                });
                WalletEvent.Trigger(WalletEventType.WalletUpdate);
            }

            // 通知成就系統刷新
            if (reply.MissionIDs != null && reply.MissionIDs.Count > 0)
            {
                // The claimed MissionIDs are passed along so achievement listeners know which
                // missions were paid out.
                AchievementEvent.Trigger(AchievementEventType.MissionRewardClaimed, null, reply.MissionIDs);
            }

            ClientSend.Inst.MissionCollectList();
        }

        /// <summary>
        /// 任務領獎失敗提示，並觸發領取失敗事件。
        /// </summary>
        void OnClaimFailed(MissionCollectRewardgetInfo info)
        {
            // info is null when parsing failed, so it is logged only when present. The tip, the
            // failure event and the list refresh run in every case.
            if (info != null)
            {
                Debug.LogWarning($"[MissionCollectRewardget] 領取失敗 e:{info.e} {info.ErrString}");
            }
            BaseCreate.Inst.CloneFastTip(() =>
            {
                FastTipEvent.Trigger(FastTipEventType.Tip, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyClaimFailed));
            });
            AchievementEvent.Trigger(AchievementEventType.MissionRewardClaimFailed);
            ClientSend.Inst.MissionCollectList();
        }

    }

    /// <summary>
    /// JsonUtility fills these fields by name, so they must match the reply's JSON keys. ErrString
    /// starts as "", so a reply without it reads as having no error.
    /// </summary>
    [System.Serializable]
    public class MissionCollectRewardgetInfo
    {
        public int      e;
        public List<int> MissionIDs;
        public List<MissionCollectRewardInfo> Awards;
        public string   ErrString    = "";
        public List<string> SkipFile;
    }

    [System.Serializable]
    public class MissionCollectRewardInfo
    {
        public string PrizeType;
        public string TargetID;
        public int    Amount;
    }
}
