/*
 * Handles a race group info reply. When the error check passes, a missing Group list is replaced
 * with an empty one, the info is stored, and SetGroupInfo fires with the reply.
 */
namespace Utility
{
	public class SocietiesRaceGroupInfoComment: IPacketHandler
	{
		public void Process(Newtonsoft.Json.Linq.JObject data)
		{
			Lobby.SocietiesRaceGroupInfo info = UnityEngine.JsonUtility.FromJson<Lobby.SocietiesRaceGroupInfo>(data.ToString());
			if(info == null) {
				return;
			}

			if(Lobby.SocietiesErrorText.ShowRaceError(info.e, info.ErrString, true, info.s)) {
				return;
			}

			if(info.Group == null) {
				info.Group = new System.Collections.Generic.List<Lobby.SocietiesRaceGroupUnit>();
			}

			Lobby.SocietiesRaceGroupDefine.SetInfo(info);
			Lobby.SocietiesRaceGroupEvent.Trigger(
				Lobby.SocietiesRaceGroupEventType.SetGroupInfo,
				info,
				null,
				null,
				null);
		}
	}
}
