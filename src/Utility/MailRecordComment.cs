/*
 * Handles the mail history reply. For each mail, MailService expands that mail's prize packs into
 * its Items and merges its GammaCoin entries. The resulting list goes to the mail UI, then waiting
 * ends. On failure, the error is logged, waiting ends, and fading tip "978" is shown.
 */
using System;
using System.Collections.Generic;
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{


    public class MailRecordComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            MailRecordInfo info = JsonUtility.FromJson<MailRecordInfo>(data.ToString());

            if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
            {
                // Both MailService calls get the same mail's Items list, with expansion running
                // before merging. MailList is used without a null check.
                foreach (var mail in info.MailList)
                {
                    Singleton<MailService>.Inst.ExpandUnnamedPrizePacks(mail.PrizeIDs, mail.Items);
                    Singleton<MailService>.Inst.MergeAllGammaCoinsAsPaid(mail.Items);
                }
                MailListEvent.Trigger(MailListEventType.SetMailRecordList, null, info.MailList);

                // Waiting ends only after the list event has been raised.
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
            }
            else
            {
                Debug.LogError($"[MailRecord] e:{info.e} ErrString:{info.ErrString}");
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);

                TipEvent.Trigger(TipEventType.Fade, MonoSingleton<Localization.LocalizationMGR>.Inst.GetLocalizedString("978"));
            }
        }
    }

    [Serializable]
    public class MailRecordInfo
    {
        public int e;
        public List<MailRecordList> MailList;

        public string ErrString = "";
    }

    [Serializable]
    public class MailRecordList
    {
        public int MailType;
        public int MailID;
        public long GetTime;
        public List<MailMessage> Message;
        public List<MailPrizeAward> PrizeIDs;
        public List<MailItemAward> Items;
    }
}
