/*
 * Handles the reply to a newbie reward claim. A failure goes to OnClaimFailed. On success, each
 * award is added to ItemTool, and owned lists are refreshed once per distinct prize. If needed,
 * the skill list is requested once. The wallet is updated and the newbie list is requested again.
 * Finally the get-item screen is created, and its callback starts ProcessAwardsAsync. That method
 * merges repeated prizes, sends the award data, waits AwardPlayDelayMs, then plays the award
 * screen.
 */
using Newtonsoft.Json.Linq;
using Lobby;
using UnityEngine;
using Utility.Localization;
using Utility;
using Utility.Singleton;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;

namespace Utility
{
    public class MissionNewbieRewardGetComment : IPacketHandler
    {
        /// <summary>
        /// 播放獲得畫面前的等待毫秒數。
        /// </summary>
        private const int AwardPlayDelayMs = 100;
        /// <summary>
        /// Localization key for the claim-failed tip text.
        /// </summary>
        private const string LocKeyClaimFailed = "979";

        public void Process(JObject data)
        {
            WaitingEvent.Trigger(WaitingEventType.EndWaiting);

            MissionNewbieRewardGetInfo info = JsonUtility.FromJson<MissionNewbieRewardGetInfo>(data.ToString());

            // A null reply, a nonzero e, a non-empty ErrString, or a missing or empty Awards list
            // all count as a failed claim.
            if (info == null || info.e != 0 || !string.IsNullOrEmpty(info.ErrString)
                || info.Awards == null || info.Awards.Count == 0)
            {
                OnClaimFailed(info);
                return;
            }

            bool skillDirty = false;
            // Keys have the form PrizeType|TargetID. Add returns false for a key already seen, and
            // && then skips RefreshOwnedList, so repeated awards of one prize refresh its list
            // only once.
            HashSet<string> refreshedDuringApply = new HashSet<string>();
            foreach (var award in info.Awards)
            {
                if (award == null) continue;

                long current = ItemTool.Inst.GetItem(award.PrizeType, award.TargetID);
                // A balance of -1 means none is known and is treated as 0. Example: -1 plus an
                // award of 5 stores 5; 10 plus 5 stores 15.
                long newAmount = (current != -1 ? current : 0L) + award.Amount;
                ItemTool.Inst.SetItem(award.PrizeType, award.TargetID, newAmount);

                // playGetCharacter is false, so CharacterID awards refresh their lists without
                // opening the get-character screen; they appear on the award screen instead.
                if (refreshedDuringApply.Add(award.PrizeType + "|" + award.TargetID)
                    && PrizeGrantHelper.RefreshOwnedList(award.PrizeType, award.TargetID, playGetCharacter: false))
                {
                    skillDirty = true;
                }
            }
            if (skillDirty)
            {
                PrizeGrantHelper.RequestOwnedSkillList();
            }
            WalletEvent.Trigger(WalletEventType.WalletUpdate);

            // An empty context is not "RedPoint", so the list handler also sends
            // UpdateNewbieProgress.
            ClientSend.Inst.MissionNewbieList("");

            BaseCreate.Inst.CloneGetItem(() =>
            {
                // Forget starts the async award display without awaiting it inside the callback.
                ProcessAwardsAsync(info.Awards).Forget();
            });
        }

        /// <summary>
        /// 入門任務領取失敗提示，並觸發失敗事件。
        /// </summary>
        void OnClaimFailed(MissionNewbieRewardGetInfo info)
        {
            // info is null when parsing failed, so the log runs only when it exists. The tip, the
            // list refresh and ClaimFailed always run.
            if (info != null)
            {
                Debug.LogWarning($"[MissionNewbieRewardGet] 領取失敗 e:{info.e} {info.ErrString}");
            }
            BaseCreate.Inst.CloneFastTip(() =>
            {
                FastTipEvent.Trigger(FastTipEventType.Tip, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyClaimFailed));
            });
            ClientSend.Inst.MissionNewbieList("");
            TiroEvent.Trigger(TiroEventType.ClaimFailed);
        }

        /// <summary>
        /// 設定獲得畫面資料，延遲後再播放獲得畫面。
        /// </summary>
        async UniTaskVoid ProcessAwardsAsync(List<MissionNewbieRewardGetAwards> awards)
        {
            // The merged list is sent first so the award screen has its data before PlayAward
            // arrives.
            List<GetAwardInfo> itemInfo = MergeAwards(awards);
            AwardEvent.Trigger(AwardEventType.SetAwardsData, itemInfo);

            // The false argument makes the delay use Unity's scaled time rather than unscaled
            // time.
            await UniTask.Delay(AwardPlayDelayMs, false);
            AwardEvent.Trigger(AwardEventType.PlayAward);
        }

        /// <summary>
        /// 將同一獎項的數量合併，其餘欄位照製。
        /// </summary>
        List<GetAwardInfo> MergeAwards(List<MissionNewbieRewardGetAwards> awards)
        {
            List<GetAwardInfo> item_info = new List<GetAwardInfo>();
            // With null or empty input, an empty list is returned, and SetAwardsData still fires
            // with it.
            if (awards == null || awards.Count == 0)
            {
                return item_info;
            }

            Dictionary<string, GetAwardInfo> map = new Dictionary<string, GetAwardInfo>(awards.Count);
            for (int i = 0; i < awards.Count; i++)
            {
                MissionNewbieRewardGetAwards award = awards[i];
                if (award == null) continue;

                string mapKey = award.PrizeType + "|" + award.TargetID;
                // Only the first occurrence of a PrizeType|TargetID key creates a row and an
                // ItemTable lookup, so the rows keep first-appearance order. Later occurrences go
                // to the Amount update and add no row.
                if (map.TryGetValue(mapKey, out var exist))
                {
                    exist.Amount += award.Amount;
                    continue;
                }

                GetAwardInfo merged = new GetAwardInfo
                {
                    PrizeType = award.PrizeType,
                    TargetID = award.TargetID,
                    Amount = award.Amount,
                    ItemClass = ItemTable.Inst.FindDataByType(award.PrizeType, award.TargetID),
                };
                map.Add(mapKey, merged);
                item_info.Add(merged);
            }

            return item_info;
        }
    }

    /// <summary>
    /// JsonUtility maps these fields by name to the reply's keys. ErrString starts as "", so a
    /// missing key means no error.
    /// </summary>
    [System.Serializable]
    public class MissionNewbieRewardGetInfo
    {
        public int      e;
        public string   s;
        public List<int> MissionIDs;
        public List<MissionNewbieRewardGetAwards> Awards;
        public string          ErrString = "";
        public List<string>    SkipFile;
    }

    [System.Serializable]
    public class MissionNewbieRewardGetAwards
    {
        public string PrizeType;
        public string TargetID;
        public long Amount;
    }
}
