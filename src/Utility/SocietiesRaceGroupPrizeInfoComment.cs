/*
 * Handles a race group prize info reply. An error is shown and the reply is dropped with no event.
 * Otherwise each of the four lists gets an empty list when it is missing, and SetPrizeInfo fires
 * with the reply.
 */
namespace Utility
{
	public class SocietiesRaceGroupPrizeInfoComment: IPacketHandler
	{
		public void Process(Newtonsoft.Json.Linq.JObject data)
		{
			Lobby.SocietiesRaceGroupPrizeInfo info = ((Newtonsoft.Json.Linq.JToken)data).ToObject<Lobby.SocietiesRaceGroupPrizeInfo>();
			if(info == null) {
				return;
			}

			if(Lobby.SocietiesErrorText.ShowIfError(info.e, info.ErrString, true, info.s)) {
				return;
			}

			// After these four checks, none of the reply's lists is null.
			if(info.Milestones == null) {
				info.Milestones = new System.Collections.Generic.List<Lobby.SocietiesRaceGroupMilestone>();
			}
			if(info.RoundClaims == null) {
				info.RoundClaims = new System.Collections.Generic.List<Lobby.SocietiesRaceGroupRoundClaim>();
			}
			if(info.QualRounds == null) {
				info.QualRounds = new System.Collections.Generic.List<bool>();
			}
			if(info.SeasonPrizes == null) {
				info.SeasonPrizes = new System.Collections.Generic.List<Lobby.SocietiesRaceGroupSeasonPrize>();
			}

			Lobby.SocietiesRaceGroupSeasonEvent.Trigger(
				Lobby.SocietiesRaceGroupSeasonEventType.SetPrizeInfo,
				null,
				null,
				info,
				null,
				null);
		}
	}
}
