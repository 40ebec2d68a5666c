/*
 * Parses a plan prize record reply and caches it when e is 0, or else logs its code and text. In
 * either case the entry prize panel is notified afterwards.
 */
namespace Utility
{
	public class SocietiesPlanPrizeRecordComment: IPacketHandler
	{
		public void Process(Newtonsoft.Json.Linq.JObject data)
		{
			Lobby.SocietiesPlanPrizeRecordInfo info = UnityEngine.JsonUtility.FromJson<Lobby.SocietiesPlanPrizeRecordInfo>(data.ToString());
			if(info != null && info.e == 0) {
				Lobby.SocietiesCache.SetPlanPrizeRecord(info);
			}
			else {
				SocietiesRankPrizeRecordComment.LogError("planprizegetrecord", info != null ? (int?)info.e : null, info != null ? info.ErrString : null);
			}
			Lobby.SocietiesEntryPrize.OnRecordArrived();
		}
	}
}
