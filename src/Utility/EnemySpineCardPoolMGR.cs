/*
 * Plays the hole effect on one of the opponent's spine card actors when a SpineCardEvent asks for
 * it. Each actor is initialised with this controller, and events are routed to the actor at
 * events.Index.
 */
using QUAMEDOR;
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine;
using Utility.Event;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 對手端卡牌表演管理類
    /// </summary>
    public class EnemySpineCardPoolMGR : BaseUIController, IEventListener<SpineCardEvent>
    {
        /// <summary>
        /// 可以表演的8張卡牌
        /// </summary>
        public List<SpineCardActor> spineCardActors = new List<SpineCardActor>();
        /// <summary>
        /// Only TryHole events whose Target equals this string reach an actor.
        /// </summary>
        public string target = "";
        protected override void InitializeUI()
        {
            base.InitializeUI();
            foreach (var SpineObj in spineCardActors)
            {
                SpineObj.InitializeUI();
            }
        }
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<SpineCardEvent>(this);
        }
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<SpineCardEvent>(this);
        }

        /// <summary>
        /// 取得指定索引的SpineCardActor
        /// </summary>
        /// <param name="Index">索引</param>
        /// <param name="spineCardActor">回傳物件</param>
        /// <returns>是否成功取得</returns>
        private bool TryGetActor(int Index, out SpineCardActor spineCardActor)
        {
            // An index outside the list and a null entry both give false, so the handler returns
            // without touching any actor.
            spineCardActor = (Index >= 0 && Index < spineCardActors.Count) ? spineCardActors[Index] : null;
            return spineCardActor != null;
        }

        public void OnEventTrigger(SpineCardEvent events)
        {
            if (!TryGetActor(events.Index, out var spineCardActor))
            {
                return;
            }
            switch (events.Type)
            {
                case SpineCardEventType.TryHole:
                    {
                    if (events.Target == target)
                        {
                            spineCardActor.DoHole();
                        }
                    }
                    break;
                default:
                    break;
            }
        }
    }
}
