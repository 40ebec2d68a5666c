/*
 * Defines the rank list reply and a handler that caches and broadcasts its rows. Any reply with an
 * error code or error text is dropped without showing anything.
 */
using System.Collections.Generic;
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Utility
{
	[System.Serializable]
	public class SocietiesRankListInfo
	{
		public int e;
		public List<SocietiesRankInfo> List;
		public List<SocietiesRankInfo> Clubs;
		public int RankType;
		public int MyRank;
		/// <summary>
		/// Prefers a non-empty Clubs, then a non-empty List. If both are empty, it builds a new
		/// empty list on each read, so the cache and the event below get separate lists.
		/// </summary>
		public List<SocietiesRankInfo> Rows => Clubs != null && Clubs.Count > 0
			? Clubs
			: (List != null && List.Count > 0 ? List : new List<SocietiesRankInfo>());
		public string ErrString = "";
		public string s = "";
	}

	public class SocietiesRankListComment: IPacketHandler
	{
		public void Process(JObject data)
		{
			var info = JsonUtility.FromJson<SocietiesRankListInfo>(data.ToString());
			if(info == null) {
				return;
			}
			if(info.e != 0 || !string.IsNullOrEmpty(info.ErrString)) {
				return;
			}
			SocietiesCache.SetRankList(info.Rows);
			SocietiesEvent.Trigger(SocietiesEventType.SetRankList, null, null, null, null, info.Rows);
		}
	}
}
