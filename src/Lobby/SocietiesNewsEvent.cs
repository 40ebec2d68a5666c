/*
 * Broadcasts club news and notification events through EventMGR. Each Trigger fills a reused
 * static struct and sends it. Because every field is reassigned, an argument left out resets to
 * its default instead of keeping the previous event's value. SocietiesNotifyInfo is a serializable
 * notice with helpers for type range and club matching. SocietiesNotifyRedDot keeps a single
 * pending flag and the list of types that should not set it.
 */
using System.Collections.Generic;
using Utility.Event;
using Utility.Singleton;

namespace Lobby
{
    public struct SocietiesNewsEvent
    {
        public SocietiesNewsEventType Type;
        public SocietiesNewsTab Tab;
        public List<SocietiesChatMessage> Messages;
        public SocietiesChatMessage Message;
        public List<SocietiesExchangeInfo> ExchangeList;
        public SocietiesExchangeCoin ExchangeCoin;
        public int Rarity;
        public List<Utility.SocietiesExchangeSkillInfo> SkillPool;
        public List<SocietiesReportInfo> ReportList;
        public long RoundID;
        public Utility.SocietiesExchangeCreateInfo ExchangeCreated;

        /// <summary>
        /// Reused for every Trigger call; all of its fields are overwritten before each send.
        /// </summary>
        private static SocietiesNewsEvent _event;

        public static void Trigger(
            SocietiesNewsEventType type,
            SocietiesNewsTab tab = SocietiesNewsTab.Chat,
            List<SocietiesChatMessage> messages = null,
            SocietiesChatMessage message = null,
            List<SocietiesExchangeInfo> exchangeList = null,
            SocietiesExchangeCoin exchangeCoin = null,
            int rarity = 0,
            List<Utility.SocietiesExchangeSkillInfo> skillPool = null,
            List<SocietiesReportInfo> reportList = null,
            long roundID = 0,
            Utility.SocietiesExchangeCreateInfo exchangeCreated = null)
        {
            _event.Type = type;
            _event.Tab = tab;
            _event.Messages = messages;
            _event.Message = message;
            _event.ExchangeList = exchangeList;
            _event.ExchangeCoin = exchangeCoin;
            _event.Rarity = rarity;
            _event.SkillPool = skillPool;
            _event.ReportList = reportList;
            _event.RoundID = roundID;
            _event.ExchangeCreated = exchangeCreated;
            EventMGR.SendNotify(_event);
        }
    }

    public struct SocietiesNotifyEvent
    {
        public SocietiesNotifyInfo Info;

        private static SocietiesNotifyEvent _event;

        public static void Trigger(SocietiesNotifyInfo info)
        {
            _event.Info = info;
            EventMGR.SendNotify(_event);
        }
    }

    [System.Serializable]
    public class SocietiesNotifyInfo
    {
        public int e;
        public int Type;
        public long ClubID;
        public long IntVal;
        public string StrVal;
        public long Time;
        public string ErrString = "";
        public string s = "";

        /// <summary>
        /// A direct cast, so values outside the known range still produce an enum value; check
        /// IsKnownType first.
        /// </summary>
        public SocietiesNotifyType TypeEnum { get { return (SocietiesNotifyType)Type; } }
        /// <summary>
        /// Accepts raw types 1 through 20 inclusive.
        /// </summary>
        public bool IsKnownType { get { return Type >= 1 && Type <= 20; } }
        /// <summary>
        /// A non-positive ClubID matches everyone. An unknown own club ID, zero or below, also
        /// accepts every notice; otherwise the IDs must be equal.
        /// </summary>
        public bool IsForMyClub
        {
            get
            {
                if (ClubID <= 0)
                {
                    return true;
                }
                long me = SocietiesDefine.MyClubID;
                return me <= 0 || me == ClubID;
            }
        }
    }

    public static class SocietiesNotifyRedDot
    {
        public static bool HasPending { get; private set; }

        /// <summary>
        /// Six types never light the dot; every other type does, including values outside the known
        /// range.
        /// </summary>
        public static bool ShouldLight(SocietiesNotifyType type)
        {
            if (type == SocietiesNotifyType.ExchangeApply ||
                type == SocietiesNotifyType.ExchangeApplyResult ||
                type == SocietiesNotifyType.ExchangeInviteResult ||
                type == SocietiesNotifyType.BossRewardClaimed ||
                type == SocietiesNotifyType.ActivityStart ||
                type == SocietiesNotifyType.ActivityEnd)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sets the flag unconditionally; filtering by type is left to ShouldLight.
        /// </summary>
        public static void Mark()
        {
            HasPending = true;
        }

        public static void Clear()
        {
            HasPending = false;
        }
    }
}
