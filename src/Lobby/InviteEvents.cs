/*
 * Carries invite events through EventMGR. One static instance is refilled on every Trigger, so all
 * three fields are overwritten each time, and arguments that are left out reset to "" and 0.
 */
using Utility.Event;

namespace Lobby
{
    // 邀請碼子系統事件。InviteView 監聽綁定成功 / 失敗，
    // InviteInfoComment 監聽伺服端推送與好友碼刷新。

    public struct InviteEvent
    {
        public InviteEventType Type;
        /// <summary>錯誤 key（ErrString），無則空字串</summary>
        public string ErrorKey;
        /// <summary>117500 通知類型</summary>
        public int NotifyType;

        private static InviteEvent _event;

        public static void Trigger(InviteEventType type, string errorKey = "", int notifyType = 0)
        {
            _event.Type = type;
            _event.ErrorKey = errorKey;
            _event.NotifyType = notifyType;
            EventMGR.SendNotify(_event);
        }
    }
}
