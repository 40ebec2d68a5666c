/*
 * Carries club build-panel results to listeners through EventMGR. Trigger writes the event type
 * and every payload slot into one shared static struct, then sends it.
 */
using Utility.Event;

namespace Lobby
{
    public struct SocietiesBuildEvent
    {
        public SocietiesBuildEventType Type;
        public SocietiesMyInfo MyInfo;
        public SocietiesPlanListInfo PlanList;
        public SocietiesPlanBuyInfo PlanBuy;
        public SocietiesPlanUpLvInfo PlanUpLv;
        public SocietiesExchangeSlotUpLvInfo ExchangeSlotUpLv;
        public SocietiesPlanRecordInfo PlanRecord;

        private static SocietiesBuildEvent _event;

        public static void Trigger(SocietiesBuildEventType type, SocietiesMyInfo myInfo = null,
            SocietiesPlanListInfo planList = null, SocietiesPlanBuyInfo planBuy = null,
            SocietiesPlanUpLvInfo planUpLv = null, SocietiesExchangeSlotUpLvInfo exchangeSlotUpLv = null,
            SocietiesPlanRecordInfo planRecord = null)
        {
            // Every field is reset on each call, so a payload that is not passed arrives as null
            // instead of carrying over from an earlier trigger.
            _event.Type = type;
            _event.MyInfo = myInfo;
            _event.PlanList = planList;
            _event.PlanBuy = planBuy;
            _event.PlanUpLv = planUpLv;
            _event.ExchangeSlotUpLv = exchangeSlotUpLv;
            _event.PlanRecord = planRecord;
            EventMGR.SendNotify<SocietiesBuildEvent>(_event);
        }
    }

    /// <summary>
    /// Serializable payload for an exchange-slot level-up result. ErrString and s start as empty
    /// strings rather than null.
    /// </summary>
    [System.Serializable]
    public class SocietiesExchangeSlotUpLvInfo
    {
        public int e;
        public string ErrString = "";
        public string s = "";
        public long ExchangeSlotLevel;
        public long ExchangeSlots;
        public long ClubFund;
    }
}
