/*
 * Handles the quit-club reply, calling SocietiesRoom.OnQuitReceived before ClubGroupError.Handle
 * whether or not the reply succeeded.
 */
using Utility;
using Newtonsoft.Json.Linq;

namespace Lobby
{
	public class ClubQuitComment : IPacketHandler
	{
		public void Process(JObject data)
		{
			var info = UnityEngine.JsonUtility.FromJson<ClubGroupResponseBase>(data.ToString());
			SocietiesRoom.OnQuitReceived();
			ClubGroupError.Handle(info, ClubGroupPacket.Quit);
		}
	}
}
