/*
 * Handles the reply to claiming mail awards. Process wraps Handle in try/finally so the waiting
 * state ends even if Handle throws. On an error, it logs, shows localized message "979", and
 * reloads the mail list. On success, prizes that are expired season coins are dropped. The rest go
 * through PrizeGrantHelper.ApplyAndShow with a callback that sets the mail-get position. AwardGet
 * is then raised whether or not any prizes were left.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{


    public class MailAwardGetComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            try
            {
                Handle(data);
            }
            finally
            {
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
            }
        }

        private void Handle(JObject data)
        {
            MailAwardGetInfo info = JsonUtility.FromJson<MailAwardGetInfo>(data.ToString());

            if (info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
            {
                Debug.LogError($"[MailAwardGet] e:{info.e} ErrString:{info.ErrString}");
                ErrorAsync(info).Forget();

                // 領取失敗後 reload 列表，讓按鈕恢復可領取狀態
                Singleton<ClientSend>.Inst.MailList("Reload");

                return;
            }

            // The filter returns null for a null list. In that case, as for an empty result,
            // nothing is granted, but AwardGet still fires.
            List<MailPrizesInfo> prizes = FilterExpiredSeasonCoin(info.Prizes);

            if (prizes != null && prizes.Count > 0)
            {
                // 撥入獎勵並顯示領取結果
                PrizeGrantHelper.ApplyAndShow(prizes, () =>
                {
                    Singleton<CacheData>.Inst.SetNowPosition(NowPosition.MailGetItem);
                }, true);
            }

            Lobby.MailStateEvent.Trigger(Lobby.MailStateType.AwardGet);
        }
        /// <summary>
        /// 過濾掉待領取列表裡過期賽季硬幣的項目。
        /// 保留未過期的項目。
        /// </summary>
        private static List<MailPrizesInfo> FilterExpiredSeasonCoin(List<MailPrizesInfo> prizes)
        {
            if (prizes == null)
            {
                return null;
            }
            // One timestamp is taken so that every prize is checked against the same moment.
            long nowMs = SeasonTime.NowMs();
            // FindAll builds a new list and leaves info.Prizes unchanged. Null entries are dropped
            // along with expired season coins.
            return prizes.FindAll(p => p != null &&
                !Singleton<SeasonTable>.Inst.IsExpiredSeasonCoin(p.PrizeType, p.TargetID, nowMs));
        }

        async UniTaskVoid ErrorAsync(MailAwardGetInfo info)
        {
            string str = MonoSingleton<Localization.LocalizationMGR>.Inst.GetLocalizedString("979");
            await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowOKWindowResult("", str);
        }
    }

    [Serializable]
    public class MailAwardGetInfo
    {
        public int e;
        public string s;

        public bool IsOk;
        public List<MailPrizesInfo> Prizes;

        public string ErrString = "";
    }

    [Serializable]
    public class MailPrizesInfo
    {
        public int PrizeID;
        public string PrizeType;
        public string TargetID;
        public int Amount;
        public long After;
        /// <summary>
        /// With Affter 0 and After 30, AfterAmount gives 30. Any positive Affter wins over After.
        /// </summary>
        public long Affter;

        // 伺服器端可能回 Affter（typo）而非 After，
        // 容錯讀取兩者。
        public long AfterAmount => Affter > 0 ? Affter : After;
    }

}
