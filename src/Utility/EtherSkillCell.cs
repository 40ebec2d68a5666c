/*
 * A row in the skill decomposition scroll list that drives a fixed set of skill actors and keeps
 * them in step with workshop events. ConfigureCell resets every actor and then fills one actor per
 * entry, so a row's data must not hold more entries than there are actors. While enabled, the cell
 * listens for EtherWorkshopEvent: a count change is passed to every actor with its skill ID, and a
 * finished decomposition clears the selection on all actors.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;

namespace Utility
{
    public class EtherSkillCell : MonoBehaviour, PolyAndCode.UI.ICell, IEventListener<EtherWorkshopEvent>
    {
        public List<DecompositionSkillActor> decompositionSkillActors = new List<DecompositionSkillActor>();
        /// <summary>
        /// Subscribing on enable and unsubscribing on disable means pooled cells that are hidden
        /// receive no events.
        /// </summary>
        private void OnEnable()
        {
            EventMGR.Subscribe<EtherWorkshopEvent>(this);
        }

        private void OnDisable()
        {
            EventMGR.UnSubscribe<EtherWorkshopEvent>(this);
        }
        public void Initialize(LoopScrollRect parentScrollRect)
        {
            foreach (var item in decompositionSkillActors)
            {
                item.Init();
            }
        }

        public void ConfigureCell(List<EtherSkillClass> infoList, int cellIndex)
        {
            Reset();
            for (int i = 0; i < infoList.Count; i++)
            {
                decompositionSkillActors[i].SetData(infoList[i]);
            }
        }
        public void RegisterEvent(System.Action<List<EtherSkillClass>, Transform> detial)
        {
        }
        public void OnEventTrigger(EtherWorkshopEvent events)
        {
            EtherWorkshopEventType type = events.Type;
            switch (type)
            {
                case EtherWorkshopEventType.DecompositionSkillCount:
                    foreach (var item in decompositionSkillActors)
                    {
                        item.SetDecompositionSelectCount(events.SkillID, events.DecompositionCount);
                    }
                    break;
                case EtherWorkshopEventType.DecompositionFinish:
                    foreach (var item in decompositionSkillActors)
                    {
                        item.ResetSelect(events.SkillIDs);
                    }
                    break;
                default:
                    break;
            }
        }
        void Reset()
        {
            foreach (var item in decompositionSkillActors)
            {
                item.Reset();
            }
        }
    }
}
