/*
 * Handles a race group signup reply, where success fires SetSignup with the reply and failure
 * fires SignupFailed. For error 420815, if JoinsNextSeason accepts the stored info, it marks the
 * following season as signed and re-sends the stored info. If not, it asks the server for fresh
 * group info.
 */
namespace Utility
{
	public class SocietiesRaceGroupSignupComment: IPacketHandler
	{
		public void Process(Newtonsoft.Json.Linq.JObject data)
		{
			Lobby.SocietiesRaceGroupSignupInfo info = UnityEngine.JsonUtility.FromJson<Lobby.SocietiesRaceGroupSignupInfo>(data.ToString());
			if(info == null) {
				return;
			}

			if(Lobby.SocietiesErrorText.ShowRaceError(info.e, info.ErrString, true, "")) {
				Lobby.SocietiesRaceGroupEvent.Trigger(
					Lobby.SocietiesRaceGroupEventType.SignupFailed,
					null,
					null,
					null,
					null);
				Lobby.SocietiesRaceGroupInfo lastInfo = Lobby.SocietiesRaceGroupDefine.LastInfo;
				if(info.e == 420815 && Lobby.SocietiesRaceGroupDefine.JoinsNextSeason(lastInfo)) {
					// With a stored SeasonID of 12, this marks season 13.
					Lobby.SocietiesRaceGroupDefine.MarkNextSeasonSigned(lastInfo.SeasonID + 1);
					Lobby.SocietiesRaceGroupEvent.Trigger(
						Lobby.SocietiesRaceGroupEventType.SetGroupInfo,
						lastInfo,
						null,
						null,
						null);
					return;
				}
				if(info.e == 420815) {
					Utility.Singleton.Singleton<ClientSend>.Inst.ClubRaceGroupInfo("");
				}
				return;
			}

			Lobby.SocietiesRaceGroupEvent.Trigger(
				Lobby.SocietiesRaceGroupEventType.SetSignup,
				null,
				info,
				null,
				null);
		}
	}
}
