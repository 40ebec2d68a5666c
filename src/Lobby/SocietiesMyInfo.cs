/*
 * Holds a serializable snapshot of the player's club: identity, level and experience, membership,
 * role, unlocks, currencies and red-dot flags. Derived properties turn these into display values.
 * Experience progress depends on IsMaxLevel and ClubUpLvTable, and permissions come from comparing
 * MyRole.
 */
using System;
using System.Globalization;
using Utility;
using Utility.Singleton;

namespace Lobby
{
	[Serializable]
	public class SocietiesMyInfo
	{
		private const string EXP_LABEL_MAX = "MAX";
		public int e;
		public string ErrString = "";
		public string s = "";

		public bool Unlocked;
		public bool HasClub;

		public long ClubID;
		public string Name;
		public long BadgeID;
		public int Level;

		public long Exp;
		public long ExpNext;

		public int MemberCount;
		/// <summary>
		/// Defaults to 30 until loaded data overwrites it; IsFull and MemberLabel both read it.
		/// </summary>
		public int MemberMax = 30;

		public long ClubScore;
		public long ClubPower;

		public long PlanLevel;

		public long ExchangeSlotLevel;
		public long ExchangeSlots;

		public SocietiesJoinType JoinType;
		public long ScoreThreshold;

		public long MasterID;
		public string MasterNickname;

		public string Intro;
		public string Notice;

		public SocietiesRole MyRole;
		public bool UnlockBoss;
		public bool UnlockShop;

		public SocietiesRedDot RedDot = new SocietiesRedDot();

		public long Fund;
		public long TrainValue;
		public long CosmeticCoin;

		public int LevelUpPending;

		public long ClubFund { get { return Fund; } }
		public string MemberLabel { get { return string.Format("{0}/{1}", MemberCount, MemberMax); } }
		public bool IsFull { get { return MemberCount >= MemberMax; } }
		/// <summary>
		/// A non-positive ExpNext counts as max level, which also keeps ExpRate from dividing by
		/// zero. Otherwise the club is at max level only when the table's MaxLevel is positive and
		/// Level has reached it.
		/// </summary>
		public bool IsMaxLevel
		{
			get
			{
				if (ExpNext <= 0)
				{
					return true;
				}
				// clubupLv 表的最大社團等級；達到該等級即視為滿級。
				var inst = ClubUpLvTable.Inst;
				int maxLevel = inst != null ? inst.MaxLevel : 0;
				return maxLevel > 0 && Level >= maxLevel;
			}
		}
		/// <summary>
		/// For example, 450 of 1000 gives 0.45; max level always gives 1.
		/// </summary>
		public float ExpRate { get { return IsMaxLevel ? 1f : UnityEngine.Mathf.Clamp01(Exp / (float)ExpNext); } }
		public string ExpLabel
		{
			get
			{
				if (IsMaxLevel)
				{
					return EXP_LABEL_MAX;
				}
				// Invariant N0 grouping, so 1234 and 5000 show as "1,234 / 5,000".
				return Exp.ToString("N0", CultureInfo.InvariantCulture) + " / " + ExpNext.ToString("N0", CultureInfo.InvariantCulture);
			}
		}
		public bool IsLeader { get { return MyRole == SocietiesRole.Leader; } }
		/// <summary>
		/// CanEdit and CanReview compare enum values, so they depend on the numeric order of
		/// SocietiesRole members.
		/// </summary>
		public bool CanEdit { get { return MyRole >= SocietiesRole.ViceLeader; } }
		public bool CanReview { get { return MyRole >= SocietiesRole.Cadre; } }
		public string ThresholdLabel { get { return SocietiesDefine.ThresholdLabel(ScoreThreshold); } }

	}

	[Serializable]
	public class SocietiesRedDot
	{
		public bool Info;
		public bool News;
		public bool Boss;
		public bool Quest;
		public bool Dispatch;
		public bool Plan;
	}
}
