/*
 * Fills one row of skill exchange actors. SetData resets every actor and then binds entries in
 * order. infoList must not have more entries than exchangeSkillActors, and any unused actors stay
 * reset.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    //技能兌換
    public class EtherExchangeSkillCell : MonoBehaviour
    {
        public List<ExchangeSkillActor> exchangeSkillActors = new List<ExchangeSkillActor>();

        public void SetData(List<ExchangeSkillGroup> infoList)
        {
            foreach (var item in exchangeSkillActors)
            {
                item.Reset();
            }

            for (int i = 0; i < infoList.Count; i++)
            {
                exchangeSkillActors[i].SetData(infoList[i]);
            }
        }
    }
}
