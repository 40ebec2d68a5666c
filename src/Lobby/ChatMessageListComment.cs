/*
 * Parses the recent chat list through ChatRoomListComment.ProcessData and ends waiting either way.
 * On success the result goes to listeners as ChatMessageList; a failure is only logged.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// 最近聊天列表回應（friend|messagelist）：交給最近聊天列表。
    /// </summary>
    public class ChatMessageListComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = Singleton<ChatRoomListComment>.Inst.ProcessData(data);
            WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
            if (info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
            {
                Debug.LogWarning($"[ChatMessageList] e:{info.e} ErrString:{info.ErrString}");
                return;
            }
            ChatEvent.Trigger(ChatEventType.ChatMessageList, null, null, null, info);
        }
    }
}
