/*
 * Links one skill exchange row to its skill, a CharacterID and its cached exchange record.
 */
using System;

namespace Utility
{
    [Serializable]
    public class ExchangeSkillGroup
    {
        public GachaExchangeClass GachaExchangeClass;
        public SkillClass SkillClass;

        public int CharacterID;
        public SkilletherExchangelist SkilletherExchange;
    }
}
