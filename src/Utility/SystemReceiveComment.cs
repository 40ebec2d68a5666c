/*
 * Parses an incoming system chat message and forwards it to chat listeners. Replies that carry an
 * error are dropped.
 */
using UnityEngine;
using Newtonsoft.Json.Linq;

namespace Utility
{
    [System.Serializable]
    public class SystemReceiveInfo
    {
        public int e;
        public string s;
        public int MsgID;
        public int SenderID;
        public int ReceiverID;
        public string SenderNickname;
        public int SenderIcon;
        public int MsgType;
        public string MsgContent;
        public string StickerName;
        public long CreateTime;
        public string ErrString = "";
    }

    public class SystemReceiveComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            string jsonString = data.ToString();
            SystemReceiveInfo objectInfo = JsonUtility.FromJson<SystemReceiveInfo>(jsonString);
            if (objectInfo.e == 0 && string.IsNullOrEmpty(objectInfo.ErrString))
            {
                // The parsed message goes in the sixth argument, and the other slots are null.
                ChatEvent.Trigger(ChatEventType.SystemReceive, null, null, null, null, objectInfo);
            }
        }
    }
}
