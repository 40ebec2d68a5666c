/*
 * Handles the reply listing the player's own applications: entries are converted with
 * ConvertApplies and sent with SetMyApplyList unless ClubGroupError.Handle reports a failure.
 */
using Utility;
using Newtonsoft.Json.Linq;

namespace Lobby
{
	public class ClubGroupApplyListComment : IPacketHandler
	{
		public void Process(JObject data)
		{
			var info = UnityEngine.JsonUtility.FromJson<ClubGroupApplyListInfo>(data.ToString());
			if (ClubGroupError.Handle(info, ClubGroupPacket.ApplyList))
			{
				return;
			}

			SocietiesEvent.Trigger(SocietiesEventType.SetMyApplyList, ClubGroupError.ConvertApplies(info.Applies));
		}
	}
}
