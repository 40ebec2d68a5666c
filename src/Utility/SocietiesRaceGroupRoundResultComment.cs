/*
 * Handles a race group round result reply along three paths chosen by its label s. A
 * RaceGroupAutoRound reply is dropped quietly on failure; otherwise it is normalized and offered
 * to the round canvas for auto opening. A RaceGroupPrizeQual reply fails without a message, and
 * any other reply shows its error. On the last two paths, a failure fires RoundResultFailed with
 * the reply and a success fires SetRoundResult after Normalize.
 */
namespace Utility
{
	public class SocietiesRaceGroupRoundResultComment: IPacketHandler
	{
		public void Process(Newtonsoft.Json.Linq.JObject data)
		{
			Lobby.SocietiesRaceGroupRoundResultInfo info = ((Newtonsoft.Json.Linq.JToken)data).ToObject<Lobby.SocietiesRaceGroupRoundResultInfo>();
			if(info == null) {
				return;
			}

			if(info.s == "RaceGroupAutoRound") {
				if(info.e != 0 || !string.IsNullOrEmpty(info.ErrString)) {
					return;
				}
				Normalize(info);
				Lobby.CanvasSocietiesRaceGroupRound.TryAutoOpen(info);
				return;
			}
			// Replies labelled "RaceGroupPrizeQual*" fail silently, without an error toast.
			if(info.s != null
			   ? (info.s.StartsWith("RaceGroupPrizeQual", System.StringComparison.Ordinal)
				   ? (info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
				   : Lobby.SocietiesErrorText.ShowIfError(info.e, info.ErrString, true, info.s))
			   : Lobby.SocietiesErrorText.ShowIfError(info.e, info.ErrString, true, info.s)) {
				Lobby.SocietiesRaceGroupSeasonEvent.Trigger(
					Lobby.SocietiesRaceGroupSeasonEventType.RoundResultFailed,
					info,
					null,
					null,
					null,
					null);
				return;
			}

			Normalize(info);
			Lobby.SocietiesRaceGroupSeasonEvent.Trigger(
				Lobby.SocietiesRaceGroupSeasonEventType.SetRoundResult,
				info,
				null,
				null,
				null,
				null);
		}

		/// <summary>
		/// Replaces a missing List or PrevRounds with an empty list.
		/// </summary>
		private static void Normalize(Lobby.SocietiesRaceGroupRoundResultInfo info)
		{
			if(info.List == null) {
				info.List = new System.Collections.Generic.List<Lobby.SocietiesRaceGroupResultUnit>();
			}
			if(info.PrevRounds == null) {
				info.PrevRounds = new System.Collections.Generic.List<Lobby.SocietiesRaceGroupRoundBrief>();
			}
		}
	}
}
