/*
 * Turns a kick packet into a forced logout. The reason code in field c picks a message, then the
 * logout and lobby kick-out events fire, and a message box shows the text. Kick is public and
 * static, so other code can run the same path with one of the public reason constants. Any other
 * reason, including an empty one, gets the default message. MaintainMessage builds the maintenance
 * text and adds the end time only when that time is positive.
 */
using BaseService;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using System;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using UnityEngine;

namespace Utility
{
    public class KickCustomerComment : IPacketHandler
    {
        const string KickReasonAccountDelTimeup = "AccountDelTimeup";
        public const string KickReasonMaintain = "Maintain";
        public const string KickReasonCbtEnd = "CbtEnd";
        const string LocKeyKickAccountDel = "104"; // 帳號已註銷
        const string LocKeyKickDefault = "102";
        const string LocKeyKickMaintain = "99";    // 伺服器維護中，請稍後再試
        const string LocKeyKickMaintainEnd = "33123"; // 預計結束時間：
        const string LocKeyKickCbtEnd = "33124"; // 封測已結束，感謝您的參與！
        const string FullWidthColon = "：";

        public void Process(JObject data)
        {
            Kick(JsonUtility.FromJson<KickCustomerInfo>(data.ToString()).c);
        }

        /// <summary>
        /// Both events fire before the message box opens, so listeners tear down first. The logout
        /// event's last flag is true only for the account-deletion reason.
        /// </summary>
        public static void Kick(string reason)
        {
            string msg;
            switch (reason)
            {
                case KickReasonAccountDelTimeup:
                    msg = LocalizationMGR.Inst.GetLocalizedString(LocKeyKickAccountDel);
                    break;
                case KickReasonMaintain:
                    msg = MaintainMessage(ServerSchedule.Inst.MaintainEndTime);
                    break;
                case KickReasonCbtEnd:
                    msg = FallbackText.Get(LocKeyKickCbtEnd, "封測已結束，感謝您的參與！", "封测已结束，感谢您的参与！", "The closed beta has ended. Thank you for playing!");
                    break;
                default:
                    msg = LocalizationMGR.Inst.GetLocalizedString(LocKeyKickDefault);
                    break;
            }
            BaseServiceEvent.Trigger(BaseServiceEventType.TriggerLogOut, null, null, null, false, false, reason == KickReasonAccountDelTimeup);
            LobbyEvent.Trigger(Utility.LobbyEventType.KickOut);
            KickMessage(msg).Forget();
        }

        /// <summary>
        /// endTime is in Unix milliseconds and is shown in local time as "yyyy/MM/dd HH:mm"; zero
        /// or a negative value returns only the base message.
        /// </summary>
        public static string MaintainMessage(long endTime)
        {
            string baseMsg = FallbackText.Get(LocKeyKickMaintain, "伺服器維護中，請稍後再試", "服务器维护中，请稍后再试", "The server is under maintenance. Please try again later.");
            if (endTime <= 0) return baseMsg;
            string timeStr;
            DateTime localTime = DateTimeOffset.FromUnixTimeMilliseconds(endTime).ToLocalTime().DateTime;
            timeStr = localTime.ToString("yyyy/MM/dd HH:mm");
            // TrimEnd drops trailing whitespace so the separator check sees the last visible
            // character.
            string label = FallbackText.Get(LocKeyKickMaintainEnd, "預計結束時間：", "预计结束时间：", "Estimated end:").TrimEnd();
            // A label ending in the full-width colon is joined to the time directly. Any other
            // label, such as "Estimated end:", gets a space before the time.
            string separator = label.EndsWith("：") ? string.Empty : " ";
            return $"{baseMsg}\n{label}{separator}{timeStr}";
        }

        /// <summary>
        /// Ends any waiting indicator before opening the OK box. The box's result is awaited but
        /// not used, and callers fire this off with Forget.
        /// </summary>
        private static async UniTaskVoid KickMessage(string msg)
        {
            WaitingEvent.Trigger(WaitingEventType.EndWaiting);
            await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowOKWindowResult("", msg, false);
        }
    }

    [System.Serializable]
    public class KickCustomerInfo
    {
        public int e = 0;
        public string ErrString = "";
        public string c = "";
    }
}
