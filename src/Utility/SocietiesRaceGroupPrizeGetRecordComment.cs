/*
 * Handles a race group prize record reply and routes it either to the entry prize panel or to race
 * group season listeners.
 */
namespace Utility
{
	public class SocietiesRaceGroupPrizeGetRecordComment: IPacketHandler
	{
		public void Process(Newtonsoft.Json.Linq.JObject data)
		{
			Lobby.SocietiesRaceGroupPrizeRecordInfo info = ((Newtonsoft.Json.Linq.JToken)data).ToObject<Lobby.SocietiesRaceGroupPrizeRecordInfo>();
			if(info == null) {
				return;
			}

			// Records asked for by the entry prize panel go back to that panel.
			if(info.s == "WeekPrize|RaceRecord") {
				bool fail = info.e != 0 || !string.IsNullOrEmpty(info.ErrString);
				if(!fail && info.Records == null) {
					info.Records = new System.Collections.Generic.List<Lobby.SocietiesRaceGroupPrizeRecord>();
				}
				Lobby.SocietiesEntryPrize.OnRaceRecordArrived(fail ? null : info);
				return;
			}

			// Failures under any other label show their error and still pass the reply on through
			// PrizeRecordFailed.
			if(Lobby.SocietiesErrorText.ShowIfError(info.e, info.ErrString, true, info.s)) {
				Lobby.SocietiesRaceGroupSeasonEvent.Trigger(
					Lobby.SocietiesRaceGroupSeasonEventType.PrizeRecordFailed,
					null,
					null,
					null,
					null,
					info);
				return;
			}

			if(info.Records == null) {
				info.Records = new System.Collections.Generic.List<Lobby.SocietiesRaceGroupPrizeRecord>();
			}

			Lobby.SocietiesRaceGroupSeasonEvent.Trigger(
				Lobby.SocietiesRaceGroupSeasonEventType.SetPrizeRecord,
				null,
				null,
				null,
				null,
				info);
		}
	}
}
