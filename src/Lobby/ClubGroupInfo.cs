/*
 * Data shapes for club packets, read by JsonUtility, so field names must match the JSON keys.
 * Every response type derives from ClubGroupResponseBase, whose fields ClubGroupError.Handle
 * inspects. ClubListInfo.ToSocietiesInfo maps one club entry to the UI model and works out its
 * apply state on the client. The apply and invite item types reuse that mapping and then override
 * fields for their own lists.
 */
using System;
using System.Collections.Generic;

namespace Lobby
{
	[Serializable]
	public class ClubGroupResponseBase
	{
		public int e;
		public string s;
		public string ErrString = "";
	}

	[Serializable]
	public class ClubListInfo
	{
		public long ClubID;
		public string Name;
		public long BadgeID;
		public int Level;
		public int MemberCount;
		public int MemberMax;
		public long ClubScore;
		public long ClubPower;
		public ClubPreviousEvaluation PreviousEvaluation;
		public int JoinType;
		public long ScoreThreshold;
		public string MasterNickname;
		public string ApplyState;
		public string Intro;

		private const string AppliedText = "已申請";
		/// <summary>
		/// Numeric form of the applied state, accepted alongside the AppliedText marker.
		/// </summary>
		private const int LegacyApplied = 1;

        // 前端自己算 SocietiesApplyState。Server 只回 raw field-"ApplyState"。
        // - 已申請 (ApplyState 含「已申請」或 == 1) → Applied
        // - membercount >= membermax (且 membermax > 0) → MemberFull
        // - score < ThresholdScore → ScoreNotEnough
        // - 否則 CanApply
		private SocietiesApplyState ResolveApplyState()
		{
			// Applied is tested first, so a club the player applied to still shows Applied even
			// when it is also full or above the score threshold.
			if (IsApplied(ApplyState))
			{
				return SocietiesApplyState.Applied;
			}
			// A MemberMax of 0 skips this test: 30 members of max 0 is not full, while 30 of 30
			// is.
			if (MemberMax > 0 && MemberCount >= MemberMax)
			{
				return SocietiesApplyState.MemberFull;
			}
			if (!SocietiesDefine.MeetsScoreThreshold(ScoreThreshold))
			{
				return SocietiesApplyState.ScoreNotEnough;
			}
			return SocietiesApplyState.CanApply;
		}

		private static bool IsApplied(string state)
		{
			if (string.IsNullOrEmpty(state))
			{
				return false;
			}
			if (state.Contains(AppliedText))
			{
				return true;
			}
			// Text that neither contains AppliedText nor parses as 1, such as "0" or "pending",
			// counts as not applied.
			return int.TryParse(state, out int value) && value == LegacyApplied;
		}

		public SocietiesInfo ToSocietiesInfo()
		{
			// MemberLimit falls back to 30 when MemberMax is not positive, and HasLastReview needs
			// a non-empty Grade, not only a PreviousEvaluation object.
			return new SocietiesInfo
			{
				ID = ClubID,
				Name = Name,
				Flag = SocietiesFlagDefine.IndexOf(BadgeID),
				Level = Level,
				PresidentName = MasterNickname,
				MemberCount = MemberCount,
				MemberLimit = MemberMax > 0 ? MemberMax : 30,
				Score = ClubScore,
				ClubPower = ClubPower,
				HasLastReview = PreviousEvaluation != null && !string.IsNullOrEmpty(PreviousEvaluation.Grade),
				LastReviewScore = PreviousEvaluation != null ? PreviousEvaluation.TotalScore : 0,
				LastReviewGrade = PreviousEvaluation != null ? PreviousEvaluation.Grade : string.Empty,
				JoinType = (SocietiesJoinType)JoinType,
				Intro = Intro,
				ApplyState = ResolveApplyState(),
				Threshold = SocietiesDefine.ThresholdLabel(ScoreThreshold)
			};
		}
	}

	[Serializable]
	public class ClubPreviousEvaluation
	{
		public string Grade;
		public double TotalScore;
	}

	[Serializable]
	public class ClubGroupRecommendListInfo : ClubGroupResponseBase
	{
		public int SortType;
		public List<ClubListInfo> List;
	}

	[Serializable]
	public class ClubGroupSearchInfo : ClubGroupResponseBase
	{
		public string Name;
		public ClubListInfo Info;
	}

	[Serializable]
	public class ClubGroupDetailInfo : ClubGroupResponseBase
	{
		public long ClubID;
		public ClubListInfo Info;
		public string Intro;
		public string Notice;
	}

	[Serializable]
	public class ClubGroupCreateInfo : ClubGroupResponseBase
	{
		public string Name;
		public long BadgeID;
		public int JoinType;
		public long ScoreThreshold;
		public string Intro;
		public long ClubID;
		public long Cost;
	}

	[Serializable]
	public class ClubGroupApplyInfo : ClubGroupResponseBase
	{
		public long ClubID;
		public bool Joined;
	}

	[Serializable]
	public class ClubGroupQuickJoinInfo : ClubGroupResponseBase
	{
		public long ClubID;
		public string Name;
	}

	[Serializable]
	public class ClubApplyItemInfo : ClubListInfo
	{
		public long ApplyTime;
		public long JoinTime;

		private long ResolveApplyTime()
		{
			// An ApplyTime of 0 falls back to JoinTime, so ApplyTime 0 with JoinTime 500 gives
			// 500.
			return ApplyTime == 0 ? JoinTime : ApplyTime;
		}

		/// <summary>
		/// Applied is forced after the base mapping, so entries in the player's own apply list show
		/// as applied whatever ApplyState holds.
		/// </summary>
		public SocietiesInfo ToMyApplyInfo()
		{
			SocietiesInfo info = ToSocietiesInfo();
			info.IsMyApply = true;
			info.ApplyTime = ResolveApplyTime();
			info.ApplyState = SocietiesApplyState.Applied;
			return info;
		}
	}

	[Serializable]
	public class ClubGroupApplyListInfo : ClubGroupResponseBase
	{
		public List<ClubApplyItemInfo> Applies;
	}

	[Serializable]
	public class ClubGroupApplyCancelInfo : ClubGroupResponseBase
	{
		public long ClubID;
	}

	[Serializable]
	public class ClubInviteItemInfo : ClubListInfo
	{
		public long InviterID;
		public string InviterAccount;
		public long InviteTime;
		public long ExpireTime;

		/// <summary>
		/// Builds an invite list entry; the expiry comes from
		/// SocietiesDefine.ResolveInviteExpireTime, which gets both the invite time and the expire
		/// time.
		/// </summary>
		public SocietiesInfo ToMyInviteInfo()
		{
			SocietiesInfo info = ToSocietiesInfo();
			info.IsMyInvite = true;
			info.InviterID = InviterID;
			info.InviterAccount = InviterAccount;
			info.InviteTime = InviteTime;
			info.InviteExpireTime = SocietiesDefine.ResolveInviteExpireTime(InviteTime, ExpireTime);
			// 「已申請」流程已移除，我的邀請一律視為可操作。
			info.ApplyState = SocietiesApplyState.CanApply;
			return info;
		}
	}

	[Serializable]
	public class ClubGroupInviteListInfo : ClubGroupResponseBase
	{
		public List<ClubInviteItemInfo> List;
	}

	[Serializable]
	public class ClubGroupInviteReplyInfo : ClubGroupResponseBase
	{
		public long ClubID;
		/// <summary>
		/// The reply handler uses Accept only when the pending reply in SocietiesCache is for
		/// another club, and Joined alone decides whether the club is entered.
		/// </summary>
		public bool Accept;
		public bool Joined;
	}

	[Serializable]
	public class ClubGroupInviteNotifyInfo : ClubGroupResponseBase
	{
		public long ClubID;
		public long InviterID;
		public string InviterAccount;
	}
}
