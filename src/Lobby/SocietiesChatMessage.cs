using System;

namespace Lobby
{
    /// <summary>One line of the society chat: a text, a sticker, or a date divider between days.</summary>
    public class SocietiesChatMessage
    {
        public long MsgID;
        public SocietiesChatMessageType Type;
        public long SenderID;
        public string SenderName;
        public string SenderAvatar;
        public string SenderAccount;
        public int SenderIcon;
        public SocietiesRole SenderRole;
        /// <summary>Unix time in seconds.</summary>
        public long Timestamp;
        public bool IsSelf;
        public string Content;
        public string StickerID;
        public bool AutoPlayStickerSpine;

        public DateTime LocalTime => DateTimeOffset.FromUnixTimeSeconds(Timestamp).LocalDateTime;

        /// <summary>The packet's MsgType: 1 text, 2 sticker (as ClubChatSend sends them).</summary>
        public static SocietiesChatMessageType ParseMsgType(int msgType)
        {
            return msgType == 2 ? SocietiesChatMessageType.Sticker : SocietiesChatMessageType.Text;
        }

        public static long MilliToSeconds(long milliseconds)
        {
            return milliseconds / 1000;
        }

        public static SocietiesChatMessage CreateDivider(DateTime date)
        {
            return new SocietiesChatMessage
            {
                Type = SocietiesChatMessageType.DateDivider,
                Timestamp = new DateTimeOffset(date).ToUnixTimeSeconds()
            };
        }
    }
}
