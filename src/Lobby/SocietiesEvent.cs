using System.Collections.Generic;
using Utility.Event;

namespace Lobby
{
    /// <summary>
    /// 社團事件（以 EventMGR 發送）
    /// <para>事件枚舉為 <see cref="SocietiesEventType"/></para>
    /// </summary>
    public struct SocietiesEvent
    {
        public SocietiesEventType Type;

        /// <summary>
        /// 社團資訊列表
        /// </summary>
        public List<SocietiesInfo> SocietiesList;

        /// <summary>
        /// 單一社團資訊
        /// </summary>
        public SocietiesInfo Societies;

        /// <summary>
        /// 俱樂部ID
        /// </summary>
        public long ClubID;

        /// <summary>
        /// 錯誤代碼
        /// </summary>
        public int ErrorCode;

        /// <summary>
        /// 錯誤字串
        /// </summary>
        public string ErrorString;

        /// <summary>
        /// 我的資訊
        /// </summary>
        public SocietiesMyInfo MyInfo;

        /// <summary>
        /// 社團成員列表
        /// </summary>
        public List<SocietiesMemberInfo> MemberList;

        /// <summary>
        /// 社團排名列表
        /// </summary>
        public List<SocietiesRankInfo> RankList;

        /// <summary>
        /// 單一社團成員
        /// </summary>
        public SocietiesMemberInfo Member;

        /// <summary>
        /// 社團申請列表
        /// </summary>
        public List<SocietiesApplyInfo> ApplyList;

        /// <summary>
        /// 社團日誌列表
        /// </summary>
        public List<SocietiesLogInfo> LogList;

        /// <summary>
        /// 保留天數
        /// </summary>
        public int KeepDays;

        /// <summary>
        /// 是否已有社團
        /// </summary>
        public bool HasClub;

        /// <summary>
        /// 是否已被邀請
        /// </summary>
        public bool Invited;

        /// <summary>
        /// 目標是否已鎖定
        /// </summary>
        public bool TargetLocked;

        /// <summary>
        /// 是否接受
        /// </summary>
        public bool Accept;

        /// <summary>
        /// 邀請通知
        /// </summary>
        public SocietiesInviteNotify InviteNotify;

        /// <summary>
        /// 排序類型
        /// </summary>
        public int SortType;

        /// <summary>
        /// 社團等級資訊
        /// </summary>
        public SocietiesLevelPacketInfo LevelInfo;

        /// <summary>
        /// 社團封包
        /// </summary>
        public ClubGroupPacket Packet;

        /// <summary>
        /// One shared instance serves every Trigger call, so each call must assign every field; a
        /// field added to the struct but not assigned in Trigger keeps its value from the previous
        /// event.
        /// </summary>
        private static SocietiesEvent _event;

        /// <summary>
        /// 觸發事件
        /// </summary>
        /// <param name="type">社團事件類型</param>
        /// <param name="societiesList">社團列表</param>
        /// <param name="societies">單一社團</param>
        /// <param name="myInfo">我的資訊</param>
        /// <param name="memberList">成員列表</param>
        /// <param name="rankList">排名列表</param>
        /// <param name="member">單一成員</param>
        /// <param name="applyList">申請列表</param>
        /// <param name="logList">日誌列表</param>
        /// <param name="clubId">俱樂部ID</param>
        /// <param name="errorCode">錯誤代碼</param>
        /// <param name="errorString">錯誤字串</param>
        /// <param name="keepDays">保留天數</param>
        /// <param name="hasClub">是否已有社團</param>
        /// <param name="invited">是否已被邀請</param>
        /// <param name="sortType">排序類型</param>
        /// <param name="levelInfo">社團等級資訊</param>
        /// <param name="packet">社團封包</param>
        /// <param name="accept">是否接受</param>
        /// <param name="inviteNotify">邀請通知</param>
        /// <param name="targetLocked">目標是否已鎖定</param>
        public static void Trigger(
            SocietiesEventType type,
            List<SocietiesInfo> societiesList = null,
            SocietiesInfo societies = null,
            SocietiesMyInfo myInfo = null,
            List<SocietiesMemberInfo> memberList = null,
            List<SocietiesRankInfo> rankList = null,
            SocietiesMemberInfo member = null,
            List<SocietiesApplyInfo> applyList = null,
            List<SocietiesLogInfo> logList = null,
            long clubId = 0,
            int errorCode = 0,
            string errorString = "",
            int keepDays = 0,
            bool hasClub = false,
            bool invited = false,
            int sortType = 0,
            SocietiesLevelPacketInfo levelInfo = null,
            ClubGroupPacket packet = ClubGroupPacket.Unknown,
            bool accept = false,
            SocietiesInviteNotify inviteNotify = null,
            bool targetLocked = false)
        {
            // Every field is written on every call, including those left at their defaults, so
            // nothing from an earlier event leaks into this one. Omitted arguments arrive as null,
            // 0, false or ClubGroupPacket.Unknown.
            _event.Type = type;
            _event.SocietiesList = societiesList;
            _event.Societies = societies;
            _event.MyInfo = myInfo;
            _event.MemberList = memberList;
            _event.RankList = rankList;
            _event.Member = member;
            _event.ClubID = clubId;
            _event.ErrorCode = errorCode;
            _event.ErrorString = errorString;
            _event.ApplyList = applyList;
            _event.LogList = logList;
            _event.KeepDays = keepDays;
            _event.HasClub = hasClub;
            _event.Invited = invited;
            _event.TargetLocked = targetLocked;
            _event.SortType = sortType;
            _event.LevelInfo = levelInfo;
            _event.Packet = packet;
            _event.Accept = accept;
            _event.InviteNotify = inviteNotify;
            // List fields hold the caller's list references, so a listener sees later changes the
            // caller makes to those lists.
            EventMGR.SendNotify(_event);
        }
    }
}
