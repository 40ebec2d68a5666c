/*
 * Carries pass-screen notifications: Trigger fills one shared static instance with a type,
 * optional pass info and optional free and buy redemption lists, then passes it to
 * EventMGR.SendNotify.
 */
using Utility;
using Utility.Event;

namespace Lobby
{
    public struct SP1PassEvent
    {
        public SP1PassType Type;
        public BattlePassInfo BattlePassInfo;
        public RedemptionItemsList FreeItems;
        public RedemptionItemsList BuyItems;
        public bool IsGetReward;
        private static SP1PassEvent _event;

        public static void Trigger(SP1PassType type, BattlePassInfo battlePassInfo = null,
            RedemptionItemsList freeItems = null,   RedemptionItemsList buyItems = null)
        {
            // Each of these fields is overwritten on every call, so omitted lists arrive as null
            // instead of keeping the previous event's values.
            _event.Type = type;
            _event.BattlePassInfo = battlePassInfo;
            _event.FreeItems = freeItems;
            _event.BuyItems = buyItems;
            
            EventMGR.SendNotify(_event);
        }
    }
}
