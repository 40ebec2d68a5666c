/*
 * Handles a club search reply by raising ShowDetail for the club that was found.
 */
using Utility;
using Newtonsoft.Json.Linq;

namespace Lobby
{
	public class ClubGroupSearchComment : IPacketHandler
	{
		public void Process(JObject data)
		{
			var info = UnityEngine.JsonUtility.FromJson<ClubGroupSearchInfo>(data.ToString());
			if (ClubGroupError.Handle(info, ClubGroupPacket.Search))
			{
				return;
			}

			// A successful reply with no Info is reported as a PacketError with
			// ClubGroupError.NotFound, the same as a not-found failure.
			if (info.Info == null)
			{
				SocietiesEvent.Trigger(SocietiesEventType.PacketError, null, null, null, null, null, null, null, null, 0, ClubGroupError.NotFound, "", 0, false, false, 0, null, ClubGroupPacket.Search);
				return;
			}

			SocietiesEvent.Trigger(SocietiesEventType.ShowDetail, null, info.Info.ToSocietiesInfo());
		}
	}
}
