/*
 * Handles the reply to cancelling a club application: ClubGroupError.Handle ends the waiting state
 * and stops on failure, and success raises CancelApplySuccess with the ClubID.
 */
using Utility;
using Newtonsoft.Json.Linq;

namespace Lobby
{
	public class ClubGroupApplyCancelComment : IPacketHandler
	{
		public void Process(JObject data)
		{
			var info = UnityEngine.JsonUtility.FromJson<ClubGroupApplyCancelInfo>(data.ToString());
			if (ClubGroupError.Handle(info, ClubGroupPacket.ApplyCancel))
			{
				return;
			}

			SocietiesEvent.Trigger(SocietiesEventType.CancelApplySuccess, null, null, null, null, null, null, null, null, info.ClubID);
		}
	}
}
