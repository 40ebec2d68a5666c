using Utility.Event;

namespace Lobby
{
    /// <summary>社團競速事件種類。</summary>
    public enum SocietiesRaceGroupEventType
    {
        /// <summary>競速資訊。</summary>
        Info = 1,
        /// <summary>結算回合結果（次數、戰況數字）。</summary>
        RoundDone,
        /// <summary>報名結果。</summary>
        Signup,
        /// <summary>自動報名切換結果。</summary>
        AutoSignup,
        /// <summary>成員名單。</summary>
        MemberList,
    }

    public struct SocietiesRaceGroupEvent
    {
        public SocietiesRaceGroupEventType Type;

        public SocietiesRaceGroupInfo GroupInfo;
        public SocietiesRaceGroupSignupInfo Signup;
        public SocietiesRaceGroupAutoSignupInfo AutoSignup;
        public SocietiesRaceGroupMemberListInfo MemberList;

        /// <summary>
        /// A single static instance is reused for every trigger.
        /// </summary>
        private static SocietiesRaceGroupEvent _event;

        public static void Trigger(
            SocietiesRaceGroupEventType type,
            SocietiesRaceGroupInfo groupInfo = null,
            SocietiesRaceGroupSignupInfo signup = null,
            SocietiesRaceGroupAutoSignupInfo autoSignup = null,
            SocietiesRaceGroupMemberListInfo memberList = null)
        {
            // All five fields are reassigned on each call, so unused payloads are null rather than
            // left over from the previous event.
            _event.Type = type;
            _event.GroupInfo = groupInfo;
            _event.Signup = signup;
            _event.AutoSignup = autoSignup;
            _event.MemberList = memberList;
            EventMGR.SendNotify(_event);
        }
    }
}
