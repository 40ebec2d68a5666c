/*
 * Handles the reply to setting a race group's auto signup flag. A failed reply fires the
 * SetAutoSignup event with no payload. A successful reply copies the flag into the stored group
 * info, if there is one, and fires the same event carrying the reply.
 */
namespace Utility
{
	public class SocietiesRaceGroupAutoSignupComment: IPacketHandler
	{
		public void Process(Newtonsoft.Json.Linq.JObject data)
		{
			Lobby.SocietiesRaceGroupAutoSignupInfo info = UnityEngine.JsonUtility.FromJson<Lobby.SocietiesRaceGroupAutoSignupInfo>(data.ToString());
			if(info == null) {
				return;
			}

			if(Lobby.SocietiesErrorText.ShowRaceError(info.e, info.ErrString, true, "")) {
				Lobby.SocietiesRaceGroupEvent.Trigger(
					Lobby.SocietiesRaceGroupEventType.SetAutoSignup,
					null,
					null,
					null,
					null);
				return;
			}

			if(Lobby.SocietiesRaceGroupDefine.LastInfo != null) {
				Lobby.SocietiesRaceGroupDefine.LastInfo.AutoSignup = info.AutoSignup;
			}

			Lobby.SocietiesRaceGroupEvent.Trigger(
				Lobby.SocietiesRaceGroupEventType.SetAutoSignup,
				null,
				null,
				info,
				null);
		}
	}
}
