/*
 * Handles the reply for one mail record's prize details. On success, all prizes with the
 * paid-diamond PrizeType are folded into a single entry before the list goes to the mail UI. On
 * failure, the error is logged, the detail event is raised with no prize list, and localized
 * message "978" is shown without being awaited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class MailRecordDetailComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            MailRecordDetailInfo info = JsonUtility.FromJson<MailRecordDetailInfo>(data.ToString());

            if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
            {
                MergeAllGammaCoinsAsPaid(info.Prizes);
                MailListEvent.Trigger(MailListEventType.SetMailRecordDetail, null, null, info.Prizes);
            }
            else
            {
                Debug.LogError($"[MailRecordDetail] e:{info.e} ErrString:{info.ErrString}");
                // With no arguments, listeners get the detail event without any prizes.
                MailListEvent.Trigger(MailListEventType.SetMailRecordDetail);
                ErrorAsync().Forget();
            }
        }

        async UniTaskVoid ErrorAsync()
        {
            string str = MonoSingleton<Localization.LocalizationMGR>.Inst.GetLocalizedString("978");
            await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowOKWindowResult("", str);
        }


        /// <summary>
        /// Entries of the paid-diamond type are summed and removed, and one entry is appended at
        /// the end. For example, amounts 100, 50 and 30 become one entry of 180. It gets
        /// DiamondPaid's TargetID whatever TargetIDs the originals had, and PrizeID and After are
        /// left at 0.
        /// </summary>
        public void MergeAllGammaCoinsAsPaid(List<MailRecordDetailPrizesInfo> items)
        {
            var allGammaCoins = items.Where(i => i.PrizeType == Singleton<ItemTable>.Inst.DiamondPaid.PrizeType).ToList();
            // With no matching entries the list is left untouched, including its order.
            if(allGammaCoins.Count == 0)
                return;
            
            int totalAmount = allGammaCoins.Sum(i => i.Amount);
            items.RemoveAll(i => i.PrizeType == Singleton<ItemTable>.Inst.DiamondPaid.PrizeType);
            items.Add(new MailRecordDetailPrizesInfo { PrizeType = Singleton<ItemTable>.Inst.DiamondPaid.PrizeType, TargetID = Singleton<ItemTable>.Inst.DiamondPaid.TargetID, Amount = totalAmount});
        }
    }

    [Serializable]
    public class MailRecordDetailInfo
    {
        public int e;
        public List<MailRecordDetailPrizesInfo> Prizes;

        public string ErrString = "";
    }

    [Serializable]
    public class MailRecordDetailPrizesInfo
    {
        public int PrizeID;
        public string PrizeType;
        public string TargetID;
        public int Amount;
        public int After;
    }
}
