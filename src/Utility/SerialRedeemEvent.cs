using Utility.Event;

namespace Utility
{
    /// <summary>
    /// Serial code redeem event structure.
    /// 兑换码相关事件结构。
    /// </summary>
    public struct SerialRedeemEvent
    {
        /// <summary>
        /// 兑换失败文本键名 / Redeem failed text key.
        /// </summary>
        public const string LocKeyRedeemFailed = "979";

        /// <summary>
        /// 兑换事件类型 / Redeem event type.
        /// </summary>
        public SerialRedeemEventType Type;

        /// <summary>
        /// 错误码 / Error code.
        /// </summary>
        public int ErrorCode;

        /// <summary>
        /// 提示信息 / Message.
        /// </summary>
        public string Message;

        /// <summary>
        /// 事件来源 / Event source.
        /// </summary>
        public string Source;

        /// <summary>
        /// 复用事件实例 / Reusable event instance.
        /// </summary>
        private static SerialRedeemEvent _event;

        /// <summary>
        /// 派发兑换事件 / Dispatch a redeem event.
        /// </summary>
        public static void Trigger(SerialRedeemEventType type, int errorCode = 0, string message = null,
            string source = null)
        {
            // All four fields are written on every call. The defaults (0, null) therefore clear
            // any values left on the shared instance by the previous trigger.
            _event.Type = type;
            _event.ErrorCode = errorCode;
            _event.Message = message;
            _event.Source = source;
            EventMGR.SendNotify<SerialRedeemEvent>(_event);
        }
    }
}
