/*
 * Private chat notification. Trigger fills one static ChatEvent with a Type and the payload that
 * belongs to it, then hands it to EventMGR.SendNotify.
 */
using Utility.Event;

namespace Utility
{
    /// <summary>
    /// 私聊事件：每個 ChatEventType 帶自己那一份回包（其餘為 null）。
    /// </summary>
    public struct ChatEvent
    {
        public ChatEventType Type;
        public Lobby.ChatReceiveInfo ChatReceiveInfo;
        public Lobby.ChatHistoryInfo ChatHistoryInfo;
        public ChatUnreadInfo ChatUnreadInfo;
        public Lobby.ChatRoomListInfo ChatRoomListInfo;
        public SystemReceiveInfo SystemReceiveInfo;

        /// <summary>
        /// One static instance is reused; every field is written on each call.
        /// </summary>
        private static ChatEvent _event;

        /// <summary>
        /// Each payload that is not passed is reset to null, so a listener never sees data from an
        /// earlier trigger. A listener should read only the field that matches Type.
        /// </summary>
        public static void Trigger(ChatEventType type, Lobby.ChatReceiveInfo chatReceiveInfo = null, Lobby.ChatHistoryInfo chatHistoryInfo = null,
            ChatUnreadInfo chatUnreadInfo = null, Lobby.ChatRoomListInfo chatRoomListInfo = null, SystemReceiveInfo systemReceiveInfo = null)
        {
            _event.Type = type;
            _event.ChatReceiveInfo = chatReceiveInfo;
            _event.ChatHistoryInfo = chatHistoryInfo;
            _event.ChatUnreadInfo = chatUnreadInfo;
            _event.ChatRoomListInfo = chatRoomListInfo;
            _event.SystemReceiveInfo = systemReceiveInfo;
            EventMGR.SendNotify(_event);
        }
    }
}
