/*
 * Parses a SocietiesReviewListInfo reply and stops after showing any error. Otherwise it makes
 * This, Last, their three lists and TierScore non-null, then caches the reply and fires SetReview.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using Lobby;

namespace Utility
{
	public class SocietiesReviewComment: IPacketHandler
	{
		public void Process(JObject data)
		{
			var info = JsonUtility.FromJson<SocietiesReviewListInfo>(data.ToString());
			if(info == null) {
				return;
			}

			if(SocietiesErrorText.ShowIfError(info.e, info.ErrString, true, info.s)) {
				return;
			}

			if(info.This == null) {
				info.This = new SocietiesReviewInfo();
			}
			if(info.Last == null) {
				info.Last = new SocietiesReviewInfo();
			}

			Fill(info.This);
			Fill(info.Last);

			if(info.TierScore == null) {
				info.TierScore = new System.Collections.Generic.List<double>();
			}

			SocietiesCache.SetReview(info);
			SocietiesReviewEvent.Trigger(SocietiesReviewEventType.SetReview, null, info);
		}

		/// <summary>
		/// Gives each of the three lists of one SocietiesReviewInfo an empty list when missing. It
		/// reads the fields directly, so it runs only after This and Last exist.
		/// </summary>
		private static void Fill(SocietiesReviewInfo info)
		{
			if(info.Items == null) {
				info.Items = new System.Collections.Generic.List<SocietiesReviewItemInfo>();
			}
			if(info.Awards == null) {
				info.Awards = new System.Collections.Generic.List<SocietiesAwardInfo>();
			}
			if(info.PercentBonus == null) {
				info.PercentBonus = new System.Collections.Generic.List<SocietiesAwardInfo>();
			}
		}
	}
}
