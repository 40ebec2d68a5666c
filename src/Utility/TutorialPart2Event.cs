/*
 * Sends a tutorial part 2 notification through EventMGR.SendNotify, filling one static instance on
 * each Trigger call.
 */
using System.Collections.Generic;
using Utility.Event;

namespace Utility
{
    public struct TutorialPart2Event
    {
        public TutorialPart2Type Type;
        public string Account;
        public string SchoolName;
        public bool IsFlashing;
        public List<int> SelectCard;
        public int ErrorCode;
        static TutorialPart2Event _event;
        public static void Trigger(TutorialPart2Type type, string account = null, List<int> selectCard = null,bool isFlashing = false,string schoolName = null,int errorCode = 0)
        {
            // Every field is overwritten on each call, so no value from an earlier trigger carries
            // over; omitted arguments give null, false or 0.
            _event.Type         = type;
            _event.Account      = account;
            _event.IsFlashing   = isFlashing;
            _event.SelectCard   = selectCard;
            _event.SchoolName   = schoolName;
            _event.ErrorCode    = errorCode;
            EventMGR.SendNotify(_event);
        }
    }
}
