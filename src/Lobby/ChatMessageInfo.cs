/*
 * Data holder for one private message in the answer packets: sender details, type, content,
 * sticker and creation time.
 */
namespace Lobby
{
    /// <summary>
    /// 一則私聊訊息（chat|send、chat|receive、chat|history 共用）。
    /// </summary>
    [System.Serializable]
    public class ChatMessageInfo
    {
        public int MsgID;
        public int SenderID;
        public int ReceiverID;
        public string SenderNickname;
        public int SenderIcon;
        public int MsgType;
        public string MsgContent;
        public string StickerName;
        public long CreateTime;
    }
}
