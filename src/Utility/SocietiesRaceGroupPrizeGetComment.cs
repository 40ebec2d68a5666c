/*
 * Handles a race group prize claim reply, deserialized through Json.NET. When the entry prize
 * panel accepts the reply, only a successful reply goes on to apply the owned award amounts.
 * Replies the panel does not accept take the season event path below.
 */
namespace Utility
{
	public class SocietiesRaceGroupPrizeGetComment: IPacketHandler
	{
		public void Process(Newtonsoft.Json.Linq.JObject data)
		{
			Lobby.SocietiesRaceGroupPrizeGetInfo info = ((Newtonsoft.Json.Linq.JToken)data).ToObject<Lobby.SocietiesRaceGroupPrizeGetInfo>();

			// Entry-gate claims reply on a shared label, so the entry panel settles them first.
			if(info != null
			   && Lobby.SocietiesEntryPrize.OnClaimReplied(
				   Lobby.SocietiesWeekPrizeKind.RaceGroup, info.s, info.e, info.Awards)) {
				if(info.e != 0) {
					return;
				}
				SocietiesAwardPlay.ApplyOwnedAmount(info.Awards);
				return;
			}

			// A null reply lands here too, firing SetPrizeGet with no payload, just as a shown
			// error does.
			if(info == null || Lobby.SocietiesErrorText.ShowIfError(info.e, info.ErrString, true, "")) {
				Lobby.SocietiesRaceGroupSeasonEvent.Trigger(
					Lobby.SocietiesRaceGroupSeasonEventType.SetPrizeGet,
					null,
					null,
					null,
					null,
					null);
				return;
			}

			if(info.Awards == null) {
				info.Awards = new System.Collections.Generic.List<Lobby.SocietiesAwardInfo>();
			}

			SocietiesAwardPlay.ApplyOwnedAmount(info.Awards);

			Lobby.SocietiesRaceGroupSeasonEvent.Trigger(
				Lobby.SocietiesRaceGroupSeasonEventType.SetPrizeGet,
				null,
				null,
				null,
				info,
				null);
		}
	}
}
