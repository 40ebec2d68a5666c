/*
 * Handles the server reply to a store item selection. Process parses the packet with JsonUtility.
 * On success it raises StoreuserSelect with the parsed info and its StoreID. Otherwise it shows a
 * localized message chosen by error code and raises StoreuserSelectFail.
 */
using UnityEngine;
using Newtonsoft.Json.Linq;
using Utility.Localization;

namespace Utility
{
    [System.Serializable]
    public class StoreuserSelectInfo
    {
        public int e;
        public string s;
        public bool IsOk;
        public string OrderId;
        public int StoreID;
        public int Amount;
        public int ResetTime;
        public string ErrString = "";
        /// <summary>
        /// The list starts empty, so the field is not null even when the reply has no compensation
        /// entries.
        /// </summary>
        public System.Collections.Generic.List<CompensateObjs> CompensateObjs = new System.Collections.Generic.List<CompensateObjs>();
    }

    [System.Serializable]
    public class CompensateObjs
    {
        /// <summary>
        /// Each entry pairs a duplicate item with the item given in its place.
        /// </summary>
        public StoreuserSelectItme DuplicateItem;
        public StoreuserSelectItme SubstituteItem;
    }

    [System.Serializable]
    public class StoreuserSelectItme
    {
        public int TargetID;
        public int Amount;
        public string PrizeType = "";
    }

    public class StoreuserSelectComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            string jsonString = data.ToString();
            StoreuserSelectInfo objectInfo = JsonUtility.FromJson<StoreuserSelectInfo>(jsonString);
            if (objectInfo.e == 0 && string.IsNullOrEmpty(objectInfo.ErrString))
            {
                // The whole parsed info goes with the event, compensations included, and StoreID
                // is also passed separately.
                Lobby.StoreEvent.Trigger(Lobby.StoreType.StoreuserSelect, objectInfo, null, null, objectInfo.StoreID);
                return;
            }
            switch (objectInfo.e)
            {
                // Codes 412204 and 412202 use messages 153 and 163, as the checkout handler does;
                // unknown codes log and fall back to 162.
                case 412204:
                    ErrorMessageAsync(153).Forget();
                    break;
                case 412202:
                    ErrorMessageAsync(163).Forget();
                    break;
                case 412412:// - No more item to  properly handle the exchange request, please purchase another product.
                    ErrorMessageAsync(100).Forget();
                    break;
                case 412210: // - Cannot directly exchange for a loyal product.
                    ErrorMessageAsync(83).Forget();
                    break;
                case 412211: // - The product has been exchanged or exceeded the purchase quantity.
                    ErrorMessageAsync(162).Forget();
                    break;
                default:
                    Debug.LogError($"[StoreuserSelectComment] 未處理的錯誤碼 e={objectInfo.e} ErrString={objectInfo.ErrString}");
                    ErrorMessageAsync(162).Forget();
                    break;
            }
            // The dialog is fire-and-forget, so the fail event is raised before the player closes
            // it.
            Lobby.StoreEvent.Trigger(Lobby.StoreType.StoreuserSelectFail);
        }


        private async Cysharp.Threading.Tasks.UniTaskVoid ErrorMessageAsync(int messageID)
        {
            var localizationMgr = Utility.Singleton.MonoSingleton<LocalizationMGR>.Inst;
            string word = localizationMgr.GetLocalizedString($"{messageID}");

            // The result is awaited but changes nothing; unlike the checkout handler, confirming
            // opens no store.
            var result = await Utility.Singleton.MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowOKWindowResult("", word);
        }
    }
}
