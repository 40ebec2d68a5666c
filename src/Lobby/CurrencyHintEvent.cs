/*
 * Carries the show or hide request, text and arrow position for the currency tooltip, and sends it
 * through EventMGR.
 */
namespace Lobby
{
    /// <summary>
    /// 貨幣提示事件：開啟 / 關閉以文字提示方式顯示貨幣圖示的說明。
    /// </summary>
    public struct CurrencyHintEvent
    {
        public CurrencyHintEventType Type;

        public string Description;

        // 箭頭位置 ID：1=置中，2/3=置右。
        public int PositionId;

        /// <summary>
        /// This single static instance is reused, and every Trigger call overwrites all three
        /// fields before sending.
        /// </summary>
        private static CurrencyHintEvent _event;

        public static void Trigger(CurrencyHintEventType type, string description = "", int positionId = 1)
        {
            _event.Type        = type;
            _event.Description = description;
            _event.PositionId  = positionId;
            Utility.Event.EventMGR.SendNotify(_event);
        }
    }
}
