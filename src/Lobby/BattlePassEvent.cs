/*
 * Carries battle-pass notifications through EventMGR. Trigger fills one reused static instance
 * with the type, the pass info and the free and paid level lists, then sends it. Each call
 * overwrites all four of those fields, so no value from an earlier trigger carries into the next
 * one.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;
using Utility.Event;

namespace Lobby
{
    public struct BattlePassEvent
    {
        public BattlePassType Type;
        public BattlePassInfo BattlePassInfo;
        public RedemptionItemsList FreeItems;
        public RedemptionItemsList BuyItems;
        public bool IsGetReward;

        private static BattlePassEvent _event;

        public static void Trigger(
            BattlePassType type,
            BattlePassInfo battlePassInfo = null,
            RedemptionItemsList freeItems = null,
            RedemptionItemsList buyItems = null
        )
        {
            _event.Type = type;
            _event.BattlePassInfo = battlePassInfo;
            _event.FreeItems = freeItems;
            _event.BuyItems = buyItems;

            EventMGR.SendNotify(_event);
        }
    }
}
