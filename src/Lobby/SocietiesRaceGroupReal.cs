/*
 * Data shapes for the club race responses, marked Serializable so their public fields can be
 * filled field by field. Each response carries an e code and ErrString and s strings next to its
 * payload. SocietiesRaceGroupInfo is the snapshot that the define class caches and patches in
 * place, and its Group list holds the clubs on the track. Sentinels matter here: a 0 Day or
 * timestamp means no race today, and -1 run counts mean the value was not sent, which is why those
 * defaults are set explicitly.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Lobby
{
    /// <summary>社團競速資訊的回應。</summary>
    [System.Serializable]
    public class SocietiesRaceGroupInfo
    {
        public int e;
        /// <summary>
        /// Server clock in Unix milliseconds at response time. ServerNowMs extrapolates from it and
        /// returns 0 when it is 0 or less.
        /// </summary>
        public long ServerNow;
        public long SeasonID;
        /// <summary>本季第幾輪。</summary>
        public int Round;
        /// <summary>本輪第幾個比賽日；0 表非比賽日。</summary>
        public int Day;
        /// <summary>今日開放時間（Unix 毫秒）。</summary>
        public long OpenAt;
        /// <summary>今日關場時間（Unix 毫秒）。</summary>
        public long CloseAt;
        /// <summary>結算中。</summary>
        public bool IsSettling;
        /// <summary>2 已報名。</summary>
        public int SignupState;
        /// <summary>
        /// Unix milliseconds, like the other timestamps here.
        /// </summary>
        public long SignupEndAt;
        public bool AutoSignup;
        public bool CanManage;
        /// <summary>本季第幾輪開始參賽。</summary>
        public int JoinFromRound;
        /// <summary>已簽下一季。</summary>
        public bool NextSeasonSignup;

        /// <summary>
        /// Used only when RosterState is 0; MyRosterState then maps true to InRoster and false to
        /// Blocked.
        /// </summary>
        public bool InRoster;
        /// <summary>0 無表 1 在表內 2 臨時表 3、4 不可出賽。</summary>
        public int RosterState;
        /// <summary>
        /// ApplyResult overwrites this. For a temporary roster, a value of 0 is shown as the full
        /// round allowance.
        /// </summary>
        public int RunsLeft;
        public long RoundNetM;
        public long RoundContribM;
        public int MyRank;
        public long MyRoundM;

        public string ErrString = "";
        public string s = "";

        /// <summary>本輪有效場次，-1 表未提供。</summary>
        public int MyValidRuns = -1;
        public long GapAheadM;
        public long LeadBehindM;
        public long NextMilestoneM;
        public long MedalBalance;
        public bool PrizeDot;
        /// <summary>
        /// Defaults to an empty list, so code that reads it gets no null when the field is absent.
        /// </summary>
        public List<SocietiesRaceGroupUnit> Group = new List<SocietiesRaceGroupUnit>();
    }

    /// <summary>跑道上的一個社團。</summary>
    [System.Serializable]
    public class SocietiesRaceGroupUnit
    {
        public long ClubID;
        public bool IsNPC;
        public string Name = "";
        public long NameMsgID;
        public int Badge;
        /// <summary>
        /// Three-day total distance for this round, which is the value clubs are ranked by.
        /// </summary>
        public long RoundM;
        public int Point;
        public int Rank;
        /// <summary>
        /// Marks the viewing player's own club on the track.
        /// </summary>
        public bool IsMine;
    }

    /// <summary>報名的回應。</summary>
    [System.Serializable]
    public class SocietiesRaceGroupSignupInfo
    {
        public int e;
        public long SeasonID;
        public int SignupState;
        public string ErrString = "";
        public string s = "";
    }

    [System.Serializable]
    public class SocietiesRaceGroupAutoSignupInfo
    {
        public int e;
        public bool AutoSignup;
        public string ErrString = "";
        public string s = "";
    }

    /// <summary>成員名單的回應。</summary>
    [System.Serializable]
    public class SocietiesRaceGroupMemberListInfo
    {
        public int e;
        /// <summary>
        /// Size of the locked round roster, which can differ from List.Count because members who
        /// joined after the deadline or have left may also be listed.
        /// </summary>
        public int RosterCount;
        public string ErrString = "";
        public string s = "";
        public List<SocietiesRaceGroupMember> List = new List<SocietiesRaceGroupMember>();
    }

    /// <summary>成員列：頭像、名單狀態、本輪出賽次數與貢獻里程。</summary>
    [System.Serializable]
    public class SocietiesRaceGroupMember
    {
        public int Icon;
        public bool InRoster;
        public int RosterState;
        /// <summary>
        /// Runs used this round; ValidRuns separately counts only the runs that qualify.
        /// </summary>
        public int RoundRuns;
        public long RoundContribM;
        public string Account = "";
        public string NickName = "";
        /// <summary>-1 表未提供。</summary>
        public int ValidRuns = -1;
    }
}
