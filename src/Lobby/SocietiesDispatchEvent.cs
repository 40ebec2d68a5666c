/*
 * Carries one dispatch-screen notification through EventMGR.SendNotify, using a single static
 * instance that Trigger fills again on every call.
 */
namespace Lobby
{
    /// <summary>
    /// 社團派遣介面內部事件，透過 EventMGR.SendNotify 發送。
    /// </summary>
    public struct SocietiesDispatchEvent
    {
        public SocietiesDispatchEventType Type;

        // 相關的 MyInfo
        public SocietiesMyInfo MyInfo;

        // 派遣資訊 snapshot
        public SocietiesDispatchSnapshot Snapshot;

        // 派遣 slot
        public SocietiesDispatchSlot Slot;

        // 領取結果
        public SocietiesDispatchClaimResult Claim;

        // 方向；不需要時為 0
        public int Direction;

        // 重複使用的事件實例。
        private static SocietiesDispatchEvent _event;

        /// <summary>填入欄位後發送事件。
        /// type 必填；其他欄位皆為選填。</summary>
        public static void Trigger(
            SocietiesDispatchEventType type,
            SocietiesMyInfo myInfo = null,
            SocietiesDispatchSnapshot snapshot = null,
            SocietiesDispatchSlot slot = null,
            SocietiesDispatchClaimResult claim = null,
            int direction = 0)
        {
            // All six fields are assigned on every call, so values from an earlier trigger never
            // carry into the next one; arguments left out arrive as null or 0.
            _event.Type = type;
            _event.MyInfo = myInfo;
            _event.Snapshot = snapshot;
            _event.Slot = slot;
            _event.Claim = claim;
            _event.Direction = direction;
            Utility.Event.EventMGR.SendNotify(_event);
        }
    }
}
