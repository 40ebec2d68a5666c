/*
 * Handles a marquee broadcast packet: it deserializes the payload and, unless the packet reports
 * an error, forwards it as a MarqueeBroadcastEvent.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;

namespace BaseService
{
    /// <summary>
    /// 客戶端走馬燈廣播：把廣播內容交給跑馬燈。
    /// </summary>
    public class MarqueeBroadcastComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = data.ToObject<MarqueeBroadcastInfo>();
            // A nonzero e or a non-empty ErrString drops the packet with a warning, and no event
            // is sent.
            if (info == null || info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
            {
                Debug.LogWarning($"[MarqueeBroadcast] e:{info?.e} ErrString:{info?.ErrString}");
                return;
            }
            MarqueeBroadcastEvent.Trigger(MarqueeBroadcastEventType.SetMarqueeBroadcastInfo, info);
        }
    }
}
