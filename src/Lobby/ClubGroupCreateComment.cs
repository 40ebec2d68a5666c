/*
 * Handles the reply to creating a club: on success it enters the new club's room first and then
 * raises CreateSuccess with the new ClubID.
 */
using Utility;
using Newtonsoft.Json.Linq;

namespace Lobby
{
	public class ClubGroupCreateComment : IPacketHandler
	{
		public void Process(JObject data)
		{
			var info = UnityEngine.JsonUtility.FromJson<ClubGroupCreateInfo>(data.ToString());
			if (ClubGroupError.Handle(info, ClubGroupPacket.Create))
			{
				return;
			}

			ClubRoomEnter.Enter(info.ClubID);
			SocietiesEvent.Trigger(SocietiesEventType.CreateSuccess, null, null, null, null, null, null, null, null, info.ClubID);
		}
	}
}
