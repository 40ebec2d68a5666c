/*
 * Sends club race notifications through EventMGR. Trigger fills one static event with a type and
 * whichever response objects apply, leaves the other payloads null, and sends it. Every field is
 * overwritten on each call, so a payload from an earlier trigger never carries into the next.
 */
using Utility.Event;

namespace Lobby
{
    /// <summary>社團競速事件種類。</summary>

    public struct SocietiesRaceGroupEvent
    {
        public SocietiesRaceGroupEventType Type;

        public SocietiesRaceGroupInfo GroupInfo;
        public SocietiesRaceGroupSignupInfo Signup;
        public SocietiesRaceGroupAutoSignupInfo AutoSignup;
        public SocietiesRaceGroupMemberListInfo MemberList;

        private static SocietiesRaceGroupEvent _event;

        public static void Trigger(
            SocietiesRaceGroupEventType type,
            SocietiesRaceGroupInfo groupInfo = null,
            SocietiesRaceGroupSignupInfo signup = null,
            SocietiesRaceGroupAutoSignupInfo autoSignup = null,
            SocietiesRaceGroupMemberListInfo memberList = null)
        {
            _event.Type = type;
            _event.GroupInfo = groupInfo;
            _event.Signup = signup;
            _event.AutoSignup = autoSignup;
            _event.MemberList = memberList;
            EventMGR.SendNotify(_event);
        }
    }
}
