/*
 * Handles a race group season rank reply. On error it fires SeasonRankFailed with the reply in the
 * second slot. Otherwise it replaces missing Rounds and Board with empty lists and fires
 * SetSeasonRank with the reply in that same slot.
 */
namespace Utility
{
	public class SocietiesRaceGroupSeasonRankComment: IPacketHandler
	{
		public void Process(Newtonsoft.Json.Linq.JObject data)
		{
			Lobby.SocietiesRaceGroupSeasonRankInfo info = ((Newtonsoft.Json.Linq.JToken)data).ToObject<Lobby.SocietiesRaceGroupSeasonRankInfo>();
			if(info == null) {
				return;
			}

			if(Lobby.SocietiesErrorText.ShowIfError(info.e, info.ErrString, true, info.s)) {
				Lobby.SocietiesRaceGroupSeasonEvent.Trigger(
					Lobby.SocietiesRaceGroupSeasonEventType.SeasonRankFailed,
					null,
					info,
					null,
					null,
					null);
				return;
			}

			if(info.Rounds == null) {
				info.Rounds = new System.Collections.Generic.List<Lobby.SocietiesRaceGroupSeasonRound>();
			}
			if(info.Board == null) {
				info.Board = new System.Collections.Generic.List<Lobby.SocietiesRaceGroupBoardRow>();
			}

			Lobby.SocietiesRaceGroupSeasonEvent.Trigger(
				Lobby.SocietiesRaceGroupSeasonEventType.SetSeasonRank,
				null,
				info,
				null,
				null,
				null);
		}
	}
}
