/*
 * Handles the send answer. On success the parsed message goes out as a ChatReceive event, so the
 * sender's own line takes the same path as incoming ones. On failure it logs and fades the
 * localized text for key 8102.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Localization;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// 私聊送出回應：成功時把自己的訊息當成一則收到的訊息交給聊天視窗，失敗時提示。
    /// </summary>
    public class ChatSendComment : IPacketHandler
    {
        private const string LangSendFail = "8102";

        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<ChatReceiveInfo>(data.ToString());
            if (info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
            {
                Debug.LogWarning($"[ChatSend] e:{info.e} ErrString:{info.ErrString}");
                TipEvent.Trigger(TipEventType.Fade, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LangSendFail));
                return;
            }
            ChatEvent.Trigger(ChatEventType.ChatReceive, info);
        }
    }
}
