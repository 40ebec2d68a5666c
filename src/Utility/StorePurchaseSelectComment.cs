/*
 * Handles the reply to selecting a store item before buying. Success fires the select-info event.
 * For the StoreSkinBuyCharacter source it then sends a purchase of the same StoreID with count 1
 * and source InfoBuyCharacter. Failure hides the transaction block, fires the select-fail event
 * and shows a localized message picked from e.
 */
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    public class StorePurchaseSelectComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            StorePurchaseSelectInfo info = JsonUtility.FromJson<StorePurchaseSelectInfo>(data.ToString());
            if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
            {
                Lobby.StoreEvent.Trigger(Lobby.StoreType.StorePurchaseSelectInfo,
                    null, null, null, 0, 0, 0, 0, 0L,
                    null, null, null, info);
                if (info.s == "StoreSkinBuyCharacter")
                {
                    // The empty strings and the source InfoBuyCharacter are passed as they stand;
                    // the StoreID comes from the select reply.
                    ClientSend.Inst.StorePurchase(info.StoreID, 1, "", "", "InfoBuyCharacter");
                }
            }
            else
            {
                BlockEvent.Trigger(BlockEventType.HideTransactionBlock);
                Lobby.StoreEvent.Trigger(Lobby.StoreType.StorePurchaseSelectFail,
                    null, null, null, 0, 0, 0, 0, 0L,
                    null, null, null, info);
                // Message 163 is also what the purchase reply shows for e 922. Unlisted codes are
                // logged as errors and get the fallback 162.
                switch (info.e)
                {
                    case 412204:
                        ErrorMessageAsync(153).Forget();
                        break;
                    case 412202:
                        ErrorMessageAsync(163).Forget();
                        break;
                    case 412412:
                        ErrorMessageAsync(100).Forget();
                        break;
                    default:
                        Debug.LogError($"[StorePurchaseSelectComment] 未處理的錯誤碼 e={info.e} ErrString={info.ErrString}");
                        ErrorMessageAsync(162).Forget();//交易失敗
                        break;
                }
            }
        }

        /// <summary>錯誤訊息：依 messageID 讀取</summary>
        private async UniTaskVoid ErrorMessageAsync(int messageID)
        {
            // Interpolating the id gives the same key string as string.Format does in
            // StorePurchaseComment, for example "153".
            string message = LocalizationMGR.Inst.GetLocalizedString($"{messageID}");
            await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowOKWindowResult("", message);
        }
    }

    /// <summary>
    /// Deserialized select reply; its StoreID feeds the follow-up purchase above.
    /// </summary>
    [System.Serializable]
    public class StorePurchaseSelectInfo
    {
        public int e;
        public string s;
        public int StoreID;
        public bool IsOK;
        public string OrderID;
        public string ErrString = "";
    }
}
