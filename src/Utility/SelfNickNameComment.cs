/*
 * Handles the nickname-change reply. Analytics always receives the combined success flag and the
 * code. A full success releases the change throttle, applies any returned change count, cost and
 * Gamma balances, then stores the new name and refreshes the lobby. Any failure goes to
 * ErrorAsync, which releases the throttle, marks changes as used up for code 456, shows a popup
 * picked by GetErrorContent, and then notifies the tutorial of the failure.
 */
using Utility.Analytics;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Singleton;
using Utility.Localization;

namespace Utility
{
    public class SelfNickNameComment:IPacketHandler
    {
        // 451~455=檢查失敗 456=修改次數用完 457=gamma不足
        private const int NickNameErrorCodeMin = 451;
        private const int NickNameErrorCodeMax = 455;
        public const int ErrorCodeChangeUsedUp = 456;
        private const int ErrorCodeGammaNotEnough = 457;
        private const string LocKeyChangeUsedUp = "8513";
        // 本地化文案缺漏時的本機兜底
        private const string ChangeUsedUpFallbackTw = "學院名稱修改次數已用完，無法再修改。";
        private const string ChangeUsedUpFallbackCn = "学院名称修改次数已用完，无法再修改。";
        private const string ChangeUsedUpFallbackEn = "You have no name changes left.";
        private const string LocKeyGammaNotEnough = "644";
        private const string LocKeyNickNameFailed = "8423";
        private const string LocKeySystemError = "7009";
        /// <summary>
        /// ItemTool slots under the GammaCoin item name: slot 1 mirrors GammaCoin and slot 2
        /// mirrors GammaFree.
        /// </summary>
        private const string ItemSlotGammaCoin = "1";
        private const string ItemSlotGammaFree = "2";

        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<SelfNickNameInfo>(data.ToString());
            // Analytics also needs IsOk to count a success, so e 0 with IsOk false is reported as
            // a failure with code 0.
            AnalyticsAccountTracker.OnNickNameResponse(info.e == 0 && string.IsNullOrEmpty(info.ErrString) && info.IsOk,
                info.e);
            if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
            {
                if (info.IsOk)
                {
                    // OnResult runs on both the success and the failure paths, so the throttle is
                    // released once per reply.
                    NickNameChangeLimit.OnResult();
                    ApplyChangeInfo(data, info);
                    ApplyWallet(data, info);
                    // The name is written after the wallet, so UpdateNickName listeners see the
                    // change count, cost and balances already updated.
                    Singleton<CacheData>.Inst.SelfInfo.NickName = info.NewNickName;
                    LobbyEvent.Trigger(LobbyEventType.UpdateNickName);
                }
                else
                {
                    ErrorAsync(info).Forget();
                }
            }
            else
            {
                ErrorAsync(info).Forget();
            }
        }

        // 回包帶最新次數/費用時才覆寫；缺欄位則略過
        private static void ApplyChangeInfo(JObject data, SelfNickNameInfo info)
        {
            var self = Singleton<CacheData>.Inst.SelfInfo;
            // Presence is checked on the raw JObject because JsonUtility leaves a missing int at
            // 0, which would look like a real count of 0. nameof ties the key to the field name,
            // which must match the JSON key exactly.
            if (data[nameof(SelfNickNameInfo.NickNameChangeCount)] != null)
                self.NickNameChangeCount = info.NickNameChangeCount;
            if (data[nameof(SelfNickNameInfo.NickNameChangeCost)] != null)
                self.NickNameChangeCost = info.NickNameChangeCost;
        }

        // gamma 扣款後即時同步錢包並通知 UI；缺欄位則略過
        private static void ApplyWallet(JObject data, SelfNickNameInfo info)
        {
            bool hasCoin = data[nameof(SelfNickNameInfo.GammaCoin)] != null;
            bool hasFree = data[nameof(SelfNickNameInfo.GammaFree)] != null;
            // For example, a reply with only GammaFree updates the free balance and slot 2, leaves
            // the coin untouched, and still raises WalletUpdate once.
            if (!hasCoin && !hasFree)
                return;
            var self = Singleton<CacheData>.Inst.SelfInfo;
            if (hasCoin)
            {
                self.GammaCoin = info.GammaCoin;
                Singleton<ItemTool>.Inst.SetItem("GammaCoin", ItemSlotGammaCoin, info.GammaCoin);
            }

            if (hasFree)
            {
                self.GammaFree = info.GammaFree;
                Singleton<ItemTool>.Inst.SetItem("GammaCoin", ItemSlotGammaFree, info.GammaFree);
            }
            WalletEvent.Trigger(WalletEventType.WalletUpdate);
        }

        // 修改失敗一律彈窗；文案只看 e 碼
        private async UniTaskVoid ErrorAsync(SelfNickNameInfo info)
        {
            NickNameChangeLimit.OnResult();  // 收到回應即解除節流
            // Cost -1 is the used-up marker. The SelfInfo null check guards only this write.
            if (info.e == ErrorCodeChangeUsedUp && Singleton<CacheData>.Inst.SelfInfo != null)
            {
                Singleton<CacheData>.Inst.SelfInfo.NickNameChangeCost = -1;
                LobbyEvent.Trigger(LobbyEventType.UpdateNickNameCost);  // 即時更新按鈕紅點為「用完」
            }

            // The tutorial event, which carries the error code, is raised only after the awaited
            // popup task completes.
            await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>()
                .ShowOKWindowResult("", GetErrorContent(info.e));
            TutorialPart2Event.Trigger(TutorialPart2Type.NickNameFailed, null, null, false, null, info.e);
        }

        private static string GetErrorContent(int e)
        {
            // 次數用完：優先用本地化文案，缺漏才落回本機兜底
            if (e == ErrorCodeChangeUsedUp)
            {
                return FallbackText.Get(LocKeyChangeUsedUp, ChangeUsedUpFallbackTw, ChangeUsedUpFallbackCn, ChangeUsedUpFallbackEn);
            }

            string key;
            // Examples of the key choice: 457 uses key 644, 453 uses its own code "453" as the
            // key, and anything else, such as e 0 with IsOk false, uses 8423.
            if (e == ErrorCodeGammaNotEnough)
            {
                key = LocKeyGammaNotEnough;
            }
            else if (e >= NickNameErrorCodeMin && e <= NickNameErrorCodeMax)
            {
                key = e.ToString();
            }
            else
            {
                key = LocKeyNickNameFailed;
            }

            string content = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(key);
            // Missing text for the chosen key falls back to the system-error key before returning.
            if (string.IsNullOrEmpty(content))
            {
                content = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeySystemError);
            }

            return content;
        }
    }

    [System.Serializable]
    public class SelfNickNameInfo
    {
        public int e;
        public string s;
        public string NewNickName;
        public bool IsOk;
        public int NickNameChangeCount;
        public int NickNameChangeCost;
        public long GammaCoin;
        public long GammaFree;
        public string ErrString = "";
    }
}
