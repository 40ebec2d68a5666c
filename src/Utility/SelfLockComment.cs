/*
 * Handles the account-deletion reply. The waiting mask is closed first, so it ends on every
 * outcome. On success the deletion deadline is cached, and then, depending on Disable, either the
 * delete-account message is cloned and announced or a success popup is shown. On failure a fading
 * tip is shown and the reply is logged.
 */
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Singleton;
using Utility.Localization;

namespace Utility
{
    /// <summary>
    /// 刪除帳號 S2C
    /// </summary>
    public class SelfLockComment : IPacketHandler
    {
        private const string LocKeyFailed = "33056";

        public void Process(JObject data)
        {
            WaitingEvent.Trigger(WaitingEventType.EndWaiting);
            var info = JsonUtility.FromJson<SelfLockInfo>(data.ToString());
            if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
            {
                // The deadline is stored before the Disable branch, so it is updated in both
                // success cases.
                Singleton<CacheData>.Inst.SelfInfo.AccountDelTimeup = info.AccountDelTimeup;
                if (info.Disable)
                {
                    // The tip event fires from the clone callback, so DeleteAccountTip is raised
                    // only after the message has been created.
                    Singleton<LobbyCreate>.Inst.CloneDeleteAccountMessage(() =>
                    {
                        LobbyEvent.Trigger(LobbyEventType.DeleteAccountTip);
                    });
                }
                else
                {
                    // 未停用 → 成功訊息
                    MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowOKWindowResult("",
                        MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("7016")).Forget();
                }
            }
            else
            {
                TipEvent.Trigger(TipEventType.Fade, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyFailed));
                Debug.LogWarning($"[SelfLock] 回錯 e:{info.e} ErrString:{info.ErrString} s:{info.s}");
            }
        }
    }

    [System.Serializable]
    public class SelfLockInfo
    {
        public int e;
        public string s;
        public bool Disable;
        public long AccountDelTimeup;
        public string ErrString = "";
    }
}
