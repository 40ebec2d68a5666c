/*
 * Handles the recommended club list reply, raising SetRecommendList with the converted list and
 * the reply's SortType unless ClubGroupError.Handle reports a failure.
 */
using Utility;
using Newtonsoft.Json.Linq;

namespace Lobby
{
	public class ClubGroupRecommendListComment : IPacketHandler
	{
		public void Process(JObject data)
		{
			var info = UnityEngine.JsonUtility.FromJson<ClubGroupRecommendListInfo>(data.ToString());
			if (ClubGroupError.Handle(info, ClubGroupPacket.RecommendList))
			{
				return;
			}

			SocietiesEvent.Trigger(SocietiesEventType.SetRecommendList, ClubGroupError.Convert(info.List), null, null, null, null, null, null, null, 0, 0, "", 0, false, false, info.SortType);
		}
	}
}
