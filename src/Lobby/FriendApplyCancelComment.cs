/*
 * Handles the reply to cancelling a friend application. Success means e is 0 and ErrString is
 * empty; it shows a fading tip, and a failure is logged. In both cases ApplyCancelComplete is
 * raised carrying the success flag.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Localization;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// 取消朋友申請回應
    /// </summary>
    public class FriendApplyCancelComment : IPacketHandler
    {
        /// <summary>
        /// A property, so the localized text is fetched each time it is read rather than cached.
        /// </summary>
        private static string TxtCancelApplyDone => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("855");

        /// <summary>
        /// 處理封包回應
        /// </summary>
        /// <param name="data">data</param>
        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<FriendApplyCancelInfo>(data.ToString());
            bool IsSuccess = info.e == 0 && info.ErrString == "";

            if (!IsSuccess)
            {
                Debug.LogError($"e:{info.e} ErrString:{info.ErrString}");
            }
            else
            {
                TipEvent.Trigger(TipEventType.Fade, TxtCancelApplyDone);
            }
                
            // Raised on both paths so listeners always learn the outcome through IsOk.
            FriendListEvent.Trigger(FriendListEventType.ApplyCancelComplete, IsOk: IsSuccess);
        }
    }
}
