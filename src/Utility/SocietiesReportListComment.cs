/*
 * Handles the full report list reply and the broadcast of new reports, both parsed into one reply
 * shape. The list reply shows any error, then sets the chat tab's report list, never with a null
 * list. The broadcast silently drops failures and empty lists, then merges the new reports. It
 * marks the red dot when the report page is hidden and another player shared a report, and
 * requests an info refresh labelled Notify.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
	[System.Serializable]
	public class SocietiesReportListInfo
	{
		public int e;
		public string s;
		public List<Lobby.SocietiesReportInfo> List;
		public string ErrString = "";
	}

	public class SocietiesReportListComment: IPacketHandler
	{
		public void Process(JObject data)
		{
			var info = JsonUtility.FromJson<SocietiesReportListInfo>(data.ToString());
			if(info == null) { return; }
			if(Lobby.SocietiesErrorText.ShowIfError(info.e, info.ErrString, true, "")) { return; }

			Lobby.SocietiesNewsEvent.Trigger(Lobby.SocietiesNewsEventType.SetReportList,
				Lobby.SocietiesNewsTab.Chat, null, null, null, null, 0, null,
				info.List ?? new List<Lobby.SocietiesReportInfo>(), 0L, null);
		}
	}

	public class SocietiesReportBroadcastComment: IPacketHandler
	{
		public void Process(JObject data)
		{
			var info = JsonUtility.FromJson<SocietiesReportListInfo>(data.ToString());
			if(info == null || info.e != 0) {
				return;
			}
			if(info.List == null || info.List.Count == 0) {
				return;
			}

			// A new round shared by someone else while the page is shut means leftover reports to catch up on.
			if(!Lobby.CanvasSocietiesNews.IsReportVisible && HasOthersShare(info.List)) {
				Lobby.SocietiesReportRedDot.Mark();
			}

			Lobby.SocietiesNewsEvent.Trigger(Lobby.SocietiesNewsEventType.MergeReportList,
				Lobby.SocietiesNewsTab.Chat, null, null, null, null, 0, null, info.List, 0L, null);
			Lobby.SocietiesRefresh.Info("Notify");
		}

		/// <summary>
		/// Returns true at the first non-null entry shared by someone other than self. With no
		/// cached self info, selfID is 0, so any entry with a nonzero SharePlayerID counts.
		/// </summary>
		private static bool HasOthersShare(List<Lobby.SocietiesReportInfo> list)
		{
			long selfID = Singleton<CacheData>.Inst?.SelfInfo?.ID ?? 0;
			for(int i = 0; i < list.Count; i++) {
				if(list[i] != null && list[i].SharePlayerID != selfID) {
					return true;
				}
			}
			return false;
		}
	}
}
