using Utility;

namespace Lobby
{
    /// <summary>One line of a private chat: a text, sticker or fight message, or a divider, unread tip or spacer row.</summary>
    public class ChatMsg
    {
        public int MsgID;
        /// <summary>Unix time in milliseconds.</summary>
        public long CreateTime;
        public MsgTypeEnum mMsgType;
        public bool IsSelf;
        public int SenderID;
        public int IconFrameId;
        public string mSrtName;
        public string mSrtMsg;
        public string StickerName;
        public bool FightFinished;

        /// <summary>Times below 10^12 are taken as seconds and turned into milliseconds.</summary>
        public static long NormalizeCreateTimeMs(long createTime)
        {
            return createTime > 0 && createTime < 1000000000000L ? createTime * 1000 : createTime;
        }
    }
}
