/*
 * Serializable data for one club as listed in the lobby: basic stats plus the player's own apply
 * and invite state. The computed properties derive the member label and state checks from those
 * fields.
 */
using System;
using Utility;
using Utility.Localization;

namespace Lobby
{
    /// <summary>社團資料 Model。</summary>
    [Serializable]
    public class SocietiesInfo
    {
        public long ID;
        public string Name;
        public int Flag;
        public int Level;
        public string PresidentName;
        public int MemberCount;
        /// <summary>
        /// Defaults to 30 until set; MemberLabel and IsFull both read it.
        /// </summary>
        public int MemberLimit = 30;
        public long Score;
        public long ClubPower;                      // 社團戰力
        public bool HasLastReview;                  // 有無上次評分記錄
        public double LastReviewScore;              // 上次評分
        public string LastReviewGrade;              // 上次評級

        // ── 申請與邀請狀態 ──
        public SocietiesJoinType JoinType;
        public string Threshold;                    // 入社門檻
        public string Intro;                        // 社團介紹
        public SocietiesApplyState ApplyState;      // 自己對此社團的申請狀態
        public bool IsMyApply;                      // 是否為自己送出的申請
        public long ApplyTime;                      // 申請時間（UnixTime，秒）
        public bool IsMyInvite;                     // 是否收到此社團的邀請
        public long InviteTime;                     // 邀請時間（UnixTime，秒）
        public long InviteExpireTime;               // 邀請到期時間（UnixTime，秒）
        public long InviterID;                      // 邀請者 ID
        public string InviterAccount;               // 邀請者帳號

        /// <summary>
        /// Example: 12 members with a limit of 30 shows 12/30.
        /// </summary>
        public string MemberLabel => string.Format("{0}/{1}", MemberCount, MemberLimit);
        /// <summary>
        /// True at or above the limit, so 30 of 30 counts as full.
        /// </summary>
        public bool IsFull => MemberCount >= MemberLimit;
        /// <summary>
        /// CanApply and IsApplied each test a single ApplyState value, so any other state makes
        /// both false.
        /// </summary>
        public bool CanApply => ApplyState == SocietiesApplyState.CanApply;
        public bool IsApplied => ApplyState == SocietiesApplyState.Applied;
    }
}
