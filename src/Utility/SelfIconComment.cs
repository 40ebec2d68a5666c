/*
 * Handles the icon-change reply. Only e 0, an empty ErrString and IsOk together update the cached
 * icon and refresh the lobby. Every other outcome goes to ErrorAsync, which stays silent for
 * automatic changes and otherwise shows a localized popup chosen by error code.
 */
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Singleton;
using Utility.Localization;

namespace Utility
{
    public class SelfIconComment:IPacketHandler
    {
        /// <summary>
        /// Public constant compared against the reply's s. Matching replies never produce a popup.
        /// </summary>
        public const string AutoSource = "Auto";

        // 失敗碼：32 = 圖像未擁有
        private const int IconNotOwnErrorCode = 32;
        private const string LocKeyIconNotOwn = "8424";
        private const string LocKeyIconFailed = "8425";
        private const string LocKeySystemError = "7009";

        public void Process(JObject data)
        {
            var info = data.ToObject<SelfIconInfo>();
            if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
            {
                if (info.IsOk)
                {
                    Singleton<CacheData>.Inst.SelfInfo.Icon = info.NewIconID;
                    LobbyEvent.Trigger(LobbyEventType.UpdateIcon);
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

        // 所有失敗彈窗走這裡；文案只依 e 碼查表
        private async UniTaskVoid ErrorAsync(SelfIconInfo info)
        {
            // s="Auto" = 自動回退，玩家未主動換 → 不彈窗
            if (info.s == AutoSource)
            {
                return;
            }

            // Only code 32 gets the not-owned text. Any other code, including e 0 with IsOk false,
            // uses the generic failure key.
            string message = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(
                info.e == IconNotOwnErrorCode ? LocKeyIconNotOwn : LocKeyIconFailed);
            if (string.IsNullOrEmpty(message))
            {
                // Locale 未就緒時最低兜底：純系統文案
                message = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeySystemError);
            }
            await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>()
                .ShowOKWindowResult("", message);
        }
    }

    [System.Serializable]
    public class SelfIconInfo
    {
        public int e;
        public string s;
        /// <summary>
        /// NewIconID is copied into SelfInfo.Icon only on full success.
        /// </summary>
        public int NewIconID;
        public bool IsOk;
        public string ErrString = "";
    }
}
