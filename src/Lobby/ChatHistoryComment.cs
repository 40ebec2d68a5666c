/*
 * Sends a chat history answer to listeners as ChatHistory; an unreadable or failed answer logs and
 * sends ChatHistoryFailed instead, so exactly one of the two fires.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;

namespace Lobby
{
    /// <summary>
    /// 私聊歷史回應：交給聊天視窗；失敗時派發 ChatHistoryFailed。
    /// </summary>
    public class ChatHistoryComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = data.ToObject<ChatHistoryInfo>();
            if (info == null || info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
            {
                Debug.LogWarning($"[ChatHistory] e:{info?.e} ErrString:{info?.ErrString}");
                ChatEvent.Trigger(ChatEventType.ChatHistoryFailed);
                return;
            }
            ChatEvent.Trigger(ChatEventType.ChatHistory, null, info);
        }
    }
}
