/*
 * Raises a tutorial notification. Trigger fills one shared static instance with the type and the
 * optional account, card list, flashing flag and school name, then sends it through EventMGR.
 */
using System.Collections.Generic;
using Utility.Event;

namespace Utility
{
    //教學事件
    public struct BaseTutorialEvent
    {
        public BaseTutorialType Type;
        public string Account;
        public string SchoolName;
        public bool IsFlashing;
        public List<int> SelectCard;

        /// <summary>
        /// Reused by every Trigger call, which sets all five fields, so an argument left out
        /// becomes null or false instead of keeping the previous call's value.
        /// </summary>
        private static BaseTutorialEvent _event;
        
        public static void Trigger(BaseTutorialType type, string account = null, List<int> selectCard = null, bool isFlashing = false, string schoolName = null)
        {
            _event.Type = type;
            _event.Account = account;
            _event.IsFlashing = isFlashing;
            _event.SelectCard = selectCard;
            _event.SchoolName = schoolName;
            EventMGR.SendNotify(_event);
        }
    }
}
