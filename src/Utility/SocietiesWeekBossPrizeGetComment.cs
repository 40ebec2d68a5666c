/*
 * Holds two week boss prize claim handlers, two rank reply handlers and the rank logic they share.
 * Both claim handlers first offer the reply to the entry prize panel. When the panel takes it,
 * errors are left to the panel and awards are settled as owned amounts rather than played. Both
 * rank handlers split one reply into current and previous week snapshots and pass each to
 * SocietiesWeekBossRankComment.Apply, which fills missing lists and updates the cache and red dot
 * only for the current week.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using Lobby;

namespace Utility
{
	public class SocietiesWeekBossPrizeGetComment : IPacketHandler
	{
		public void Process(JObject data)
		{
			var info = JsonUtility.FromJson<SocietiesWeekBossPrizeGetResult>(data.ToString());
			if(info == null) {
				return;
			}

			// Entry-gate claims share this label; the entry panel settles them.
			bool entry = SocietiesEntryPrize.OnClaimReplied(
				SocietiesWeekPrizeKind.Milestone, info.s, info.e, info.Awards);
			if(info.e != 0) {
				if(entry) {
					return;
				}
				SocietiesErrorText.ShowIfError(info.e, info.ErrString, true, "");
				return;
			}

			// The prize record refresh is requested on every success, before the entry branch
			// returns.
			SocietiesRefresh.WeekBossPrizeGetRecord("");
			// Awards sit in the packet header totals; settle those instead of replaying them.
			if(entry) {
				SocietiesAwardPlay.ApplyOwnedAmount(info.Awards);
				return;
			}

			SocietiesAwardPlay.Play(info.Awards);
		}
	}

	public class SocietiesWeekBossPersonalRankComment : IPacketHandler
	{
		public void Process(JObject data)
		{
			var info = JsonUtility.FromJson<SocietiesWeekBossPersonalRankInfo>(data.ToString());
			if(info == null) {
				return;
			}

			if(SocietiesErrorText.ShowIfError(info.e, info.ErrString, true, info.s)) {
				return;
			}

			// One reply, two snapshots: the current week and the previous one.
			SocietiesWeekBossRankComment.Apply(
				SocietiesWeekBossRankConvert.ToSnapshot(info));
			// Apply runs once per snapshot, so SetWeekBossRank fires twice per reply, with the
			// current week first.
			SocietiesWeekBossRankComment.Apply(
				SocietiesWeekBossRankConvert.ToPreviousSnapshot(info));
		}
	}

	public class SocietiesWeekBossClubRankComment : IPacketHandler
	{
		public void Process(JObject data)
		{
			var info = JsonUtility.FromJson<SocietiesWeekBossClubRankInfo>(data.ToString());
			if(info == null) {
				return;
			}

			if(SocietiesErrorText.ShowIfError(info.e, info.ErrString, true, info.s)) {
				return;
			}

			SocietiesWeekBossRankComment.Apply(
				SocietiesWeekBossRankConvert.ToSnapshot(info));
			SocietiesWeekBossRankComment.Apply(
				SocietiesWeekBossRankConvert.ToPreviousSnapshot(info));
		}
	}

	// Shared tail of the two rank replies.
	public static class SocietiesWeekBossRankComment
	{
		/// <summary>
		/// A null snapshot is skipped. Otherwise missing lists become empty before the cache or any
		/// listener sees the snapshot.
		/// </summary>
		public static void Apply(SocietiesWeekBossRankListInfo snapshot)
		{
			if(snapshot == null) {
				return;
			}

			if(snapshot.List == null) {
				snapshot.List = new System.Collections.Generic.List<SocietiesWeekBossRankRowInfo>();
			}
			if(snapshot.RewardList == null) {
				snapshot.RewardList = new System.Collections.Generic.List<SocietiesWeekBossRankRewardInfo>();
			}

			// Only the current week feeds the cache and the dot; the previous one goes straight to the menu.
			if(snapshot.WeekOffset == 0) {
				SocietiesCache.SetWeekBossRank(snapshot);
				SocietiesRoom.RefreshLobbyRedDot();
			}

			SocietiesWeekBossRankEvent.Trigger(SocietiesWeekBossRankEventType.SetWeekBossRank, null, snapshot);
		}
	}

	public class SocietiesWeekBossRankPrizeGetComment : IPacketHandler
	{
		public void Process(JObject data)
		{
			var info = JsonUtility.FromJson<SocietiesWeekBossPrizeGetResult>(data.ToString());
			if(info == null) {
				return;
			}

			bool entry = SocietiesEntryPrize.OnClaimReplied(
				SocietiesWeekPrizeKind.Rank, info.s, info.e, info.Awards);
			// Rank claims follow the same flow as milestone claims. Success additionally refreshes
			// the club rank prize record and refetches the rank.
			if(info.e != 0) {
				if(entry) {
					return;
				}
				SocietiesErrorText.ShowIfError(info.e, info.ErrString, true, "");
				return;
			}

			SocietiesRefresh.WeekBossClubRankPrizeGetRecord("");
			SocietiesRefresh.WeekBossRankRefetch();
			if(entry) {
				SocietiesAwardPlay.ApplyOwnedAmount(info.Awards);
				return;
			}
			SocietiesAwardPlay.Play(info.Awards);
		}
	}
}
