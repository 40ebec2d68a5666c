/*
 * Handles the reply to a club application: success raises JoinSuccess when Joined is set and
 * ApplySuccess otherwise, and a direct join also enters the club room through ClubRoomEnter.
 */
using Utility;
using Newtonsoft.Json.Linq;

namespace Lobby
{
	public class ClubGroupApplyComment : IPacketHandler
	{
		public void Process(JObject data)
		{
			var info = UnityEngine.JsonUtility.FromJson<ClubGroupApplyInfo>(data.ToString());
			if (ClubGroupError.Handle(info, ClubGroupPacket.Apply))
			{
				return;
			}

			SocietiesEvent.Trigger(info.Joined ? SocietiesEventType.JoinSuccess : SocietiesEventType.ApplySuccess, null, null, null, null, null, null, null, null, info.ClubID);
			if (info.Joined)
			{
				ClubRoomEnter.Enter(info.ClubID);
			}
		}
	}
}
