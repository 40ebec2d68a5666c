/*
 * Holds the data passed between the SP1 list cells and the exchange panel, and raises SP1Event
 * notifications through EventMGR.
 */
using UnityEngine;
using Utility.Event;

namespace Utility
{
    [System.Serializable]
    public class SP1ExchangeClass
    {
        public int ActivityID;
        public bool isPrize;
        public GachaExchangeClass GachaExchangeClass;
        public ItemClass ItemClass;
        public PrizeInfo PrizeInfo;
        public Sprite Sprite;
        public ActivityExchangeData ActivityExchangeData;
    }
    public struct SP1Event
    {
        public SP1EventType Type;
        public SP1ExchangeClass ExchangeData;
        public ActivityExchangelistInfo ActivityExchangelistInfo;

        static SP1Event _event;

        /// <summary>
        /// Reuses one static instance and sets every field on each call, so values from an earlier
        /// trigger never carry over; omitted arguments are sent as null.
        /// </summary>
        public static void Trigger(SP1EventType type, SP1ExchangeClass exchangeData = null, ActivityExchangelistInfo activityExchangelistInfo = null)
        {
            _event.Type = type;
            _event.ExchangeData = exchangeData;
            _event.ActivityExchangelistInfo = activityExchangelistInfo;
            
            EventMGR.SendNotify(_event);
        }
    }
}
