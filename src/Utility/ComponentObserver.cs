/*
 * Event payloads for reward display and input blocking. Each is sent by a static Trigger that
 * overwrites a shared static instance before handing it to EventMGR. GetAwardInfo describes one
 * reward by read ID, prize ID, type and target, amount, and item row or name.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Utility.Event;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    public struct AwardEvent
    {
        public AwardEventType Type;
        public List<GetAwardInfo> GetAwards;
        public string TitleKey;
        public List<int> RecordReadIDs;

        private static AwardEvent _event;

        public static void Trigger(AwardEventType type, List<GetAwardInfo> getAwards = null, string titleKey = null, List<int> recordReadIDs = null)
        {
            _event.Type = type;
            _event.GetAwards = getAwards;
            _event.TitleKey = titleKey;
            _event.RecordReadIDs = recordReadIDs;
            EventMGR.SendNotify(_event);
        }
    }

    [Serializable]
    public class GetAwardInfo
    {
        public int ReadID;
        public int PrizeID;
        public string PrizeType;
        public string TargetID;
        public long Amount;
        public ItemClass ItemClass;
        /// <summary>
        /// Defaults to an empty string rather than null.
        /// </summary>
        public string ItemName = "";
    }

    public struct BlockEvent
    {
        public BlockEventType Type;

        private static BlockEvent _event;

        /// <summary>
        /// CanvasBlock listens for this to show or hide its blocking canvas.
        /// </summary>
        public static void Trigger(BlockEventType type)
        {
            _event.Type = type;
            EventMGR.SendNotify(_event);
        }
    }
}
