/*
 * Parses a pushed private message and sends it to listeners as ChatReceive; a failed one is only
 * logged, with no tip.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;

namespace Lobby
{
    /// <summary>
    /// 私聊訊息推播：交給聊天視窗與最近聊天列表。
    /// </summary>
    public class ChatReceiveComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<ChatReceiveInfo>(data.ToString());
            if (info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
            {
                Debug.LogWarning($"[ChatReceive] e:{info.e} ErrString:{info.ErrString}");
                return;
            }
            ChatEvent.Trigger(ChatEventType.ChatReceive, info);
        }
    }
}
