/*
 * Handles a race group member list reply. On error it fires MemberListFailed with no payload.
 * Otherwise it replaces a missing List with an empty one and fires SetMemberList with the reply in
 * the last slot.
 */
namespace Utility
{
	public class SocietiesRaceGroupMemberListComment: IPacketHandler
	{
		public void Process(Newtonsoft.Json.Linq.JObject data)
		{
			Lobby.SocietiesRaceGroupMemberListInfo info = UnityEngine.JsonUtility.FromJson<Lobby.SocietiesRaceGroupMemberListInfo>(data.ToString());
			if(info == null) {
				return;
			}

			if(Lobby.SocietiesErrorText.ShowRaceError(info.e, info.ErrString, true, info.s)) {
				Lobby.SocietiesRaceGroupEvent.Trigger(
					Lobby.SocietiesRaceGroupEventType.MemberListFailed,
					null,
					null,
					null,
					null);
				return;
			}

			if(info.List == null) {
				info.List = new System.Collections.Generic.List<Lobby.SocietiesRaceGroupMember>();
			}

			Lobby.SocietiesRaceGroupEvent.Trigger(
				Lobby.SocietiesRaceGroupEventType.SetMemberList,
				null,
				null,
				null,
				info);
		}
	}
}
