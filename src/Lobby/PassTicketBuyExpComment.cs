/*
 * Handles the server reply to a pass EXP purchase. It first ends the waiting indicator, then
 * parses the JSON into PassTicketBuyExp. A nonzero e or any non-empty ErrString counts as failure:
 * a localized message is shown in an OK box and nothing else runs. On success it resyncs the
 * wallet, raises ShowLevelExp and asks the server for pass info again.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using Utility;
using Newtonsoft.Json.Linq;
using Utility.Localization;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// 處理「購買通行證 EXP」回應：
    /// e == 0 → 刷新錢包、觸發 ShowLevelExp 事件、重新查詢通行證資訊
    /// </summary>
    public class PassTicketBuyExpComment : IPacketHandler
    {
        /// <summary>
        /// Code 922 is shown with localization key "163"; every other code serves as its own key.
        /// </summary>
        private const int ErrorBalanceNotEnough = 922;
        private const string LocalizationKeyBalanceNotEnough = "163";

        public void Process(JObject data)
        {
            // 先關閉等待動畫
            WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);

            string jsonString = data.ToString();
            PassTicketBuyExp passTicketBuyExp = JsonUtility.FromJson<PassTicketBuyExp>(jsonString);

            if (passTicketBuyExp.e != 0 || !string.IsNullOrEmpty(passTicketBuyExp.ErrString))
            {
                string key;
                if (passTicketBuyExp.e == ErrorBalanceNotEnough)
                {
                    key = LocalizationKeyBalanceNotEnough;
                }
                else
                {
                    // For example, e 1001 looks up key "1001", and e 0 with a non-empty ErrString
                    // looks up "0".
                    key = $"{passTicketBuyExp.e}";
                }

                string msg = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(key);
                // Forget starts the message box without waiting, so Process returns before the
                // player confirms.
                Unaware(msg).Forget();
                Debug.LogWarning($"[PassTicketBuyExpComment] e:{passTicketBuyExp.e} ErrString:{passTicketBuyExp.ErrString}");
                return;
            }

            PrizeGrantHelper.ResyncWallet();
            BattlePassEvent.Trigger(BattlePassType.ShowLevelExp);
            
            // Sent last, after the wallet resync and the ShowLevelExp event.
            Singleton<ClientSend>.Inst.PassticketInfo("StopRefresh");
        }
        
        private async UniTaskVoid Unaware(string msg)
        {
            await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowOKWindowResult("", msg);
        }
    }
}
