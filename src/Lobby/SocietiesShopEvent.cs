/*
 * Carries shop messages between the view and its logic through EventMGR. Trigger overwrites every
 * field of one shared static instance before sending it, so any argument left out is reset to null
 * or Club rather than keeping a value from the previous trigger.
 */
using Utility.Event;

namespace Lobby
{
    /// <summary>
    /// 商店 Event View 往返事件。
    /// </summary>
    public struct SocietiesShopEvent
    {
        public SocietiesShopEventType Type;
        public SocietiesMyInfo MyInfo;
        public SocietiesShopListInfo ShopList;
        public SocietiesShopBuyInfo ShopBuy;
        public SocietiesShopTab Tab;

        private static SocietiesShopEvent _event;

        public static void Trigger(SocietiesShopEventType type,
            SocietiesMyInfo myInfo = null,
            SocietiesShopListInfo shopList = null,
            SocietiesShopBuyInfo shopBuy = null,
            SocietiesShopTab tab = SocietiesShopTab.Club)
        {
            _event.Type = type;
            _event.MyInfo = myInfo;
            _event.ShopList = shopList;
            _event.ShopBuy = shopBuy;
            _event.Tab = tab;
            EventMGR.SendNotify(_event);
        }
    }
}
