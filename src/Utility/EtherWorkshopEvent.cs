/*
 * Carries Ether workshop requests and their data from views to listeners through EventMGR. Trigger
 * fills one static instance from its optional arguments and sends it, so callers pass only the
 * fields that their event type uses.
 */
using System.Collections.Generic;
using Utility.Event;

namespace Utility
{
    public struct EtherWorkshopEvent
    {
        public EtherWorkshopEventType Type;

        // ============== 兌換相關 ==============
        public long EtherAmount;  //期望獲得的資料，如靈魂之錠數或是技能種類

        // 兌換技能相關
        public int CharacterID;   // 角色ID
        public int SkillID;       // 技能ID
        public List<int> SkillIDs; // 技能ID列表

        // 分析用物件
        // 拿取靈魂之錠的物件
        public EtherSkillClass EtherSkillClass;

        // 兌換技能的物件
        public EtherExchangeGoldClass EtherExchangeGoldClass;
        public EtherExchangeItemClass EtherExchangeItemClass;
        public ExchangeSkillGroup ExchangeSkillGroup;

        // 犧牲技能數量
        public int DecompositionCount;
        public bool IsFullCurrency;
        public bool IsFinish;

        // 警告技能列表
        public List<EtherWarningSkillClass> EtherWarningSkillList;

        /// <summary>
        /// Reused by every Trigger call instead of building a new value.
        /// </summary>
        private static EtherWorkshopEvent _event;

        /// <summary>
        /// 與 view 解耦用的觸發入口。各欄位只填該事件類型用得到的，未填為 default。
        /// </summary>
        public static void Trigger(EtherWorkshopEventType type,
            long etherAmount = 0,
            int characterID = 0,
            int skillID = 0,
            List<int> skillIDs = null,
            int decompositionCount = 0,
            EtherSkillClass etherSkillClass = null,
            ExchangeSkillGroup exchangeSkillGroup = null,
            EtherExchangeGoldClass exchangeGoldClass = null,
            EtherExchangeItemClass exchangeItemClass = null,
            List<EtherWarningSkillClass> etherWarningSkillList = null,
            bool isFullCurrency = false,
            bool isFinish = false)
        {
            // Every field is assigned on each call. Fields that are left out revert to their
            // defaults, so nothing from an earlier trigger carries over into the next.
            _event.Type = type;
            _event.EtherAmount = etherAmount;
            _event.CharacterID = characterID;
            _event.SkillID = skillID;
            _event.SkillIDs = skillIDs;
            _event.DecompositionCount = decompositionCount;
            _event.EtherSkillClass = etherSkillClass;
            _event.ExchangeSkillGroup = exchangeSkillGroup;
            _event.EtherExchangeGoldClass = exchangeGoldClass;
            _event.EtherExchangeItemClass = exchangeItemClass;
            _event.EtherWarningSkillList = etherWarningSkillList;
            _event.IsFullCurrency = isFullCurrency;
            _event.IsFinish = isFinish;
            // The static instance keeps the last call's values until the next Trigger overwrites
            // them.
            EventMGR.SendNotify<EtherWorkshopEvent>(_event);
        }
    }
}
